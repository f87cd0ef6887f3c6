using System.Security.Cryptography;

namespace DSLibrary
{
    /// <summary>
    /// One GeneralName of a subjectAltName extension.
    /// </summary>
    internal class GeneralName
    {
        // the GeneralName choice: its context tag number
        internal GeneralNameChoice Choice;

        // only for an otherName, else null
        internal OtherName OtherName;
    }

    // the other choices keep their tag number without a name
    internal enum GeneralNameChoice
    {
        OtherName = 0
    }

    internal class OtherName
    {
        // type-id
        internal Oid TypeId;

        // the DER of the value inside its [0] wrapper
        internal byte[] Value;
    }
}
