/*
 * Runs DSCreator's timestamping against two local timestamp servers. One answers with a content
 * length and the other chunked. Both are started once for the class through an xUnit class fixture
 * and stopped when it is disposed. A stamped signature must carry exactly one countersigner with
 * the server's subject, and that certificate must also be among the message's certificates.
 * DSTimestamper.GetAndVerifyTimestamp must return a local time from the last minute. The failure
 * cases are a check that rejects the server's self-signed chain, a stamp moved onto another
 * signature, and a server that is not listening.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using DSLibrary.Stubs;
using Xunit;

namespace DSLibrary.Tests
{
    public sealed class TimestampServerFixture : IDisposable
    {
        /// <summary>
        /// Each URL gets its own port, so the two servers never share a prefix.
        /// </summary>
        public readonly Uri Url = new Uri(string.Format("http://127.0.0.1:{0}/", FreePort()));
        public readonly Uri ChunkedUrl = new Uri(string.Format("http://127.0.0.1:{0}/", FreePort()));
        private readonly TimestampServer server, chunkedServer;

        public TimestampServerFixture()
        {
            server = new TimestampServer(Url.ToString());
            server.Start();
            chunkedServer = new TimestampServer(ChunkedUrl.ToString(), true);
            chunkedServer.Start();
        }

        public static int FreePort()
        {
            // Binding port 0 makes the system pick a free port. The probe is stopped at once so a
            // server can bind that port afterwards.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public void Dispose()
        {
            server.Stop();
            chunkedServer.Stop();
        }
    }

    public class DSTimestamperTests : IClassFixture<TimestampServerFixture>
    {
        private static readonly X509Certificate2 Signer = TestData.Certificate("Signer");
        private static readonly X509Certificate2 CounterSigner = TestData.Certificate("Counter Signer");
        private readonly Uri server, chunkedServer;

        public DSTimestamperTests(TimestampServerFixture fixture)
        {
            server = fixture.Url;
            chunkedServer = fixture.ChunkedUrl;
        }

        private static SignerInfo Stamp(SignedCms signature)
        {
            // Single throws unless exactly one countersigner has the server's subject, so a
            // missing or doubled stamp fails here.
            return signature.SignerInfos[0].CounterSignerInfos.Cast<SignerInfo>().Single(c => c.Certificate.Subject == "CN=Stand-in Timestamp Server");
        }

        private static void AssertStampedNow(SignedCms signature)
        {
            Assert.Contains(signature.Certificates.Cast<X509Certificate2>(), c => c.Thumbprint == Stamp(signature).Certificate.Thumbprint);
            DateTime time = DSTimestamper.GetAndVerifyTimestamp(signature);
            Assert.Equal(DateTimeKind.Local, time.Kind);
            // The upper bound is read after the call returns, so a stamp made during this test
            // falls inside; the server signs in UTC, and the result is expected to be converted to
            // local time.
            Assert.InRange(time, DateTime.Now.AddMinutes(-1), DateTime.Now);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void SignXML_WithServer_AddsVerifiableStamp(bool answersChunked)
        {
            XmlDocument xmlDoc = TestData.Document();
            // The theory runs once per server, covering answers both with and without a content
            // length.
            DSCreator.SignXML(xmlDoc, Signer, answersChunked ? chunkedServer : server);
            SignedCms signature = TestData.Signature(xmlDoc);
            signature.CheckSignature(true);
            AssertStampedNow(signature);
        }

        [Fact]
        public void SignXML_WithCountersignerAndServer_CarriesBoth()
        {
            XmlDocument xmlDoc = TestData.Document();
            // The countersigner and the timestamp both end up as countersigners of the first
            // signer, so both are checked here.
            DSCreator.SignXML(xmlDoc, Signer, CounterSigner, server);
            SignedCms signature = TestData.Signature(xmlDoc);
            Assert.Contains(signature.SignerInfos[0].CounterSignerInfos.Cast<SignerInfo>(), c => c.Certificate.Thumbprint == CounterSigner.Thumbprint);
            AssertStampedNow(signature);
        }

        [Fact]
        public void SignXML_FileWithServer_WritesStampedXml()
        {
            string input = TestData.TempFile(TestData.Document().OuterXml), output = TestData.TempFile();
            DSCreator.SignXML(input, output, Signer, server, FileType.File);

            XmlDocument written = new XmlDocument();
            written.Load(output);
            AssertStampedNow(TestData.Signature(written));
        }

        [Fact]
        public void GetAndVerifyTimestamp_UntrustedChain_Fails()
        {
            XmlDocument xmlDoc = TestData.Document();
            DSCreator.SignXML(xmlDoc, Signer, server);
            // With the second argument true, the call must fail for this stamp, whose server
            // certificate is self-signed. AssertStampedNow shows the same kind of stamp passing
            // without that argument.
            Assert.Throws<DSVerificationFailedException>(() => DSTimestamper.GetAndVerifyTimestamp(TestData.Signature(xmlDoc), true));
        }

        [Fact]
        public void GetAndVerifyTimestamp_StampOfAnotherSignature_Fails()
        {
            XmlDocument stamped = TestData.Document(), other = TestData.Document();
            // Changing the note gives the other document a different digest, and so a different
            // signature from the stamped one.
            other.DocumentElement["note"].InnerText = "later";
            DSCreator.SignXML(stamped, Signer, server);
            DSCreator.SignXML(other, Signer);

            // the server's countersignature attribute and certificate, moved onto the other signature
            SignedCms stampedSignature = TestData.Signature(stamped), signature = TestData.Signature(other);
            CryptographicAttributeObject counterSignature = stampedSignature.SignerInfos[0].UnsignedAttributes.Cast<CryptographicAttributeObject>().Single(a => a.Oid.Value == "1.2.840.113549.1.9.6");
            signature.SignerInfos[0].AddUnsignedAttribute(counterSignature.Values[0]);
            // With the stamp's certificate present, what remains wrong is that the stamp was made
            // over the other signature.
            signature.AddCertificate(Stamp(stampedSignature).Certificate);

            Assert.Throws<DSVerificationFailedException>(() => DSTimestamper.GetAndVerifyTimestamp(signature));
        }

        [Fact]
        public void SignXML_ServerNotListening_Fails()
        {
            // No server is started on this port, so the request is refused and signing must fail.
            Uri nobody = new Uri(string.Format("http://127.0.0.1:{0}/", TimestampServerFixture.FreePort()));
            Assert.Throws<SigningDSFailedException>(() => DSCreator.SignXML(TestData.Document(), Signer, nobody));
        }
    }
}
