using Halfling.Network;
using Halfling.Network.Rpc;

namespace Halfling.Scene2D.Networking;

public partial class NetworkedSceneComponent
{
    protected MessengerID p_ownerID;
    protected int? p_objectIndex;
    protected bool p_networkingEnabled;

    /// <summary>
    /// The ID this component is registered under while networked, or null.
    /// </summary>
    private NetObjectID? _curObjectID;

    /// <summary>
    /// The last ID this component was registered under, kept so an automatically indexed object
    /// gets the same ID back.
    /// </summary>
    private NetObjectID? _rememberedObjectID;

    /// <summary>
    /// Sends and receives this component's RPCs over its object channel.
    /// </summary>
    public RpcManager RpcManager { get; }

    /// <summary>
    /// Finds the RPC methods of objects and registers them with <see cref="RpcManager"/>.
    /// </summary>
    public RpcReflector RpcReflector { get; }

    private partial class OverrideInfo
    {
        public bool OverridesWriteState;
        public bool OverridesReadState;
    }
}
