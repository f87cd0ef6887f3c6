/*
 * Signs XML documents by building a CMS/PKCS#7 signed message over a digest of the document, using
 * SHA-256 and the signing certificate. It can optionally add an RFC 3161 timestamp and a
 * countersignature, then stores the PEM-encoded message as text in a signature element under the
 * root. The overloads funnel into the four-argument XmlDocument SignXML. The file-based overloads
 * load the document first, and after signing they render it to an output file through
 * XmlDSPictureRenderer. CounterSignXML decodes the stored message, countersigns its first signer
 * and writes the re-encoded message back into the same element.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Xml;

namespace DSLibrary
{
    public static class DSCreator
    {
        public static void SignXML(XmlDocument xmlDoc, X509Certificate2 signingCert)
        {
            SignXML(xmlDoc,signingCert,null,null);
        }

        public static void SignXML(XmlDocument xmlDoc, X509Certificate2 signingCert, Uri timeStampServer)
        {
            SignXML(xmlDoc,signingCert,null,timeStampServer);
        }

        public static void SignXML(XmlDocument xmlDoc, X509Certificate2 signingCert, X509Certificate2 countersignCert)
        {
            SignXML(xmlDoc,signingCert,countersignCert,null);
        }

        /// <summary>
        /// Order matters here: the countersignature is computed over the finished, possibly
        /// timestamped, primary signer, and attaching comes last so the encoded message carries
        /// both. Any failure is rethrown as SigningDSFailedException with the original exception
        /// kept as inner.
        /// </summary>
        public static void SignXML(XmlDocument xmlDoc, X509Certificate2 signingCert, X509Certificate2 countersignCert, Uri timeStampServer)
        {
            try
            {
                SignedCms signedMessage = CreateSignature(xmlDoc, signingCert, timeStampServer);

                if (countersignCert != null) CreateSignature(signedMessage, countersignCert);

                AttachSignaturePKCS7(xmlDoc, signedMessage);
            }
            catch (Exception x)
            {
                throw new SigningDSFailedException(String.Format("Failed to sign XML: {0}", x.Message), x);
            }
        }

        public static void SignXML(XmlDocument xmlDoc, string outputFile, X509Certificate2 signingCert,FileType outputFileCreationType)
        {
            SignXML(xmlDoc,outputFile,signingCert,null,null,outputFileCreationType);
        }

        public static void SignXML(XmlDocument xmlDoc, string outputFile, X509Certificate2 signingCert, X509Certificate2 countersignCert,FileType outputFileCreationType)
        {
            SignXML(xmlDoc,outputFile,signingCert,countersignCert,null,outputFileCreationType);
        }

        /// <summary>
        /// Rendering runs only after signing has changed xmlDoc, so the output shows the signed
        /// state. Exceptions from the renderer are not wrapped by this overload.
        /// </summary>
        public static void SignXML(XmlDocument xmlDoc, string outputFile, X509Certificate2 signingCert, X509Certificate2 countersignCert, Uri timeStampServer,FileType outputFileCreationType)
        {
            SignXML(xmlDoc,signingCert,countersignCert,timeStampServer);

            //DISPLAY RESULT
            Drawing.XmlDSPictureRenderer renderer = new Drawing.XmlDSPictureRenderer(xmlDoc);

            // There is no default branch, so a FileType other than File or Picture signs the
            // document but writes no output file.
            switch (outputFileCreationType)
            {
                case FileType.File:
                    renderer.SavePicture(outputFile,Drawing.PictureType.Normal);
                    break;
                case FileType.Picture:
                    renderer.SavePNG(outputFile);
                    break;
            }
                        
        }

        public static void SignXML(string inputFile, string outputFile, X509Certificate2 signingCert,FileType outputFileCreationType)
        {
            SignXML(inputFile,outputFile,signingCert,null,null,outputFileCreationType);
        }

        public static void SignXML(string inputFile, string outputFile, X509Certificate2 signingCert, Uri timeStampServer,FileType outputFileCreationType)
        {
            SignXML(inputFile,outputFile, signingCert, null, timeStampServer,outputFileCreationType);
        }

        public static void SignXML(string inputFile, string outputFile, X509Certificate2 signingCert, X509Certificate2 countersignCert, FileType outputFileCreationType)
        {
            SignXML(inputFile,outputFile,signingCert,countersignCert,null,outputFileCreationType);
        }

        /// <summary>
        /// The catch wraps everything, including a SigningDSFailedException already thrown by the
        /// inner SignXML, so messages can nest, e.g. "Could not sign XML file 'a.xml': Failed to
        /// sign XML: ...".
        /// </summary>
        public static void SignXML(string inputFile, string outputFile, X509Certificate2 signingCert, X509Certificate2 countersignCert, Uri timeStampServer, FileType outputFileCreationType)
        {
            // load and sign the xml document
            try
            {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.Load(inputFile);

                SignXML(xmlDoc,outputFile,signingCert,countersignCert,timeStampServer,outputFileCreationType);
            }
            catch (Exception x)
            {
                throw new SigningDSFailedException(string.Format("Could not sign XML file '{0}': {1}", inputFile, x.Message), x);
            }
        }

        public static void CounterSignXML(XmlDocument xmlDoc, X509Certificate2 signingCert)
        {
            try
            {
                XmlNamespaceManager nsMan = new XmlNamespaceManager(xmlDoc.NameTable);
                // The prefix key is bound to the root element's namespace so the XPath in
                // NODE_SIGNATURE_XMLDIG resolves even when the document uses a default namespace.
                nsMan.AddNamespace(LibConstants.XML_NAMESPACE_KEY, xmlDoc.DocumentElement.NamespaceURI);

                //get signature repo exist
                XmlElement signatureOfficeElt = xmlDoc.DocumentElement.SelectSingleNode(LibConstants.NODE_SIGNATURE_XMLDIG, nsMan) as XmlElement;
                // This throw lands in the catch below, so the caller sees it rewrapped with the
                // "Failed to CounterSign XML:" prefix.
                if (signatureOfficeElt == null)
                    throw new SigningDSFailedException("No signatures found to countersign. Current document has no signature.");

                // decode signed message from xml elt
                SignedCms signedMessage = new SignedCms(new ContentInfo(new byte[0]), false);
                signedMessage.Decode(DSUtility.PEMDecode(signatureOfficeElt.InnerText));

                //create countersignature to signedmessage
                CreateSignature(signedMessage, signingCert);

                //append new signature to original xmlFile (xml D-Sig)
                AttachSignaturePKCS7(xmlDoc, signedMessage);
            }
            catch (Exception x)
            {
                throw new SigningDSFailedException(String.Format("Failed to CounterSign XML: {0}", x.Message), x);
            }
        }

        public static void CounterSignXML(XmlDocument xmlDoc, string outputFile, X509Certificate2 signingCert, FileType outputFileCreationType)
        {
            CounterSignXML(xmlDoc,signingCert);

            //DISPLAY RESULT
            Drawing.XmlDSPictureRenderer renderer = new Drawing.XmlDSPictureRenderer(xmlDoc);

            switch (outputFileCreationType)
            {
                case FileType.File:
                    renderer.SavePicture(outputFile, Drawing.PictureType.Normal);
                    break;
                case FileType.Picture:
                    renderer.SavePNG(outputFile);
                    break;
            }
        }

        /// <summary>
        /// The document is loaded fresh from inputFile, and both signing and rendering failures are
        /// wrapped with the file name.
        /// </summary>
        public static void CounterSignXML(string inputFile, string outputFile, X509Certificate2 signingCert, FileType outputFileCreationType)
        {
                try
                {
                    // load and sign the xml document
                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.Load(inputFile);

                    CounterSignXML(xmlDoc,outputFile,signingCert,outputFileCreationType);
                }
                catch (Exception x)
                {
                    throw new SigningDSFailedException(string.Format("Could not CounterSign XML file '{0}': {1}", inputFile, x.Message), x);
                }
        }

        /// <summary>
        /// The signed content is the digest bytes themselves, embedded rather than detached, so a
        /// verifier must recompute the digest from the XML and compare it with the content.
        /// </summary>
        private static SignedCms CreateSignature(XmlDocument xml, X509Certificate2 cert, Uri tsp)
        {
            // create the signature from the document digest
            byte[] dataToSign = DSUtility.GetXMLDigest(xml);

            // create a signed message
            ContentInfo ci = new ContentInfo(dataToSign);

            SignedCms signedMessage = new SignedCms(ci, false);

            //create new signature   
            CmsSigner signer = new CmsSigner(SubjectIdentifierType.IssuerAndSerialNumber, cert);

            // The same constant supplies both the OID value and its friendly name.
            signer.DigestAlgorithm = new Oid(LibConstants.OID_HASHALGORITHM_SHA256, LibConstants.OID_HASHALGORITHM_SHA256);

            // ExcludeRoot puts the signer's chain into the message without the root certificate.
            signer.IncludeOption = X509IncludeOption.ExcludeRoot;

            //sign content into signed message
            signedMessage.ComputeSignature(signer, false);

            //RFC3161 Timestamp
            if (tsp != null)
            {
                DSTimestamper timestamper = new DSTimestamper(tsp);
                // Timestamp returns a new SignedCms, which replaces the local reference, so the
                // timestamped message is the one returned.
                signedMessage = timestamper.Timestamp(signedMessage);
            }

            return signedMessage;
        }

        /// <summary>
        /// Adds a countersignature to an existing message in place; the message must already hold
        /// at least one signer, or indexing SignerInfos[0] throws.
        /// </summary>
        private static void CreateSignature(SignedCms messageToSign, X509Certificate2 countersignCert)
        {
            CmsSigner countersigner = new CmsSigner(SubjectIdentifierType.IssuerAndSerialNumber, countersignCert)
            {
                DigestAlgorithm = new Oid(LibConstants.OID_HASHALGORITHM_SHA256, LibConstants.OID_HASHALGORITHM_SHA256),
                IncludeOption = X509IncludeOption.ExcludeRoot
            };

            // Only the first signer is countersigned. Calling CounterSignXML repeatedly adds
            // further countersignatures to that same signer.
            messageToSign.SignerInfos[0].ComputeCounterSignature(countersigner);
        }

        private static void AttachSignaturePKCS7(XmlDocument xml, SignedCms signedMessage)
        {
            byte[] pkcs7Message = signedMessage.Encode();

            XmlNamespaceManager nsMan = new XmlNamespaceManager(xml.NameTable);
            nsMan.AddNamespace(LibConstants.XML_NAMESPACE_KEY, xml.DocumentElement.NamespaceURI);
            // Reusing an existing signature element means a second SignXML replaces the earlier
            // message instead of adding another element.
            XmlElement signatureOfficeElt = xml.DocumentElement.SelectSingleNode(LibConstants.NODE_SIGNATURE_XMLDIG, nsMan) as XmlElement;
            if (signatureOfficeElt == null)
            {
                // When none exists, a new element is appended as the last child of the root.
                signatureOfficeElt = xml.DocumentElement.AppendChild(xml.CreateElement(LibConstants.NODE_SIGNATURE_XMLDIG)) as XmlElement;
            }

            // Setting InnerText overwrites whatever the element held, so the PEM text is the
            // element's only content.
            signatureOfficeElt.InnerText = DSUtility.PEMEncode(pkcs7Message);
        }
    }
}
