/*
 * Parses a subjectAltName extension's DER into GeneralName entries, kept in encoded order. Each
 * entry records its context tag number as its choice. Only otherName entries are opened; the type
 * OID and the DER inside their [0] wrapper are kept, and every other choice is skipped whole.
 */
using System.Collections.Generic;
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace DSLibrary
{
    /// <summary>
    /// The GeneralNames of a subjectAltName extension.
    /// </summary>
    internal class GeneralNames
    {
        internal readonly List<GeneralName> Names = new List<GeneralName>();

        internal GeneralNames(X509Extension extension)
        {
            AsnReader names = new AsnReader(extension.RawData, AsnEncodingRules.DER).ReadSequence();
            while (names.HasData)
            {
                Asn1Tag tag = names.PeekTag();
                // The tag number is cast without checking its class. For example, a [2] entry
                // gives choice 2, a value the enum doesn't name.
                GeneralName entry = new GeneralName { Choice = (GeneralNameChoice)tag.TagValue };
                if (entry.Choice == GeneralNameChoice.OtherName)
                {
                    // otherName ::= SEQUENCE { type-id OBJECT IDENTIFIER, value [0] EXPLICIT ANY }
                    AsnReader otherName = names.ReadSequence(tag);
                    entry.OtherName = new OtherName { TypeId = new Oid(otherName.ReadObjectIdentifier()) };
                    // The explicit constructed [0] tag opens the wrapper, and ReadEncodedValue
                    // keeps the inner value's complete tag, length and content.
                    entry.OtherName.Value = otherName.ReadSequence(new Asn1Tag(TagClass.ContextSpecific, 0, true)).ReadEncodedValue().ToArray();
                }
                else
                {
                    names.ReadEncodedValue();
                }
                Names.Add(entry);
            }
        }
    }
}
