// Stand-in for the game's string extension GetStableHashCode, written from the plug-in's calls.
// A deterministic 32-bit FNV-1a hash over the string's chars: the same in every process.

public static class StringExtensionMethods
{
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in str)
            {
                hash ^= c;
                hash *= 16777619;
            }
            return (int)hash;
        }
    }
}
