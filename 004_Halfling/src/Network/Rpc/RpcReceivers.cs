using System.IO;
using Halfling.Serialization.Base;
using Halfling.Serialization.ObjectBits;

namespace Halfling.Network.Rpc
{
    public readonly partial struct RpcReceivers : IBaseSerializable<ObjectBitsSerializer, Halfling.ObjectBits.OBNode>
    {
        /// <summary>
        /// Who receives the call.
        /// </summary>
        public RpcMode Mode { get; }

        /// <summary>
        /// The messenger the Single and Except modes name; Zero for the others.
        /// </summary>
        public MessengerID MessengerID { get; }

        /// <summary>Every messenger, the caller included. This is also the default value.</summary>
        public static RpcReceivers All { get; }

        /// <summary>Every messenger but the caller.</summary>
        public static RpcReceivers Others { get; }

        /// <summary>The server.</summary>
        public static RpcReceivers Server { get; }

        /// <summary>Every messenger but the server.</summary>
        public static RpcReceivers Clients { get; }

        /// <summary>Every messenger but the server and the caller.</summary>
        public static RpcReceivers OtherClients { get; }

        /// <summary>The owner.</summary>
        public static RpcReceivers Owner { get; }

        /// <summary>Every messenger but the owner.</summary>
        public static RpcReceivers Slaves { get; }

        /// <summary>Every messenger but the owner and the caller.</summary>
        public static RpcReceivers OtherSlaves { get; }

        /// <summary>Only the caller.</summary>
        public static RpcReceivers Self { get; }
    }
}
