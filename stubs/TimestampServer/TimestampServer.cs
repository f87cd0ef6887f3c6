// Stand-in for a timestamp server, for DSTimestamper's requests on this machine: it answers an
// Authenticode-style time-stamp request (base64 text of its DER) with a PKCS#7 SignedData over
// the request's content, signed at the current time by a self-signed certificate made at start.
// It sends its answer with a content length, or in chunks (no content length) when made chunked.
using System;
using System.Formats.Asn1;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace DSLibrary.Stubs
{
    public class TimestampServer
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly X509Certificate2 certificate;
        private readonly bool chunked;

        public TimestampServer(string prefix, bool chunked = false)
        {
            this.chunked = chunked;
            listener.Prefixes.Add(prefix);
            // Public timestamp services sign with certificates that chain to trusted roots. Here
            // the key and self-signed certificate are made anew for every instance, so a
            // trust-chain check fails for its stamps.
            CertificateRequest request = new CertificateRequest("CN=Stand-in Timestamp Server", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
        }

        public static void Main(string[] args)
        {
            TimestampServer server = new TimestampServer(args[0]);
            server.Start();
            Console.WriteLine("Timestamp server listening on {0}", args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception x) when (x is HttpListenerException || x is ObjectDisposedException)
                {
                    // stopped
                    return;
                }

                byte[] answer;
                try
                {
                    string body = new System.IO.StreamReader(context.Request.InputStream, Encoding.ASCII).ReadToEnd();
                    answer = Encoding.ASCII.GetBytes(Convert.ToBase64String(Sign(ReadRequest(Convert.FromBase64String(body)))));
                    context.Response.StatusCode = 200;
                }
                catch (Exception x) when (x is FormatException || x is AsnContentException || x is CryptographicException)
                {
                    answer = Encoding.ASCII.GetBytes(x.Message);
                    context.Response.StatusCode = 400;
                }

                context.Response.SendChunked = chunked;
                if (!chunked)
                {
                    context.Response.ContentLength64 = answer.Length;
                }
                context.Response.OutputStream.Write(answer, 0, answer.Length);
                context.Response.Close();
            }
        }

        // SEQUENCE { timeStampAlgorithm OID, SEQUENCE { contentType OID, [0] EXPLICIT OCTET STRING } }
        private static byte[] ReadRequest(byte[] der)
        {
            AsnReader request = new AsnReader(der, AsnEncodingRules.DER).ReadSequence();
            request.ReadObjectIdentifier();
            AsnReader content = request.ReadSequence();
            content.ReadObjectIdentifier();
            return content.ReadSequence(new Asn1Tag(TagClass.ContextSpecific, 0, true)).ReadOctetString();
        }

        private byte[] Sign(byte[] content)
        {
            SignedCms message = new SignedCms(new ContentInfo(content), false);
            CmsSigner signer = new CmsSigner(SubjectIdentifierType.IssuerAndSerialNumber, certificate);
            signer.DigestAlgorithm = new Oid("2.16.840.1.101.3.4.2.1");
            signer.IncludeOption = X509IncludeOption.EndCertOnly;
            signer.SignedAttributes.Add(new Pkcs9SigningTime(DateTime.UtcNow));
            message.ComputeSignature(signer, true);
            return message.Encode();
        }
    }
}
