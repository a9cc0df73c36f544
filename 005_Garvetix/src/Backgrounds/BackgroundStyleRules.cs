using Garvetix.Data;
using Garvetix.Localization;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Backgrounds;

/// <summary>
/// One style of generated background, named by its ID (BackgroundKey.Style refers to it).
/// </summary>
[ReflectiveSerialization(Explicit = true)]
internal class BackgroundStyleRules
{
	[Serialize]
	public ID<BackgroundStyleRules> ID;

	/// <summary>
	/// The style's name in menus.
	/// </summary>
	[Serialize(Optional = true)]
	public KeyString NameKey;

	/// <summary>
	/// Whether the style may be set as a battle's background (creative mode's background menu
	/// offers only these).
	/// </summary>
	[Serialize(Optional = true)]
	public bool InGameBackground;

	[GenericConstructor]
	private BackgroundStyleRules(GenericSerialReader reader)
	{
		reader.ReflectiveRead(this);
	}

	public override string ToString() => ID.ToString();
}
