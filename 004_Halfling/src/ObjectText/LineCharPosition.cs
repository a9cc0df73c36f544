/*
 * Tracks an immutable line and column pair for text positions, where both counts start at 1 as in
 * Initial. The Advance overloads return a new position and leave the original untouched: a '\n'
 * moves to the next line and resets the column to 1, and any other character moves one column
 * right. Equality and hashing compare both fields, and CompareTo orders positions by line first
 * and then by column.
 */
namespace Halfling.ObjectText
{
    /// <summary>
    /// This structure tracks the line and character position of a parsed element
    /// </summary>
    public readonly partial struct LineCharPosition
    {
        public LineCharPosition(int line, int cha)
        {
            Line = line;
            Char = cha;
        }

        public void Deconstruct(out int line, out int cha)
        {
            line = Line;
            cha = Char;
        }

        public override bool Equals(object obj) =>
            obj is LineCharPosition lcp && Equals(lcp);

        public bool Equals(LineCharPosition lcp) =>
            Line == lcp.Line && Char == lcp.Char;

        public override int GetHashCode()
        {
            // Combines both fields with the usual multiply-and-add hash, so (1,2) and (2,1) give
            // different hashes.
            int hc = 17;
            hc = hc * 23 + Line.GetHashCode();
            hc = hc * 23 + Char.GetHashCode();
            return hc;
        }

        /// <summary>
        /// Column only breaks ties within the same line, so (2,1) sorts after (1,80).
        /// </summary>
        public int CompareTo(LineCharPosition lcp)
        {
            int l = Line.CompareTo(lcp.Line);
            if (l == 0)
                return Char.CompareTo(lcp.Char);

            return l;
        }

        public override string ToString() =>
            $"Line={Line},Char={Char}";

        public LineCharPosition Advance(char input)
        {
            // Only '\n' starts a new line, so a '\r' in a "\r\n" pair counts as one extra column
            // before the break.
            if (input == '\n')
                return new LineCharPosition(Line + 1, 1);
            else
                return new LineCharPosition(Line, Char + 1);
        }

        public LineCharPosition Advance(string input) =>
            Advance(input, 0, input.Length);

        /// <summary>
        /// startIndex and length must lie inside input, or the indexer throws. Example from (1,1)
        /// over "ab\nc": a gives (1,2), b gives (1,3), '\n' gives (2,1), c gives (2,2).
        /// </summary>
        public LineCharPosition Advance(string input, int startIndex, int length)
        {
            var line = Line;
            var cha = Char;
            for (int i = 0; i < length; ++i)
            {
                if (input[i + startIndex] == '\n')
                {
                    line++;
                    cha = 1;
                }
                else
                    cha++;
            }
            return new LineCharPosition(line, cha);
        }

        public static bool operator ==(LineCharPosition lcp1, LineCharPosition lcp2) =>
            lcp1.Equals(lcp2);

        public static bool operator !=(LineCharPosition lcp1, LineCharPosition lcp2) =>
            !lcp1.Equals(lcp2);

        /// <summary>
        /// Both counts start at 1, and the static constructor assigns this value.
        /// </summary>
        public static readonly LineCharPosition Initial;

        static LineCharPosition()
        {
            Initial = new LineCharPosition(1, 1);
        }
    }
}
