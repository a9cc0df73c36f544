using System;
using System.Text;

namespace Halfling;

/// <summary>
/// String helpers.
/// </summary>
public static class StringTools {
    /// <summary>
    /// Escapes the five XML special characters, so text from users or files shows as typed in
    /// marked-up GUI text instead of being read as markup. Null gives null.
    /// </summary>
    public static string EscapeForXml(this string text) {
        if (text == null)
            return null!;

        StringBuilder? sb = null;
        for (int i = 0; i < text.Length; i++) {
            string? replacement = text[i] switch {
                '&' => "&amp;",
                '<' => "&lt;",
                '>' => "&gt;",
                '"' => "&quot;",
                '\'' => "&apos;",
                _ => null,
            };
            if (replacement == null) {
                sb?.Append(text[i]);
                continue;
            }

            sb ??= new StringBuilder(text, 0, i, text.Length + 16);
            sb.Append(replacement);
        }
        return sb == null ? text : sb.ToString();
    }

    /// <summary>
    /// The text cut to at most <paramref name="maxLength"/> characters.
    /// </summary>
    public static string Truncate(this string text, int maxLength) {
        if (text == null)
            throw new ArgumentNullException(nameof(text));
        if (maxLength < 0)
            throw new ArgumentOutOfRangeException(nameof(maxLength));

        return text.Length <= maxLength ? text : text.Substring(0, maxLength);
    }
}
