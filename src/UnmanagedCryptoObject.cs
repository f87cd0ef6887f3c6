/*
 * Keeps SignedCms messages behind IntPtr handles that callers pass around as opaque values. Encode
 * and Decode allocate a GCHandle to a newly decoded message. The calls that take a handle read
 * fields from it or add attributes and certificates to its first signer, and FreeRawMemory
 * releases it. Each handle from Encode or Decode must be freed exactly once: the GCHandle keeps
 * the message alive until then, and freeing twice throws. EncodeCounterSignature and EncodeObject
 * need no handle and only build DER.
 */
using System;
using System.Formats.Asn1;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

namespace DSLibrary
{
    /// <summary>
    /// The message layer under DSTimestamper. A handle is a GCHandle of an opened SignedCms,
    /// which the calls that take the handle read or edit.
    /// </summary>
    internal static class UnmanagedCryptoObject
    {
        private const string CounterSignatureOid = "1.2.840.113549.1.9.6";

        internal enum MessageParameter
        {
            EncryptedDigest,
            EncodedSigner,
            CertificateCount,
            Certificate,
            EncodedMessage
        }

        internal enum StructType
        {
            TimeStampRequest
        }

        internal struct DataBlob
        {
            public int Length;
            public IntPtr Data;
        }

        internal struct TimeStampRequestInfo
        {
            public string TimeStampAlgorithm;
            public string ContentType;
            public DataBlob Content;
            public int AttributeCount;
            public IntPtr Attributes;
        }

        internal static IntPtr Encode(SignedCms message)
        {
            // The message is encoded and decoded again, so the handle refers to a separate object;
            // edits through it do not reach the message passed in.
            return Decode(message.Encode(), message.Detached);
        }

        internal static IntPtr Decode(byte[] encoded, bool detached)
        {
            // For an attached message, Decode replaces this empty content with the encoded one.
            // For a detached message, the empty content stays.
            SignedCms message = new SignedCms(new ContentInfo(new byte[0]), detached);
            message.Decode(encoded);
            return GCHandle.ToIntPtr(GCHandle.Alloc(message));
        }

        internal static byte[] MarshalByteArray(IntPtr handle, MessageParameter parameter)
        {
            // Index 0 only matters for the Certificate parameter.
            return MarshalByteArray(handle, parameter, 0);
        }

        internal static byte[] MarshalByteArray(IntPtr handle, MessageParameter parameter, int index)
        {
            SignedCms message = Open(handle);
            switch (parameter)
            {
                case MessageParameter.EncryptedDigest:
                    // Only the first signer is read; a message with no signers throws here.
                    return message.SignerInfos[0].GetSignature();
                case MessageParameter.EncodedSigner:
                    return FirstEncodedSigner(message.Encode());
                case MessageParameter.CertificateCount:
                    // The count comes back as the int's bytes in the machine's byte order.
                    return BitConverter.GetBytes(message.Certificates.Count);
                case MessageParameter.Certificate:
                    // The index must lie within the message's certificate collection.
                    return message.Certificates[index].RawData;
                default:
                    return message.Encode();
            }
        }

        /// <summary>
        /// Builds an Attribute, SEQUENCE { countersignature OID, SET OF { encodedSigner } }, which
        /// AddUnauthenticatedAttribute can read back. The encodedSigner bytes are written as they
        /// are and must form one encoded value.
        /// </summary>
        internal static byte[] EncodeCounterSignature(byte[] encodedSigner)
        {
            AsnWriter writer = new AsnWriter(AsnEncodingRules.DER);
            using (writer.PushSequence())
            {
                writer.WriteObjectIdentifier(CounterSignatureOid);
                using (writer.PushSetOf())
                {
                    writer.WriteEncodedValue(encodedSigner);
                }
            }
            return writer.Encode();
        }

        internal static void AddUnauthenticatedAttribute(IntPtr handle, byte[] attribute)
        {
            SignedCms message = Open(handle);
            // Reads the layout that EncodeCounterSignature writes. Each value in the SET becomes
            // its own unsigned attribute on the first signer, so a set of two values means two
            // additions.
            AsnReader sequence = new AsnReader(attribute, AsnEncodingRules.DER).ReadSequence();
            Oid type = new Oid(sequence.ReadObjectIdentifier());
            AsnReader values = sequence.ReadSetOf();
            while (values.HasData)
            {
                message.SignerInfos[0].AddUnsignedAttribute(new AsnEncodedData(type, values.ReadEncodedValue().Span));
            }
        }

        internal static void AddCertificate(IntPtr handle, byte[] certificate)
        {
            Open(handle).AddCertificate(X509CertificateLoader.LoadCertificate(certificate));
        }

        internal static void FreeRawMemory(IntPtr handle)
        {
            // A zero handle is ignored, so a handle that was never set can be passed here.
            if (handle != IntPtr.Zero)
            {
                GCHandle.FromIntPtr(handle).Free();
            }
        }

        internal static byte[] EncodeObject(StructType type, TimeStampRequestInfo info)
        {
            byte[] content = new byte[info.Content.Length];
            // Content.Data must point to at least Content.Length readable bytes.
            Marshal.Copy(info.Content.Data, content, 0, content.Length);

            // Writes SEQUENCE { algorithm OID, SEQUENCE { content type OID, [0] EXPLICIT OCTET
            // STRING content } }, the layout the timestamp server's ReadRequest parses.
            AsnWriter writer = new AsnWriter(AsnEncodingRules.DER);
            using (writer.PushSequence())
            {
                writer.WriteObjectIdentifier(info.TimeStampAlgorithm);
                using (writer.PushSequence())
                {
                    writer.WriteObjectIdentifier(info.ContentType);
                    using (writer.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 0, true)))
                    {
                        writer.WriteOctetString(content);
                    }
                }
            }
            return writer.Encode();
        }

        private static SignedCms Open(IntPtr handle)
        {
            return (SignedCms)GCHandle.FromIntPtr(handle).Target;
        }

        // ContentInfo { contentType, [0] SignedData { version, digestAlgorithms, encapContentInfo,
        // [0] certificates OPTIONAL, [1] crls OPTIONAL, signerInfos } }
        private static byte[] FirstEncodedSigner(byte[] encodedMessage)
        {
            // BER rules also accept DER input.
            AsnReader contentInfo = new AsnReader(encodedMessage, AsnEncodingRules.BER).ReadSequence();
            contentInfo.ReadObjectIdentifier();
            AsnReader signedData = contentInfo.ReadSequence(new Asn1Tag(TagClass.ContextSpecific, 0, true)).ReadSequence();
            // Skips version, digestAlgorithms and encapContentInfo, in that order.
            signedData.ReadEncodedValue();
            signedData.ReadEncodedValue();
            signedData.ReadEncodedValue();
            // Skips the optional [0] certificates and [1] crls; the first universal item after
            // them is signerInfos.
            while (signedData.PeekTag().TagClass == TagClass.ContextSpecific)
            {
                signedData.ReadEncodedValue();
            }
            // Takes the first SignerInfo of the set whole; an empty set throws.
            return signedData.ReadSetOf().ReadEncodedValue().ToArray();
        }
    }
}
