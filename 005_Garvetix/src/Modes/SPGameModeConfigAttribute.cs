using Garvetix.Localization;
using System;

namespace Garvetix.Modes
{
	/// <summary>
	/// Applied to <see cref="SPModeConfigGui"/> subclasses to indicate that they are a valid gamemode.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class)]
	internal class SPGameModeConfigAttribute : Attribute
	{
		/// <summary>
		/// ID must be unique among single-player modes, as SPModes.ModesByID keys on it.
		/// </summary>
		public string ID { get; }
		public KeyString NameKey { get; }

		/// <summary>
		/// Lower values list first; the default is zero.
		/// </summary>
		public int SortOrder { get; set; }

		public SPGameModeConfigAttribute(string id, string nameKey)
		{
			ID = id;
			NameKey = new KeyString(nameKey);
		}
	}
}
