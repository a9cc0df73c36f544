using System.IO;

namespace Halfling.Input
{
    /// <summary>
    /// The <see cref="CharFilter"/>s text fields use. Each is saved by its method name
    /// (<see cref="CharFilterSerializer"/>).
    /// </summary>
    public static class CharFilters
    {
        private static readonly char[] s_invalidFileNameChars = Path.GetInvalidFileNameChars();

        /// <summary>
        /// Digits only.
        /// </summary>
        public static bool UnsignedInteger(string text, int index, char c)
        {
            return c >= '0' && c <= '9';
        }

        /// <summary>
        /// Digits, and a minus sign at the start when there is none yet.
        /// </summary>
        public static bool SignedInteger(string text, int index, char c)
        {
            if (c == '-')
                return index == 0 && !text.Contains('-');
            return UnsignedInteger(text, index, c);
        }

        /// <summary>
        /// Digits and one decimal point.
        /// </summary>
        public static bool UnsignedDecimal(string text, int index, char c)
        {
            if (c == '.')
                return !text.Contains('.');
            return UnsignedInteger(text, index, c);
        }

        /// <summary>
        /// Hexadecimal digits, either case.
        /// </summary>
        public static bool Hexadecimal(string text, int index, char c)
        {
            return (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F');
        }

        /// <summary>
        /// Any character a file name may hold on every platform the game runs on.
        /// </summary>
        public static bool FileName(string text, int index, char c)
        {
            return !char.IsControl(c) && c != '/' && c != '\\' && c != ':' && c != '*' && c != '?' &&
                   c != '"' && c != '<' && c != '>' && c != '|' && System.Array.IndexOf(s_invalidFileNameChars, c) < 0;
        }
    }
}
