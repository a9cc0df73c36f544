using System;
using System.Collections.Generic;

namespace Halfling.Gui.Components.DataBinding
{
    /// <summary>
    /// An ordered list of data that tells before and after ranges of it are added, changed or
    /// removed, so that widgets bound to it can follow.
    /// </summary>
    public interface IDataSource<T> : IEnumerable<T>
    {
        event EventHandler<DataRangeEventArgs> DataRangeAdding;
        event EventHandler<DataRangeEventArgs> DataRangeAdded;
        event EventHandler<DataRangeEventArgs> DataRangeUpdating;
        event EventHandler<DataRangeEventArgs> DataRangeUpdated;
        event EventHandler<DataRangeEventArgs> DataRangeRemoving;
        event EventHandler<DataRangeEventArgs> DataRangeRemoved;

        /// <summary>
        /// Gets the number of items.
        /// </summary>
        int Count { get; }

        /// <summary>
        /// Gets the item at an index.
        /// </summary>
        T this[int index] { get; }
    }
}
