/*
 * Replicated list that starts empty, backed by its own new List, with accessibility defaulting to
 * All.
 */
using System.Collections.Generic;

namespace Halfling.Network.Rpc
{
    public class RpcList<TItem> : RpcListWrapper<TItem, List<TItem>>
    {
        public RpcList(RpcAccessibility accessibility = RpcAccessibility.All)
            : base(new List<TItem>(), accessibility)
        {
        }
    }
}
