using System.Collections.Generic;
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace DSLibrary
{
    /// <summary>
    /// The GeneralNames of a subjectAltName extension.
    /// </summary>
    internal class q
    {
        internal readonly List<r> od = new List<r>();

        internal q(X509Extension extension)
        {
            AsnReader names = new AsnReader(extension.RawData, AsnEncodingRules.DER).ReadSequence();
            while (names.HasData)
            {
                Asn1Tag tag = names.PeekTag();
                r entry = new r { oe = (GeneralNameChoice)tag.TagValue };
                if (entry.oe == GeneralNameChoice.OtherName)
                {
                    // otherName ::= SEQUENCE { type-id OBJECT IDENTIFIER, value [0] EXPLICIT ANY }
                    AsnReader otherName = names.ReadSequence(tag);
                    entry.of = new OtherName { om = new Oid(otherName.ReadObjectIdentifier()) };
                    entry.of.oo = otherName.ReadSequence(new Asn1Tag(TagClass.ContextSpecific, 0, true)).ReadEncodedValue().ToArray();
                }
                else
                {
                    names.ReadEncodedValue();
                }
                od.Add(entry);
            }
        }
    }
}
