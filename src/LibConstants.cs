namespace DSLibrary
{
    public static class LibConstants
    {
        // prefix given to the namespace manager for the document's namespace
        public const string XML_NAMESPACE_KEY = "ds";

        // the element under the root that holds the signature; DSUtility leaves it out of the digest
        public const string NODE_SIGNATURE_XMLDIG = "Signature";

        public const string OID_HASHALGORITHM_SHA256 = "2.16.840.1.101.3.4.2.1";
    }
}
