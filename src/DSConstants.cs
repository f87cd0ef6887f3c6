/*
 * Armor lines that DSUtility.PEMEncode writes and PEMDecode expects.
 */
namespace DSLibrary
{
    public static class DSConstants
    {
        public const string BEGIN_CERTIFICATE_MARKER = "-----BEGIN CERTIFICATE-----";
        public const string END_CERTIFICATE_MARKER = "-----END CERTIFICATE-----";
    }
}
