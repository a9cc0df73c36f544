using Garvetix.Localization;
using Halfling.Graphics;
using System;
using System.Reflection;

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
		/// Null when the mode gives no description.
		/// </summary>
		public KeyString DescriptionKey { get; }

		/// <summary>
		/// The name of a public static ISprite property or field of the mode's config GUI type
		/// that gives its large icon, or null for none.
		/// </summary>
		public string LargeIconMemberName { get; }

		/// <summary>
		/// Lower values list first; the default is zero.
		/// </summary>
		public int SortOrder { get; set; }

		public SPGameModeConfigAttribute(string id, string name, string description = null, string largeIcon = null)
		{
			ID = id;
			NameKey = new KeyString(name);
			DescriptionKey = description != null ? new KeyString(description) : null;
			LargeIconMemberName = largeIcon;
		}

		/// <summary>
		/// Reads the large icon from <paramref name="configGuiType"/>, the type this attribute is
		/// on; null when the mode names none.
		/// </summary>
		public ISprite GetLargeIcon(Type configGuiType)
		{
			if (configGuiType == null)
			{
				throw new ArgumentNullException(nameof(configGuiType));
			}
			if (LargeIconMemberName == null)
			{
				return null;
			}
			const BindingFlags flags = BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy;
			if (configGuiType.GetProperty(LargeIconMemberName, flags) is { } property)
			{
				return (ISprite)property.GetValue(null);
			}
			if (configGuiType.GetField(LargeIconMemberName, flags) is { } field)
			{
				return (ISprite)field.GetValue(null);
			}
			throw new MissingMemberException(configGuiType.FullName, LargeIconMemberName);
		}
	}
}
