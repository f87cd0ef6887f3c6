using System;

namespace DSLibrary
{
    /// <summary>
    /// Stand-in for the hidden string table that DSVerifier reads by number. The table is not
    /// part of these sources, so every call fails.
    /// </summary>
    internal static class HiddenStrings
    {
        internal static string Get(int index)
        {
            throw new NotSupportedException("The hidden string table is not part of these sources.");
        }
    }
}
