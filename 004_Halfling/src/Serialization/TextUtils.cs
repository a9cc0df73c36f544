using System;
using System.Text;
using Halfling.Input;

namespace Halfling.Serialization
{
    /// <summary>
    /// Cleans text that was typed by a player or read from a file or another machine before it is
    /// shown or used: control characters are dropped, the ends trimmed and the text cut to the
    /// length its entry field allows. Null gives an empty string.
    /// </summary>
    public static class TextUtils
    {
        private const int MaxPlayerNameLength = 20;
        private const int MaxMPGameNameLength = 30;
        private const int MaxChatTextLength = 200;
        private const int MaxShipNameLength = 32;

        public static string SanitizePlayerName(string? name) => Sanitize(name, MaxPlayerNameLength, IsPrintable);

        public static string SanitizeMPGameName(string? name) => Sanitize(name, MaxMPGameNameLength, IsPrintable);

        public static string SanitizeChatText(string? text) => Sanitize(text, MaxChatTextLength, IsPrintable);

        public static string SanitizeModName(string? name) => Sanitize(name, int.MaxValue, IsPrintable);

        /// <summary>
        /// Ship names are also file names in the ship library, so only file-name characters stay.
        /// </summary>
        public static string SanitizeShipName(string? name) => Sanitize(name, MaxShipNameLength, c => CharFilters.FileName("", 0, c));

        private static bool IsPrintable(char c) => !char.IsControl(c);

        private static string Sanitize(string? text, int maxLength, Func<char, bool> keep)
        {
            if (text == null)
                return "";
            var sb = new StringBuilder(text.Length);
            foreach (char c in text)
            {
                if (keep(c))
                    sb.Append(c);
            }
            string result = sb.ToString().Trim();
            return result.Length <= maxLength ? result : result.Substring(0, maxLength).TrimEnd();
        }
    }
}
