/*
 * Serialized settings for one part targeting tool: button and cancel-button labels, tooltips,
 * sprites and hotkeys, cursor, target-preview renderers, and limits on what may be targeted. Every
 * member except the ID is Optional. Several members have non-default initial values, so an absent
 * field does not simply mean false or zero for them.
 */
using Garvetix.Localization;
using Garvetix.Ships.Parts;
using Garvetix.Simulation.Overlays;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Input;
using Halfling.Serialization;
using Halfling.Windows;
using Garvetix.Data;


namespace Garvetix.Game
{
	[ReflectiveSerialization(Explicit = true)]
	class PartTargetorGuiRules
	{
		[Serialize] public ID<PartTargetorGuiRules> TargetorID;
		[Serialize(Optional = true)] public KeyString ButtonTextKey;
		[Serialize(Optional = true)] public KeyString ButtonToolTipKey;
		[Serialize(Optional = true)] public ISprite ButtonSprite;
		[Serialize(Optional = true)] public KeyString CancelButtonTextKey;
		[Serialize(Optional = true)] public KeyString CancelButtonToolTipKey;
		[Serialize(Optional = true)] public ISprite CancelButtonSprite;
		[Serialize(Optional = true)] public Cursor Cursor;
		[Serialize(Optional = true)] public NineSlice OverrideTentativeTargetNineSlice;
		[Serialize(Optional = true)] public CircleRenderer OverrideTentativeTargetCircle;
		[Serialize(Optional = true)] public CappedLine TentativeTargetLine;
		[Serialize(Optional = true)] public ViKey[] DefaultHotkey;
		[Serialize(Optional = true)] public ViKey[] DefaultCancelHotkey;
		[Serialize(Optional = true)] public int SortOrder;
		/// <summary>
		/// Starts as true, unlike the other optional bools in this class.
		/// </summary>
		[Serialize(Optional = true)] public bool HasCancelButton = true;
		[Serialize(Optional = true)] public bool ShowWithShipCommands;
		/// <summary>
		/// Starts with both the Ships and Parts flags set, combined with a bitwise OR.
		/// </summary>
		[Serialize(Optional = true)] public PartTargetorTypes TargetTypes = PartTargetorTypes.Ships | PartTargetorTypes.Parts;
		[Serialize(Optional = true)] public bool AllowAppend = true;
		[Serialize(Optional = true)] public ID<PartCategory>[] TargetPartCategories;
		/// <summary>
		/// Starts as true, like AllowAppend above, while ShowWithShipCommands starts as false.
		/// </summary>
		[Serialize(Optional = true)] public bool AllowSameShipTarget = true;
		[Serialize(Optional = true)] public Direction[] SnapToAngles;
		/// <summary>
		/// The snapping distance starts at 1.0 and is kept next to the array of directions that
		/// SnapToAngles lists.
		/// </summary>
		[Serialize(Optional = true)] public float SnapToAngleDistance = 1.0f;
	}
}
