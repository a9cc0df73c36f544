using System;
using System.Collections.Generic;
using Garvetix.Mods;
using Garvetix.Multiplayer;
using Halfling;
using Halfling.ObjectText;
using Halfling.Platforms;
using Halfling.Serialization.Generic;
using Halfling.Serialization;
using Halfling.Collections;
using Halfling.Logging;
using System.Diagnostics.CodeAnalysis;

namespace Garvetix.Multiplayer
{
	/// <summary>
	/// Sent by a joining client; the host reads it back through the reader constructor, so every
	/// serialized field must round-trip in both directions.
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	class GameJoinRequestMessage
	{
		[Serialize]
		public string PlayerName;
		[Serialize]
		public MachineID MachineID;
		[Serialize]
		public string GameVersion;
		[Serialize]
		public int RulesHash;
		[Serialize]
		public HashSet<ModData> Mods;
		[Serialize]
		public string Password;

		public GameJoinRequestMessage(string playerName, string password)
		{
			PlayerName = playerName;
			MachineID = App.Platform.MachineID;
			GameVersion = Versions.MPGameVersion;
			RulesHash = GameApp.Rules.RulesHash;
			Mods = new HashSet<ModData>(GameApp.Assets.LoadedMultiplayerMods);
			// A null password becomes an empty string so the serialized message always carries a
			// string.
			Password = password ?? "";
		}

		[GenericConstructor]
		public GameJoinRequestMessage(GenericSerialReader reader)
		{
			reader.ReflectiveRead(this);
			// The name arrives from the remote side, so it is sanitized after every field has been
			// read.
			PlayerName = TextUtils.SanitizePlayerName(PlayerName);
		}
	}

	/// <summary>
	/// Stored in a HashSet, so record value equality decides whether two mod lists hold the same
	/// mods.
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	record ModData
	{
		[Serialize]
		public readonly string Name;
		[Serialize]
		public readonly string ID;
		[Serialize]
		public readonly string Version;
		/// <summary>
		/// Where the sender's copy of the mod came from.
		/// </summary>
		[Serialize]
		public readonly ModInstallSource InstallSource;
		/// <summary>
		/// The mod's Workshop item ID, through which a player without the mod can subscribe to it;
		/// null for a mod that did not come from the Workshop.
		/// </summary>
		[Serialize]
		public readonly ulong? SteamID;

		/// <summary>
		/// Mods are loaded from the built-in and the user mod folders only, so a local mod is never a
		/// Workshop mod and has no Workshop ID.
		/// </summary>
		public ModData(ModInfo modInfo)
		{
			this.Name = modInfo.Name;
			this.ID = modInfo.ID;
			// A missing mod version is stored as an empty string rather than null.
			Version = modInfo.Version ?? "";
			InstallSource = modInfo.IsBuiltIn ? ModInstallSource.BuiltIn : ModInstallSource.User;
		}

		[GenericConstructor]
		public ModData(GenericSerialReader reader)
		{
			reader.ReflectiveRead(this);
			Name = TextUtils.SanitizeModName(Name);
		}
	}
}
