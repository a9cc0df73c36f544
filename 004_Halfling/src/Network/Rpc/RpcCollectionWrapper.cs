using System;
using System.Collections;
using System.Collections.Generic;
using Halfling.Events;
using Halfling.Serialization;

namespace Halfling.Network.Rpc
{
    /// <summary>
    /// Shorthand for wrapping any ICollection&lt;TItem&gt; without naming the collection type.
    /// </summary>
    public class RpcCollectionWrapper<TItem> : RpcCollectionWrapper<TItem, ICollection<TItem>>
    {
        public RpcCollectionWrapper( ICollection<TItem> collection, RpcAccessibility accessibility = RpcAccessibility.All )
            : base( collection, accessibility )
        {
        }
    }

    /// <summary>
    /// A class that layers RpcInvokers on top of C#/.NET's <see cref="ICollection&lt;T&gt;"/> interface
    /// so that the collection may be replicated on all computers connected to a messenger.
    /// </summary>
    /// <typeparam name="TItem">The type of items in the collection.</typeparam>
    /// <typeparam name="TCollection">The type of the collection.</typeparam>
    public partial class RpcCollectionWrapper<TItem, TCollection> : ICollection<TItem>, IAfterRegisterRpcs
        where TCollection : ICollection<TItem>
    {
        #region Events
#pragma warning disable 67
        /// <summary>
        /// Event invoked when an add request has been received.
        /// </summary>
        public event EventHandler<RpcCollectionChangeRequestedEventArgs<TItem>> AddRequested;

        /// <summary>
        /// Event invoked when a remove request has been received.
        /// </summary>
        public event EventHandler<RpcCollectionChangeRequestedEventArgs<TItem>> RemoveRequested;

        /// <summary>
        /// Event invoked when a clear request has been received.
        /// </summary>
        public event EventHandler<RpcCollectionChangeRequestedEventArgs<TItem>> ClearRequested;
#pragma warning restore 67

        /// <summary>
        /// Event invoked when an item has been successfully added to the collection.
        /// </summary>
        public event EventHandler<CollectionItemEventArgs<TItem>> ItemAdded;

        /// <summary>
        /// Event invoked when an item has been successfully removed from the collection.
        /// </summary>
        public event EventHandler<CollectionItemEventArgs<TItem>> ItemRemoved;
        #endregion

        #region Public Properties
        /// <summary>
        /// Gets the number of items in the collection.
        /// </summary>
        public Int32 Count => BackingCollection.Count;
        #endregion

        #region Constructors
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="collection">The collection to wrap and make syncronized.</param>
        /// <param name="accessibility">The accessibility levels for this value.</param>
        public RpcCollectionWrapper( TCollection collection, RpcAccessibility accessibility = RpcAccessibility.All )
        {
            if( collection == null )
                throw new ArgumentNullException( nameof( collection ) );

            // All reads and changes go through this collection. Changing it directly raises no
            // events and is not copied to other computers.
            BackingCollection = collection;
            Accessibility = accessibility;
        }
        #endregion

        #region Add
        /// <summary>
        /// Requests an item be added to this collection.
        /// </summary>
        /// <param name="item">The value to add, if allowed.</param>
        public void RequestAdd( TItem item )
        {
            // The local rights check only avoids sending a request that would be refused. The
            // owner checks again in RequestAddRpc.
            if( !IsLocallyCallable() )
                throw new InvalidOperationException( "The local Messenger does not have the right to modify this collection." );

            // Nothing changes locally here. The item is added on each computer only when the owner
            // accepts the request and sends AddItemRpc.
            _requestAddRpc.Invoke( item, RpcReceivers.Owner );
        }

        /// <summary>
        /// Gives the ability to add an item to the collection as if an RPC was called remotely.
        /// The item is still sent to all clients.
        /// </summary>
        /// <param name="item">The item to add.</param>
        public virtual void AddLocal( TItem item )
        {
            // Some collections, such as a HashSet, ignore an item they already hold. ItemAdded is
            // raised only if Count grew: a set of 3 that already holds the item stays at 3 and
            // raises no event.
            Int32 originalCount = BackingCollection.Count;
            BackingCollection.Add( item );
            if( BackingCollection.Count == originalCount + 1 )
                InvokeItemAdded( item );
        }
        #endregion

        #region Remove
        /// <summary>
        /// Requests an item be removed from this collection.
        /// </summary>
        /// <param name="item">The value to remove, if allowed.</param>
        public void RequestRemove( TItem item )
        {
            if( !IsLocallyCallable() )
                throw new InvalidOperationException( "The local Messenger does not have the right to modify this collection." );

            _requestRemoveRpc.Invoke( item, RpcReceivers.Owner );
        }

        /// <summary>
        /// Gives the ability to remove an item from the collection as if an RPC was called remotely.
        /// The item is still removed from all clients.
        /// </summary>
        /// <param name="item">The item to remove.</param>
        /// <returns>True if removed.</returns>
        public virtual Boolean RemoveLocal( TItem item )
        {
            // A missing item returns false and raises no event.
            Boolean removed = BackingCollection.Remove( item );
            if( removed )
                InvokeItemRemoved( item );
            return removed;
        }
        #endregion

        #region Clear
        /// <summary>
        /// Requests the collection be cleared.
        /// </summary>
        public void RequestClear()
        {
            if( !IsLocallyCallable() )
                throw new InvalidOperationException( "The local Messenger does not have the right to modify this collection." );

            _requestClearRpc.Invoke( RpcReceivers.Owner );
        }

        /// <summary>
        /// Gives the ability to clear the collection as if an RPC was called remotely.
        /// The collection is still synchronized with all client.
        /// </summary>
        public virtual void ClearLocal()
        {
            // Items are removed from a copy because removing from the backing collection while
            // enumerating it would invalidate the enumerator. Removing them one at a time raises
            // ItemRemoved for each item.
            List<TItem> list = new List<TItem>( BackingCollection );
            for( Int32 i = list.Count - 1; i >= 0; i-- )
            {
                TItem item = list[i];
                BackingCollection.Remove( item );
                InvokeItemRemoved( item );
            }
        }
        #endregion

        #region Other Methods
        /// <summary>
        /// Determines whether this RpcCollectionWrapper contains a specific value.
        /// </summary>
        /// <param name="item">The object to locate in this RpcCollectionWrapper.</param>
        /// <returns>True if item is found in this RpcCollectionWrapper; false otherwise.</returns>
        public Boolean Contains( TItem item )
        {
            return BackingCollection.Contains( item );
        }

        public void CopyTo( TItem[] array, Int32 arrayIndex )
        {
            BackingCollection.CopyTo( array, arrayIndex );
        }

        public IEnumerator<TItem> GetEnumerator()
        {
            return BackingCollection.GetEnumerator();
        }
        #endregion

        #region Helper methods
        /// <summary>
        /// Utility method to determine whether this RpcCollectionWrapper can be modified locally.
        /// </summary>
        /// <returns>True if the local Messenger can modify the value.</returns>
        protected Boolean IsLocallyCallable()
        {
            // False blocks RequestAdd, RequestRemove and RequestClear before anything is sent.
            return RpcTools.IsLocallyCallable( Accessibility, _manager );
        }

        /// <summary>
        /// Utility method to determine whether this RpcCollectionWrapper can be modified by the remote messenger.
        /// </summary>
        /// <param name="senderID">The messenger ID of the remote computer.</param>
        /// <returns>True if the specified computer can modify the value.</returns>
        protected Boolean IsCallableBy( MessengerID senderID )
        {
            return RpcTools.IsCallableBy( senderID, Accessibility, _manager );
        }
        #endregion

        #region Event Invokers
        /// <summary>
        /// Invokes the AddRequested event.
        /// </summary>
        /// <param name="item">Item that was received.</param>
        /// <param name="rpcInfo">RPC info from the remote.</param>
        /// <returns>True if the request was accepted.</returns>
        private Boolean InvokeAddRequested( ref TItem item, RpcInfo rpcInfo )
        {
            if( AddRequested != null )
            {
                // Handlers may replace the item or set AcceptRequest to false. The replaced item
                // is what gets added.
                RpcCollectionChangeRequestedEventArgs<TItem> e = new RpcCollectionChangeRequestedEventArgs<TItem>( item, rpcInfo );
                AddRequested( this, e );

                item = e.Item;
                return e.AcceptRequest;
            }
            return true;
        }

        /// <summary>
        /// Invokes the RemoveRequested event.
        /// </summary>
        /// <param name="item">Item that was received.</param>
        /// <param name="rpcInfo">RPC info from the remote.</param>
        /// <returns>True if the request was accepted.</returns>
        private Boolean InvokeRemoveRequested( ref TItem item, RpcInfo rpcInfo )
        {
            if( RemoveRequested != null )
            {
                RpcCollectionChangeRequestedEventArgs<TItem> e = new RpcCollectionChangeRequestedEventArgs<TItem>( item, rpcInfo );
                RemoveRequested( this, e );

                item = e.Item;
                return e.AcceptRequest;
            }
            return true;
        }

        /// <summary>
        /// Invokes the ClearRequested event.
        /// </summary>
        /// <param name="rpcInfo">RPC info from the remote.</param>
        /// <returns>True if the request was accepted.</returns>
        private Boolean InvokeClearRequested( RpcInfo rpcInfo )
        {
            if( ClearRequested != null )
            {
                // A clear has no item, so Item is left as default.
                RpcCollectionChangeRequestedEventArgs<TItem> e = new RpcCollectionChangeRequestedEventArgs<TItem>( default, rpcInfo );
                ClearRequested( this, e );
                return e.AcceptRequest;
            }
            return true;
        }

        /// <summary>
        /// Invokes the ItemAdded event.
        /// </summary>
        /// <param name="item">Item that was added.</param>
        protected void InvokeItemAdded( TItem item )
        {
            ItemAdded?.Invoke( this, new CollectionItemEventArgs<TItem>( item ) );
        }

        /// <summary>
        /// Invokes the ItemRemoved event.
        /// </summary>
        /// <param name="item">Item that was removed.</param>
        protected void InvokeItemRemoved( TItem item )
        {
            ItemRemoved?.Invoke( this, new CollectionItemEventArgs<TItem>( item ) );
        }
        #endregion

        #region Add
        /// <summary>
        /// Request add item.
        /// </summary>
        /// <param name="item">Item to be added.</param>
        [Rpc]
        private void RequestAddRpc( TItem item, RpcInfo rpcInfo )
        {
            // The owner checks the sender's rights again. Throwing leaves the collection unchanged
            // on every computer.
            if( !RpcTools.IsCallableBy( rpcInfo.SenderID, Accessibility, _manager ) )
                throw new InvalidOperationException( $"Received add item request from '{rpcInfo.SenderID}' but that sender does not have the right to modify the collection." );

            // The item sent is the one left after the handlers, which may differ from the one
            // requested.
            if( InvokeAddRequested( ref item, rpcInfo ) == true )
                _addItemRpc.Invoke( item, default( RpcReceivers ) );
        }

        [Rpc]

        private void AddItemRpc( TItem item )
        {
            // Each receiving computer applies the item through AddLocal, so ItemAdded is raised on
            // each of them.
            AddLocal( item );
        }
        #endregion

        #region Remove
        [Rpc]
        private void RequestRemoveRpc( TItem item, RpcInfo rpcInfo )
        {
            if( !RpcTools.IsCallableBy( rpcInfo.SenderID, Accessibility, _manager ) )
                throw new InvalidOperationException( $"Received remove item request from '{rpcInfo.SenderID}' but that sender does not have the right to modify the collection." );

            // As with add, the item removed is the one left after the handlers.
            if( InvokeRemoveRequested( ref item, rpcInfo ) == true )
                _removeItemRpc.Invoke( item, default( RpcReceivers ) );
        }

        [Rpc]

        private void RemoveItemRpc( TItem item )
        {
            // A computer that does not hold the item removes nothing and raises no event.
            RemoveLocal( item );
        }
        #endregion

        #region Clear
        /// <summary>
        /// Request clear items.
        /// </summary>
        [Rpc]
        private void RequestClearRpc( RpcInfo rpcInfo )
        {
            if( !RpcTools.IsCallableBy( rpcInfo.SenderID, Accessibility, _manager ) )
                throw new InvalidOperationException( $"Received clear request from '{rpcInfo.SenderID}' but that sender does not have the right to modify the collection." );

            // The clear is sent only if no handler refused it.
            if( InvokeClearRequested( rpcInfo ) == true )
                _clearRpc.Invoke( default( RpcReceivers ) );
        }

        /// <summary>
        /// RPC to clear all nodes.
        /// </summary>
        [Rpc]
        private void ClearRpc()
        {
            ClearLocal();
        }
        #endregion

        #region Implementing IAfterRegisterRpcs
        void IAfterRegisterRpcs.AfterRegisterRpcs( RpcReflector rpcReflector )
        {
            // _manager can be set only once; registering a second time throws.
            if( _manager != null )
                throw new InvalidOperationException( "The BaseRpcValue was reflectively-registered twice." );

            _manager = rpcReflector.Manager;
        }
        #endregion

        #region ICollection<T> Implementation
        /// <summary>
        /// Plain ICollection changes would skip the rights checks and the copying to other
        /// computers, so they throw. IsReadOnly reports true to match.
        /// </summary>
        void ICollection<TItem>.Add( TItem item )
        {
            throw new NotSupportedException( "Items must be added to the collection via the RequestAdd or AddLocal methods." );
        }

        Boolean ICollection<TItem>.Remove( TItem item )
        {
            throw new NotSupportedException( "Items must be removed from the collection via the RequestRemove or RemoveLocal methods." );
        }

        void ICollection<TItem>.Clear()
        {
            throw new NotSupportedException( "The collection must be cleared via the RequestClear or ClearLocal methods." );
        }

        Boolean ICollection<TItem>.IsReadOnly => true;

        IEnumerator IEnumerable.GetEnumerator()
        {
            return BackingCollection.GetEnumerator();
        }
        #endregion
    }
}
