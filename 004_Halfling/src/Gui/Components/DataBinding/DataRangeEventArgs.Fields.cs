namespace Halfling.Gui.Components.DataBinding
{
    public partial class DataRangeEventArgs
    {
        /// <summary>
        /// Gets the index of the first item of the range.
        /// </summary>
        public int StartIndex { get; }

        /// <summary>
        /// Gets the number of items in the range.
        /// </summary>
        public int Count { get; }
    }
}
