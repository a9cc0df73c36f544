using System;


namespace Halfling.Graphics.Text
{
    /// <summary>
    /// Contains the location of a caret within text.
    /// A caret is the text-editing cursor that hovers between two characters.
    /// </summary>
    public partial struct CaretLocation
    {
        /// <summary>
        /// Gets the character index that would be impacted by the next text insert or deletion.
        /// </summary>
        public int NextCharIndex
        {
            get
            {
                switch (Side)
                {
                    // Left means the caret sits before character Index, and Right means after it.
                    // So (4, Right) and (5, Left) name the same gap but are not equal.
                    case CharSide.Left: return Index;
                    case CharSide.Right: return Index + 1;

                    default:
                        // Any CharSide value other than Left or Right throws here, and also in
                        // PrevCharIndex.
                        throw new NotSupportedException(string.Format("Unknown CharSide '{0}'.", Side));
                }
            }
        }
        /// <summary>
        /// Gets the character index that would be impacted by the last text insert or deletion.
        /// </summary>
        public int PrevCharIndex
        {
            get
            {
                switch (Side)
                {
                    // At index 0 on the Left this returns -1, with no bounds check.
                    case CharSide.Left: return Index - 1;
                    case CharSide.Right: return Index;

                    default:
                        throw new NotSupportedException(string.Format("Unknown CharSide '{0}'.", Side));
                }
            }
        }


        public CaretLocation(int index, CharSide side)
        {
            Index = index;
            Side = side;
        }


        public override bool Equals(object obj)
        {
            // Null or any other type gives false.
            return (obj is CaretLocation) && Equals((CaretLocation)obj);
        }
        public bool Equals(CaretLocation other)
        {
            return (Index == other.Index) && (Side == other.Side);
        }
        public override int GetHashCode()
        {
            int hash = 17;
            hash = (hash * 23) + Index.GetHashCode();
            hash = (hash * 23) + ((int)Side).GetHashCode();
            return hash;
        }
        /// <summary>
        /// If greater than 0, 'this' is earlier in the text. If less than 0, 'this' is later in the text.
        /// </summary>
        public int CompareTo(CaretLocation other)
        {
            //If there is a difference at a larger position (index), there's no need to check
            //    the difference at a smaller position (side).
            int comparison = other.Index - Index;
            // The raw difference is returned, so callers should test only its sign.
            if(comparison != 0)
                return comparison;

            // With equal indices, the order follows the numeric values of CharSide.
            return (int)other.Side - (int)Side;
        }

        public override string ToString()
        {
            return string.Format("{{{0} {1}}}", Index, Side);
        }


        public static bool operator ==(CaretLocation cl1, CaretLocation cl2) { return cl1.Equals(cl2); }
        public static bool operator !=(CaretLocation cl1, CaretLocation cl2) { return !cl1.Equals(cl2); }
    }
}
