using System;
using System.Collections.Generic;
using Halfling.Events;

namespace Halfling.Network.Rpc
{
    /// <summary>
    /// Shorthand for wrapping any IList&lt;TItem&gt; without naming the list type.
    /// </summary>
    public class RpcListWrapper<TItem> : RpcListWrapper<TItem, IList<TItem>>
    {
        public RpcListWrapper(IList<TItem> list, RpcAccessibility accessibility = RpcAccessibility.All)
            : base(list, accessibility)
        {
        }
    }

    /// <summary>
    /// An RPC version of a list.
    /// </summary>
    /// <typeparam name="TItem">The type of items in the list.</typeparam>
    public partial class RpcListWrapper<TItem, TList> :
        RpcCollectionWrapper<TItem, TList>,
        IList<TItem> where TList : IList<TItem>
    {
        #region Events
#pragma warning disable 67
        /// <summary>
        /// Event invoked when an insert request has been received.
        /// </summary>
        public event EventHandler<RpcIndexedCollectionChangeRequestedEventArgs<TItem>> InsertRequested;

        /// <summary>
        /// Event invoked when a remove at index request has been received.
        /// </summary>
        public event EventHandler<RpcIndexedCollectionChangeRequestedEventArgs<TItem>> RemoveAtRequested;
#pragma warning restore 67

        /// <summary>
        /// Event invoked when an item was added to a specific index.
        /// </summary>
        public new event EventHandler<IndexedCollectionItemEventArgs<TItem>> ItemAdded;

        /// <summary>
        /// Event invoked when an item at an index was removed.
        /// </summary>
        public new event EventHandler<IndexedCollectionItemEventArgs<TItem>> ItemRemoved;
        #endregion

        /// <summary>
        /// The item at the indexed position.
        /// </summary>
        public TItem this[Int32 index] => BackingCollection[index];

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="list">The collection to back by.</param>
        /// <param name="accessibility">The accessibility levels for this value.</param>
        public RpcListWrapper( TList list, RpcAccessibility accessibility = RpcAccessibility.All )
            : base( list, accessibility )
        {
        }

        #region Add
        /// <summary>
        /// Gives the ability to add an item to the collection as if an RPC was called remotely.
        /// The item is still sent to all clients.
        /// </summary>
        /// <param name="item">The item to add.</param>
        public override void AddLocal( TItem item )
        {
            // A List always grows on Add, so no count check is needed. The new item sits at Count
            // - 1: with 3 items before, it is at index 3.
            BackingCollection.Add( item );
            InvokeItemAdded( item, BackingCollection.Count - 1 );
        }
        #endregion

        #region Insert
        /// <summary>
        /// Requests an item be inserted into this list.
        /// </summary>
        /// <param name="index">The index to insert the item at.</param>
        /// <param name="item">The item to be inserted.</param>
        public void RequestInsert( Int32 index, TItem item )
        {
            if( !IsLocallyCallable() )
                throw new InvalidOperationException( "The local Messenger does not have the right to modify this list." );

            _requestInsertRpc.Invoke( index, item, RpcReceivers.Owner );
        }

        /// <summary>
        /// Gives the ability to insert an item into the list as if an RPC was called remotely.
        /// The item is still inserted into all clients.
        /// </summary>
        /// <param name="item">The item to insert.</param>
        /// <param name="index">The index to insert at.  Should not be out of bounds.</param>
        public virtual void InsertLocal( Int32 index, TItem item )
        {
            // List.Insert throws ArgumentOutOfRangeException outside 0..Count. The owner checks
            // the index against its own list, so every computer's list must be in the same state.
            BackingCollection.Insert( index, item );
            InvokeItemAdded( item, index );
        }
        #endregion

        #region Remove
        /// <summary>
        /// Gives the ability to remove an item from the list as if an RPC was called remotely.
        /// The item is still removed from all clients.
        /// </summary>
        /// <param name="item">The item to remove.</param>
        /// <returns>True if removed.</returns>
        public override Boolean RemoveLocal( TItem item )
        {
            // Only the first matching item is removed. Going through RemoveAtLocal raises the
            // indexed ItemRemoved with its position.
            Int32 index = BackingCollection.IndexOf( item );
            if( index >= 0 )
            {
                RemoveAtLocal( index );
                return true;
            }
            return false;
        }
        #endregion

        #region RemoveAt
        /// <summary>
        /// Requests an item be removed from this list at the given index.
        /// </summary>
        /// <param name="index">The index of the item to remove.</param>
        public void RequestRemoveAt( Int32 index )
        {
            if( !IsLocallyCallable() )
                throw new InvalidOperationException( "The local Messenger does not have the right to modify this list." );

            _requestRemoveAtRpc.Invoke( index, RpcReceivers.Owner );
        }

        /// <summary>
        /// Gives the ability to remove an item from the list as if an RPC was called remotely.
        /// The item is still removed from all clients.
        /// </summary>
        /// <param name="index">The index of the item to remove.</param>
        public virtual void RemoveAtLocal( Int32 index )
        {
            // The item is read before removal so the events can report it.
            TItem item = BackingCollection[index];
            BackingCollection.RemoveAt( index );
            InvokeItemRemoved( item, index );
        }
        #endregion

        #region Clear
        /// <summary>
        /// Gives the ability to clear the list as if an RPC was called remotely.
        /// The list is still synchronized with all client.
        /// </summary>
        public override void ClearLocal()
        {
            // Removing from the end keeps every remaining index valid. With 3 items the events
            // report indexes 2, 1, then 0.
            for( Int32 i = BackingCollection.Count - 1; i >= 0; i-- )
                RemoveAtLocal( i );
        }
        #endregion

        #region Other Methods
        /// <summary>
        /// Determines the index of an item in this list.
        /// </summary>
        /// <param name="item">Item to find.</param>
        /// <returns>Index of the item.</returns>
        public Int32 IndexOf( TItem item )
        {
            return BackingCollection.IndexOf( item );
        }
        #endregion

        #region Event Invokers
        /// <summary>
        /// Invokes the InsertRequested event.
        /// </summary>
        /// <param name="item">Item that was received.</param>
        /// <param name="rpcInfo">RPC info from the remote.</param>
        /// <param name="index">Index of the item that was received.</param>
        /// <returns>True if the request was accepted.</returns>
        private Boolean InvokeInsertRequested( ref TItem item, RpcInfo rpcInfo, ref Int32 index )
        {
            if( InsertRequested != null )
            {
                // Handlers may change both the item and the index.
                RpcIndexedCollectionChangeRequestedEventArgs<TItem> e = new RpcIndexedCollectionChangeRequestedEventArgs<TItem>( item, rpcInfo, index );
                InsertRequested( this, e );

                index = e.Index;
                item = e.Item;
                return e.AcceptRequest;
            }
            return true;
        }

        /// <summary>
        /// Invokes the RemoveAtRequested event.
        /// </summary>
        /// <param name="rpcInfo">RPC info from the remote.</param>
        /// <param name="index">Index of the item that was received.</param>
        /// <returns>True if the request was accepted.</returns>
        private Boolean InvokeRemoveAtRequested( RpcInfo rpcInfo, ref Int32 index )
        {
            if( RemoveAtRequested != null )
            {
                // A remove by index has no item, so Item is left as default.
                RpcIndexedCollectionChangeRequestedEventArgs<TItem> e = new RpcIndexedCollectionChangeRequestedEventArgs<TItem>( default, rpcInfo, index );
                RemoveAtRequested( this, e );

                index = e.Index;
                return e.AcceptRequest;
            }
            return true;
        }

        /// <summary>
        /// Invokes the ItemAdded event.
        /// </summary>
        /// <param name="item">Item that was added.</param>
        /// <param name="index">Index of the item that was added.</param>
        protected void InvokeItemAdded( TItem item, Int32 index )
        {
            //Also invoke the base ItemAdded
            InvokeItemAdded( item );
            // The base ItemAdded is raised first, then this indexed event. A subscriber holding
            // the base type sees only the base event because this event hides it.
            ItemAdded?.Invoke( this, new IndexedCollectionItemEventArgs<TItem>( item, index ) );
        }
        protected void InvokeItemRemoved( TItem item, Int32 index )
        {
            // Both removal events are raised, the base one first, as for ItemAdded.
            InvokeItemRemoved( item );
            ItemRemoved?.Invoke( this, new IndexedCollectionItemEventArgs<TItem>( item, index ) );
        }
        #endregion

        #region Insert
        /// <summary>
        /// RPC to request an insert of an item into the list.
        /// </summary>
        /// <param name="index">The index to insert the item at.</param>
        /// <param name="item">The item to be inserted.</param>
        [Rpc]
        private void RequestInsertRpc( Int32 index, TItem item, RpcInfo rpcInfo )
        {
            // The owner checks the sender's rights again. Throwing leaves the list unchanged on
            // every computer.
            if( !IsCallableBy( rpcInfo.SenderID ) )
                throw new InvalidOperationException( $"Received an insert item request from '{rpcInfo.SenderID}' but that sender does not have the right to modify the list." );

            if( InvokeInsertRequested( ref item, rpcInfo, ref index ) == true )
            {
                // The bounds are checked after the handlers because they may change the index. An
                // index equal to Count is allowed and appends: with 3 items, index 3 goes last.
                if( index < 0 || index > BackingCollection.Count )
                    throw new ArgumentOutOfRangeException( nameof( index ), $"Received an insert item request from '{rpcInfo.SenderID}' with index {index}, which is outside the list." );

                _insertItemRpc.Invoke( index, item, default( RpcReceivers ) );
            }
        }

        /// <summary>
        /// RPC to insert an item into the list.
        /// </summary>
        /// <param name="index">The index to insert the item at.</param>
        /// <param name="item">The item to be inserted.</param>
        [Rpc]
        private void InsertItemRpc( Int32 index, TItem item )
        {
            InsertLocal( index, item );
        }
        #endregion

        #region RemoveAt
        /// <summary>
        /// RPC to request a removal of an item from the list.
        /// </summary>
        /// <param name="index">The index of the item to be removed.</param>
        [Rpc]
        private void RequestRemoveAtRpc( Int32 index, RpcInfo rpcInfo )
        {
            if( !IsCallableBy( rpcInfo.SenderID ) )
                throw new InvalidOperationException( $"Received remove item at index request from '{rpcInfo.SenderID}' but that sender does not have the right to modify the list." );

            if( InvokeRemoveAtRequested( rpcInfo, ref index ) == true )
            {
                // Removal needs an existing item, so the index must be below Count: with 3 items,
                // 0 to 2.
                if( index < 0 || index >= BackingCollection.Count )
                    throw new ArgumentOutOfRangeException( nameof( index ), $"Received remove item at index request from '{rpcInfo.SenderID}' with index {index}, which is outside the list." );

                _removeItemAtRpc.Invoke( index, default( RpcReceivers ) );
            }
        }

        /// <summary>
        /// RPC to remove an item from the list.
        /// </summary>
        /// <param name="index">The index of the item to be removed.</param>
        [Rpc]
        private void RemoveItemAtRpc( Int32 index )
        {
            // The index is applied as sent, so each receiving list must hold the same items as the
            // owner's.
            RemoveAtLocal( index );
        }
        #endregion

        #region IList<T> Implementation
        /// <summary>
        /// Plain IList changes would skip the rights checks and the copying to other computers, so
        /// they throw.
        /// </summary>
        void IList<TItem>.Insert( Int32 index, TItem item )
        {
            throw new NotSupportedException( "Items must be inserted into the list via the RequestInsert or InsertLocal methods." );
        }

        void IList<TItem>.RemoveAt( Int32 index )
        {
            throw new NotSupportedException( "Indices must be removed from the list via the RequestRemoveAt or RemoveAtLocal methods." );
        }

        /// <summary>
        /// Reading through IList is allowed, but setting an item throws because there is no RPC
        /// that replaces one.
        /// </summary>
        TItem IList<TItem>.this[Int32 index] { get => this[index]; set => throw new NotSupportedException(); }
        #endregion
    }
}
