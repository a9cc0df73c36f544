/*
 * Event data naming a range of items by its start index and item count.
 */
using System;

namespace Halfling.Gui.Components.DataBinding
{
    public partial class DataRangeEventArgs : EventArgs
    {
        public DataRangeEventArgs(int startIndex, int count)
        {
            StartIndex = startIndex;
            Count = count;
        }
    }
}
