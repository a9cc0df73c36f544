/*
 * Defines the serializable messages used to find and join games: game and player broadcasts, and
 * join requests. Game broadcasts and join requests both carry the local version, rules hash,
 * process bitness and loaded multiplayer mods, so the two sides can be compared. ModData gives
 * mods value equality, which lets mod sets be matched. The file also holds helpers that clean up
 * names, a container for each player's setup, and a UPnP helper that forwards a port and checks
 * that the mapping points at this machine.
 */
using Garvetix.Localization;
using Halfling;
using Halfling.Network;
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Garvetix.Gui.Multiplayer
{
	#region General Data Structures (used in multiple places)
	[Halfling.Serialization.ReflectiveSerialization(Explicit = true)]
	class GameBroadcastMessage
	{
		[Halfling.Serialization.Serialize] public bool Removed;

		[Halfling.Serialization.Serialize] public string GameName;

		[Halfling.Serialization.Serialize] public int CurPlayers, MaxPlayers;

		[Halfling.Serialization.Serialize] public string GameVersion;

		[Halfling.Serialization.Serialize] public int RulesHash;

		[Halfling.Serialization.Serialize] public bool Is64Bit;

		/// <summary>
		/// Copied into a new set at construction, so later changes to the loaded mod list do not
		/// change the message.
		/// </summary>
		[Halfling.Serialization.Serialize] public System.Collections.Generic.HashSet<ModData> Mods;

		public GameBroadcastMessage(bool removed, string gameName, int curPlayers, int maxPlayers)
		{
			Removed = removed;
			GameName = gameName;
			CurPlayers = curPlayers;
			MaxPlayers = maxPlayers;
			// The version here is Versions.MPGameVersion, the same value JoinRequestMessage
			// takes, so the two agree.
			GameVersion = Versions.MPGameVersion;
			// Rules hash and bitness come from the running process at construction, the same way
			// JoinRequestMessage fills them.
			RulesHash = GameApp.Rules.RulesHash;
			Is64Bit = Environment.Is64BitProcess;
			this.Mods = new System.Collections.Generic.HashSet<ModData>(GameApp.Assets.LoadedMultiplayerMods);
		}
	}

	[Halfling.Serialization.ReflectiveSerialization(Explicit = true)]
	class PlayerBroadcastMessage
	{
		[Halfling.Serialization.Serialize] public bool Removed;

		[Halfling.Serialization.Serialize] public string PlayerName;

		public PlayerBroadcastMessage(bool removed, string playerName)
		{
			Removed = removed;
			PlayerName = playerName;
		}
	}

	[Halfling.Serialization.ReflectiveSerialization(Explicit = true)]
	class JoinRequestMessage
	{
		[Halfling.Serialization.Serialize] public string PlayerName;

		[Halfling.Serialization.Serialize] public string GameVersion;

		[Halfling.Serialization.Serialize] public int RulesHash;

		[Halfling.Serialization.Serialize] public bool Is64Bit;

		[Halfling.Serialization.Serialize] public System.Collections.Generic.HashSet<ModData> Mods;

		/// <summary>
		/// Fills the same compatibility fields as GameBroadcastMessage, taken from the local
		/// process.
		/// </summary>
		public JoinRequestMessage(string playerName)
		{
			PlayerName = playerName;
			GameVersion = Versions.MPGameVersion;
			RulesHash = GameApp.Rules.RulesHash;
			Is64Bit = Environment.Is64BitProcess;
			this.Mods = new System.Collections.Generic.HashSet<ModData>(GameApp.Assets.LoadedMultiplayerMods);
		}
	}

	/// <summary>
	/// Equality compares Name, ID and Version with ordinal string comparison, so two
	/// HashSet&lt;ModData&gt; instances match field by field.
	/// </summary>
	[Halfling.Serialization.ReflectiveSerialization(Explicit = true)]
	struct ModData : IEquatable<ModData>
	{
		[Halfling.Serialization.Serialize] public string Name;

		[Halfling.Serialization.Serialize] public string ID;

		[Halfling.Serialization.Serialize] public string Version;

		public ModData(Garvetix.Mods.ModInfo modInfo)
		{
			this.Name = modInfo.Name;
			this.ID = modInfo.ID;
			this.Version = modInfo.Version;
		}

		public bool Equals(ModData other) => string.Equals(Name, other.Name) && string.Equals(ID, other.ID) && string.Equals(Version, other.Version);

		public override bool Equals(object obj) => obj is ModData other && Equals(other);

		public override int GetHashCode()
		{
			unchecked
			{
				// A null field hashes to 0. Each step multiplies by 397 and XORs in the next
				// field, and unchecked lets overflow wrap around instead of throwing.
				var hashCode = Name != null ? Name.GetHashCode() : 0;
				hashCode = hashCode * 397 ^ (ID != null ? ID.GetHashCode() : 0);
				hashCode = hashCode * 397 ^ (Version != null ? Version.GetHashCode() : 0);
				return hashCode;
			}
		}
	}
	#endregion

	#region Screen Stuff
	static class MPTools
	{
		public static string SanitizePlayerName(string playerName)
		{
			// Trimming before truncating keeps surrounding spaces from using up the length limit.
			// For example, "  Bob  " becomes "Bob", while null or an all-space name becomes the
			// localized default.
			playerName = playerName?.Trim();
			playerName = playerName?.Truncate(MPConfig.MaxPlayerNameLength);
			if(string.IsNullOrWhiteSpace(playerName))
				return Strings.GetText("Multiplayer/DefaultPlayerName");
			else
				return playerName;
		}

		public static string SanitizeGameName(string gameName)
		{
			// Same steps as player names, but with the game-name length limit and default.
			gameName = gameName?.Trim();
			gameName = gameName?.Truncate(MPConfig.MaxGameNameLength);
			if(string.IsNullOrWhiteSpace(gameName))
				return Strings.GetText("Multiplayer/DefaultGameName");
			else
				return gameName;
		}
	}
	#endregion

	#region Game Setup Data

	[Halfling.Serialization.ReflectiveSerialization(Explicit = true)]
	class MPPlayerInit
	{
		[Halfling.Serialization.Serialize] public readonly MessengerID PlayerID;
		[Halfling.Serialization.Serialize] public readonly string Name;
		[Halfling.Serialization.Serialize] public readonly int Team;
		/// <summary>
		/// Each ship is raw byte data paired with a name. The list starts empty and is filled after
		/// construction, because readonly fixes only the reference.
		/// </summary>
		[Halfling.Serialization.Serialize] public readonly System.Collections.Generic.List<(byte[] ShipData, string ShipName)> Ships =
			new System.Collections.Generic.List<(byte[], string)>();

		public MPPlayerInit(MessengerID playerID, string name, int team)
		{
			this.PlayerID = playerID;
			this.Name = name;
			this.Team = team;
		}
	}
	#endregion

	#region UPnP
	static class UPnP
	{
		/// <summary>
		/// Returns true only if the mapping read back has the same public and private port and the
		/// same protocol, and its private IP is one of this host's addresses. Any exception,
		/// including a discovery timeout, yields false.
		/// </summary>
		public static async Task<bool> SetupPortForwarding(Open.Nat.Protocol protocol, int port)
		{
			try
			{
				Open.Nat.NatDiscoverer discoverer = new Open.Nat.NatDiscoverer();
				
				// Device discovery is cancelled after 3000 ms.
				var cts = new CancellationTokenSource(3000);

				Open.Nat.NatDevice dev = await discoverer.DiscoverDeviceAsync(Open.Nat.PortMapper.Upnp, cts);

				// Attempt to forward the port mapping
				await dev.CreatePortMapAsync(new Open.Nat.Mapping(protocol, port, port, "Garvetix"));

				// Now attempt to get that port mapping
				var m = await dev.GetSpecificMappingAsync(protocol, port);
				// Looks up this machine's own addresses to confirm that the router mapped the port
				// to this host.
				var MapingTheCheese = await System.Net.Dns.GetHostEntryAsync(System.Net.Dns.GetHostName());

				return m.PrivatePort == port && m.PublicPort == port
					&& m.Protocol == protocol
					&& MapingTheCheese.AddressList.Contains(m.PrivateIP);
			}
			catch
			{
				return false;
			}
		}
	}
	#endregion
}
