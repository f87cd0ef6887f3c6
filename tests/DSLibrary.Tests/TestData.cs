/*
 * Builds fixtures for signing tests: self-signed RSA certificates with private keys, temporary
 * files, a small XML order document, and a reader that decodes the CMS signature stored under a
 * document's root.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using Xunit;

namespace DSLibrary.Tests
{
    internal static class TestData
    {
        internal static X509Certificate2 Certificate(string name, int validFromDays = -1, int validToDays = 30)
        {
            CertificateRequest request = new CertificateRequest("CN=" + name, RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // With the defaults the certificate is valid from one day ago until 30 days ahead; a
            // negative validToDays yields an already expired certificate.
            using (X509Certificate2 created = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(validFromDays), DateTimeOffset.Now.AddDays(validToDays)))
            {
                // Re-importing the exported PKCS#12 bytes gives a new certificate with an
                // exportable private key that stays usable after created is disposed.
                return X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pkcs12, ""), "", X509KeyStorageFlags.Exportable);
            }
        }

        internal static string TempFile(string content = null)
        {
            // GetTempFileName already creates an empty file, so with null content the path is
            // returned empty; callers own deleting it.
            string path = Path.GetTempFileName();
            if (content != null) File.WriteAllText(path, content);
            return path;
        }

        internal static XmlDocument Document()
        {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml("<order id=\"7\">\n  <item qty=\"2\">  pencil </item>\n  <note>rush</note>\n</order>");
            return xmlDoc;
        }

        // the signature as a caller reads it back: the Signature element under the root
        internal static SignedCms Signature(XmlDocument xmlDoc)
        {
            // The indexer returns only the first direct child named Signature, or null, which
            // fails the test.
            XmlElement element = xmlDoc.DocumentElement["Signature"];
            Assert.NotNull(element);
            SignedCms signedCms = new SignedCms();
            signedCms.Decode(DSUtility.PEMDecode(element.InnerText));
            return signedCms;
        }
    }
}
