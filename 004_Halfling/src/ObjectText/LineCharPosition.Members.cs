namespace Halfling.ObjectText
{
    public readonly partial struct LineCharPosition
    {
        /// <summary>
        /// The line, counted from 1.
        /// </summary>
        public int Line { get; }

        /// <summary>
        /// The character within the line, counted from 1.
        /// </summary>
        public int Char { get; }
    }
}
