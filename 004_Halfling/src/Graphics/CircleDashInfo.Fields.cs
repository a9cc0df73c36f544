namespace Halfling.Graphics {
    // The fields of CircleDashInfo: how one dash of a dashed circle is sized and textured.
    public partial struct CircleDashInfo {
        /// <summary>
        /// The share of the circle this dash takes, relative to the other dashes.
        /// </summary>
        public float SizeWeight;
        /// <summary>
        /// The texture U range the dash's body spans.
        /// </summary>
        public Range<float> DashURange;
        /// <summary>
        /// The length of the cap at the dash's start, in units of the circle.
        /// </summary>
        public float BeginCapLength;
        /// <summary>
        /// More start cap length for each unit of the circle's thickness.
        /// </summary>
        public float BeginCapLengthPerThickness;
        public Range<float> BeginCapURange;
        /// <summary>
        /// The length of the cap at the dash's end, in units of the circle.
        /// </summary>
        public float EndCapLength;
        /// <summary>
        /// More end cap length for each unit of the circle's thickness.
        /// </summary>
        public float EndCapLengthPerThickness;
        public Range<float> EndCapURange;
    }
}
