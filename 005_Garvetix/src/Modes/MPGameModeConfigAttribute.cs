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

		public MPGameModeConfigAttribute(string id, string nameKey, string descriptionKey)
		{
			ID = id;
			NameKey = new KeyString(nameKey);
			DescriptionKey = new KeyString(descriptionKey);
		}
	}
}
