/*
 * Serialized settings for a part toggle control: its ID, style, display order and the list of
 * choices it cycles through, each with its own label, sprite and hotkey. When the serializer
 * builds a toggle, each choice gets a ModeNum that later code can use without checking whether
 * Mode was set.
 */
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Garvetix.Data;
using Garvetix.Game.SelectionStates;
using Garvetix.Localization;
using Halfling.Gui;
using Halfling.Input;
using Halfling.Serialization.Base;

namespace Garvetix.Game
{
	[ReflectiveSerialization(Explicit = true)]
	class PartToggleGuiRules
	{
		/// <summary>
		/// The constructor is marked for the generic serializer. It reads all fields first, because
		/// the loop needs Choices. Each ModeNum is the choice's explicit Mode or else its index:
		/// for choices with Mode null, 5 and null it becomes 0, 5 and 2.
		/// </summary>
		[GenericConstructor] protected PartToggleGuiRules(GenericSerialReader reader)
		{
			reader.ReflectiveRead(this);
			for (int i = 0; i < Choices.Length; ++i)
			{
				var choice = Choices[i];
				choice.ModeNum = choice.Mode ?? i;
			}
		}
		[Serialize] public ID<PartToggleGuiRules> ToggleID;
		[Serialize] public PartToggleGuiStyle Style;
		[Serialize(Optional = true)] public PartToggleDisplayOrder MultipleModesDisplayOrder;
		[Serialize] public PartToggleChoice[] Choices;
		[Serialize(Optional = true)] public int SortOrder;
		[Serialize(Optional = true)] public bool ShowWithShipCommands;
		[Serialize(Optional = true)] public bool ShowInEditor;
	}

	[ReflectiveSerialization(Explicit = true)]
	class PartToggleChoice
	{
		[Serialize] public ID<PartToggleChoice> ChoiceID;
		[Serialize(Optional = true)] public KeyString ButtonTextKey;
		[Serialize(Optional = true)] public KeyString ButtonToolTipKey;
		[Serialize(Optional = true)] public Halfling.Graphics.ISprite ButtonSprite;
		[Serialize(Optional = true)] public ViKey[] DefaultHotkey;
		[Serialize(Optional = true)] public bool AllowHotkeyRevert;
		[Serialize(Optional = true)] public int? Mode;
		/// <summary>
		/// Not serialized; it is filled only by the PartToggleGuiRules constructor, so a choice
		/// built any other way keeps 0.
		/// </summary>
		public int ModeNum;
	}
}
