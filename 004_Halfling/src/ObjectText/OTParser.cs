/*
 * Turns ObjectText source text into a tree of nodes. The constructor runs the tokenizer over the
 * whole input at once and keeps every token, including the final end token, in a list. Parsing
 * then walks that list by index, peeking past insignificant tokens and, when asked, treating an
 * unsuppressed line break as a token of its own. ParseFile fills a given root group, while
 * ParseContent parses into a throwaway group or list and returns its children detached.
 * ParseMembers and ParseItems loop over entries split by line breaks, ';' or ','. ParseValue
 * recurses back into them for nested groups and lists until the matching closing bracket.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Halfling.IO;

namespace Halfling.ObjectText
{
    /// <summary>
    /// Builds ObjectText nodes from the tokenizer's tokens.
    /// </summary>
    /// <remarks>
    /// The syntax, where a line break, ';' or ',' ends a value:
    /// <code>
    /// Name = value                    a field; the value is the text to the end of the line, or
    ///                                 one quoted string ("a\tb" with escapes, @"a""b" verbatim)
    /// Name = null                     a field with no value (also "Name;" and "?")
    /// Name { A = 1; B = 2 }           a group (the '=' may be left out, and the brace may start
    ///                                 the next line)
    /// Name [ 1, 2, 3 ]                a list; items are values of any kind
    /// Name : Base { ... }             a group (or list) inheriting the nodes of Base; a path may
    ///                                 follow each ':' (~ the file's root, ^ or .. the parent,
    ///                                 &lt;file&gt; another file's root; a leading name is looked
    ///                                 for in the enclosing nodes)
    /// Name = &amp;path                    a reference: reading it reads the node at the path
    /// // comment, /* comment */       ignored; a backslash before a line break joins the lines
    /// </code>
    /// </remarks>
    internal class OTParser
    {
        /// <summary>
        /// Every token of the input, in order. It ends with the end token, which gives the loops
        /// that scan by index a token to stop at.
        /// </summary>
        private readonly List<OTToken> _tokens = new List<OTToken>();
        private readonly AbsolutePath? _filePath;
        /// <summary>
        /// Index of the next unread token. Next moves it past the token it returns, but it stays on
        /// the end token once that is reached.
        /// </summary>
        private int _index;

        private OTParser(TextReader reader, AbsolutePath? filePath)
        {
            _filePath = filePath;
            OTTokenizer tokenizer;
            try
            {
                tokenizer = OTTokenizer.TokenizeFile(reader);
            }
            catch (OTParseException e)
            {
                // The tokenizer has no file path, so the path is attached here before the
                // exception travels on; the bare `throw;` keeps its original stack trace.
                e.FilePath = filePath;
                throw;
            }
            // The end token is stored as well before the loop stops, so the list is never empty
            // and always ends in it.
            for (var token = tokenizer.Read(); ; token = tokenizer.Read())
            {
                _tokens.Add(token);
                if (token.IsEnd)
                    break;
            }
        }

        /// <summary>
        /// Reads the members of a file into its root.
        /// </summary>
        public static void ParseFile(OTGroupNode root, TextReader reader, AbsolutePath? filePath)
        {
            var parser = new OTParser(reader, filePath);
            // With no closing text, members are read up to the end of input, and a stray '}'
            // reaches ParseName and fails there.
            parser.ParseMembers(root, null);
        }

        /// <summary>
        /// Reads text written as the content of <paramref name="owner"/>: members for a group,
        /// items for a list, paths for a list of bases.
        /// </summary>
        public static List<OTNode> ParseContent(OTParentNode owner, string text)
        {
            var result = new List<OTNode>();
            if (owner is OTInheritanceList)
            {
                // A base is written as a single path, so the whole text is trimmed and validated
                // as one reference without tokenizing.
                var path = text.Trim();
                if (!Validator.ValidatePath(path))
                    throw new OTParseException($"Invalid path \"{path}\".");
                result.Add(new OTReferenceNode(path));
                return result;
            }

            var parser = new OTParser(new StringReader(text), owner.File?.FilePath);
            // Content is parsed into a temporary parent of the owner's kind, so group text follows
            // member rules and list text follows item rules; errors name the owner's file.
            OTParentNode temporary = owner is OTListNode ? new OTListedListNode() : new OTGroupNodeEx();
            if (temporary is OTGroupNode group)
                parser.ParseMembers(group, null);
            else
                parser.ParseItems((OTListNode)temporary, null);
            foreach (var node in temporary.LocalChildren)
                result.Add(node);
            // The parsed nodes are taken out of the temporary parent and their Parent is cleared,
            // so they come back unattached for the caller to place.
            temporary.LocalChildren.Clear();
            foreach (var node in result)
                node.Parent = null;
            return result;
        }

        // ----- Tokens -----------------------------------------

        private static readonly OTToken s_lineBreak = new OTToken("\n", default);

        /// <summary>
        /// The next significant token; a line break counts as one when
        /// <paramref name="lineBreaks"/> is true.
        /// </summary>
        private OTToken Peek(bool lineBreaks, out int index)
        {
            // Scans forward from _index without moving it and returns the first end or significant
            // token. With lineBreaks set, an unsuppressed newline is returned instead as a new
            // "\n" token at its position, and index points at that newline. For example, with
            // [space, newline, x], true gives "\n" at index 1 and false gives x at index 2.
            index = _index;
            while (true)
            {
                var token = _tokens[index];
                if (token.IsEnd || !token.IsInsignificant())
                    return token;
                if (lineBreaks && token.IsUnsuppressedNewLine())
                    return new OTToken("\n", token.Position);
                index++;
            }
        }

        private OTToken Peek(bool lineBreaks) => Peek(lineBreaks, out _);

        private OTToken Next(bool lineBreaks)
        {
            var token = Peek(lineBreaks, out var index);
            // Steps past the returned token, except for the end token, where _index stays put so
            // every later peek sees the end again.
            _index = index + 1;
            if (token.IsEnd)
                _index = index;
            return token;
        }

        private static bool IsLineBreak(OTToken token) => !token.IsEnd && token.Text == "\n";

        /// <summary>
        /// These are the three tokens that end a value; the end token is none of them because its
        /// Text is null.
        /// </summary>
        private static bool IsSeparator(OTToken token) => !token.IsEnd && token.Text is "\n" or ";" or ",";

        private static bool Is(OTToken token, string text) => !token.IsEnd && token.Text == text;

        /// <summary>
        /// When the next significant token is on a later line and is one of <paramref name="texts"/>,
        /// skips the line breaks before it.
        /// </summary>
        private void SkipLineBreaksBefore(params string[] texts)
        {
            // This lets "Name" on one line and "{" on the next parse as one group. Only when the
            // first significant token after the break is one of the given texts does _index jump
            // onto it. Otherwise nothing is consumed, and the line break still ends the entry.
            var token = Peek(true);
            if (!IsLineBreak(token))
                return;
            var next = Peek(false, out var index);
            if (!next.IsEnd && Array.IndexOf(texts, next.Text) >= 0)
                _index = index;
        }

        private OTParseException Error(string message, OTToken token)
        {
            // Only builds the exception; callers write `throw Error(...)`.
            return new OTParseException(message, token, _filePath!);
        }

        // ----- Structure -----------------------------------------

        private void ParseMembers(OTGroupNode group, string? end)
        {
            while (true)
            {
                var token = Peek(true);
                // Separators are skipped one at a time, so blank lines and repeated ';' or ','
                // between members are allowed.
                if (IsSeparator(token))
                {
                    Next(true);
                    continue;
                }
                if (token.IsEnd)
                {
                    if (end != null)
                        throw Error($"Expected '{end}' before the end of the input.", token);
                    return;
                }
                // The closing text is left unread; ParseValue consumes it after this returns.
                if (token.Text == end)
                    return;

                var name = ParseName();
                var member = ParseMember();
                member.Name = name;
                // The member's position is set to its name token, replacing the one ParseValue
                // gave the value.
                member.Position = token.Position;
                group.LocalChildren.Add(member);
                // Only a separator, the closing text or the end may follow a member, so "A { } B"
                // fails at B.
                ExpectEndOfValue(end);
            }
        }

        private void ParseItems(OTListNode list, string? end)
        {
            while (true)
            {
                var token = Peek(true);
                if (IsSeparator(token))
                {
                    Next(true);
                    continue;
                }
                if (token.IsEnd)
                {
                    if (end != null)
                        throw Error($"Expected '{end}' before the end of the input.", token);
                    return;
                }
                if (token.Text == end)
                    return;

                // Items have no names and keep the position ParseValue gives them.
                var item = ParseValue();
                list.LocalChildren.Add(item);
                ExpectEndOfValue(end);
            }
        }

        private void ExpectEndOfValue(string? end)
        {
            // The separator is only peeked, not consumed; the next loop turn skips it.
            var token = Peek(true);
            if (token.IsEnd || IsSeparator(token) || token.Text == end)
                return;
            throw Error($"Expected the end of the line, ';' or ',' but found '{token.Text}'.", token);
        }

        private string ParseName()
        {
            var token = Next(true);
            if (token.IsQuoted())
                return Unquote(token.Text);
            // The identifier is read straight from the list without skipping anything, so it must
            // follow '#' directly. A '#' with anything else after it falls through to the error.
            if (token.Text == "#")
            {
                var identifier = _tokens[_index];
                if (!identifier.IsEnd && identifier.IsIdentifier())
                {
                    _index++;
                    return "#" + identifier.Text;
                }
            }
            else if (token.IsIdentifier() || token.Text.IsIndex())
                return token.Text;
            throw Error($"Expected a name but found {(token.IsEnd ? "the end of the input" : $"'{token.Text}'")}.", token);
        }

        private OTNode ParseMember()
        {
            // Allows the '{', '[' or ':' starting a body to sit on the next line after the name.
            SkipLineBreaksBefore("{", "[", ":");
            var token = Peek(true);
            if (Is(token, "="))
            {
                Next(true);
                SkipLineBreaksBefore("{", "[", ":");
                return ParseValue();
            }
            if (Is(token, "{") || Is(token, "[") || Is(token, ":"))
                return ParseValue();
            // A bare name, as in "Name;", "Name" at the end, or "Name" before '}', is a field with
            // a null value.
            if (token.IsEnd || IsSeparator(token) || Is(token, "}"))
                return new OTFieldNode(null) { Position = token.Position };
            throw Error($"Expected '=' after the name but found '{token.Text}'.", token);
        }

        private OTNode ParseValue()
        {
            var token = Peek(true);
            OTNode node;
            if (Is(token, ":"))
            {
                var bases = new List<OTReferenceNode>();
                // Each ':' is followed by one path, so "A : B : C { }" collects two bases in
                // order.
                while (Is(Peek(true), ":"))
                {
                    Next(true);
                    bases.Add(ParsePath());
                }
                SkipLineBreaksBefore("{", "[");
                var body = Peek(true);
                if (Is(body, "{") || Is(body, "["))
                {
                    node = ParseValue();
                    // The body just parsed is a new group or list, and the collected bases go into
                    // its inheritance list after it is built.
                    var inheritanceList = ((OTParentNode)node).Bases!;
                    foreach (var b in bases)
                        inheritanceList.LocalChildren.Add(b);
                }
                else if (bases.Count == 1)
                    node = bases[0];
                else
                    throw Error("Expected '{' or '[' after the bases.", body);
            }
            else if (Is(token, "&"))
            {
                Next(true);
                node = ParsePath();
            }
            else if (Is(token, "{"))
            {
                Next(true);
                var group = new OTGroupNodeEx();
                ParseMembers(group, "}");
                // ParseMembers returned only on '}', since it throws at the end of input, so this
                // consumes the closing brace; 418 does the same for ']'.
                Next(true);
                node = group;
            }
            else if (Is(token, "["))
            {
                Next(true);
                var list = new OTListedListNode();
                ParseItems(list, "]");
                Next(true);
                node = list;
            }
            else if (Is(token, "?"))
            {
                Next(true);
                node = new OTFieldNode(null);
            }
            else
                node = ParseScalar();
            // A value's position is its first token, e.g. the ':' of a based group, even though
            // the nested ParseValue set it to the brace.
            node.Position = token.Position;
            return node;
        }

        private OTReferenceNode ParsePath()
        {
            // Line breaks are skipped to find the start, so a path may begin on the line after '&'
            // or ':'. After that, adjacent significant tokens are joined until whitespace or a
            // delimiter.
            var start = Peek(false, out var startIndex);
            if (start.IsEnd)
                throw Error("Expected a path.", start);
            _index = startIndex;
            var text = new StringBuilder();
            while (true)
            {
                var token = _tokens[_index];
                if (token.IsEnd || token.IsInsignificant() || token.Text is "{" or "[" or ";" or "," or "}" or "]" or ":" or "=" or "?")
                    break;
                if (token.Text == "<")
                {
                    // A file name runs to the '>', whatever it holds.
                    while (true)
                    {
                        // Inside angle brackets every token, whitespace included, becomes part of
                        // the path up to the '>'. The end of input or an unsuppressed line break
                        // first is an error.
                        var t = _tokens[_index];
                        if (t.IsEnd || t.IsUnsuppressedNewLine())
                            throw Error("Expected '>' after the file name.", t);
                        text.Append(t.Text);
                        _index++;
                        if (t.Text == ">")
                            break;
                    }
                    continue;
                }
                text.Append(token.Text);
                _index++;
            }
            var path = text.ToString();
            // Reached when a delimiter comes first, as in "& {", because the loop stops before
            // appending anything.
            if (path.Length == 0)
                throw Error("Expected a path.", start);
            if (!Validator.ValidatePath(path))
                throw Error($"Invalid path \"{path}\".", start);
            return new OTReferenceNode(path) { Position = start.Position };
        }

        private OTFieldNode ParseScalar()
        {
            var first = Peek(true, out var index);
            // An empty value is rejected. In "A =" followed by a line break, the synthetic "\n" is
            // a separator, so it throws here.
            if (first.IsEnd || IsSeparator(first) || first.Text is "}" or "]" or "{" or "[" or "=")
                throw Error($"Expected a value but found {(first.IsEnd ? "the end of the input" : $"'{first.Text}'")}.", first);
            _index = index;

            var parts = new List<OTToken>();
            var text = new StringBuilder();
            while (true)
            {
                var token = _tokens[_index];
                if (token.IsEnd || token.Text is ";" or "," or "}" or "]" or "{" or "[")
                    break;
                // Outside a line break that ends the value, each insignificant token adds one
                // space. Characters like ':', '=' and '&' inside a scalar are kept as text.
                if (token.IsInsignificant())
                {
                    if (token.IsUnsuppressedNewLine())
                        break;
                    text.Append(' ');
                }
                else
                {
                    parts.Add(token);
                    text.Append(token.Text);
                }
                _index++;
            }

            // Only a lone quoted token is unquoted and marked IsQuoted, so "\"null\"" stays the
            // string null. Text like "\"a\" b" keeps its quote characters.
            if (parts.Count == 1 && parts[0].IsQuoted())
                return new OTFieldNode(Unquote(parts[0].Text)) { IsQuoted = true };
            var value = text.ToString().Trim();
            // After trimming, the exact unquoted text null is the null value.
            return new OTFieldNode(value == "null" ? null : value);
        }

        /// <summary>
        /// The text of a quoted token: "..." with backslash escapes, or @"..." where "" is a quote.
        /// </summary>
        internal static string Unquote(string token)
        {
            if (token.StartsWith("@", StringComparison.Ordinal))
                return token.Substring(2, token.Length - 3).Replace("\"\"", "\"");

            var text = new StringBuilder(token.Length);
            for (var i = 1; i < token.Length - 1; i++)
            {
                var c = token[i];
                // A backslash right before the closing quote has nothing to escape, so it is kept
                // as is.
                if (c != '\\' || i + 1 >= token.Length - 1)
                {
                    text.Append(c);
                    continue;
                }
                c = token[++i];
                switch (c)
                {
                    case 'n': text.Append('\n'); break;
                    case 't': text.Append('\t'); break;
                    case 'r': text.Append('\r'); break;
                    case '0': text.Append('\0'); break;
                    case 'u' when i + 4 < token.Length - 1 &&
                        int.TryParse(token.AsSpan(i + 1, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var code):
                        text.Append((char)code);
                        i += 4;
                        break;
                    // Any other escaped character stands for itself, so \" gives " and \\ gives \.
                    default: text.Append(c); break;
                }
            }
            return text.ToString();
        }
    }
}
