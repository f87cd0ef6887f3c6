/*
 * Object identifiers, HTTP request settings and error texts for timestamping. The texts containing
 * {0} are format strings that take one argument, such as a status code or a failure message.
 */
namespace DSLibrary
{
    public static class PkcsConstants
    {
        // Authenticode time-stamp request
        public const string TimestampAlgorithm = "1.3.6.1.4.1.311.3.2.1";
        public const string DataContentType = "1.2.840.113549.1.7.1";
        public const string SigningTimeOid = "1.2.840.113549.1.9.5";
        public const string MessageDigestOid = "1.2.840.113549.1.9.4";

        public const string ContentType = "application/octet-stream";
        /// <summary>
        /// Holds a whole header line, name included, unlike ContentType, which is a bare media
        /// type.
        /// </summary>
        public const string AcceptHeader = "Accept: application/octet-stream";
        public const string AuthMethod = "POST";

        public const string Error105 = "The timestamp does not match the signature.";
        public const string Error140 = "The timestamp server answered with status {0}.";
        public const string Error141 = "The timestamp request failed: {0}";
        public const string Error142 = "The timestamp server's response is not base64: {0}";
        public const string Error143 = "Timestamping failed: {0}";
    }
}
