/*
 * Sets the character at 1-based position pos to flag, padding a shorter string with '0' first;
 * null with pos 3 gives "001".
 */
namespace Briraria.Delo.Platform.Storage.Tests.Base.Extensions
{
    public static class StringExtensions
    {
        public static string SetFlag(this string flags, long pos, char flag = '1')
        {
            flags ??= "";

            if (flags.Length < pos)
            {

                flags = flags.PadRight((int)pos, '0');

            }

            return flags[0..((int)pos-1)] + flag + flags[(int)pos..];
        }
    }
}
