/*
 * Serialized settings for a part trigger button: its ID, default hotkey, text and tooltip keys,
 * sprite, sort order and display flags. The ID is required and every other member is Optional.
 */
using Garvetix.Localization;
using Garvetix.Data;
using Halfling.Graphics;
using Halfling.Input;
using Halfling.Serialization;

namespace Garvetix.Game
{
	[ReflectiveSerialization(Explicit = true)]
	class PartTriggerGuiRules
	{
		[Serialize] public ID<PartTriggerGuiRules> TriggerID;
		[Serialize(Optional = true)] public ViKey[] DefaultHotkey;
		[Serialize(Optional = true)] public KeyString ButtonTextKey;
		[Serialize(Optional = true)] public KeyString ButtonToolTipKey;
		[Serialize(Optional = true)] public ISprite ButtonSprite;
		[Serialize(Optional = true)] public int SortOrder;
		[Serialize(Optional = true)] public bool ShowWithShipCommands;
		[Serialize(Optional = true)] public bool OnlyOne;
	}
}
