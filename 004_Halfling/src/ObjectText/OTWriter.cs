/*
 * Writes a root group's local children as text in the syntax OTParser reads, one node per line,
 * indented by depth. Fields are written as name = value and references as name = &path. Groups and
 * lists are written recursively inside braces or brackets, preceded by their bases as ": path".
 * Names and values that don't fit plain forms are quoted with the escapes Unquote decodes. Only
 * LocalChildren are written, so inherited nodes are not copied but come back through the bases
 * when read.
 */
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Halfling.ObjectText
{
    /// <summary>
    /// Writes ObjectText nodes as text that <see cref="OTParser"/> reads back.
    /// </summary>
    internal class OTWriter
    {
        /// <summary>
        /// Values made only of these characters are written bare. Anything else, including the
        /// empty string, which needs at least one character to match, is quoted so it reads back as
        /// one scalar.
        /// </summary>
        private static readonly Regex s_plainValue = new Regex(@"^[A-Za-z0-9_.+\-]+$", RegexOptions.Compiled);

        private readonly OTFormatter _formatter;
        private readonly StringBuilder _text = new StringBuilder();

        private OTWriter(OTFormatter formatter)
        {
            _formatter = formatter;
        }

        public static string WriteFile(OTGroupNode root, OTFormatter formatter)
        {
            var writer = new OTWriter(formatter);
            foreach (var child in root.LocalChildren)
                writer.WriteNode(child, child.Name, 0);
            return writer._text.ToString();
        }

        private void WriteNode(OTNode node, string? name, int depth)
        {
            var indent = string.Concat(Enumerable.Repeat(_formatter.Indent, depth));
            _text.Append(indent);
            if (name != null)
                _text.Append(FormatName(name));

            switch (node)
            {
                case OTFieldNode field:
                    _text.Append(name != null ? " = " : "").Append(FormatValue(field.Value)).Append('\n');
                    break;
                case OTReferenceNode reference:
                    _text.Append(name != null ? " = " : "").Append('&').Append(reference.TargetPath).Append('\n');
                    break;
                case OTParentNode parent:
                    var bases = parent.Bases;
                    if (bases != null)
                    {
                        foreach (var b in bases.LocalChildren.OfType<OTReferenceNode>())
                            _text.Append(name != null ? " : " : ":").Append(b.TargetPath).Append(name != null ? "" : " ");
                    }
                    var isList = parent is OTListNode;
                    var open = isList ? "[" : "{";
                    var close = isList ? "]" : "}";
                    var formatter = (parent as OTListNode)?.Formatter ?? _formatter;
                    // The per-list formatter decides only whether a list of fields goes inline, as
                    // "[a, b]"; indentation and brace placement use the writer's formatter.
                    if (isList && formatter.InlineFieldLists && parent.LocalChildren.All(c => c is OTFieldNode))
                    {
                        _text.Append(name != null ? " = " : "").Append(open)
                            .Append(string.Join(", ", parent.LocalChildren.Select(c => FormatValue(((OTFieldNode)c).Value))))
                            .Append(close).Append('\n');
                        break;
                    }
                    // A brace on its own line comes only after a name or bases, and the parser's
                    // SkipLineBreaksBefore reads it back as the same node's body.
                    if (_formatter.BracesOnOwnLine && (name != null || bases?.LocalChildren.Count > 0))
                        _text.Append('\n').Append(indent);
                    else if (name != null)
                        _text.Append(' ');
                    _text.Append(open).Append('\n');
                    foreach (var child in parent.LocalChildren)
                        WriteNode(child, isList ? null : child.Name, depth + 1);
                    _text.Append(indent).Append(close).Append('\n');
                    break;
            }
        }

        private static string FormatName(string name)
        {
            // Identifiers and non-empty indexes are written bare; everything else is quoted, and
            // ParseName unquotes it.
            return name.IsIdentifier() || (name.Length > 0 && name.IsIndex()) ? name : Quote(name);
        }

        private static string FormatValue(string? value)
        {
            if (value == null)
                return "null";
            // The text null is quoted so it doesn't read back as a null value, while an actual
            // null is written bare.
            return value != "null" && s_plainValue.IsMatch(value) ? value : Quote(value);
        }

        private static string Quote(string value)
        {
            // Escapes exactly the characters Unquote decodes back; every other character,
            // non-ASCII included, is written as it is.
            var text = new StringBuilder(value.Length + 2).Append('"');
            foreach (var c in value)
            {
                switch (c)
                {
                    case '"': text.Append("\\\""); break;
                    case '\\': text.Append("\\\\"); break;
                    case '\n': text.Append("\\n"); break;
                    case '\r': text.Append("\\r"); break;
                    case '\t': text.Append("\\t"); break;
                    case '\0': text.Append("\\0"); break;
                    default: text.Append(c); break;
                }
            }
            return text.Append('"').ToString();
        }
    }
}
