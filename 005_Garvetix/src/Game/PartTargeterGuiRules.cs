/*
 * Describes one part-targeter command in the GUI, filled by reflective serialization and keyed by
 * its typed ID. It covers button text, sprites, cursors, hotkeys and tentative-target visuals. It
 * also sets which targets may be picked. Only the ID is required.
 */
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Localization;
using Garvetix.Ships.Parts;
using Garvetix.Simulation.Overlays;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Input;
using Halfling.Serialization;
using Halfling.Windows;

namespace Garvetix.Game
{
	[ReflectiveSerialization(Explicit = true)]
	class PartTargeterGuiRules
	{
		[Serialize] public ID<PartTargeterGuiRules> TargeterID;

		#region Forward Targeter
		[Serialize(Optional = true)] public KeyString ButtonTextKey;
		[Serialize(Optional = true)] public KeyString ButtonToolTipKey;
		[Serialize(Optional = true)] public ISprite ButtonSprite;
		[Serialize(Optional = true)] public KeyString CancelButtonTextKey;
		[Serialize(Optional = true)] public KeyString CancelButtonToolTipKey;
		[Serialize(Optional = true)] public ISprite CancelButtonSprite;
		[Serialize(Optional = true)] public Cursor Cursor;
		[Serialize(Optional = true)] public Cursor TargetObjectCursor;
		[Serialize(Optional = true)] public NineSlice OverrideTentativeTargetNineSlice;
		[Serialize(Optional = true)] public CircleRenderer OverrideTentativeTargetCircle;
		[Serialize(Optional = true)] public CappedLine TentativeTargetLine;
		/// <summary>
		/// Hotkeys are arrays, so one command can have several default keys or none.
		/// </summary>
		[Serialize(Optional = true)] public ViKey[] DefaultHotkey;
		[Serialize(Optional = true)] public ViKey[] DefaultCancelHotkey;
		[Serialize(Optional = true)] public int SortOrder;
		[Serialize(Optional = true)] public bool ShowWithShipCommands;
		#endregion

		/// <summary>
		/// A cancel button is shown unless data turns it off.
		/// </summary>
		[Serialize(Optional = true)] public bool HasCancelButton = true;
		/// <summary>
		/// Flags default to allowing both ships and parts.
		/// </summary>
		[Serialize(Optional = true)] public PartTargeterTypes TargetTypes = PartTargeterTypes.Ships | PartTargeterTypes.Parts;
		[Serialize(Optional = true)] public ID<PartCategory>[] TargetPartCategories;
		/// <summary>
		/// Appending targets and targeting the same ship are allowed by default.
		/// </summary>
		[Serialize(Optional = true)] public bool AllowAppend = true;
		[Serialize(Optional = true)] public bool AllowSameShipTarget = true;
		[Serialize(Optional = true)] public Direction[] SnapToAngles;
		/// <summary>
		/// Snapping uses a default distance of 1 when data gives none.
		/// </summary>
		[Serialize(Optional = true)] public float SnapToAngleDistance = 1;
	}
}
