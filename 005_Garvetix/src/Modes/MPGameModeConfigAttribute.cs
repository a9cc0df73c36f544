using Garvetix.Localization;
using System;

namespace Garvetix.Modes
{
	/// <summary>
	/// Applied to MPModeConfigGui subclasses to indicate that they are a valid gamemode.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class)]
	internal class MPGameModeConfigAttribute : Attribute
	{
		public string ID { get; }
		public KeyString NameKey { get; }
		public KeyString DescriptionKey { get; }

		/// <summary>
		/// Lower values list first; the default is zero.
		/// </summary>
		public int SortOrder { get; set; }

		/// <summary>
		/// The kind of lobby games of this mode are listed in.
		/// </summary>
		public Multiplayer.LobbyType LobbyType { get; }

		public MPGameModeConfigAttribute(string id, string nameKey, string descriptionKey, Multiplayer.LobbyType lobbyType = Multiplayer.LobbyType.PvP)
		{
			ID = id;
			NameKey = new KeyString(nameKey);
			DescriptionKey = new KeyString(descriptionKey);
			LobbyType = lobbyType;
		}
	}
}
