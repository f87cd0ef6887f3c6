/*
 * Adds a countersignature from a remote timestamp server to an existing CMS signed message, and
 * later reads that countersignature back and checks it. Timestamp opens the message as an
 * unmanaged handle through UnmanagedCryptoObject and builds a request from the signer's encrypted
 * digest. It posts the request as base64 over HTTP and decodes the reply. It then attaches the
 * server's signer info as a countersignature, copies the server's certificates, and re-decodes the
 * result into a new SignedCms. GetAndVerifyTimestamp finds the countersigner that has a
 * signing-time attribute, checks its signature, rehashes the encrypted digest, compares that hash
 * with the message-digest attribute and returns the signing time.
 */
using System;
using System.Linq;
using System.Text;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography;
using System.IO;
using System.Reflection;

namespace DSLibrary
{
    public class DSTimestamper
    {
        /// <summary>
        /// Read only when a request is sent, so changing TimestampServerUrl between Timestamp calls
        /// redirects later requests.
        /// </summary>
        private Uri tURL;
        public Uri TimestampServerUrl
        {
            get { return tURL; }
            set { tURL = value; }
        }
        
        public DSTimestamper(Uri timeStampServer)
        {
            TimestampServerUrl = timeStampServer;
        }

        /// <summary>
        /// The returned SignedCms is built from the input's ContentInfo and Detached flag and then
        /// decoded from the updated unmanaged message, so it carries the countersignature and the
        /// copied certificates; any exception propagates after both handles are freed.
        /// </summary>
        public SignedCms Timestamp(SignedCms inputMessage)
        {
            // placeholders for managed byte arrays
            byte[] requestData = null, responseData = null, signerData = null, attributeData = null;

            // number of certificates in the response and the current one
            int certCount = 0, certIndex = 0;

            // the unmanaged message handles
            IntPtr message = IntPtr.Zero;
            IntPtr response = IntPtr.Zero;

            // the timestamped message to return
            SignedCms timeStampCms = null;

            // The request must be built from the message before the countersignature attribute is
            // added, because CreateTimestampRequest reads the signer's encrypted digest from that
            // same handle.
            try
            {
                // open the message to be timestamped
                message = UnmanagedCryptoObject.Encode(inputMessage);

                // build the request for the timestamp server from the signature
                requestData = CreateTimestampRequest(message);

                // submit the request and get the decoded response
                responseData = GetTimestampInfo(requestData);

                // open the response returned by the timestamp server
                response = UnmanagedCryptoObject.Decode(responseData, false);

                // the signer info of the timestamp server becomes the countersignature
                signerData = UnmanagedCryptoObject.MarshalByteArray(response, UnmanagedCryptoObject.MessageParameter.EncodedSigner);
                // The countersignature goes in as an unauthenticated attribute, so the signer's
                // signed attributes, and with them its existing signature, are left unchanged.
                attributeData = UnmanagedCryptoObject.EncodeCounterSignature(signerData);
                UnmanagedCryptoObject.AddUnauthenticatedAttribute(message, attributeData);

                // copy the certificates of the timestamp server into the message
                certCount = BitConverter.ToInt32(UnmanagedCryptoObject.MarshalByteArray(response, UnmanagedCryptoObject.MessageParameter.CertificateCount), 0);

                for (certIndex = 0; certIndex < certCount; certIndex += 1)
                {
                    byte[] certData = UnmanagedCryptoObject.MarshalByteArray(response, UnmanagedCryptoObject.MessageParameter.Certificate, certIndex);
                    UnmanagedCryptoObject.AddCertificate(message, certData);
                }

                // get the DER-encoded timestamped message
                byte[] encodedMessage = UnmanagedCryptoObject.MarshalByteArray(message, UnmanagedCryptoObject.MessageParameter.EncodedMessage);

                // create our return value from the original signed message
                timeStampCms = new SignedCms(inputMessage.ContentInfo, inputMessage.Detached);

                // Decode replaces the object's state with the encoded bytes; for a detached
                // message the ContentInfo passed to the constructor is what supplies the content,
                // which the encoding does not carry.
                timeStampCms.Decode(encodedMessage);
            }
            finally
            {
                // free the unmanaged message handles
                UnmanagedCryptoObject.FreeRawMemory(response);
                // Either handle may still be IntPtr.Zero if an earlier step threw, and both are
                // passed to FreeRawMemory regardless.
                UnmanagedCryptoObject.FreeRawMemory(message);
            }

            // the final response
            return timeStampCms;
        }
        /// <summary>
        /// Builds the encoded timestamp request around the signer's encrypted digest and returns it
        /// as ASCII bytes of its base64 text, the form GetTimestampInfo posts.
        /// </summary>
        private byte[] CreateTimestampRequest(IntPtr message)
        {
            UnmanagedCryptoObject.TimeStampRequestInfo requestInfo;
            GCHandle digestHandle = default(GCHandle);
            byte[] encodedRequest = new byte[0];

            try
            {
                // the encrypted digest of the signer is what gets timestamped
                byte[] encryptedDigest = UnmanagedCryptoObject.MarshalByteArray(message, UnmanagedCryptoObject.MessageParameter.EncryptedDigest);

                // Pinned so that the address stored in requestInfo.Content.Data stays valid while
                // EncodeObject reads the structure; the finally block releases the pin.
                digestHandle = GCHandle.Alloc(encryptedDigest, GCHandleType.Pinned);

                requestInfo = new UnmanagedCryptoObject.TimeStampRequestInfo();
                requestInfo.TimeStampAlgorithm = PkcsConstants.TimestampAlgorithm;
                requestInfo.ContentType = PkcsConstants.DataContentType;
                requestInfo.Content.Length = encryptedDigest.Length;
                requestInfo.Content.Data = digestHandle.AddrOfPinnedObject();
                // The request carries no extra attributes: the count is zero and the pointer is
                // null.
                requestInfo.AttributeCount = 0;
                requestInfo.Attributes = IntPtr.Zero;

                encodedRequest = UnmanagedCryptoObject.EncodeObject(UnmanagedCryptoObject.StructType.TimeStampRequest, requestInfo);
            }
            finally
            {
                if (digestHandle.IsAllocated)
                {
                    digestHandle.Free();
                }
            }

            // the request is sent as base64 text
            return Encoding.ASCII.GetBytes(Convert.ToBase64String(encodedRequest));
        }
        /// <summary>
        /// Posts the request, reads the whole body and base64-decodes it. Errors raised after the
        /// request body has been sent are rethrown as CryptographicException with one of four
        /// messages.
        /// </summary>
        private byte[] GetTimestampInfo(byte[] requestData)
        {
            // buffer for the response
            byte[] responseData = new byte[0];

            // The assembly name becomes the User-Agent; GetEntryAssembly returns null when there
            // is no managed entry point, so the executing assembly is used instead.
            Assembly asm = Assembly.GetEntryAssembly();

            if (asm == null)
            {
                asm = Assembly.GetExecutingAssembly();
            }

            // set up our request
            HttpWebRequest tsaRequest = WebRequest.Create(this.TimestampServerUrl) as HttpWebRequest;

            if (tsaRequest.Proxy != null)
            {
                tsaRequest.Proxy.Credentials = CredentialCache.DefaultCredentials;
            }

            tsaRequest.ContentType = PkcsConstants.ContentType;
            tsaRequest.Headers.Add(PkcsConstants.AcceptHeader);
            tsaRequest.UseDefaultCredentials = true;
            tsaRequest.Method = PkcsConstants.AuthMethod;
            tsaRequest.UserAgent = asm.GetName().Name;
            tsaRequest.ContentLength = requestData.Length;

            // Sending the body happens outside the try, so a failure while connecting or writing
            // reaches the caller unwrapped.
            Stream requestStream = tsaRequest.GetRequestStream();

            requestStream.Write(requestData, 0, requestData.Length);
            requestStream.Close();

            try
            {

                HttpWebResponse tsaResponse = tsaRequest.GetResponse() as HttpWebResponse;

                // The exception thrown here is caught by the general catch below and rewrapped
                // using Error143.
                if (tsaResponse.StatusCode != HttpStatusCode.OK)
                {
                    throw new Exception(string.Format(PkcsConstants.Error140, tsaResponse.StatusCode));
                }

                Stream responseStream = tsaResponse.GetResponseStream();

                int len = 0;

                // ContentLength is -1 when the server sends none (chunked encoding): the buffer then grows
                responseData = new byte[Math.Max(tsaResponse.ContentLength, 0)];

                int read = 0;

                // With ContentLength 100 the buffer is 100 bytes and is never resized; once it is
                // full, Read is asked for 0 bytes, returns 0, and the loop ends. With
                // ContentLength -1 the buffer starts empty and grows by 4096 each time it fills.
                do
                {
                    if (len == responseData.Length && tsaResponse.ContentLength < 0)
                    {
                        Array.Resize(ref responseData, len + 4096);
                    }
                    read = responseStream.Read(responseData, len, responseData.Length - len);
                    len += read;
                } while (read > 0);

                // Trims the buffer to the bytes actually read, which matters after growth in
                // 4096-byte steps.
                Array.Resize(ref responseData, len);

                responseStream.Close();

                string base64 = Encoding.ASCII.GetString(responseData);
                // Malformed base64 raises FormatException, which is handled below.
                return Convert.FromBase64String(base64);
            }
            catch (WebException we)
            {
                // Response is null when no HTTP reply arrived, and the message then uses an empty
                // description.
                HttpWebResponse tsaResponse = we.Response as HttpWebResponse;

                throw new CryptographicException(string.Format(PkcsConstants.Error141, (tsaResponse != null ? tsaResponse.StatusDescription : string.Empty)), we);
            }
            catch (FormatException)
            {
                // The received text is put into the message so the caller can see what the server
                // returned.
                throw new CryptographicException(string.Format(PkcsConstants.Error142, Encoding.ASCII.GetString(responseData)));
            }
            catch (Exception e)
            {
                throw new CryptographicException(string.Format(PkcsConstants.Error143, e.Message), e);
            }
        }
        /// <summary>
        /// Same check as the two-argument overload with certificate-chain validation turned off.
        /// </summary>
        public static DateTime GetAndVerifyTimestamp(SignedCms inputMessage)
        {
            return GetAndVerifyTimestamp(inputMessage, false);
        }

        /// <summary>
        /// Returns DateTime.Now if the first signer has no countersigner with a signing-time
        /// attribute. An empty SignerInfos collection throws before the try, so that exception is
        /// not wrapped.
        /// </summary>
        public static DateTime GetAndVerifyTimestamp(SignedCms inputMessage, bool validateCertificateChain)
        {
            DateTime ret = DateTime.Now; 

            // If the countersigner info is not present, the stamp doesn't exist
            SignerInfo dsStamp = inputMessage.SignerInfos[0].CounterSignerInfos.Cast<SignerInfo>().FirstOrDefault(IsCertificateTimestamp);

            if (dsStamp != null)
            {
                // Any failure inside, including a hash mismatch or a missing attribute value,
                // surfaces as DSVerificationFailedException.
                try
                {
                    // Verify the signature of the countersigner, and its certificate
                    // chain only when asked for
                    dsStamp.CheckSignature(validateCertificateChain == false);

                    // Verify the counter signature information

                    // Get the message digest hash
                    Pkcs9MessageDigest messageDigest = dsStamp.SignedAttributes.Cast<CryptographicAttributeObject>().Where(IsMessageDigest).Select(AsMessageDigest).FirstOrDefault();

                    // Hash the message
                    IntPtr memAddress = IntPtr.Zero;
                    // Re-encodes the message to read the same encrypted digest that
                    // CreateTimestampRequest placed in the request; this digest is what the
                    // countersigner's message-digest attribute must match.
                    byte[] contentHashed = new byte[0];

                    try
                    {
                        memAddress = UnmanagedCryptoObject.Encode(inputMessage);
                        contentHashed = UnmanagedCryptoObject.MarshalByteArray(memAddress, UnmanagedCryptoObject.MessageParameter.EncryptedDigest);
                    }
                    finally
                    {
                        UnmanagedCryptoObject.FreeRawMemory(memAddress);
                    }

                    // The countersigner's own digest algorithm, looked up by friendly name, is
                    // used to recompute the hash; Create returns null for an unknown name, and the
                    // null then fails inside this try.
                    HashAlgorithm hasher = HashAlgorithm.Create(dsStamp.DigestAlgorithm.FriendlyName);

                    try
                    {
                        hasher.Initialize();

                        byte[] contentComputedHash = hasher.ComputeHash(contentHashed);

                        // Compare the hashes
                        if (DSUtility.CompareBytes(contentComputedHash, messageDigest.MessageDigest) == false)
                        {
                            // A mismatch means the countersignature does not cover this signature.
                            throw new InvalidDataException(PkcsConstants.Error105);
                        }
                    }
                    finally
                    {
                        if (hasher != null)
                        {
                            hasher.Dispose();
                        }
                    }

                    // Extract the signing time from the countersigner info
                    Pkcs9SigningTime signingInfo = dsStamp.SignedAttributes.Cast<CryptographicAttributeObject>().Where(IsSigningTime).Select(AsSigningTime).FirstOrDefault();

                    // The signing time is returned converted to local time.
                    ret = signingInfo.SigningTime.ToLocalTime();
                }
                catch (Exception e)
                {
                    throw new DSVerificationFailedException(e.Message, e);
                }
            }

            return ret;
        }
        /// <summary>
        /// Picks out a countersigner that carries a signing-time attribute; GetAndVerifyTimestamp
        /// treats such a countersigner as the timestamp.
        /// </summary>
        private static bool IsCertificateTimestamp(SignerInfo signerInfo)
        {
            return signerInfo.SignedAttributes.Cast<CryptographicAttributeObject>().Any(IsCertificateTimestamp);
        }
        /// <summary>
        /// Same OID test as IsSigningTime.
        /// </summary>
        private static bool IsCertificateTimestamp(CryptographicAttributeObject cao)
        {
            return cao.Oid.Value == PkcsConstants.SigningTimeOid;
        }
        /// <summary>
        /// Returns null when the attribute holds no value of this type; the later digest comparison
        /// then fails and is wrapped.
        /// </summary>
        private static Pkcs9MessageDigest AsMessageDigest(CryptographicAttributeObject cao)
        {
            return cao.Values.OfType<Pkcs9MessageDigest>().FirstOrDefault();
        }
        private static bool IsMessageDigest(CryptographicAttributeObject cao)
        {
            return cao.Oid.Value == PkcsConstants.MessageDigestOid;
        }
        private static Pkcs9SigningTime AsSigningTime(CryptographicAttributeObject cao)
        {
            return cao.Values.OfType<Pkcs9SigningTime>().FirstOrDefault();
        }
        private static bool IsSigningTime(CryptographicAttributeObject cao)
        {
            return cao.Oid.Value == PkcsConstants.SigningTimeOid;
        }

    }
}
