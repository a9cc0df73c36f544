using System;

namespace Halfling.Network.Rpc
{
    /// <summary>
    /// An RPC version of a value whose getter and setter are delegates.
    /// </summary>
    /// <typeparam name="TValue">The type of the RPC value.</typeparam>
    public partial class DelegatedRpcValue<TValue> : BaseRpcValue<TValue>
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="getValue">The getter delegate.</param>
        /// <param name="setValue">The setter delegate.</param>
        /// <param name="accessibility">The accessibility levels for this value.</param>
        /// <param name="immediateLocalUpdate">True to immediately apply the value locally if the owner.
        /// This allows lighter de-serialize operations when passing the RpcValue over the wire.</param>
        public DelegatedRpcValue( Func<TValue> getValue, Action<TValue> setValue, RpcAccessibility accessibility = RpcAccessibility.All, Boolean immediateLocalUpdate = false )
            : base( accessibility, immediateLocalUpdate )
        {
            // Both delegates are required because GetValue and SetValue call them without checking
            // for null.
            if( getValue == null )
                throw new ArgumentNullException( nameof( getValue ) );
            if( setValue == null )
                throw new ArgumentNullException( nameof( setValue ) );

            _getValue = getValue;
            _setValue = setValue;
        }

        protected override TValue GetValue()
        {
            // This runs on every Value read and before every set comparison, so the getter is
            // called often.
            return _getValue();
        }

        protected override void SetValue( TValue value )
        {
            _setValue( value );
        }
    }
}
