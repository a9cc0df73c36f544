/*
 * Classifies token text for the ObjectText parser as insignificant, quoted, an identifier, an
 * index or a line break. Each OTToken overload passes the token's Text to the string overload, so
 * the string rules are the only ones. The string overloads throw ArgumentNullException on null,
 * except IsUnsuppressedNewLine. Only the first character or the start and end of a token are
 * checked, so these tests assume the lexer has already split the text into whole tokens.
 */
using System;
using System.Linq;

namespace Halfling.ObjectText
{
    internal static class Extensions
    {
        public static bool IsInsignificant(this OTToken token) =>
            IsInsignificant(token.Text);

        public static bool IsInsignificant(this string token)
        {
            if (token == null) throw new ArgumentNullException(nameof(token));
            // An empty token counts as insignificant.
            if (token.Length <= 0) return true;

            char c = token[0];
            return (c == ' ' || c == '\n' || c == '\r' || c == '\t' || c == '\\' || token.StartsWith("/*", StringComparison.Ordinal) || token.StartsWith("//", StringComparison.Ordinal));
        }

        public static bool IsQuoted(this OTToken token) =>
            IsQuoted(token.Text);

        public static bool IsQuoted(this string token)
        {
            if (token == null) throw new ArgumentNullException(nameof(token));
            // A quoted token begins with " or @" and ends with ".
            return token.Length > 0 && (token.StartsWith("\"", StringComparison.Ordinal) || token.StartsWith("@\"", StringComparison.Ordinal)) && token.EndsWith("\"", StringComparison.Ordinal);
        }

        public static bool IsIdentifier(this OTToken token) =>
            IsIdentifier(token.Text);

        public static bool IsIdentifier(this string token)
        {
            if (token == null) throw new ArgumentNullException(nameof(token));

            if (token.Length > 0)
            {
                if (char.IsDigit(token[0]))
                    //identifiers can't be started with a number
                    return false;

                if (token[0] == '#')
                {
                    //special hash identifier case
                    if (token.Length < 2)
                        //pathway identifiers must be at least two characters long
                        return false;

                    // After the '#', only letters, digits and '_' may follow, so "#1" is accepted
                    // because the digit rule applies only to the first character.
                    return token.Skip(1).All(c => char.IsLetterOrDigit(c) || c == '_');
                }

                // char.IsLetterOrDigit also accepts non-ASCII Unicode letters and digits.
                return token.All(c => char.IsLetterOrDigit(c) || c == '_');
            }

            return false;
        }

        public static bool IsIndex(this OTToken token) =>
            IsIndex(token.Text);

        public static bool IsIndex(this string token)
        {
            if (token == null) throw new ArgumentNullException(nameof(token));
            // char.IsDigit accepts any Unicode decimal digit. An empty string returns true,
            // because All over no characters is true.
            return token.All(char.IsDigit);
        }

        public static bool IsUnsuppressedNewLine(this OTToken token) =>
            IsUnsuppressedNewLine(token.Text);

        /// <summary>
        /// A newline is unsuppressed unless a backslash comes before the first '\n'. For example
        /// "\\\n" gives j=0 &lt; i=1, so it returns false, while "\n\\" returns true.
        /// </summary>
        public static bool IsUnsuppressedNewLine(this string token)
        {
            int i = token.IndexOf('\n');
            if (i >= 0)
            {
                var j = token.IndexOf('\\');
                return j < 0 || j > i;
            }
            return false;
        }
    }
}
