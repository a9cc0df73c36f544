namespace Halfling.ObjectText
{
    /// <summary>
    /// A piece of ObjectText as the tokenizer cut it, with where it begins. The end of the input
    /// is a token whose Text is null.
    /// </summary>
    public class OTToken
    {
        public OTToken(string? text, LineCharPosition position)
        {
            Text = text!;
            Position = position;
        }

        /// <summary>
        /// The token's characters; null for the end of the input.
        /// </summary>
        public string Text { get; }

        public LineCharPosition Position { get; }

        public bool IsEnd => Text == null;

        public override string ToString() => IsEnd ? "end of input" : $"'{Text}'";
    }
}
