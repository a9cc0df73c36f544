namespace Halfling.Network.Rpc
{
    /// <summary>
    /// Implemented by objects that want to know when <see cref="RpcReflector.RegisterRpcsFor"/> has registered
    /// their RPCs, filled their invokers and registered their RPC objects.
    /// </summary>
    public interface IAfterRegisterRpcs
    {
        void AfterRegisterRpcs(RpcReflector reflector);
    }
}
