using System;

namespace Halfling.Graphics.Text
{
    // The position and side of CaretLocation.
    public partial struct CaretLocation : IEquatable<CaretLocation>, IComparable<CaretLocation>
    {
        /// <summary>
        /// Which side of its character a caret is on.
        /// </summary>
        public enum CharSide
        {
            Left,
            Right,
        }

        /// <summary>
        /// The index of the character the caret is beside.
        /// </summary>
        public int Index { get; }

        public CharSide Side { get; }
    }
}
