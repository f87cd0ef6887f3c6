/*
 * Tests DSCreator's signing and countersigning, both on documents in memory and through input and
 * output paths. AssertSignedBy is the shared check. It decodes the document's signature and
 * verifies it without validating certificates, and requires its content to equal
 * DSUtility.GetXMLDigest of the same document. It also requires exactly one signer, with the
 * expected certificate and the expected countersigners in order. The file tests load the written
 * output back before checking it, except the picture test, which decodes it as a PNG.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using SkiaSharp;
using Xunit;

namespace DSLibrary.Tests
{
    public class DSCreatorTests
    {
        private static readonly X509Certificate2 Signer = TestData.Certificate("Signer");
        private static readonly X509Certificate2 CounterSigner = TestData.Certificate("Counter Signer");

        private static void AssertSignedBy(XmlDocument xmlDoc, X509Certificate2 signer, params X509Certificate2[] counterSigners)
        {
            SignedCms signedCms = TestData.Signature(xmlDoc);
            signedCms.CheckSignature(true);
            // The digest is computed after signing. It still matches because the digest leaves out
            // the Signature element under the root.
            Assert.Equal(DSUtility.GetXMLDigest(xmlDoc), signedCms.ContentInfo.Content);
            SignerInfo signerInfo = Assert.Single(signedCms.SignerInfos.Cast<SignerInfo>());
            Assert.Equal(signer.Thumbprint, signerInfo.Certificate.Thumbprint);
            // Sequences are compared element by element, so with no countersigners passed, any
            // countersigner on the signature fails the test.
            Assert.Equal(counterSigners.Select(c => c.Thumbprint), signerInfo.CounterSignerInfos.Cast<SignerInfo>().Select(c => c.Certificate.Thumbprint));
        }

        [Fact]
        public void SignXML_AddsSignatureElementOverDigest()
        {
            XmlDocument xmlDoc = TestData.Document();
            DSCreator.SignXML(xmlDoc, Signer);
            // GetElementsByTagName searches every descendant, so a second Signature element at any
            // depth would make the count 2.
            Assert.Equal(1, xmlDoc.DocumentElement.GetElementsByTagName("Signature").Count);
            AssertSignedBy(xmlDoc, Signer);
        }

        [Fact]
        public void SignXML_WithCountersignCert_Countersigns()
        {
            XmlDocument xmlDoc = TestData.Document();
            DSCreator.SignXML(xmlDoc, Signer, CounterSigner);
            AssertSignedBy(xmlDoc, Signer, CounterSigner);
        }

        [Fact]
        public void SignXML_FileType_File_WritesSignedXml()
        {
            string input = TestData.TempFile(TestData.Document().OuterXml), output = TestData.TempFile();
            DSCreator.SignXML(input, output, Signer, FileType.File);

            XmlDocument written = new XmlDocument();
            written.Load(output);
            AssertSignedBy(written, Signer);
        }

        [Fact]
        public void SignXML_FileType_Picture_WritesPng()
        {
            string input = TestData.TempFile(TestData.Document().OuterXml), output = TestData.TempFile();
            DSCreator.SignXML(input, output, Signer, FileType.Picture);

            using (SKBitmap picture = SKBitmap.Decode(output))
            {
                Assert.NotNull(picture);
                // The renderer paints text in black on white, so at least one exactly black pixel
                // shows that text was drawn.
                Assert.Contains(picture.Pixels, pixel => pixel == SKColors.Black);
            }
        }

        [Fact]
        public void SignXML_MissingInputFile_NamesPath()
        {
            string missing = Path.Combine(Path.GetTempPath(), "no-such-input.xml");
            SigningDSFailedException x = Assert.Throws<SigningDSFailedException>(() => DSCreator.SignXML(missing, TestData.TempFile(), Signer, FileType.File));
            // The exception message must include the missing path.
            Assert.Contains(missing, x.Message);
        }

        [Fact]
        public void CounterSignXML_AddsCountersignature()
        {
            XmlDocument xmlDoc = TestData.Document();
            DSCreator.SignXML(xmlDoc, Signer);
            // Countersigning as a separate later step must reach the same state as signing with a
            // countersigner in one call.
            DSCreator.CounterSignXML(xmlDoc, CounterSigner);
            AssertSignedBy(xmlDoc, Signer, CounterSigner);
        }

        [Fact]
        public void CounterSignXML_SignedFile_WritesCountersignedXml()
        {
            XmlDocument xmlDoc = TestData.Document();
            DSCreator.SignXML(xmlDoc, Signer);
            string input = TestData.TempFile(xmlDoc.OuterXml), output = TestData.TempFile();
            DSCreator.CounterSignXML(input, output, CounterSigner, FileType.File);

            XmlDocument written = new XmlDocument();
            written.Load(output);
            AssertSignedBy(written, Signer, CounterSigner);
        }

        [Fact]
        public void CounterSignXML_UnsignedDocument_Fails()
        {
            SigningDSFailedException x = Assert.Throws<SigningDSFailedException>(() => DSCreator.CounterSignXML(TestData.Document(), CounterSigner));
            // The message is matched as a substring only.
            Assert.Contains("No signatures found", x.Message);
        }
    }
}
