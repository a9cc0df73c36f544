namespace Halfling.Network.Rpc
{
    /// <summary>
    /// Who receives an RPC call. Stored in the low four bits of a byte, so there are at most 16 values.
    /// "Server" is the messenger whose RpcManager was made with isServer; "Owner" is the messenger whose ID is
    /// the manager's OwnerID (the server when there is none) and "Slaves" are the others.
    /// </summary>
    public enum RpcMode : byte
    {
        All,
        AllExcept,
        Others,
        OthersExcept,
        Server,
        Clients,
        ClientsExcept,
        OtherClients,
        OtherClientsExcept,
        Owner,
        Slaves,
        SlavesExcept,
        OtherSlaves,
        OtherSlavesExcept,
        Self,
        Single,
    }
}
