using Halfling.Serialization;
using System;
using System.Collections.Generic;

namespace Garvetix.Multiplayer {
	[ReflectiveSerialization(Explicit = true)]
	class LobbyGameUpdateMessage {
		/// <summary>
		/// True when the game is no longer hosted and should be dropped from the list.
		/// </summary>
		[Serialize]
		public bool Removed;

		/// <summary>
		/// This game's name.
		/// </summary>
		[Serialize]
		public string GameName;

		/// <summary>
		/// The host's player name.
		/// </summary>
		[Serialize]
		public string HostName;

		/// <summary>
		/// Currently connected players.
		/// </summary>
		[Serialize]
		public int CurPlayers;

		/// <summary>
		/// <see cref="CurPlayers"/> won't exceed this.
		/// </summary>
		[Serialize]
		public int MaxPlayers;

		/// <summary>
		/// Media ID of the game mode.
		/// </summary>
		[Serialize]
		public string Mode;

		/// <summary>
		/// Null when the game does not use an official ruleset.
		/// </summary>
		[Serialize]
		public int? OfficialRuleset;

		[Serialize]
		public List<(string Var, int Value)> ModeSettings;

		/// <summary>
		/// The host's game version.
		/// </summary>
		[Serialize]
		public string GameVersion;

		[Serialize]
		public int RulesHash;

		[Serialize]
		public bool Is64Bit;

		[Serialize]
		public HashSet<ModData> Mods;

		/// <summary>
		/// Don't show the game to join to players who don't already know the game.
		/// </summary>
		[Serialize]
		public bool IsClosed;

		/// <summary>
		/// True once the match has started.
		/// </summary>
		[Serialize]
		public bool IsInProgress;

		/// <summary>
		/// Whether the joining player needs to enter a password to join.
		/// </summary>
		[Serialize]
		public bool HasPassword;

		/// <summary>
		/// GameVersion, RulesHash, Is64Bit and Mods are never passed in; they are always taken from
		/// the running process, so this message only describes a game hosted by this instance.
		/// </summary>
		public LobbyGameUpdateMessage(bool removed, string gameName, string hostName, int curPlayers, int maxPlayers,
			string mode, int? officialRuleset, List<(string Var, int Value)> modeSettings, bool isClosed,
			bool isInProgress, bool hasPassword
		) {
			// Only modeSettings is checked for null; the name, host and mode strings may still be
			// null.
			if (modeSettings == null) {
				throw new ArgumentNullException(nameof(modeSettings));
			}
			Removed = removed;
			GameName = gameName;
			HostName = hostName;
			CurPlayers = curPlayers;
			MaxPlayers = maxPlayers;
			Mode = mode;
			OfficialRuleset = officialRuleset;
			ModeSettings = modeSettings;
			// The host's multiplayer version string, not the general game version.
			GameVersion = Versions.MPGameVersion;
			RulesHash = GameApp.Rules.RulesHash;
			Is64Bit = Environment.Is64BitProcess;
			// Copied into a new set, so later changes to the loaded mod collection do not alter a
			// message already built.
			Mods = new HashSet<ModData>(GameApp.Assets.LoadedMultiplayerMods);
			IsClosed = isClosed;
			IsInProgress = isInProgress;
			HasPassword = hasPassword;
		}
	}
}
