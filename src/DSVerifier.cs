/*
 * Checks and reads CMS signatures that are embedded as text in an element of an XML document. An
 * XPath query finds the signature element, using a prefix bound to the root element's namespace.
 * The element's text is PEM-decoded into a SignedCms. For verification, that SignedCms is built
 * over a digest of the document from DSUtility.GetXMLDigest. The file-path and Try overloads add
 * loading and exception handling around VerifyXMLSignature(XmlDocument). The namespace helpers
 * parse a certificate extension chosen by OID as GeneralNames and decode one otherName entry as
 * UTF-8.
 */
namespace DSLibrary
{
    using System;
    using System.Linq;
    using System.Security.Cryptography.Pkcs;
    using System.Security.Cryptography.X509Certificates;
    using System.Xml;

    /// <summary>
    /// Provides methods for verifying digital signatures of XML documents.
    /// </summary>
    public static partial class DSVerifier
    {
        private const string SubjectAlternativeNameOid = "2.5.29.17";
        private const string AllowedNamespacesOid = "1.2.840.113549.1.9.26.1";

        /// <summary>
        /// Every failure ends as a DSVerificationFailedException: a missing element, a decode or
        /// check error, or too many signers. Each inner exception's message is formatted into the
        /// new one, so callers see only that type.
        /// </summary>
        public static void VerifyXMLSignature(XmlDocument xmlDoc)
        {
            try
            {
                XmlNamespaceManager namespaceManager = new XmlNamespaceManager(xmlDoc.NameTable);
                // The query on the next line is resolved against this manager, which binds a
                // prefix to the root element's namespace URI.
                namespaceManager.AddNamespace(HiddenStrings.Get(29478), xmlDoc.DocumentElement.NamespaceURI);
                XmlElement signatureElement = xmlDoc.DocumentElement.SelectSingleNode(HiddenStrings.Get(29475), namespaceManager) as XmlElement;
                if (signatureElement == null)
                {
                    throw new DSVerificationFailedException(HiddenStrings.Get(29609));
                }

                // The signature is checked against this digest of the document, not against its
                // raw bytes. It only passes if it was made over the same digest computation.
                byte[] digest = DSUtility.GetXMLDigest(xmlDoc);
                ContentInfo contentInfo = new ContentInfo(digest);
                SignedCms signedCms = new SignedCms(contentInfo, HiddenNumbers.Get(1) != 0);
                byte[] encodedSignature = DSUtility.PEMDecode(signatureElement.InnerText);
                signedCms.Decode(encodedSignature);
                signedCms.CheckSignature(HiddenNumbers.Get(1) != 0);
                // Rejects a signature that holds more signer entries than HiddenNumbers.Get(1),
                // even after CheckSignature has passed.
                if (signedCms.SignerInfos.Count > HiddenNumbers.Get(1))
                {
                    throw new DSVerificationFailedException(HiddenStrings.Get(29626));
                }
            }
            catch (Exception ex)
            {
                // This catch also receives the DSVerificationFailedExceptions thrown above, so
                // those are wrapped a second time.
                throw new DSVerificationFailedException(string.Format(HiddenStrings.Get(29666), ex.Message), ex);
            }
        }

        /// <summary>
        /// Failures from loading or from the document overload are wrapped again with the file path
        /// added, so a signature error arrives nested two levels deep.
        /// </summary>
        public static void VerifyXMLSignature(string inputFile)
        {
            try
            {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.Load(inputFile);

                VerifyXMLSignature(xmlDoc);
            }
            catch (Exception x)
            {
                throw new DSVerificationFailedException(string.Format("Could not verify XML file '{0}': {1}", inputFile, x.Message), x);
            }
        }

        /// <summary>
        /// Reports the outcome through the return value instead of an exception. Any exception
        /// yields the value from HiddenNumbers.Get(0); success yields the one from
        /// HiddenNumbers.Get(1).
        /// </summary>
        public static bool TryVerifyXMLSignature(XmlDocument xmlDoc)
        {
            try
            {
                VerifyXMLSignature(xmlDoc);
            }
            catch (Exception)
            {
                return HiddenNumbers.Get(0) != 0;
            }
            return HiddenNumbers.Get(1) != 0;
        }

        /// <summary>
        /// Same pattern for a file path, so load errors also map to the failure value.
        /// </summary>
        public static bool TryVerifyXMLSignature(string inputFile)
        {
            try
            {
                VerifyXMLSignature(inputFile);
            }
            catch (Exception)
            {
                return HiddenNumbers.Get(0) != 0;
            }
            return HiddenNumbers.Get(1) != 0;
        }

        /// <summary>
        /// Decodes the embedded signature without checking it. Returns null when the element is
        /// missing or any step throws, so callers must test for null.
        /// </summary>
        public static SignedCms GetXMLSignature(XmlDocument xmlDoc)
        {
            SignedCms signedCms = null;
            try
            {
                XmlNamespaceManager namespaceManager = new XmlNamespaceManager(xmlDoc.NameTable);
                namespaceManager.AddNamespace(HiddenStrings.Get(29478), xmlDoc.DocumentElement.NamespaceURI);
                XmlElement signatureElement = xmlDoc.DocumentElement.SelectSingleNode(HiddenStrings.Get(29475), namespaceManager) as XmlElement;
                if (signatureElement == null)
                {
                    throw new DSVerificationFailedException(HiddenStrings.Get(29609));
                }

                signedCms = new SignedCms();
                byte[] encodedSignature = DSUtility.PEMDecode(signatureElement.InnerText);
                signedCms.Decode(encodedSignature);
            }
            catch (Exception)
            {
                signedCms = null;
            }
            return signedCms;
        }

        /// <summary>
        /// When fromCounterSignature is false, only the first signer's certificate is read.
        /// Otherwise, the first signer's counter-signers are scanned. A value is returned only when
        /// exactly one of their certificates has a matching otherName entry.
        /// </summary>
        public static string GetAllowedNamespacesFromSignature(SignedCms signature, bool fromCounterSignature)
        {
            string allowedNamespaces = null;
            GeneralName allowedEntry = null;

            if (!fromCounterSignature)
            {
                X509Certificate2 certificate = signature.SignerInfos[HiddenNumbers.Get(0)].Certificate;
                allowedNamespaces = GetAllowedNamespacesFromCertificate(certificate);
                return allowedNamespaces;
            }

            // Keeps counter-signer certificates that carry the extension with OID
            // HiddenStrings.Get(29219) and parses the first such extension of each. The query is
            // lazy and runs during the loop below.
            var alternativeNamesOfCounterSigners = signature.SignerInfos[HiddenNumbers.Get(0)].CounterSignerInfos
                .OfType<SignerInfo>()
                .Select(signerInfo => signerInfo.Certificate)
                .Where(certificate => certificate.Extensions.OfType<X509Extension>().Any(extension => extension.Oid.Value == HiddenStrings.Get(29219)))
                .Select(certificate => new GeneralNames(certificate.Extensions.OfType<X509Extension>().First(extension => extension.Oid.Value == HiddenStrings.Get(29219))));

            foreach (GeneralNames alternativeNames in alternativeNamesOfCounterSigners)
            {
                GeneralName entry = alternativeNames.Names
                    .Where(name => name.OtherName != null && (int)name.Choice == HiddenNumbers.Get(1))
                    .FirstOrDefault(name => name.OtherName.TypeId.Value == HiddenStrings.Get(29643));
                // Example: if counter-signers A, B and C exist and only A and C match, A sets
                // allowedEntry, B is skipped, and C clears it and stops the loop, so null is
                // returned.
                if (entry != null && allowedEntry == null)
                {
                    allowedEntry = entry;
                    continue;
                }
                if (entry != null)
                {
                    allowedEntry = null;
                    break;
                }
            }

            if (allowedEntry != null)
            {
                // The otherName value is DER-decoded into a UTF-8 string.
                allowedNamespaces = DSUtility.Utf8DerDecode(allowedEntry.OtherName.Value);
            }
            return allowedNamespaces;
        }

        /// <summary>
        /// Returns null when the extension is absent or no otherName entry has the required choice
        /// and type id. Otherwise it decodes the first matching entry.
        /// </summary>
        public static string GetAllowedNamespacesFromCertificate(X509Certificate2 certificate)
        {
            string allowedNamespaces = null;
            GeneralName allowedEntry = null;

            X509Extension alternativeNameExtension = certificate.Extensions
                .OfType<X509Extension>()
                .FirstOrDefault(extension => extension.Oid.Value == HiddenStrings.Get(29219));
            if (alternativeNameExtension != null)
            {
                GeneralNames alternativeNames = new GeneralNames(alternativeNameExtension);
                allowedEntry = alternativeNames.Names
                    .Where(name => name.OtherName != null && (int)name.Choice == HiddenNumbers.Get(1))
                    .FirstOrDefault(name => name.OtherName.TypeId.Value == HiddenStrings.Get(29643));
            }

            if (allowedEntry != null)
            {
                allowedNamespaces = DSUtility.Utf8DerDecode(allowedEntry.OtherName.Value);
            }
            return allowedNamespaces;
        }
    }
}
