using System;
using System.Linq;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Pkcs;
using System.Xml;

namespace DSLibrary
{
    /// <summary>
    /// This is a library for Digital Signatures
    /// </summary>
    public static class DSUtility
    {
        //////////////////////////////////////////////////////////////////////////////
        /// Certificates
        //////////////////////////////////////////////////////////////////////////////

        /// <summary>
        /// Get the signing certificates from the MY user store.
        /// </summary>
        /// <returns>Certificates</returns>
        public static X509Certificate2[] GetSigningCertificatesFromStore()
        {
            return GetSigningCertificatesFromStore("My", false);
        }

        /// <summary>
        /// Get a certificate from a user or computer store.
        /// </summary>
        /// <param name="storeName"></param>
        /// <param name="thumbPrint"></param>
        /// <returns>A certificate</returns>
        public static X509Certificate2 GetCertificateFromStore(string storeName, string thumbPrint)
        {
            // With no location given, this opens the current user's store.
            X509Store userStore = new X509Store(storeName);
            try
            {
                userStore.Open(OpenFlags.ReadOnly);
                // Thumbprints are compared exactly and X509Certificate2.Thumbprint is uppercase
                // hex, so a lowercase or spaced thumbprint never matches. Only the first match is
                // returned.
                X509Certificate2[] certificateArray = userStore.Certificates.OfType<X509Certificate2>()
                    .Where(x => x.HasPrivateKey == true && x.Thumbprint == thumbPrint
                                && IsCertificateValidForDate(x))
                    .ToArray();

                if (certificateArray.Length > 0)
                {
                    return certificateArray[0];
                }
            }
            finally
            {
                userStore.Close();
            }

            return null;
        }

        /// <summary>
        /// Get the signing certificates from a particular store.
        /// </summary>
        /// <param name="storeName">Store type</param>
        /// <param name="useMachineStore">If true, use the computer store</param>
        /// <returns>Array of eligible certificates</returns>
        public static X509Certificate2[] GetSigningCertificatesFromStore(string storeName, bool useMachineStore)
        {
            X509Store store = null;
            X509Certificate2[] certificateArray = new X509Certificate2[0];
            try
            {
                store = new X509Store(storeName, useMachineStore ? StoreLocation.LocalMachine : StoreLocation.CurrentUser);
                // OpenExistingOnly makes a missing store throw instead of being created.
                store.Open(OpenFlags.ReadOnly | OpenFlags.OpenExistingOnly);
                certificateArray = store.Certificates.OfType<X509Certificate2>()
                    .Where(x => x.HasPrivateKey == true && IsCertificateValidForDate(x))
                    .ToArray();
            }
            finally
            {
                // The store is null if its constructor threw, so Close is only called on a created
                // store.
                if (store != null)
                {
                    store.Close();
                }
            }
            return certificateArray;
        }

        //////////////////////////////////////////////////////////////////////////////
        /// XML Signatures
        //////////////////////////////////////////////////////////////////////////////

        /// <summary>
        /// Get the digest for an xml document.
        /// </summary>
        /// <param name="xmlData">the xml document</param>
        /// <returns>the digest</returns>
        public static byte[] GetXMLDigest(XmlDocument xmlData)
        {
            // The digest is SHA-1 over the UTF-8 bytes of the text built by write, always 20 bytes
            // long.
            var builder = new StringBuilder();
            write(xmlData.DocumentElement, builder);

            var sha1 = SHA1.Create();
            sha1.Initialize();
            return sha1.ComputeHash(Encoding.UTF8.GetBytes(builder.ToString()));
        }

        /// <summary>
        /// Write an xml document into a string for signature processing purposes
        /// </summary>
        /// <param name="node">a document node</param>
        /// <param name="builder">a string builder to be used over recursive calls</param>
        private static void write(XmlNode node, StringBuilder builder)
        {
            // Node types without a case, such as comments, processing instructions and whitespace
            // nodes, add nothing to the digest.
            switch (node.NodeType)
            {
                case XmlNodeType.XmlDeclaration:
                    // don't write
                    break;
                case XmlNodeType.Text:
                case XmlNodeType.CDATA:
                    // Text is trimmed, so leading or trailing whitespace around text does not
                    // change the digest.
                    builder.Append(node.Value.Trim());
                    break;
                case XmlNodeType.EntityReference:
                    foreach (XmlNode c in node.ChildNodes)
                    {
                        write(c, builder);
                    }
                    break;
                case XmlNodeType.Element:
                    // A Signature element directly under the root is left out, so the digest
                    // covers the document without its own signature. A Signature at any deeper
                    // level is still included.
                    if (node.Name == "Signature" && node.ParentNode.Equals(node.OwnerDocument.DocumentElement))
                    {
                        break;
                    }

                    // The root element's name and attributes are never written; only its content
                    // is. Renaming the root or changing its attributes keeps the same digest.
                    if (!node.Equals(node.OwnerDocument.DocumentElement))
                    {
                        builder.Append(node.Name);

                        foreach (XmlNode c in node.Attributes)
                        {
                            write(c, builder);
                        }
                    }

                    foreach (XmlNode c in node.ChildNodes)
                    {
                        write(c, builder);
                    }

                    break;
                case XmlNodeType.Attribute:
                    // Names and values are appended with no separator, so the output does not mark
                    // where one ends and the next begins.
                    builder.AppendFormat("{0}{1}", node.Name, node.Value.Trim());
                    break;
            }
        }

        /// <summary>
        /// Get the digest for an RPK file.
        /// </summary>
        /// <param name="rpkFilePath">the RPK file path</param>
        /// <returns>the digest</returns>
        public static string GetRPKDigest(string rpkFilePath)
        {
            byte[] digest = null;

            // FileShare.Read lets other readers open the file while it is hashed, but blocks
            // writers.
            using (FileStream fetcher = new FileStream(rpkFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                var sha1 = SHA1.Create();
                sha1.Initialize();
                digest = sha1.ComputeHash(fetcher);
            }

            return AsHexString(digest);
        }

        //////////////////////////////////////////////////////////////////////////////
        /// PEM Encoding and Decoding
        //////////////////////////////////////////////////////////////////////////////

        /// <summary>
        /// PEM-encode a buffer.
        /// </summary>
        /// <param name="pkcs7">the array to be encoded</param>
        /// <returns>the PEM-encoded string</returns>
        public static string PEMEncode(byte[] pkcs7)
        {
            String base64String = Convert.ToBase64String(pkcs7);

            StringBuilder builder = new StringBuilder();
            builder.AppendLine(DSConstants.BEGIN_CERTIFICATE_MARKER);

            int i = 0;
            for (int j = 0; j < base64String.Length; j++)
            {
                char c = base64String[j];
                builder.Append(c);
                i++;
                // Base64 output is split into lines of 64 characters. For example, 100 characters
                // become one line of 64 and one of 36.
                if (i == 64)
                {
                    builder.AppendLine();
                    i = 0;
                }
            }

            // This skips the extra newline when the last line was exactly 64 characters and
            // already ended with one, so the end marker always starts its own line.
            if (builder[builder.Length - 1] != '\n')
            {
                builder.AppendLine();
            }

            builder.Append(DSConstants.END_CERTIFICATE_MARKER);

            return builder.ToString();
        }

        /// <summary>
        /// PEM-decode a string
        /// </summary>
        /// <param name="pemData">the string to be decoded</param>
        /// <returns>the decoded byte array</returns>
        public static byte[] PEMDecode(String pemData)
        {
            StringBuilder builder = null;

            StringReader textReader = new StringReader(pemData);

            builder = new StringBuilder();

            String line = textReader.ReadLine();

            // The begin marker must appear on the first line; any leading text or blank line is
            // rejected.
            if (line == null || !line.Contains(DSConstants.BEGIN_CERTIFICATE_MARKER))
            {
                throw new DSVerificationFailedException("This does not seem to be a PEM-encoded certificate!");
            }

            bool isInCert = true;

            while (isInCert)
            {
                line = textReader.ReadLine();
                // Reading stops at the end marker or at the end of input, so a missing end marker
                // is accepted. Text after the end marker is ignored.
                if (line == null || line.Contains(DSConstants.END_CERTIFICATE_MARKER))
                {
                    isInCert = false;
                }
                else
                {
                    builder.Append(line);
                }
            }

            // The joined lines must form valid Base64, or Convert.FromBase64String throws.
            return Convert.FromBase64String(builder.ToString());
        }

        //////////////////////////////////////////////////////////////////////////////
        /// DER Routines
        //////////////////////////////////////////////////////////////////////////////

        /// <summary>
        /// Decode a DER UTF8String value.
        /// </summary>
        /// <param name="input">byte array to be decoded</param>
        /// <returns>a string result</returns>
        public static string Utf8DerDecode(byte[] input)
        {
            Int32 length = input.Length;
            if (length < 2)
            {
                return String.Empty;
            }

            Int32 dataLength = 0;
            Int32 dataOffset = 0;
            byte tag = input[0];

            // DER UTF8String tag
            if (tag == 12)
            {
                // If the high bit of the second byte is clear, that byte is the length itself. For
                // example, 0C 05 gives 5 bytes of data starting at offset 2.
                if ((input[1] & 128) == 0)
                {
                    // short form length
                    dataLength = input[1];
                    dataOffset = 2;
                }
                else
                {
                    // long form length
                    int lengthOfLength = input[1] & 127;
                    // In long form the low 7 bits give the number of length bytes, read
                    // big-endian. For example, 0C 82 01 2C gives 2 length bytes, a length of 300
                    // and a data offset of 4.
                    dataOffset = lengthOfLength + 2;
                    if (lengthOfLength > 4)
                    {
                        throw new ArgumentOutOfRangeException("Does not decode large lengths.");
                    }

                    for (int i = 0; i < lengthOfLength; i++)
                    {
                        dataLength = (dataLength << 8) + input[i + 2];
                    }
                }

                // limit the length to the available data
                dataLength = Math.Min(dataLength, input.Length - dataOffset);
                // Any tag other than 12, or input shorter than 2 bytes, yields an empty string
                // rather than an error.
                return Encoding.UTF8.GetString(input, dataOffset, dataLength);
            }

            // return empty string
            return String.Empty;
        }

        //////////////////////////////////////////////////////////////////////////////
        /// Utilities
        //////////////////////////////////////////////////////////////////////////////

        /// <summary>
        /// Compare two byte arrays
        /// </summary>
        /// <param name="a">the first byte array to be compared</param>
        /// <param name="b">the second byte array to be compared</param>
        /// <returns>true if they have the same length and the same content</returns>
        public static bool CompareBytes(byte[] a, byte[] b)
        {
            if (a.LongLength != b.LongLength)
            {
                return false;
            }

            for (long i = 0; i < a.LongLength; i++)
            {
                if (a[i] != b[i])
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Render a byte array as a hex string, except without any spaces in between.
        /// </summary>
        /// <param name="bytes">a byte array</param>
        /// <returns>a hex string</returns>
        public static string AsHexString(this byte[] bytes)
        {
            // Each byte becomes two uppercase hex digits. For example, { 0x0A, 0xFF } gives
            // "0AFF", and a SHA-1 digest gives 40 characters.
            return string.Join("", bytes.Select(x => x.ToString("X2")).ToArray());
        }

        /// <summary>
        /// Check if the certificate is valid for the moment.
        /// </summary>
        /// <param name="cert">the certificate to check</param>
        /// <returns></returns>
        private static bool IsCertificateValidForDate(X509Certificate2 cert)
        {
            // Local time is compared with NotBefore and NotAfter, which X509Certificate2 reports
            // in local time. Both bounds are inclusive.
            DateTime now = DateTime.Now;

            if (cert.HasPrivateKey)
            {
                DateTime certStart = cert.NotBefore;
                if (now.CompareTo(certStart) < 0)
                {
                    return false;
                }

                DateTime certEnd = cert.NotAfter;
                if (now.CompareTo(certEnd) > 0)
                {
                    return false;
                }

                return true;
            }

            // A certificate without a private key is never treated as valid.
            return false;
        }
    }
}
