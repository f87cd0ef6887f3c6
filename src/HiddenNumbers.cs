using System;

namespace DSLibrary
{
    /// <summary>
    /// Stand-in for the hidden number table that DSVerifier reads by number. The table is not
    /// part of these sources, so every call fails.
    /// </summary>
    internal static class HiddenNumbers
    {
        internal static int Get(int index)
        {
            throw new NotSupportedException("The hidden number table is not part of these sources.");
        }
    }
}
