/*
 * Keeps the delegates that read and write the wrapped value.
 */
using System;

namespace Halfling.Network.Rpc
{
    public partial class DelegatedRpcValue<TValue>
    {
        private readonly Func<TValue> _getValue;
        private readonly Action<TValue> _setValue;
    }
}
