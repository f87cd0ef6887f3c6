/*
 * Signs an XML file from the command line, then checks the result by reading it back. The program
 * loads the PFX, passes the optional timestamp URL to DSCreator.SignXML, and reloads the signed
 * output. It draws that output as a PNG beside it, then decodes the PEM text of the root's
 * Signature element into a SignedCms to print the signer. When a URL was given, it also prints the
 * timestamp time.
 */
using System;
using System.IO;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using DSLibrary;
using DSLibrary.Drawing;

namespace DSLibrary.Example
{
    /// <summary>
    /// A caller's use of DSLibrary: signs an XML file, draws the result and reads the signature back.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // The call is accepted with exactly four arguments, or with six when the fifth is the
            // flag; for example, five arguments, or six with another flag, print usage.
            if (args.Length != 4 && !(args.Length == 6 && args[4] == "--timestamp"))
            {
                Console.Error.WriteLine("usage: example <input.xml> <output.xml> <signer.pfx> <password> [--timestamp <url>]");
                return 1;
            }

            try
            {
                X509Certificate2 signingCert = X509CertificateLoader.LoadPkcs12FromFile(args[2], args[3]);
                // Stays null without the flag; a malformed URL throws here and ends in the catch
                // below.
                Uri timeStampServer = args.Length == 6 ? new Uri(args[5]) : null;
                DSCreator.SignXML(args[0], args[1], signingCert, timeStampServer, FileType.File);

                XmlDocument signedDoc = new XmlDocument();
                signedDoc.Load(args[1]);
                // Example: out/signed.xml gives out/signed.png.
                string picture = Path.ChangeExtension(args[1], ".png");
                new XmlDSPictureRenderer(signedDoc).SavePNG(picture);

                SignedCms signature = new SignedCms();
                // The indexer returns the first child element with that name, or null; a missing
                // Signature element then fails with an exception and exit code 1.
                signature.Decode(DSUtility.PEMDecode(signedDoc.DocumentElement[LibConstants.NODE_SIGNATURE_XMLDIG].InnerText));
                Console.WriteLine("Signed by: {0}", signature.SignerInfos[0].Certificate.Subject);
                if (timeStampServer != null)
                {
                    Console.WriteLine("Timestamped at: {0}", DSTimestamper.GetAndVerifyTimestamp(signature));
                }
                Console.WriteLine("Picture: {0}", picture);
                return 0;
            }
            catch (Exception x)
            {
                // Only the message is printed; every failure exits with 1.
                Console.Error.WriteLine(x.Message);
                return 1;
            }
        }
    }
}
