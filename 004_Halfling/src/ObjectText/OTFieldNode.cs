namespace Halfling.ObjectText
{
    /// <summary>
    /// A node holding one text value, written "Name = value" or "Name = \"some text\"". An
    /// unquoted null (or a missing value) is a null Value.
    /// </summary>
    public class OTFieldNode : OTNode
    {
        public OTFieldNode(string? value)
        {
            Value = value!;
        }

        public string Value { get; set; }

        /// <summary>
        /// Whether the value was written in quotes.
        /// </summary>
        public bool IsQuoted { get; internal set; }

        /// <summary>
        /// Makes <paramref name="node"/> a field with this value: a field gets the value, any other
        /// node is replaced in its parent by a new field.
        /// </summary>
        public static OTFieldNode Replace(IOTNode node, string? value)
        {
            if (node is OTFieldNode field)
            {
                field.Value = value!;
                return field;
            }
            var replacement = new OTFieldNode(value);
            ((OTNode)node).ReplaceWith(replacement);
            return replacement;
        }
    }
}
