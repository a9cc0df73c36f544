using System;
using System.IO;
using System.Linq;
using System.Net;

using Halfling;
using Halfling.Collections;
using Halfling.Input;
using Halfling.Network;
using Halfling.Pooling;

namespace Garvetix.Server
{
	/// <summary>
	/// Virtual LAN (VLAN) socket. Implements IVirtualSocket and can be used in NetworkHandler as a way
	/// to emulate a virtual LAN for games where all input is simulated locally.
	/// </summary>
	public class VirtualLanSocket : IVirtualSocket
	{
		/// <summary>
		/// VLAN uses a specific port number to indicate that a VLAN packet is being sent. All VLAN packets
		/// are just regular packets with this port number embedded as well as an IPv4 address.
		/// </summary>
		public const Int32 VLAN_PORT = 0;

		public event PacketReceiveHandler PacketReceivedAsync;

		readonly IVirtualSocket _socket;
		readonly Boolean _ownsSocket;

		ChannelStreamIndexSplitter _vlanSplitter;
		IChannel _vlanChannel;

		/// <summary>
		/// Gets or sets the single remote connection that shares our virtual LAN. In peer to peer games, this 
		/// should be a connection to the server. In lobby games, this should be a connection to the lobby server.
		/// </summary>
		public RemoteConnection VLanConnection
		{
			get { return p_vlanConnection; }
			set
			{
				// Replacing the connection detaches the old channel first, so messages from an old
				// connection are never raised.
				if (value != p_vlanConnection)
				{
					if (p_vlanConnection != null)
					{
						_vlanChannel.MessageReceived -= OnVLanMessageReceived;
						// The splitter has closed itself already where the connection closed first.
						if (_vlanSplitter.IsOpen)
							_vlanSplitter.Close ();
						_vlanSplitter = null;
						_vlanChannel = null;

						MaxPacketSize = _socket.MaxPacketSize;
					}
			
					p_vlanConnection = value;

					if (p_vlanConnection != null)
					{
						_vlanSplitter = new ChannelStreamIndexSplitter (p_vlanConnection, VLAN_PORT);
						_vlanSplitter.ThrowIfChannelNotOpen = false;
						_vlanChannel = _vlanSplitter.OpenChannel (CosmoServer.VLAN_STREAM_INDEX);
						_vlanChannel.MessageReceived += OnVLanMessageReceived;

						// Four bytes are reserved for the UInt32 destination ID written in front
						// of each payload.
						MaxPacketSize = p_vlanConnection.GetIdealMessageLength (TransmitMode.BestEffort) - 4;
					}
				}
			}
		}
		private RemoteConnection p_vlanConnection;

		/// <summary>
		/// Gets the maximum packet size (in bytes).
		/// </summary>
		/// <value>The maximum size of the packet.</value>
		public Int32 MaxPacketSize { get; private set; }

		/// <summary>
		/// Initializes a new instance of the <see cref="VirtualLanSocket"/> class.
		/// </summary>
		/// <param name="socket">Socket.</param>
		/// <param name="ownsSocket">Close the underlying socket when this socket is closed.</param>
		/// <param name="vlanConnection">The connection to use for remote players.</param>
		public VirtualLanSocket (IVirtualSocket socket, Boolean ownsSocket = true, RemoteConnection vlanConnection = null)
		{
			if (socket == null)
				throw new ArgumentNullException ("socket");

			_socket = socket;
			_ownsSocket = ownsSocket;

			MaxPacketSize = socket.MaxPacketSize;

			// Set after MaxPacketSize so that an initial connection can replace the socket's
			// limit.
			VLanConnection = vlanConnection;

			_socket.PacketReceivedAsync += OnRegularPacketReceivedAsync;
		}

		/// <summary>
		/// Queues the packet to be sent to the specified destination.
		/// </summary>
		/// <param name="data">The data to send. Stream's Position and Length must be at the start of data to send.</param>
		/// <param name="destination">The destination to which to send the data.</param>
		public void SendPacket (MessageData data, IPEndPoint destination)
		{
			if (data == null)
				throw new ArgumentNullException ("data");
			if (destination == null)
				throw new ArgumentNullException ("destination");

			if (destination.Port == VLAN_PORT)
			{
				// VLAN payloads must leave room for the ID in front. For example, if the ideal message
				// length is 1200, VLAN payloads above 1196 bytes throw. Other packets are checked by
				// the socket below, whose limit is the larger one.
				if (data.Length > MaxPacketSize)
				{
					throw new InvalidOperationException("Cannot send VLAN packets larger than " + MaxPacketSize.ToString() + " bytes. Attempted to send " + data.Length.ToString() + " bytes.");
				}

				// If there is no open relay connection, the packet is silently dropped.
				if (VLanConnection == null || !VLanConnection.IsOpen)
					return;

				using (MessageData msgData = MessageData.Alloc (0))
				{
					BinaryWriter writer = msgData.GetWriter (true);
					writer.Write (IPToID (destination.Address));
					data.WriteTo (writer, false);

					_vlanChannel.SendMessage (msgData, TransmitMode.BestEffort);
				}
			}
			else
			{
				_socket.SendPacket (data, destination);
			}
		}

		/// <summary>
		/// Close this socket. The underlying socket is only closed if ownsSocket is true.
		/// </summary>
		public void Close ()
		{
			_socket.PacketReceivedAsync -= OnRegularPacketReceivedAsync;
			VLanConnection = null;

			if (_ownsSocket)
			{
				_socket.Close ();
			}
		}

		public static UInt32 IPToID (IPAddress addr)
		{
			if (addr == null)
				throw new ArgumentNullException ("addr");

			byte[] vals = addr.GetAddressBytes ();
			return ((UInt32) vals[0] << 24) |
				((UInt32) vals[1] << 16) |
				((UInt32) vals[2] << 8) |
				vals[3];
		}

		/// <summary>
		/// Inverse of IPToID: 0x0A000005 becomes 10.0.0.5.
		/// </summary>
		public static IPAddress IDToIP (UInt32 id)
		{
			using (TempArray<byte> tempVals = TempArray<byte>.AllocExact (4, out byte[] vals))
			{
				vals [0] = (byte) (id >> 24);
				vals [1] = (byte) (id >> 16);
				vals [2] = (byte) (id >> 8);
				vals [3] = (byte) (id);
				return new IPAddress (vals);
			}
		}

		#region EventHandlers
		private void OnRegularPacketReceivedAsync (MessageData data, IPEndPoint sender)
		{
			// Real traffic that claims port 0 is dropped, so only the relay channel can produce
			// VLAN endpoints.
			if (sender.Port == VLAN_PORT)
			{
				// Port 0 can only be sent from the lobby server. Ignore anything else.
				return;
			}

			PacketReceivedAsync?.Invoke (data, sender);
		}

		private void OnVLanMessageReceived (Object sender, MessageReceivedEventArgs e)
		{
			BinaryReader reader = e.Message.Data.GetReader(true);

			// The first four bytes hold the sender ID. The rest of the message, starting at the
			// current position, is the payload.
			UInt32 ipId = reader.ReadUInt32 ();

			using (MessageData msgData = MessageData.Alloc (0))
			{
				BinaryWriter writer = msgData.GetWriter (true);
				MemoryStream mem = e.Message.Data.GetStream (false);

				writer.Write (mem.GetBuffer(), (Int32) mem.Position, (Int32) (mem.Length - mem.Position));

				// Rewound so that handlers read the copied payload from its start. The buffer is
				// disposed after the handlers return.
				writer.BaseStream.Position = 0;

				IPEndPoint endpoint = new IPEndPoint (IDToIP (ipId), VLAN_PORT);
				PacketReceivedAsync?.Invoke (msgData, endpoint);
			}
		}
		#endregion
	};
}
