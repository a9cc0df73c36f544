/*
 * An IVirtualSocket that carries unreliable packets to Steam peers through Steam Networking
 * Messages and hands IP destinations to a wrapped socket. The constructor subscribes to the
 * wrapped socket's receive event, starts relay access, sets global send rates, accepts session
 * requests and hooks the frame-start event. Close removes those hooks and closes the wrapped
 * socket only if this instance owns it. Each frame, queued Steam messages are raised through
 * PacketReceivedAsync with a cached endpoint per peer, and endpoints left idle too long are
 * dropped.
 */
using Halfling.Network;
using Steamworks;
using Halfling.Timing;
using Halfling;
using System;
using EndPoint = System.Net.EndPoint;
using Halfling.Random;
using Halfling.Pooling;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Garvetix.Steamworks
{
	internal class SteamMessagesSocket : IVirtualSocket
	{
		/// <summary>
		/// At most this many messages are drained per frame, and any extra messages wait for later
		/// frames.
		/// </summary>
		private const int EXPECTED_MESSAGES_PER_TICK = 100;

		private static readonly Time EP_EXPIRE_AFTER = 60;
		private static readonly Time EP_EXPIRE_CHECK_INTERVAL = 10;

		/// <summary>
		/// Holds native message pointers filled by ReceiveMessagesOnChannel, and each pointer is
		/// released after its packet is raised.
		/// </summary>
		private readonly nint[] _receivedMessages = new nint[EXPECTED_MESSAGES_PER_TICK];

		private readonly IVirtualSocket _ipSocket;
		private readonly bool _ownsIPSocket;

		/// <summary>
		/// The cache maps each peer to one endpoint object, whose LastUsed is updated on every send
		/// and receive.
		/// </summary>
		private readonly Dictionary<SteamNetworkingIdentity, SteamEndPoint> _endPoints = new();
		private Time _lastEPExpireTime;

		public event PacketReceiveHandler? PacketReceivedAsync;

		public int MaxPacketSize => 1200;

		public EndPoint? BroadcastEndPoint => null;

		public SteamMessagesSocket(IVirtualSocket ipSocket, bool ownsIPSocket = true)
		{
			if (ipSocket is null)
				throw new ArgumentNullException(nameof(ipSocket));

			_ipSocket = ipSocket;
			_ipSocket.PacketReceivedAsync += OnIPMessageReceived;
			_ownsIPSocket = ownsIPSocket;

			SteamNetworkingUtils.InitRelayNetworkAccess();

			// Sets both the minimum and the maximum send rate to int.MaxValue for the whole
			// process.
			SetConfig(ESteamNetworkingConfigValue.k_ESteamNetworkingConfig_SendRateMin, int.MaxValue);
			SetConfig(ESteamNetworkingConfigValue.k_ESteamNetworkingConfig_SendRateMax, int.MaxValue);

			Steam.RegisterCallback<SteamNetworkingMessagesSessionRequest_t>(OnSessionRequest);
			App.Director.FrameStarting += OnReceiveMessages;
		}

		public unsafe bool SendPacket(MessageData data, EndPoint destination)
		{
			if (data is null)
				throw new ArgumentNullException(nameof(data));
			if (destination is null)
				throw new ArgumentNullException(nameof(destination));

			// IP destinations bypass Steam entirely.
			if (destination is System.Net.IPEndPoint ipEndPoint)
				return _ipSocket.SendPacket(data, ipEndPoint);

			if (destination is not SteamEndPoint steamEP)
				throw new ArgumentException("Destination must be a SteamEndPoint.", nameof(destination));

			// With no clock, LastUsed stays unchanged, so the endpoint may still expire.
			if (App.Clock is not null)
				steamEP.LastUsed = App.Clock.Time;

			var steamID = steamEP.SteamID;

			// GetBuffer can return an array longer than the payload, so data.Length is passed as
			// the size.
			var bytes = data.GetStream(copy: true).GetBuffer();
			fixed (byte* dataBufferPtr = bytes)
			{
				// Channel 0 matches the channel read in OnReceiveMessages.
				var result = SteamNetworkingMessages.SendMessageToUser(ref steamID, (nint)dataBufferPtr, (uint)data.Length, Constants.k_nSteamNetworkingSend_UnreliableNoDelay, 0);
				return result == EResult.k_EResultOK;
			}
		}

		public void Close()
		{
			Steam.UnregisterCallback<SteamNetworkingMessagesSessionRequest_t>(OnSessionRequest);
			App.Director.FrameStarting -= OnReceiveMessages;
			_ipSocket.PacketReceivedAsync -= OnIPMessageReceived;
			if (_ownsIPSocket)
				_ipSocket.Close();
		}

		private unsafe void OnReceiveMessages(object? sender, EventArgs e)
		{
			var now = App.Clock!.Time;
			var numMessages = SteamNetworkingMessages.ReceiveMessagesOnChannel(0, _receivedMessages, _receivedMessages.Length);

			for (int i = 0; i < numMessages; ++i)
			{
				var steamMessage = Marshal.PtrToStructure<SteamNetworkingMessage_t>(_receivedMessages[i]);
				// The buffer is disposed once the handlers return, so handlers must not keep it,
				// and the native message is released only after that.
				using (var dataBuffer = MessageData.Alloc((byte*)steamMessage.m_pData, steamMessage.m_cbSize))
				{
					var endPoint = GetEndPoint(steamMessage.m_identityPeer);
					endPoint.LastUsed = now;
					PacketReceivedAsync?.Invoke(dataBuffer, endPoint);
				}
				SteamNetworkingMessage_t.Release(_receivedMessages[i]);
			}

			// For example, if the last check ran at 100, the next one runs on the first frame
			// where now exceeds 110.
			if (now - EP_EXPIRE_CHECK_INTERVAL > _lastEPExpireTime)
			{
				ExpireEndPoints(now);
				_lastEPExpireTime = now;
			}
		}

		private static void OnSessionRequest(SteamNetworkingMessagesSessionRequest_t request)
		{
			// Every incoming session request is accepted without checks.
			SteamNetworkingMessages.AcceptSessionWithUser(ref request.m_identityRemote);
		}

		private void OnIPMessageReceived(MessageData data, EndPoint sender)
		{
			PacketReceivedAsync?.Invoke(data, sender);
		}

		private SteamEndPoint GetEndPoint(SteamNetworkingIdentity id)
		{
			if (!_endPoints.TryGetValue(id, out var endPoint))
				_endPoints.Add(id, endPoint = new SteamEndPoint(id));
			return endPoint;
		}

		private void ExpireEndPoints(Time now)
		{
			// Ids are collected first because the dictionary cannot change while it is being
			// enumerated. The temp list is allocated only when something expires. For example, at
			// now=200 an endpoint last used at 139 is removed, but one used at 140 is kept.
			TempList<SteamNetworkingIdentity>? remove = null;
			foreach (var (id, endPoint) in _endPoints)
				if (now - EP_EXPIRE_AFTER > endPoint.LastUsed)
					(remove ??= TempList<SteamNetworkingIdentity>.Alloc()).Add(id);
			if (remove is not null)
			{
				int removeCount = remove.Count;
				for (int i = 0; i < removeCount; ++i)
					_endPoints.Remove(remove[i]);
				remove.Dispose();
			}
		}

		/// <summary>
		/// Passes the address of the stack copy of value, which stays valid for the duration of the
		/// call.
		/// </summary>
		private static unsafe void SetConfig(ESteamNetworkingConfigValue param, float value)
		{
			SteamNetworkingUtils.SetConfigValue(param, ESteamNetworkingConfigScope.k_ESteamNetworkingConfig_Global, 0, ESteamNetworkingConfigDataType.k_ESteamNetworkingConfig_Float, (IntPtr)(&value));
		}

		private static unsafe void SetConfig(ESteamNetworkingConfigValue param, int value)
		{
			SteamNetworkingUtils.SetConfigValue(param, ESteamNetworkingConfigScope.k_ESteamNetworkingConfig_Global, 0, ESteamNetworkingConfigDataType.k_ESteamNetworkingConfig_Int32, (IntPtr)(&value));
		}
	}
}
