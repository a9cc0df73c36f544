namespace Halfling.ObjectText
{
    /// <summary>
    /// How ObjectText is laid out when written.
    /// </summary>
    public class OTFormatter
    {
        /// <summary>
        /// The text of one level of indentation.
        /// </summary>
        public string Indent { get; init; } = "\t";

        /// <summary>
        /// Lists whose items are all fields are written on one line.
        /// </summary>
        public bool InlineFieldLists { get; init; } = true;

        /// <summary>
        /// Braces and brackets go on a line of their own instead of after the name.
        /// </summary>
        public bool BracesOnOwnLine { get; init; } = true;
    }
}
