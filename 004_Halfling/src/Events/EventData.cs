using System;

namespace Halfling.Events
{
	public partial class ValueChangedEventArgs<TValue> : EventArgs
	{
		/// <summary>
		/// The value before the change.
		/// </summary>
		public TValue OldValue { get; }

		/// <summary>
		/// The value after the change.
		/// </summary>
		public TValue NewValue { get; }

		/// <summary>
		/// Both values are stored as given, and nothing checks that they differ.
		/// </summary>
		public ValueChangedEventArgs(TValue oldValue, TValue newValue)
		{
			OldValue = oldValue;
			NewValue = newValue;
		}
	}

	public partial class CollectionItemEventArgs<TItem> : EventArgs
	{
		/// <summary>
		/// The item added to or removed from the collection.
		/// </summary>
		public TItem Item { get; }

		public CollectionItemEventArgs(TItem item)
		{
			Item = item;
		}
	}

	public partial class IndexedCollectionItemEventArgs<TItem> : CollectionItemEventArgs<TItem>
	{
		/// <summary>
		/// The item's index in the collection.
		/// </summary>
		public int Index { get; }

		/// <summary>
		/// The index is stored without any range check.
		/// </summary>
		public IndexedCollectionItemEventArgs(TItem item, int index) : base(item)
		{
			Index = index;
		}
	}
}
