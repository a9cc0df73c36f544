using System;
using System.IO;
using Halfling.Network;
using Halfling.Network.Rpc;
using Halfling.Utilities;

namespace Halfling.Scene2D.Networking;

/// <summary>
/// A scene component that supports both Remote Procedure Calls (RPCs) and synchronization of serializable state.
/// </summary>
public partial class NetworkedSceneComponent : SceneComponent
{
    /// <summary>
    /// Gets or sets the messenger ID of the owner.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException">
    /// The messenger ID is too large to fit into any of the (up to four) bytes of the network object ID.
    /// This exception is only thrown when using <see cref="AliasSize.Default"/> and two or fewer alias ID bytes are in
    /// use, to maintain backwards compatibility with prior code versions. If there are three alias ID bytes, up to 128
    /// messenger IDs are usable before any exceptions will occur.
    /// </exception>
    public MessengerID OwnerID
    {
        // Change checks in these setters skip the tear-down and reopening of the channel when the
        // same value is assigned again.
        get => p_ownerID;
        set
        {
            if (p_ownerID != value)
            {
                p_ownerID = value;
                // The RPC manager's owner is updated before the channel is rebuilt. This write
                // needs RpcManager to exist, which is why the constructor creates it before
                // assigning OwnerID.
                RpcManager.OwnerID = value;
                // RootNode is null until the component is attached, for example during
                // construction. In that case the channel is opened later, on activation, instead
                // of here.
                if (RootNode != null && IsActive && NetworkingEnabled && RootNode.Messenger != null)
                    ReChannel();
            }
        }
    }

    /// <summary>
    /// If an explicit value has been set, gets or sets the unique index per owner ID of the networked object; otherwise, gets <c>null</c> to indicate that an index will be automatically created.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException">
    /// This networked object index is too large to fit into the network object ID.
    /// This exception is only thrown when using <see cref="AliasSize.Default"/>.
    /// </exception>
    /// <remarks>
    /// Explicit indices may be useful for maintaining consistency between game runs, or for overall improving code
    /// simplicity. If you are able to isolate each networked object index per owner to one part of the code, you may not
    /// notice a performance impact.
    /// </remarks>
    public int? ObjectIndex
    {
        get => p_objectIndex;
        set
        {
            if (p_objectIndex != value)
            {
                p_objectIndex = value;
                // Setting the index back to null does not re-channel. The automatically chosen ID
                // already in use stays in place until the next re-channel.
                if (p_objectIndex != null && RootNode != null && IsActive && NetworkingEnabled && RootNode.Messenger != null)
                    ReChannel();
            }
        }
    }

    /// <summary>
    /// Gets the full ID of the networked object.
    /// </summary>
    /// <exception cref="InvalidOperationException">This networked component does not have an explicit index, and is not
    /// currently registered as a networked object. This exception may indicate that this component is not a child of a
    /// networked <see cref="SceneRoot">scene root</see>.</exception>
    /// <exception cref="ArgumentOutOfRangeException">This networked object index (if used) is too large to fit into the
    /// network object ID. On some platforms, this exception may only be thrown with non-default aliasing.</exception>
    /// <remarks>If <see cref="ObjectIndex">ObjectIndex</see> is <c>null</c> and this networked scene component is still
    /// active and registered as a networked object, the value set through <see cref="OwnerID">OwnerID</see> is not
    /// guaranteed to be the actual OwnerID. In such cases you should use the <see cref="OwnerID">OwnerID property</see>
    /// instead.</remarks>
    public NetObjectID ObjectID
    {
        get
        {
            // An explicit index gives the ID straight from owner and index, whether or not the
            // component is registered.
            if (ObjectIndex != null)
                return new NetObjectID(OwnerID, ObjectIndex.Value);
            // An automatically chosen index is only known while the component is registered, so
            // there is no fallback beyond this.
            if (_curObjectID != null)
                return _curObjectID.Value;
            throw new InvalidOperationException("Could not retrieve ObjectID because this networked component has an automatically-generated ObjectIndex and is not currently registered as a networked object.");
        }
    }

    /// <summary>
    /// Gets the last known full ID of the networked object, or <c>null</c> if the networked object has never been registered.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException">This networked object index (if used) is too large to fit into the
    /// network object ID. On some platforms, this exception may only be thrown with non-default aliasing.</exception>
    /// <remarks>If <see cref="ObjectIndex">ObjectIndex</see> is <c>null</c> and this networked scene component is still
    /// active and registered as a networked object, the value set through <see cref="OwnerID">OwnerID</see> is not
    /// guaranteed to be the actual OwnerID. In such cases you should use the <see cref="OwnerID">OwnerID property</see>
    /// instead.</remarks>
    public NetObjectID? LastObjectID
    {
        get
        {
            // Same precedence as ObjectID. After unregistration this falls back to the remembered
            // ID, and it is null only if no channel was ever opened.
            if (ObjectIndex != null)
                return new NetObjectID(OwnerID, ObjectIndex.Value);
            if (_curObjectID != null)
                return _curObjectID;
            return _rememberedObjectID;
        }
    }

    /// <summary>
    /// Gets whether this networked scene component is owned by the local messenger.
    /// </summary>
    public bool IsOwned => RootNode?.Messenger == null || RootNode.Messenger.UniqueID == OwnerID;

    /// <summary>
    /// Gets whether this networkd scene component overrides the <see cref="WriteState"/> method to serialize its
    /// serializable state for understandable networks.
    /// </summary>
    public bool OverridesWriteState => _overrideInfo.OverridesWriteState;

    /// <summary>
    /// Gets whether this networkd scene component overrides the <see cref="ReadState"/> method to deserialize its
    /// serializable state for understandable networks.
    /// </summary>
    public bool OverridesReadState => _overrideInfo.OverridesReadState;

    /// <summary>
    /// Gets whether this networkd scene component overrides the <see cref="WriteState"/> and/or <see cref="ReadState"/>
    /// method to serialize/deserialize its serializable state for transmission over networks.
    /// </summary>
    public bool PersistsState => OverridesWriteState || OverridesReadState;

    /// <summary>
    /// Gets or sets whether this networked scene component will send RPCs or provide state to the network. Default is
    /// true. Netwokring must be on for it to actually transmit. If this property is false, but a state reader has been
    /// added in <see cref="OnNetworkingEnabled">OnNetworkingEnabled</see>, it is still possible for RPCs to be received
    /// via <see cref="RpcManager"/>, <see cref="RpcReflector"/>, or manually.
    /// </summary>
    public bool NetworkingEnabled
    {
        // With no messenger there is nothing remote to defer to, so IsOwned treats the component
        // as locally owned.
        get => p_networkingEnabled;
        set
        {
            if (p_networkingEnabled != value)
            {
                // The enable hook runs before the flag turns true, and the disable hook runs after
                // it turns false. Both hooks therefore see NetworkingEnabled as false. Both paths
                // read RootNode.Messenger, which relies on RootNode being set whenever IsActive is
                // true.
                if (value && IsActive && RootNode.Messenger != null)
                    OnNetworkingEnabled();
                p_networkingEnabled = value;
                if (!value && IsActive && RootNode.Messenger != null)
                    OnNetworkingDisabled();
            }
        }
    }

    /// <summary>
    /// Represents the overridenness of the <see cref="WriteState">WriteState</see> and
    /// <see cref="ReadState">ReadState</see> methods in a group of derived types.
    /// </summary>
    private partial class OverrideInfo
    {
    }

    /// <summary>
    /// Constructer is protected to prevent this class from being directly instantiated.
    /// </summary>
    /// <param name="ownerID">The messenger ID of the owner.</param>
    /// <param name="objectIndex">The unique index per <paramref name="ownerID">ownerID</paramref> of the networked
    /// object.</param>
    /// <param name="registerRpcs">Whether to automatically register RPCs for this object.</param>
    /// <exception cref="ArgumentOutOfRangeException">The messenger ID or the networked object index is too large to
    /// fit into the network object ID. This exception can be thrown lazily, after the component becomes active (due
    /// to <see cref="RootNode">RootNode</see> being null when this object is constructed).</exception>
    protected NetworkedSceneComponent(MessengerID ownerID, int? objectIndex, bool registerRpcs = true)
    {
        p_networkingEnabled = true;
        // GetType() already returns the most-derived type inside the base constructor. This lets
        // the override flags be cached before anything reads them.
        _overrideInfo = GetOverrideInfo();
        // The manager starts with no channel, serializer or messenger. ReChannel fills these in
        // once the scene root is networked.
        RpcManager = new RpcManager(null, null, null, false, null, AliasSize.Bits8);
        RpcReflector = new RpcReflector(RpcManager);
        // This runs before the derived constructor body, so derived fields are still at their
        // defaults when RPCs are registered.
        if (registerRpcs)
            RpcReflector.RegisterRpcsFor(this);
        // Must follow the RpcManager creation, because the setter writes RpcManager.OwnerID.
        OwnerID = ownerID;
        ObjectIndex = objectIndex;
    }

    /// <summary>
    /// Registers the RPC methods that exist in a specified object and are tagged with the <see cref="RpcAttribute">
    /// Rpc</see> attribute.
    /// </summary>
    /// <param name="obj">The object that contains RPC methods.</param>
    /// <param name="methodNamePrefix">A prefix with which to start the RPC method-name identifiers. Use null for no
    /// prefix.</param>
    public void RegisterRpcsFor(object obj, string methodNamePrefix = null)
    {
        RpcReflector.RegisterRpcsFor(obj, methodNamePrefix);
    }

    /// <summary>
    /// Invokes an RPC on the remote machines (excluding the local one).
    /// </summary>
    /// <param name="rpcID">The RPC method ID. The default method ID is just the method's name without any class
    /// qualifiers or parameter type qualifiers.</param>
    /// <param name="args">The invoke arguments.</param>
    public void InvokeAction(string rpcID, params object[] args)
    {
        RpcManager.DynamicInvokeAction(rpcID, args);
    }

    /// <summary>
    /// Invokes an RPC on specific remote machines.
    /// </summary>
    /// <param name="rpcID">The RPC method ID. The default method ID is just the method's name without any class
    /// qualifiers or parameter type qualifiers.</param>
    /// <param name="receivers">Flags that specify which remote machine(s) to invoke the RPC on.</param>
    /// <param name="args">The invoke arguments.</param>
    public void InvokeActionFor(string rpcID, RpcReceivers receivers, params object[] args)
    {
        RpcManager.DynamicInvokeActionFor(rpcID, receivers, args);
    }

    /// <summary>
    /// Invokes an RPC method on the remote machines (excluding the local one) and waits for a response from the first
    /// result.
    /// </summary>
    /// <param name="rpcID">The RPC method ID. The default method ID is just the method's name without any class
    /// qualifiers or parameter type qualifiers.</param>
    /// <param name="args">The invoke arguments.</param>
    /// <returns>The result value task. The remote machines is whichever first one to respond. They must all have
    /// return values of the same type.</returns>
    public System.Threading.Tasks.Task<object> InvokeFunc(string rpcID, params object[] args)
    {
        return RpcManager.DynamicInvokeFunc(rpcID, args);
    }

    /// <summary>
    /// Invokes an RPC method on specific remote machines and waits for a response from the first result.
    /// </summary>
    /// <param name="rpcID">The RPC method ID. The default method ID is just the method's name without any class
    /// qualifiers or parameter type qualifiers.</param>
    /// <param name="receivers">Flags that specify which remote machine(s) to invoke the RPC on.</param>
    /// <param name="args">The invoke arguments.</param>
    /// <returns>The result value task. The remote machines is whichever first one to respond. They must all have
    /// return values of the same type.</returns>
    public System.Threading.Tasks.Task<object> InvokeFuncFor(string rpcID, RpcReceivers receivers, params object[] args)
    {
        return RpcManager.DynamicInvokeFuncFor(rpcID, receivers, args);
    }

    /// <summary>
    /// Called to serialize the serializable state of this networked scene component.
    /// </summary>
    /// <param name="writer">A binary writer for writing the byte values representing the state.</param>
    protected virtual void WriteState(BinaryWriter writer)
    {
        // The base versions are never handed to the root. ReChannel registers writers and readers
        // only when OverridesWriteState or OverridesReadState is true.
        throw new InvalidOperationException("The WriteState method has not been overridden in the derived class.");
    }

    /// <summary>
    /// Called to de-serialize the serializable state of this networked scene component.
    /// </summary>
    /// <param name="reader">A binary reader for reading the byte values representing the state.</param>
    protected virtual void ReadState(BinaryReader reader)
    {
        throw new InvalidOperationException("The ReadState method has not been overridden in the derived class.");
    }

    /// <summary>
    /// Called by the scene management system when this component and its parent object are marked as active in order
    /// to initialize them. For non-networked scene components,
    /// this should be called AFTER activating all child objects but BEFORE activating all child components.
    /// </summary>
    sealed protected override void OnComponentActivated()
    {
        // If the root has no messenger yet, setup is deferred until networking initializes.
        // Otherwise it runs now, so the derived activation hook below sees an open channel.
        if (RootNode.Messenger == null)
            RootNode.NetworkingInitialized += OnNetworkingInitialized;
        else
            OnNetworkingInitialized(null, null);
        OnNetworkedComponentActivated();
    }

    /// <summary>
    /// Called after all activated. Entire scene tree is now active.
    /// </summary>
    protected virtual void OnNetworkedComponentActivated()
    {
    }

    /// <summary>
    /// Called by the scene management system when this component and its parent object are marked as inactive in order
    /// to deactivate them. For non-networked
    /// scene components, this should be called BEFORE deactivating the child objects and components.
    /// </summary>
    sealed protected override void OnComponentDeactivated()
    {
        // Removing a handler that was never added is a no-op for C# events, so this is
        // unconditional.
        RootNode.NetworkingInitialized -= OnNetworkingInitialized;
        // Teardown runs only when setup could have happened: a messenger exists and networking is
        // enabled.
        if (RootNode.Messenger != null && NetworkingEnabled)
            OnNetworkingDisabled();
        OnNetworkedComponentDeactivated();
    }

    /// <summary>
    /// Called before any de-activations.
    /// </summary>
    protected virtual void OnNetworkedComponentDeactivated()
    {
    }

    /// <summary>
    /// Called when networking of the scene root first gets initialized. If this is not called then the networked scene
    /// component's write and read state methods will not be called.
    /// </summary>
    /// <param name="sender">Who sent the event.</param>
    /// <param name="e">The arguments passed with the event.</param>
    private void OnNetworkingInitialized(object sender, EventArgs e)
    {
        // The flag is checked at the moment networking starts, so a component disabled before then
        // never opens a channel.
        if (NetworkingEnabled)
            OnNetworkingEnabled();
    }

    /// <summary>
    /// Triggered when networking becomes enabled.
    /// </summary>
    private void OnNetworkingEnabled()
    {
        ReChannel();
    }

    /// <summary>
    /// Triggered when networking becomes disabled.
    /// </summary>
    private void OnNetworkingDisabled()
    {
        // Nothing is registered while _curObjectID is null. The readers, writers and registration
        // are keyed by the current ID, so they are removed before the channel is closed and the ID
        // is cleared.
        if (_curObjectID != null)
        {
            RootNode.UnregisterObjectID(_curObjectID.Value);
            if (OverridesReadState)
                RootNode.RemoveStateReader(_curObjectID.Value);
            if (OverridesWriteState)
                RootNode.RemoveStateWriter(_curObjectID.Value);
            RootNode.RpcObjectsSplitter.CloseChannel(_curObjectID.Value);
            RpcManager.Channel = null;
            RpcManager.Messenger = null;
            _curObjectID = null;
        }
    }

    /// <summary>
    /// Disconnects RPC channels and state communication and reconnects them. This should be called
    /// when changing <see cref="OwnerID">OwnerID</see>, for example.
    /// </summary>
    private void ReChannel()
    {
        // The old registration is removed first because every root-side entry is keyed by the old
        // ID. Leaving it would keep a stale reader, writer and object mapping under that ID.
        if (_curObjectID != null)
        {
            RootNode.UnregisterObjectID(_curObjectID.Value);
            if (OverridesReadState)
                RootNode.RemoveStateReader(_curObjectID.Value);
            if (OverridesWriteState)
                RootNode.RemoveStateWriter(_curObjectID.Value);
            RootNode.RpcObjectsSplitter.CloseChannel(_curObjectID.Value);
            RpcManager.Channel = null;
            RpcManager.Serializer = null;
            _curObjectID = null;
        }

        // Without an RPC splitter the component stays unregistered, with _curObjectID null, and
        // ObjectID throws for automatic indices.
        if (RootNode.RpcObjectsSplitter != null)
        {
            SplitChannel<NetObjectID> channel;
            // The ID is chosen in this order: an explicit index first; then the remembered ID, if
            // it has the same owner and its channel is still free, so an automatically indexed
            // object keeps its ID across disable and enable; otherwise one allocated by the
            // splitter.
            if (ObjectIndex != null)
                channel = RootNode.RpcObjectsSplitter.OpenChannel(OwnerID, ObjectIndex.Value);
            else if (_rememberedObjectID != null && _rememberedObjectID.Value.OwnerID == OwnerID && !RootNode.RpcObjectsSplitter.IsChannelOpen(_rememberedObjectID.Value))
                channel = RootNode.RpcObjectsSplitter.OpenChannel(_rememberedObjectID.Value);
            else
                channel = RootNode.RpcObjectsSplitter.OpenChannel(OwnerID);
            RpcManager.Channel = channel;
            RpcManager.Serializer = RootNode.RpcSerializer;
            RpcManager.Messenger = RootNode.Messenger;
            RpcManager.IsServer = RootNode.IsServer;
            // The channel's ID is authoritative from here on. It is remembered for later reuse and
            // for LastObjectID.
            _curObjectID = channel.UniqueID;
            _rememberedObjectID = _curObjectID;
            if (OverridesWriteState)
                RootNode.AddStateWriter(_curObjectID.Value, WriteState);
            if (OverridesReadState)
                RootNode.AddStateReader(_curObjectID.Value, ReadState);
            // The object is registered last, after its state hooks are in place under the same ID.
            RootNode.RegisterObjectID(_curObjectID.Value, this);
        }
    }

    /// <summary>
    /// Contains a mapping of types to (boolean) values indicating whether the type overrides the <see
    /// cref="WriteState">WriteState</see> and <see cref="ReadState">ReadState</see> methods.
    /// </summary>
    private static System.Collections.Generic.Dictionary<Type, OverrideInfo> _overrideInfos = new System.Collections.Generic.Dictionary<Type, OverrideInfo>();

    /// <summary>
    /// Gets a value indicating whether the <see cref="WriteState">WriteState</see> and <see
    /// cref="ReadState">ReadState</see> methods are overridden in the run-time derived type.
    /// </summary>
    /// <returns>
    /// A <see cref="OverrideInfo">OverrideInfo</see> containing the result.
    /// </returns>
    private OverrideInfo GetOverrideInfo()
    {
        Type realType = this.GetType();

        // The cache is static and shared by every instance. Dictionary is not thread-safe, so
        // lookups and inserts are serialized here.
        lock (_overrideInfos)
        {
            OverrideInfo info;
            // Computed once per run-time type and reused by every later instance of that type.
            if (!_overrideInfos.TryGetValue(realType, out info))
                _overrideInfos.Add(realType, info = CreateOverrideInfo());
            return info;
        }
    }

    /// <summary>
    /// Creates a new <see cref="OverrideInfo">OverrideInfo</see> object that describes this instance.
    /// </summary>
    /// <returns>The newly created instance.</returns>
    private OverrideInfo CreateOverrideInfo()
    {
        // A delegate bound to a virtual method resolves to the most-derived override, so
        // Method.DeclaringType names the class that overrides it. For example, SceneStateNetworker
        // overrides both methods, so ScenePhysicsNetworker reports true for both without declaring
        // them itself.
        WriteStateDelegate wsd = this.WriteState;
        ReadStateDelegate rsd = this.ReadState;
        OverrideInfo info = new OverrideInfo();
        info.OverridesWriteState = wsd.Method.DeclaringType != typeof(NetworkedSceneComponent);
        info.OverridesReadState = rsd.Method.DeclaringType != typeof(NetworkedSceneComponent);
        return info;
    }

    /// <summary>
    /// The override information for the run-time type of this component.
    /// </summary>
    private OverrideInfo _overrideInfo;
}
