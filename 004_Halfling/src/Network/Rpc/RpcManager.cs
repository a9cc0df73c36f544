/*
 * Turns handlers into network calls and back. Each RegisterRpc overload stores a RegisteredRpc in
 * two lookup tables and returns a closure that writes its arguments through Invoke. The Channel
 * setter hooks OnMessageReceived, which decodes each arriving call, checks it with
 * RpcTools.IsCallableBy, may pass it on, and runs the stored Receive step. Sender and receivers
 * decide who runs a call with the same static IsReceiver rules. Messenger and Channel must be set
 * before any invoker runs, and Serializer before any call with arguments. Both ends need the same
 * AliasSize and the same names, argument types and order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Halfling.Serialization.Binary;

namespace Halfling.Network.Rpc
{
    /// <summary>
    /// Calls methods on other messengers (remote procedure calls) through a channel. Every RPC is registered
    /// under a name on each side; a call sends one message: [RpcReceivers][the name, or its hash][the arguments,
    /// written by the serializer]. The receiving manager runs the handler if the receivers include it and the
    /// RPC's accessibility allows the sender (<see cref="RpcTools.IsCallableBy"/>). A call reaches the messengers
    /// the channel connects to directly; a server whose clients reach each other through it only
    /// (<see cref="PassesOnCalls"/>) passes a client's call on to the other clients it is meant for. A call whose
    /// receivers include the caller also runs at once, locally.
    /// </summary>
    public partial class RpcManager
    {
        /// <summary>
        /// One registration. Receive reads the arguments of an incoming call in order and calls the
        /// handler. Invoker is the delegate RegisterRpc returned, and it is set just after Register
        /// creates the entry.
        /// </summary>
        private sealed class RegisteredRpc
        {
            /// <summary>
            /// Key of _rpcsByName and source of the key in _rpcsByHash, so UnregisterRpc can remove
            /// the entry from both tables.
            /// </summary>
            public string Name = null!;
            /// <summary>
            /// Kept so UnregisterRpc can find the entry by the handler; the invoker and receive
            /// closures capture the handler directly and never read this field.
            /// </summary>
            public Delegate Handler = null!;
            public Delegate Invoker = null!;
            /// <summary>
            /// Mode and StreamIndex go to Channel.SendMessage for both fresh and passed-on calls.
            /// Mode is also the one reported in the RpcInfo of a local call.
            /// </summary>
            public TransmitMode Mode;
            public byte StreamIndex;
            /// <summary>
            /// Checked against the sender only when a call arrives; a call made through the local
            /// invoker runs locally without this check.
            /// </summary>
            public RpcAccessibility Accessibility;
            public Action<BinaryReader, RpcInfo> Receive = null!;
        }

        /// <summary>
        /// The flag, among the receivers' custom flags, of a call the server passes on; the caller's ID follows.
        /// </summary>
        private const byte PassedOnFlag = 0b00010000;

        /// <summary>
        /// Lookup used on receipt when calls carry names (AliasSize.None). Register also checks it
        /// for duplicate names, and GetRpcInvoker reads from it.
        /// </summary>
        private readonly Dictionary<string, RegisteredRpc> _rpcsByName = new Dictionary<string, RegisteredRpc>();
        /// <summary>
        /// Lookup used on receipt when calls carry the 32-bit hash of the name. It is filled on
        /// every registration whatever AliasSize is, but read on receipt only when AliasSize is not
        /// None.
        /// </summary>
        private readonly Dictionary<uint, RegisteredRpc> _rpcsByHash = new Dictionary<uint, RegisteredRpc>();

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="messenger">The local messenger; may be set later.</param>
        /// <param name="channel">The channel calls go through; may be set later.</param>
        /// <param name="serializer">Writes and reads the arguments; may be set later.</param>
        /// <param name="isServer">True on the messenger that the RpcMode "Server" means.</param>
        /// <param name="ownerID">The messenger the RpcMode "Owner" means; null for the server.</param>
        /// <param name="aliasSize">How RPCs are named in messages.</param>
        public RpcManager(Messenger? messenger, IChannel? channel, BinarySerializer? serializer, bool isServer, MessengerID? ownerID = null, AliasSize aliasSize = AliasSize.None)
        {
            Messenger = messenger;
            // Assigned through the property so the MessageReceived subscription is made here too.
            Channel = channel;
            Serializer = serializer;
            IsServer = isServer;
            OwnerID = ownerID;
            AliasSize = aliasSize;
        }

        #region Properties

        /// <summary>
        /// Backing field of Channel; only the setter writes it, which keeps the event subscription
        /// in step with the field.
        /// </summary>
        private IChannel? _channel;

        /// <summary>
        /// The local messenger. A manager without one (or without a channel) can't make calls.
        /// </summary>
        public Messenger? Messenger { get; set; }

        /// <summary>
        /// The channel calls go through and arrive from; null while the manager is not connected.
        /// </summary>
        public IChannel? Channel
        {
            get => _channel;
            set
            {
                // Assigning the same channel again stops here, so OnMessageReceived is never
                // subscribed twice and never runs twice for one message.
                if(_channel == value)
                    return;
                // The old channel is unsubscribed first, so a manager moved to a new channel stops
                // handling the old channel's messages.
                if(_channel != null)
                    _channel.MessageReceived -= OnMessageReceived;
                _channel = value;
                if(_channel != null)
                    _channel.MessageReceived += OnMessageReceived;
            }
        }

        /// <summary>
        /// Writes and reads every argument. Write and Read assume it is set, so RPCs with arguments
        /// can neither be sent nor received without it.
        /// </summary>
        public BinarySerializer? Serializer { get; set; }

        /// <summary>
        /// Gives the answer of the Server and Clients receiver modes for this messenger, and the
        /// answer of IsOwner when OwnerID is null.
        /// </summary>
        public bool IsServer { get; set; }

        /// <summary>
        /// True on a server whose clients connect to it only and call each other through it: it passes a client's
        /// call on to the other clients the call is meant for, with the caller's ID, before running it itself.
        /// False on a server that answers its clients' calls itself.
        /// </summary>
        public bool PassesOnCalls { get; set; }

        /// <summary>
        /// The messenger that owns the RPCs of this manager; null when the server does.
        /// </summary>
        public MessengerID? OwnerID { get; set; }

        /// <summary>
        /// True if the local messenger is the owner.
        /// </summary>
        public bool IsOwner => OwnerID.HasValue ? OwnerID.Value == Messenger?.UniqueID : IsServer;

        /// <summary>
        /// Fixed at construction because it decides whether a call names its RPC with a string or a
        /// uint. Two managers with different settings would misread each other's calls.
        /// </summary>
        public AliasSize AliasSize { get; }

        #endregion
        #region Registration

        /// <summary>
        /// Gets the invoker of the RPC registered as <paramref name="name"/>; its type is the RpcActionInvoker
        /// with the RPC's argument types.
        /// </summary>
        public Delegate GetRpcInvoker(string name)
        {
            // Throws instead of returning null, so a misspelled name fails at this lookup.
            if(!_rpcsByName.TryGetValue(name, out var rpc))
                throw new KeyNotFoundException($"No RPC named '{name}' is registered.");
            return rpc.Invoker;
        }

        /// <summary>
        /// Removes the RPC of <paramref name="invokerOrHandler"/> (the invoker RegisterRpc returned, or the
        /// handler).
        /// </summary>
        public void UnregisterRpc(Delegate invokerOrHandler)
        {
            // Matches by delegate equality. The first entry whose invoker or handler equals the
            // argument is removed from both tables; an unknown delegate leaves them unchanged.
            // Returning right after the removal ends the loop before the changed dictionary is
            // enumerated any further.
            foreach(var rpc in _rpcsByName.Values)
                if(rpc.Invoker == invokerOrHandler || rpc.Handler == invokerOrHandler)
                {
                    _rpcsByName.Remove(rpc.Name);
                    _rpcsByHash.Remove(Hash(rpc.Name));
                    return;
                }
        }

        /// <summary>
        /// Handler that takes only the RpcInfo. Its receive step reads nothing after the name. The
        /// invoker writes no arguments and, when the caller is a receiver, passes an RpcInfo that
        /// names the local messenger.
        /// </summary>
        public RpcActionInvoker RegisterRpc(RpcAction handler, string name, TransmitMode mode = TransmitMode.Reliable, byte streamIndex = 0, RpcAccessibility accessibility = RpcAccessibility.All)
        {
            var rpc = Register(handler, name, mode, streamIndex, accessibility, (reader, info) => handler(info));
            // The empty write step still yields a complete call, because Invoke writes the
            // receivers and the name or hash before it calls writeArguments.
            RpcActionInvoker invoker = (receivers) => Invoke(rpc, receivers, writer => {  }, info => handler(info));
            rpc.Invoker = invoker;
            return invoker;
        }

        /// <summary>
        /// Every overload with arguments follows this pattern. The receive step reads T1, T2 and so
        /// on in the same order the invoker wrote a1, a2 and so on, so types and order must match
        /// on both ends. Register runs first, so the invoker captures the finished entry.
        /// </summary>
        public RpcActionInvoker<T1> RegisterRpc<T1>(RpcAction<T1> handler, string name, TransmitMode mode = TransmitMode.Reliable, byte streamIndex = 0, RpcAccessibility accessibility = RpcAccessibility.All)
        {
            var rpc = Register(handler, name, mode, streamIndex, accessibility, (reader, info) => handler(Read<T1>(reader), info));
            // The local call passes a1 itself, not a serialized copy, so a local handler sees the
            // caller's own object and the serializer is not used for it.
            RpcActionInvoker<T1> invoker = (a1, receivers) => Invoke(rpc, receivers, writer => { Write(writer, a1); }, info => handler(a1, info));
            rpc.Invoker = invoker;
            return invoker;
        }

        public RpcActionInvoker<T1, T2> RegisterRpc<T1, T2>(RpcAction<T1, T2> handler, string name, TransmitMode mode = TransmitMode.Reliable, byte streamIndex = 0, RpcAccessibility accessibility = RpcAccessibility.All)
        {
            var rpc = Register(handler, name, mode, streamIndex, accessibility, (reader, info) => handler(Read<T1>(reader), Read<T2>(reader), info));
            RpcActionInvoker<T1, T2> invoker = (a1, a2, receivers) => Invoke(rpc, receivers, writer => { Write(writer, a1); Write(writer, a2); }, info => handler(a1, a2, info));
            rpc.Invoker = invoker;
            return invoker;
        }

        public RpcActionInvoker<T1, T2, T3> RegisterRpc<T1, T2, T3>(RpcAction<T1, T2, T3> handler, string name, TransmitMode mode = TransmitMode.Reliable, byte streamIndex = 0, RpcAccessibility accessibility = RpcAccessibility.All)
        {
            var rpc = Register(handler, name, mode, streamIndex, accessibility, (reader, info) => handler(Read<T1>(reader), Read<T2>(reader), Read<T3>(reader), info));
            RpcActionInvoker<T1, T2, T3> invoker = (a1, a2, a3, receivers) => Invoke(rpc, receivers, writer => { Write(writer, a1); Write(writer, a2); Write(writer, a3); }, info => handler(a1, a2, a3, info));
            rpc.Invoker = invoker;
            return invoker;
        }

        public RpcActionInvoker<T1, T2, T3, T4> RegisterRpc<T1, T2, T3, T4>(RpcAction<T1, T2, T3, T4> handler, string name, TransmitMode mode = TransmitMode.Reliable, byte streamIndex = 0, RpcAccessibility accessibility = RpcAccessibility.All)
        {
            var rpc = Register(handler, name, mode, streamIndex, accessibility, (reader, info) => handler(Read<T1>(reader), Read<T2>(reader), Read<T3>(reader), Read<T4>(reader), info));
            RpcActionInvoker<T1, T2, T3, T4> invoker = (a1, a2, a3, a4, receivers) => Invoke(rpc, receivers, writer => { Write(writer, a1); Write(writer, a2); Write(writer, a3); Write(writer, a4); }, info => handler(a1, a2, a3, a4, info));
            rpc.Invoker = invoker;
            return invoker;
        }

        /// <summary>
        /// The receive step calls Read five times on one reader, so an argument read with the wrong
        /// length shifts every argument after it.
        /// </summary>
        public RpcActionInvoker<T1, T2, T3, T4, T5> RegisterRpc<T1, T2, T3, T4, T5>(RpcAction<T1, T2, T3, T4, T5> handler, string name, TransmitMode mode = TransmitMode.Reliable, byte streamIndex = 0, RpcAccessibility accessibility = RpcAccessibility.All)
        {
            var rpc = Register(handler, name, mode, streamIndex, accessibility, (reader, info) => handler(Read<T1>(reader), Read<T2>(reader), Read<T3>(reader), Read<T4>(reader), Read<T5>(reader), info));
            RpcActionInvoker<T1, T2, T3, T4, T5> invoker = (a1, a2, a3, a4, a5, receivers) => Invoke(rpc, receivers, writer => { Write(writer, a1); Write(writer, a2); Write(writer, a3); Write(writer, a4); Write(writer, a5); }, info => handler(a1, a2, a3, a4, a5, info));
            rpc.Invoker = invoker;
            return invoker;
        }

        public RpcActionInvoker<T1, T2, T3, T4, T5, T6> RegisterRpc<T1, T2, T3, T4, T5, T6>(RpcAction<T1, T2, T3, T4, T5, T6> handler, string name, TransmitMode mode = TransmitMode.Reliable, byte streamIndex = 0, RpcAccessibility accessibility = RpcAccessibility.All)
        {
            var rpc = Register(handler, name, mode, streamIndex, accessibility, (reader, info) => handler(Read<T1>(reader), Read<T2>(reader), Read<T3>(reader), Read<T4>(reader), Read<T5>(reader), Read<T6>(reader), info));
            RpcActionInvoker<T1, T2, T3, T4, T5, T6> invoker = (a1, a2, a3, a4, a5, a6, receivers) => Invoke(rpc, receivers, writer => { Write(writer, a1); Write(writer, a2); Write(writer, a3); Write(writer, a4); Write(writer, a5); Write(writer, a6); }, info => handler(a1, a2, a3, a4, a5, a6, info));
            rpc.Invoker = invoker;
            return invoker;
        }

        public RpcActionInvoker<T1, T2, T3, T4, T5, T6, T7> RegisterRpc<T1, T2, T3, T4, T5, T6, T7>(RpcAction<T1, T2, T3, T4, T5, T6, T7> handler, string name, TransmitMode mode = TransmitMode.Reliable, byte streamIndex = 0, RpcAccessibility accessibility = RpcAccessibility.All)
        {
            var rpc = Register(handler, name, mode, streamIndex, accessibility, (reader, info) => handler(Read<T1>(reader), Read<T2>(reader), Read<T3>(reader), Read<T4>(reader), Read<T5>(reader), Read<T6>(reader), Read<T7>(reader), info));
            RpcActionInvoker<T1, T2, T3, T4, T5, T6, T7> invoker = (a1, a2, a3, a4, a5, a6, a7, receivers) => Invoke(rpc, receivers, writer => { Write(writer, a1); Write(writer, a2); Write(writer, a3); Write(writer, a4); Write(writer, a5); Write(writer, a6); Write(writer, a7); }, info => handler(a1, a2, a3, a4, a5, a6, a7, info));
            rpc.Invoker = invoker;
            return invoker;
        }

        public RpcActionInvoker<T1, T2, T3, T4, T5, T6, T7, T8> RegisterRpc<T1, T2, T3, T4, T5, T6, T7, T8>(RpcAction<T1, T2, T3, T4, T5, T6, T7, T8> handler, string name, TransmitMode mode = TransmitMode.Reliable, byte streamIndex = 0, RpcAccessibility accessibility = RpcAccessibility.All)
        {
            var rpc = Register(handler, name, mode, streamIndex, accessibility, (reader, info) => handler(Read<T1>(reader), Read<T2>(reader), Read<T3>(reader), Read<T4>(reader), Read<T5>(reader), Read<T6>(reader), Read<T7>(reader), Read<T8>(reader), info));
            RpcActionInvoker<T1, T2, T3, T4, T5, T6, T7, T8> invoker = (a1, a2, a3, a4, a5, a6, a7, a8, receivers) => Invoke(rpc, receivers, writer => { Write(writer, a1); Write(writer, a2); Write(writer, a3); Write(writer, a4); Write(writer, a5); Write(writer, a6); Write(writer, a7); Write(writer, a8); }, info => handler(a1, a2, a3, a4, a5, a6, a7, a8, info));
            rpc.Invoker = invoker;
            return invoker;
        }

        public RpcActionInvoker<T1, T2, T3, T4, T5, T6, T7, T8, T9> RegisterRpc<T1, T2, T3, T4, T5, T6, T7, T8, T9>(RpcAction<T1, T2, T3, T4, T5, T6, T7, T8, T9> handler, string name, TransmitMode mode = TransmitMode.Reliable, byte streamIndex = 0, RpcAccessibility accessibility = RpcAccessibility.All)
        {
            var rpc = Register(handler, name, mode, streamIndex, accessibility, (reader, info) => handler(Read<T1>(reader), Read<T2>(reader), Read<T3>(reader), Read<T4>(reader), Read<T5>(reader), Read<T6>(reader), Read<T7>(reader), Read<T8>(reader), Read<T9>(reader), info));
            RpcActionInvoker<T1, T2, T3, T4, T5, T6, T7, T8, T9> invoker = (a1, a2, a3, a4, a5, a6, a7, a8, a9, receivers) => Invoke(rpc, receivers, writer => { Write(writer, a1); Write(writer, a2); Write(writer, a3); Write(writer, a4); Write(writer, a5); Write(writer, a6); Write(writer, a7); Write(writer, a8); Write(writer, a9); }, info => handler(a1, a2, a3, a4, a5, a6, a7, a8, a9, info));
            rpc.Invoker = invoker;
            return invoker;
        }

        /// <summary>
        /// The largest arity on offer; RpcAction and RpcActionInvoker also stop at ten arguments,
        /// so more values have to travel inside one argument type.
        /// </summary>
        public RpcActionInvoker<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10> RegisterRpc<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10>(RpcAction<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10> handler, string name, TransmitMode mode = TransmitMode.Reliable, byte streamIndex = 0, RpcAccessibility accessibility = RpcAccessibility.All)
        {
            var rpc = Register(handler, name, mode, streamIndex, accessibility, (reader, info) => handler(Read<T1>(reader), Read<T2>(reader), Read<T3>(reader), Read<T4>(reader), Read<T5>(reader), Read<T6>(reader), Read<T7>(reader), Read<T8>(reader), Read<T9>(reader), Read<T10>(reader), info));
            RpcActionInvoker<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10> invoker = (a1, a2, a3, a4, a5, a6, a7, a8, a9, a10, receivers) => Invoke(rpc, receivers, writer => { Write(writer, a1); Write(writer, a2); Write(writer, a3); Write(writer, a4); Write(writer, a5); Write(writer, a6); Write(writer, a7); Write(writer, a8); Write(writer, a9); Write(writer, a10); }, info => handler(a1, a2, a3, a4, a5, a6, a7, a8, a9, a10, info));
            rpc.Invoker = invoker;
            return invoker;
        }

        /// <summary>
        /// Plain Action handler. The message format is the same as for the RpcAction overloads, but
        /// the RpcInfo built on receipt or locally is dropped, so the handler cannot learn the
        /// sender.
        /// </summary>
        public RpcActionInvoker RegisterRpc(Action handler, string name, TransmitMode mode = TransmitMode.Reliable, byte streamIndex = 0, RpcAccessibility accessibility = RpcAccessibility.All)
        {
            var rpc = Register(handler, name, mode, streamIndex, accessibility, (reader, info) => handler());
            RpcActionInvoker invoker = (receivers) => Invoke(rpc, receivers, writer => {  }, info => handler());
            rpc.Invoker = invoker;
            return invoker;
        }

        /// <summary>
        /// The Action overloads mirror the RpcAction ones argument for argument. The message
        /// carries nothing that shows a caller which kind was registered.
        /// </summary>
        public RpcActionInvoker<T1> RegisterRpc<T1>(Action<T1> handler, string name, TransmitMode mode = TransmitMode.Reliable, byte streamIndex = 0, RpcAccessibility accessibility = RpcAccessibility.All)
        {
            var rpc = Register(handler, name, mode, streamIndex, accessibility, (reader, info) => handler(Read<T1>(reader)));
            RpcActionInvoker<T1> invoker = (a1, receivers) => Invoke(rpc, receivers, writer => { Write(writer, a1); }, info => handler(a1));
            rpc.Invoker = invoker;
            return invoker;
        }

        public RpcActionInvoker<T1, T2> RegisterRpc<T1, T2>(Action<T1, T2> handler, string name, TransmitMode mode = TransmitMode.Reliable, byte streamIndex = 0, RpcAccessibility accessibility = RpcAccessibility.All)
        {
            var rpc = Register(handler, name, mode, streamIndex, accessibility, (reader, info) => handler(Read<T1>(reader), Read<T2>(reader)));
            RpcActionInvoker<T1, T2> invoker = (a1, a2, receivers) => Invoke(rpc, receivers, writer => { Write(writer, a1); Write(writer, a2); }, info => handler(a1, a2));
            rpc.Invoker = invoker;
            return invoker;
        }

        public RpcActionInvoker<T1, T2, T3> RegisterRpc<T1, T2, T3>(Action<T1, T2, T3> handler, string name, TransmitMode mode = TransmitMode.Reliable, byte streamIndex = 0, RpcAccessibility accessibility = RpcAccessibility.All)
        {
            var rpc = Register(handler, name, mode, streamIndex, accessibility, (reader, info) => handler(Read<T1>(reader), Read<T2>(reader), Read<T3>(reader)));
            RpcActionInvoker<T1, T2, T3> invoker = (a1, a2, a3, receivers) => Invoke(rpc, receivers, writer => { Write(writer, a1); Write(writer, a2); Write(writer, a3); }, info => handler(a1, a2, a3));
            rpc.Invoker = invoker;
            return invoker;
        }

        public RpcActionInvoker<T1, T2, T3, T4> RegisterRpc<T1, T2, T3, T4>(Action<T1, T2, T3, T4> handler, string name, TransmitMode mode = TransmitMode.Reliable, byte streamIndex = 0, RpcAccessibility accessibility = RpcAccessibility.All)
        {
            var rpc = Register(handler, name, mode, streamIndex, accessibility, (reader, info) => handler(Read<T1>(reader), Read<T2>(reader), Read<T3>(reader), Read<T4>(reader)));
            RpcActionInvoker<T1, T2, T3, T4> invoker = (a1, a2, a3, a4, receivers) => Invoke(rpc, receivers, writer => { Write(writer, a1); Write(writer, a2); Write(writer, a3); Write(writer, a4); }, info => handler(a1, a2, a3, a4));
            rpc.Invoker = invoker;
            return invoker;
        }

        public RpcActionInvoker<T1, T2, T3, T4, T5> RegisterRpc<T1, T2, T3, T4, T5>(Action<T1, T2, T3, T4, T5> handler, string name, TransmitMode mode = TransmitMode.Reliable, byte streamIndex = 0, RpcAccessibility accessibility = RpcAccessibility.All)
        {
            var rpc = Register(handler, name, mode, streamIndex, accessibility, (reader, info) => handler(Read<T1>(reader), Read<T2>(reader), Read<T3>(reader), Read<T4>(reader), Read<T5>(reader)));
            RpcActionInvoker<T1, T2, T3, T4, T5> invoker = (a1, a2, a3, a4, a5, receivers) => Invoke(rpc, receivers, writer => { Write(writer, a1); Write(writer, a2); Write(writer, a3); Write(writer, a4); Write(writer, a5); }, info => handler(a1, a2, a3, a4, a5));
            rpc.Invoker = invoker;
            return invoker;
        }

        public RpcActionInvoker<T1, T2, T3, T4, T5, T6> RegisterRpc<T1, T2, T3, T4, T5, T6>(Action<T1, T2, T3, T4, T5, T6> handler, string name, TransmitMode mode = TransmitMode.Reliable, byte streamIndex = 0, RpcAccessibility accessibility = RpcAccessibility.All)
        {
            var rpc = Register(handler, name, mode, streamIndex, accessibility, (reader, info) => handler(Read<T1>(reader), Read<T2>(reader), Read<T3>(reader), Read<T4>(reader), Read<T5>(reader), Read<T6>(reader)));
            RpcActionInvoker<T1, T2, T3, T4, T5, T6> invoker = (a1, a2, a3, a4, a5, a6, receivers) => Invoke(rpc, receivers, writer => { Write(writer, a1); Write(writer, a2); Write(writer, a3); Write(writer, a4); Write(writer, a5); Write(writer, a6); }, info => handler(a1, a2, a3, a4, a5, a6));
            rpc.Invoker = invoker;
            return invoker;
        }

        public RpcActionInvoker<T1, T2, T3, T4, T5, T6, T7> RegisterRpc<T1, T2, T3, T4, T5, T6, T7>(Action<T1, T2, T3, T4, T5, T6, T7> handler, string name, TransmitMode mode = TransmitMode.Reliable, byte streamIndex = 0, RpcAccessibility accessibility = RpcAccessibility.All)
        {
            var rpc = Register(handler, name, mode, streamIndex, accessibility, (reader, info) => handler(Read<T1>(reader), Read<T2>(reader), Read<T3>(reader), Read<T4>(reader), Read<T5>(reader), Read<T6>(reader), Read<T7>(reader)));
            RpcActionInvoker<T1, T2, T3, T4, T5, T6, T7> invoker = (a1, a2, a3, a4, a5, a6, a7, receivers) => Invoke(rpc, receivers, writer => { Write(writer, a1); Write(writer, a2); Write(writer, a3); Write(writer, a4); Write(writer, a5); Write(writer, a6); Write(writer, a7); }, info => handler(a1, a2, a3, a4, a5, a6, a7));
            rpc.Invoker = invoker;
            return invoker;
        }

        public RpcActionInvoker<T1, T2, T3, T4, T5, T6, T7, T8> RegisterRpc<T1, T2, T3, T4, T5, T6, T7, T8>(Action<T1, T2, T3, T4, T5, T6, T7, T8> handler, string name, TransmitMode mode = TransmitMode.Reliable, byte streamIndex = 0, RpcAccessibility accessibility = RpcAccessibility.All)
        {
            var rpc = Register(handler, name, mode, streamIndex, accessibility, (reader, info) => handler(Read<T1>(reader), Read<T2>(reader), Read<T3>(reader), Read<T4>(reader), Read<T5>(reader), Read<T6>(reader), Read<T7>(reader), Read<T8>(reader)));
            RpcActionInvoker<T1, T2, T3, T4, T5, T6, T7, T8> invoker = (a1, a2, a3, a4, a5, a6, a7, a8, receivers) => Invoke(rpc, receivers, writer => { Write(writer, a1); Write(writer, a2); Write(writer, a3); Write(writer, a4); Write(writer, a5); Write(writer, a6); Write(writer, a7); Write(writer, a8); }, info => handler(a1, a2, a3, a4, a5, a6, a7, a8));
            rpc.Invoker = invoker;
            return invoker;
        }

        public RpcActionInvoker<T1, T2, T3, T4, T5, T6, T7, T8, T9> RegisterRpc<T1, T2, T3, T4, T5, T6, T7, T8, T9>(Action<T1, T2, T3, T4, T5, T6, T7, T8, T9> handler, string name, TransmitMode mode = TransmitMode.Reliable, byte streamIndex = 0, RpcAccessibility accessibility = RpcAccessibility.All)
        {
            var rpc = Register(handler, name, mode, streamIndex, accessibility, (reader, info) => handler(Read<T1>(reader), Read<T2>(reader), Read<T3>(reader), Read<T4>(reader), Read<T5>(reader), Read<T6>(reader), Read<T7>(reader), Read<T8>(reader), Read<T9>(reader)));
            RpcActionInvoker<T1, T2, T3, T4, T5, T6, T7, T8, T9> invoker = (a1, a2, a3, a4, a5, a6, a7, a8, a9, receivers) => Invoke(rpc, receivers, writer => { Write(writer, a1); Write(writer, a2); Write(writer, a3); Write(writer, a4); Write(writer, a5); Write(writer, a6); Write(writer, a7); Write(writer, a8); Write(writer, a9); }, info => handler(a1, a2, a3, a4, a5, a6, a7, a8, a9));
            rpc.Invoker = invoker;
            return invoker;
        }

        public RpcActionInvoker<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10> RegisterRpc<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10>(Action<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10> handler, string name, TransmitMode mode = TransmitMode.Reliable, byte streamIndex = 0, RpcAccessibility accessibility = RpcAccessibility.All)
        {
            var rpc = Register(handler, name, mode, streamIndex, accessibility, (reader, info) => handler(Read<T1>(reader), Read<T2>(reader), Read<T3>(reader), Read<T4>(reader), Read<T5>(reader), Read<T6>(reader), Read<T7>(reader), Read<T8>(reader), Read<T9>(reader), Read<T10>(reader)));
            // As in every overload, the receivers follow the last argument and take the default
            // value of RpcReceivers when omitted.
            RpcActionInvoker<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10> invoker = (a1, a2, a3, a4, a5, a6, a7, a8, a9, a10, receivers) => Invoke(rpc, receivers, writer => { Write(writer, a1); Write(writer, a2); Write(writer, a3); Write(writer, a4); Write(writer, a5); Write(writer, a6); Write(writer, a7); Write(writer, a8); Write(writer, a9); Write(writer, a10); }, info => handler(a1, a2, a3, a4, a5, a6, a7, a8, a9, a10));
            rpc.Invoker = invoker;
            return invoker;
        }
        /// <summary>
        /// Validates and stores the entry that every overload builds on. A null handler or name
        /// throws ArgumentNullException. A name already in use throws InvalidOperationException.
        /// With hashed aliases, so does a name whose hash another registered name already has,
        /// since the hash table keeps one entry per hash.
        /// </summary>
        private RegisteredRpc Register(Delegate handler, string name, TransmitMode mode, byte streamIndex, RpcAccessibility accessibility, Action<BinaryReader, RpcInfo> receive)
        {
            if(handler == null)
                throw new ArgumentNullException(nameof(handler));
            if(name == null)
                throw new ArgumentNullException(nameof(name));
            if(_rpcsByName.ContainsKey(name))
                throw new InvalidOperationException($"An RPC named '{name}' is already registered.");

            // Invoker stays unset here; the calling overload fills it in once the invoker closure
            // exists.
            var rpc = new RegisteredRpc { Name = name, Handler = handler, Mode = mode, StreamIndex = streamIndex, Accessibility = accessibility, Receive = receive };
            if(AliasSize != AliasSize.None && _rpcsByHash.ContainsKey(Hash(name)))
                throw new InvalidOperationException($"The RPC name '{name}' has the same hash as another one.");
            _rpcsByName.Add(name, rpc);
            _rpcsByHash[Hash(name)] = rpc;
            return rpc;
        }

        #endregion
        #region Calls

        /// <summary>
        /// Sends one call and runs it locally when the local messenger is among the receivers. A
        /// Self call, or a Single call naming the local messenger, is never sent. Every other mode
        /// sends the message once and leaves each receiving manager to apply IsReceiver for itself.
        /// </summary>
        private void Invoke(RegisteredRpc rpc, RpcReceivers receivers, Action<BinaryWriter> writeArguments, Action<RpcInfo> callLocally)
        {
            // Checked first, so a manager without a messenger or channel fails before anything is
            // written or run.
            if(Messenger == null || Channel == null)
                throw new InvalidOperationException($"RPC '{rpc.Name}' can't be called: the manager has no messenger or channel.");
            var self = Messenger.UniqueID;
            // Example: Single with MessengerID equal to self skips the send and only runs locally;
            // Single naming another messenger sends the call and does not run it locally.
            if(receivers.Mode != RpcMode.Self && !(receivers.Mode == RpcMode.Single && receivers.MessengerID == self))
            {
                // The buffer is needed only for the send; using disposes it once SendMessage
                // returns.
                using(var data = MessageData.Alloc(0))
                {
                    var writer = data.GetWriter(true);
                    // The receivers come first, so a receiving manager can read them, and see
                    // whether the call was passed on, before it reads the name.
                    receivers.WriteTo(writer);
                    // With AliasSize.None the name is written as a length-prefixed string;
                    // otherwise the four-byte hash is written, which OnMessageReceived reads back
                    // with ReadUInt32.
                    if(AliasSize == AliasSize.None)
                        writer.Write(rpc.Name);
                    else
                        writer.Write(Hash(rpc.Name));
                    writeArguments(writer);

                    // Only Single narrows the send to one messenger. Other modes pass no filter
                    // and leave the choice to each receiver's IsReceiver.
                    Predicate<MessengerID>? filter = receivers.Mode == RpcMode.Single ? id => id == receivers.MessengerID : null;
                    // The RPC's own transmit mode and stream index are used, so every call of one
                    // RPC travels the same way.
                    Channel.SendMessage(data, rpc.Mode, rpc.StreamIndex, filter);
                }
            }
            // Evaluated with the local messenger as its own caller, so the Others modes exclude it
            // and All includes it. The message has already gone to the channel before the local
            // handler runs.
            if(IsReceiver(receivers, self))
                callLocally(new RpcInfo(self, rpc.Mode));
        }

        /// <summary>
        /// Decodes a call in the order Invoke and PassOn wrote it: the receivers with their flags,
        /// the original caller's ID when the passed-on flag is set, the name or hash, and then the
        /// arguments, which are left for the receive step.
        /// </summary>
        private void OnMessageReceived(object? sender, MessageReceivedEventArgs e)
        {
            var reader = e.Message.Data.GetReader(true);
            var receivers = new RpcReceivers(reader, out byte flags);
            // A passed-on call names its original caller, so the accessibility check and
            // IsReceiver judge the client who made the call, not the server that forwarded it. A
            // message without a SenderID counts as MessengerID.Zero.
            var senderID = (flags & PassedOnFlag) != 0 ? reader.ReadMessengerID() : e.Message.SenderID ?? MessengerID.Zero;
            // Marks where the name or hash begins, so PassOn can copy the call from here on
            // without the old receivers header.
            int callStart = (int)reader.BaseStream.Position;
            RegisteredRpc? rpc;
            if(AliasSize == AliasSize.None)
                _rpcsByName.TryGetValue(reader.ReadString(), out rpc);
            else
                _rpcsByHash.TryGetValue(reader.ReadUInt32(), out rpc);

            // Calls of RPCs not registered here, or that the caller may not make, are ignored.
            if(rpc == null || Messenger == null || !RpcTools.IsCallableBy(senderID, rpc.Accessibility, this))
                return;
            // Passed on first, so the call reaches the other clients ahead of what its handler sends them.
            if(PassesOnCalls)
                PassOn(e.Message.Data, callStart, receivers, senderID, rpc);
            // Judged with this messenger's own IsServer and IsOwner. Receive then reads the
            // arguments from where the name lookup left the reader.
            if(IsReceiver(receivers, Messenger.UniqueID, senderID))
                rpc.Receive(reader, new RpcInfo(senderID, e.Message.Mode));
        }

        /// <summary>
        /// Sends a client's call (its bytes from <paramref name="callStart"/> on) to the other clients that
        /// <paramref name="receivers"/> include.
        /// </summary>
        private void PassOn(MessageData call, int callStart, RpcReceivers receivers, MessengerID callerID, RegisteredRpc rpc)
        {
            var self = Messenger!.UniqueID;
            // Each candidate is judged as a client (isServer false) and as owner only when it
            // equals OwnerID. The caller and the local messenger are excluded, since both already
            // have the call. Example: when C1 calls OtherClients, C2 and C3 pass the filter.
            Predicate<MessengerID> filter = id => id != callerID && id != self && IsReceiver(receivers, id, callerID, false, OwnerID == id);
            using(var data = MessageData.Alloc(0))
            {
                var writer = data.GetWriter(true);
                // The receivers are written again with the passed-on flag added, then the caller's
                // ID, which a client's OnMessageReceived reads before the name.
                receivers.WriteTo(writer, PassedOnFlag);
                writer.Write(callerID);
                // Copies the name or hash and the serialized arguments as raw bytes from callStart
                // to the message's Length. Passing a call on therefore never deserializes its
                // arguments and does not depend on where the reader stands.
                writer.Write(call.GetStream().GetBuffer(), callStart, call.Length - callStart);
                Channel!.SendMessage(data, rpc.Mode, rpc.StreamIndex, filter);
            }
        }

        /// <summary>
        /// Whether a call for <paramref name="receivers"/> runs on the messenger <paramref name="id"/>, which is
        /// the local one; <paramref name="callerID"/> is who made the call.
        /// </summary>
        private bool IsReceiver(RpcReceivers receivers, MessengerID id, MessengerID? callerID = null) =>
            IsReceiver(receivers, id, callerID ?? id, IsServer, IsOwner);

        /// <summary>
        /// Whether a call for <paramref name="receivers"/> by <paramref name="caller"/> runs on the messenger
        /// <paramref name="id"/>, which is the server or the owner as <paramref name="isServer"/> and
        /// <paramref name="isOwner"/> say.
        /// </summary>
        private static bool IsReceiver(RpcReceivers receivers, MessengerID id, MessengerID caller, bool isServer, bool isOwner)
        {
            // True when the messenger being judged is not the one that made the call.
            bool other = id != caller;
            // True when the messenger being judged is not the one named in receivers; only the
            // Except modes and Single read MessengerID.
            bool notExcepted = receivers.MessengerID != id;
            // Example: C1 sends OthersExcept naming C2. At C3, other and notExcepted are both
            // true, so it runs. At C2, notExcepted is false, and at C1, other is false.
            switch(receivers.Mode)
            {
                case RpcMode.All: return true;
                case RpcMode.AllExcept: return notExcepted;
                case RpcMode.Others: return other;
                case RpcMode.OthersExcept: return other && notExcepted;
                // The Server and Clients modes depend only on isServer, so a server calling
                // Clients does not run the call itself, while a client calling Clients does.
                case RpcMode.Server: return isServer;
                case RpcMode.Clients: return !isServer;
                case RpcMode.ClientsExcept: return !isServer && notExcepted;
                case RpcMode.OtherClients: return !isServer && other;
                case RpcMode.OtherClientsExcept: return !isServer && other && notExcepted;
                // The Owner and Slaves modes depend only on isOwner. When OwnerID is null, IsOwner
                // equals IsServer on the local side.
                case RpcMode.Owner: return isOwner;
                case RpcMode.Slaves: return !isOwner;
                case RpcMode.SlavesExcept: return !isOwner && notExcepted;
                case RpcMode.OtherSlaves: return !isOwner && other;
                case RpcMode.OtherSlavesExcept: return !isOwner && other && notExcepted;
                case RpcMode.Self: return !other;
                case RpcMode.Single: return receivers.MessengerID == id;
                // A mode value outside these cases runs nowhere.
                default: return false;
            }
        }

        /// <summary>
        /// The order of Write calls in an invoker is the order in which Read must consume the same
        /// values on the receiving side.
        /// </summary>
        private void Write<T>(BinaryWriter writer, T value) => Serializer!.Write(writer, value);

        private T Read<T>(BinaryReader reader) => Serializer!.Read<T>(reader);

        /// <summary>
        /// FNV-1a of the name's UTF-8 bytes: the same on every machine and run.
        /// </summary>
        private static uint Hash(string name)
        {
            // Standard 32-bit FNV-1a: start from the offset basis, then for each byte XOR it in
            // and multiply by the FNV prime. The product wraps modulo 2^32 unless the project
            // turns on checked arithmetic.
            uint hash = 2166136261;
            // Hashing UTF-8 bytes rather than UTF-16 chars keeps the result independent of how the
            // runtime stores strings.
            foreach(byte b in Encoding.UTF8.GetBytes(name))
                hash = (hash ^ b) * 16777619;
            return hash;
        }

        #endregion
    }
}
