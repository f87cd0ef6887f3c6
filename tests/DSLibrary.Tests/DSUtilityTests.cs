/*
 * Tests DSUtility's helpers: the normalization of the XML digest, the PEM round trip and the
 * failure without a marker, and DER decoding of UTF8String with short and long lengths. It also
 * tests the hex SHA-1 digest of a file and certificate lookups in the current user's My store.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using Xunit;

namespace DSLibrary.Tests
{
    public class DSUtilityTests
    {
        private static byte[] Digest(string xml)
        {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(xml);
            return DSUtility.GetXMLDigest(xmlDoc);
        }

        [Fact]
        public void GetXMLDigest_IgnoresWhitespaceAndRootSignature()
        {
            byte[] digest = Digest("<a><b x=\"1\">text</b></a>");
            // Per these asserts, the digest ignores whitespace between elements, whitespace around
            // attribute values and text, and a Signature element directly under the root.
            Assert.Equal(digest, Digest("<a>\n  <b x=\" 1 \">  text </b>\n  <Signature>anything</Signature>\n</a>"));
            Assert.NotEqual(digest, Digest("<a><b x=\"1\">texts</b></a>"));
            // A Signature element deeper than the root's children is still digested, so here the
            // digests differ.
            Assert.NotEqual(digest, Digest("<a><b x=\"1\">text<Signature/></b></a>"));
            // Text in CDATA sections and expanded entity text are both digested, so a change from
            // 30 to 300 shows in each.
            Assert.NotEqual(Digest("<a><![CDATA[30 days]]></a>"), Digest("<a><![CDATA[300 days]]></a>"));
            Assert.NotEqual(Digest("<!DOCTYPE a [<!ENTITY e \"30 days\">]><a>&e;</a>"), Digest("<!DOCTYPE a [<!ENTITY e \"300 days\">]><a>&e;</a>"));
        }

        [Fact]
        public void PEMEncode_RoundTripsThroughPEMDecode()
        {
            // Data covering every byte value from 0 through 199.
            byte[] data = Enumerable.Range(0, 200).Select(i => (byte)i).ToArray();
            string pem = DSUtility.PEMEncode(data);
            // The marker is followed by Environment.NewLine, so the expected text depends on the
            // platform's line end.
            Assert.StartsWith(DSConstants.BEGIN_CERTIFICATE_MARKER + Environment.NewLine, pem);
            Assert.Equal(data, DSUtility.PEMDecode(pem));
        }

        [Fact]
        public void PEMDecode_WithoutMarker_Fails()
        {
            // Plain base64 with no armor lines must throw.
            Assert.Throws<DSVerificationFailedException>(() => DSUtility.PEMDecode(Convert.ToBase64String(new byte[10])));
        }

        [Fact]
        public void Utf8DerDecode_ReadsLengthFormsAndRejectsOtherTags()
        {
            // Tag 12 is UTF8String. The length is 6 because é takes two UTF-8 bytes: h, é, é, l,
            // l, o.
            Assert.Equal("héllo", DSUtility.Utf8DerDecode(new byte[] { 12, 6 }.Concat(Encoding.UTF8.GetBytes("héllo")).ToArray()));
            string text = new string('n', 300);
            // 0x82 means two length bytes follow; 0x01 0x2C is 300, the byte count of the 300
            // ASCII letters.
            Assert.Equal(text, DSUtility.Utf8DerDecode(new byte[] { 12, 0x82, 0x01, 0x2C }.Concat(Encoding.UTF8.GetBytes(text)).ToArray()));
            // Tag 22 is IA5String, and a string with another tag decodes to an empty string, not
            // an exception.
            Assert.Equal("", DSUtility.Utf8DerDecode(new byte[] { 22, 2, (byte)'h', (byte)'i' }));
        }

        [Fact]
        public void GetRPKDigest_IsSha1HexOfFile()
        {
            string path = Path.GetTempFileName();
            byte[] content = Encoding.ASCII.GetBytes("package contents");
            File.WriteAllBytes(path, content);
            // Convert.ToHexString gives upper-case hex, so the digest must be upper case as well.
            Assert.Equal(Convert.ToHexString(SHA1.HashData(content)), DSUtility.GetRPKDigest(path));
        }

        [Fact]
        public void StoreLookups_FindValidCertificateWithKey_NotExpiredOne()
        {
            X509Certificate2 valid = TestData.Certificate("Store Valid");
            // The lookups below must skip this second certificate.
            X509Certificate2 expired = TestData.Certificate("Store Expired", -30, -1);
            using (X509Store store = new X509Store("My", StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                store.Add(valid);
                store.Add(expired);
                try
                {
                    // The ?. makes a null result compare as null against the thumbprint, failing
                    // the assert instead of throwing.
                    Assert.Equal(valid.Thumbprint, DSUtility.GetCertificateFromStore("My", valid.Thumbprint)?.Thumbprint);
                    Assert.Null(DSUtility.GetCertificateFromStore("My", expired.Thumbprint));

                    string[] found = DSUtility.GetSigningCertificatesFromStore().Select(c => c.Thumbprint).ToArray();
                    Assert.Contains(valid.Thumbprint, found);
                    Assert.DoesNotContain(expired.Thumbprint, found);
                }
                finally
                {
                    // Runs even when an assert fails, so neither certificate stays in the user's
                    // store.
                    store.Remove(valid);
                    store.Remove(expired);
                }
            }
        }
    }
}
