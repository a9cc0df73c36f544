using System;

namespace Halfling.Events
{
	public partial class ValueChangedEventArgs<TValue> : EventArgs
	{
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
		public CollectionItemEventArgs(TItem item)
		{
			Item = item;
		}
	}

	public partial class IndexedCollectionItemEventArgs<TItem> : CollectionItemEventArgs<TItem>
	{
		/// <summary>
		/// The index is stored without any range check.
		/// </summary>
		public IndexedCollectionItemEventArgs(TItem item, int index) : base(item)
		{
			Index = index;
		}
	}
}
