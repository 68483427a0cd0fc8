/*
 * Maps null to 0 before passing the string to the game's stable string hash.
 */
namespace ZalraRio
{
    internal static class BrivovelHashCompat
    {
        public static int StableHash(string value)
        {
            if (value == null) return 0;
            return StringExtensionMethods.GetStableHashCode(value);
        }
    }
}
