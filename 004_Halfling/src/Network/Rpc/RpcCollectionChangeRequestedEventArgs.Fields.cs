using System;

namespace Halfling.Network.Rpc
{
    public partial class RpcValueChangeRequestedEventArgs<TValue>
    {
        /// <summary>
        /// The value before the change.
        /// </summary>
        public TValue CurrentValue { get; }

        /// <summary>
        /// The value requested; handlers may replace it.
        /// </summary>
        public TValue NewValue { get; set; }

        /// <summary>
        /// Who asked, and how.
        /// </summary>
        public RpcInfo RpcInfo { get; }
    }

    public partial class RpcCollectionChangeRequestedEventArgs<TItem>
    {
        /// <summary>
        /// The item to add or remove; handlers may replace it.
        /// </summary>
        public TItem Item { get; set; }

        /// <summary>
        /// False when a handler refuses the change.
        /// </summary>
        public Boolean AcceptRequest { get; set; }

        /// <summary>
        /// Who asked, and how.
        /// </summary>
        public RpcInfo RpcInfo { get; }
    }

    public partial class RpcIndexedCollectionChangeRequestedEventArgs<TItem>
    {
        /// <summary>
        /// The index to insert at or remove from; handlers may change it.
        /// </summary>
        public Int32 Index { get; set; }
    }
}
