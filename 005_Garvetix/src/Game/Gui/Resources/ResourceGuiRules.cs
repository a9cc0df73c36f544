/*
 * Holds a flat set of public settings for the resource GUI: sprites, cursors, sound effects,
 * colors, nine-slices, capped lines, timings and format strings. It has no methods, so all
 * behavior lives in the code that reads these fields. Every field carries the Serialize attribute,
 * and the class is marked for reflective serialization with Explicit set. The class itself does no
 * checks on null, empty or zero values.
 */
using System;
using Garvetix.Simulation.Overlays;
using Halfling;
using Halfling.Audio;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Graphics.Text;
using Halfling.Input;
using Halfling.Serialization;
using Halfling.Timing;
using Halfling.Windows;

namespace Garvetix.Game.Gui.Resources;

/// <summary>
/// When adding a field, give it the Serialize attribute like every existing one so it stays
/// consistent with the Explicit setting.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
internal class ResourceGuiRules
{
	[Serialize] public ISprite ToolIcon;
	[Serialize] public ISprite GrabToolIcon;
	[Serialize] public ISprite ClearToolIcon;

	/// <summary>
	/// State pairs like this one, and the mirror sprites below, keep one sprite per on and off
	/// state; the class holds both and never picks between them.
	/// </summary>
	[Serialize] public ISprite SupplyChainToolOffIcon;
	[Serialize] public ISprite SupplyChainToolOnIcon;

	/// <summary>
	/// MirrorLine is a nested rules object rather than a single asset, so its own fields come along
	/// with this class when it is loaded.
	/// </summary>
	[Serialize] public MirrorLineRules MirrorLine;
	[Serialize] public ISprite MirrorOffSprite;
	[Serialize] public ISprite MirrorOnSprite;

	[Serialize] public Color StorageHighlightDimColor;
	[Serialize] public NineSlice StorageHighlightNineSlice;
	[Serialize] public NineSlice StorageHighlightConsumptionOnNineSlice;
	[Serialize] public NineSlice StorageHighlightConsumptionOffNineSlice;
	[Serialize] public NineSlice StorageHighlightSupplyOnNineSlice;
	[Serialize] public NineSlice StorageHighlightSupplyOffNineSlice;
	/// <summary>
	/// A color range paired with a Time interval gives the two endpoints and a period; the class
	/// does no interpolation and does not guard against a zero interval.
	/// </summary>
	[Serialize] public Range<Color> StorageHighlightColorLerpRange;
	[Serialize] public Time StorageHighlightColorLerpInterval;
	[Serialize] public float TypedStorageGridInset;
	[Serialize] public float FlexStorageGridInset;

	[Serialize] public CircleRenderer NuggetHighlightCircle;

	[Serialize] public Color TileCountTextColor;
	[Serialize] public int TileCountTextFontSize;
	[Serialize] public HAlignment TileCountTextHAlignment;
	[Serialize] public VAlignment TileCountTextVAlignment;
	[Serialize] public Vector2 TileCountTextOffset;
	/// <summary>
	/// These three format strings are kept as plain strings; their content is never validated here.
	/// </summary>
	[Serialize] public string TileCountIncreaseFmt;
	[Serialize] public string TileCountDecreaseFmt;
	[Serialize] public string TileCountZeroIncreaseFmt;

	[Serialize] public Color TileTypeOverlayUnselectedEmptyColor;
	[Serialize] public Color TileTypeOverlaySelectedPresentColor;
	[Serialize] public Color TileTypeOverlaySelectedEmptyColor;
	[Serialize] public Color TileTypeOverlayIncorrectColor;
	[Serialize] public Color TileTypeOverlayCursorColor;

	/// <summary>
	/// One line shape is shared by four colors, one for each combination of selected or unselected
	/// with source or crew.
	/// </summary>
	[Serialize] public CappedLine ResourceTransferLine;
	[Serialize] public Color ResourceTransferLineUnselectedSourceColor;
	[Serialize] public Color ResourceTransferLineSelectedSourceColor;
	[Serialize] public Color ResourceTransferLineUnselectedCrewColor;
	[Serialize] public Color ResourceTransferLineSelectedCrewColor;

	[Serialize] public Cursor SetResourceTypeCursor;
	[Serialize] public ISprite SetResourceTypeTileHoverSprite;
	[Serialize] public Cursor ClearResourceTypeCursor;
	[Serialize] public ISprite ClearResourceTypeTileHoverSprite;

	[Serialize] public ISoundEffect SetResourceTypeSound;
	[Serialize] public ISoundEffect ClearResourceTypeSound;

	[Serialize] public Cursor MoveResourcesPickUpCursor;
	[Serialize] public Cursor MoveResourcesPutDownCursor;
	[Serialize] public ISprite MoveResourcesTileHoverPickUpSprite;
	[Serialize] public ISprite MoveResourcesTileHoverPutDownSprite;
	[Serialize] public CappedLine MoveResourcesCursorLine;
	/// <summary>
	/// This float is a bare number, and the class does not say what units it uses.
	/// </summary>
	[Serialize] public float MoveResourcesCursorLineSpeed;
	[Serialize] public ISoundEffect PickUpResourcesSound;
	[Serialize] public ISoundEffect PutDownResourcesSound;

	[Serialize] public ISprite EjectResourcesSprite;

	[Serialize] public ToggledImageButton ConsumptionToggleButton;
	[Serialize] public ToggledImageButton SupplyToggleButton;

	[Serialize] public NineSlice PartHighlightNineSlice;
	[Serialize] public float PartHighlightTweenTime;
	[Serialize] public NineSlice SelectedPartNineSlice;
	[Serialize] public NineSlice SelectedMirroredPartNineSlice;
	[Serialize] public NineSlice TentativePartNineSlice;
	[Serialize] public NineSlice TentativeMirroredPartNineSlice;
	[Serialize] public NineSlice TentativeTargetNineSlice;
	[Serialize] public Color ProducerOverlayDimColor;
	/// <summary>
	/// Producer and consumer overlays follow the same four-part pattern: a dim color, a pulsing
	/// color range, a pulse interval and a selected color.
	/// </summary>
	[Serialize] public Range<Color> ProducerOverlayPulsingColorRange;
	[Serialize] public Time ProducerOverlayPulseInterval;
	[Serialize] public Color ProducerOverlaySelectedColor;
	[Serialize] public Color ConsumerOverlayDimColor;
	[Serialize] public Range<Color> ConsumerOverlayPulsingColorRange;
	[Serialize] public Time ConsumerOverlayPulseInterval;
	[Serialize] public Color ConsumerOverlaySelectedColor;
	[Serialize] public ISprite OverlayBackgroundSprite;
	[Serialize] public ISprite GenericTypeOverlay;

	[Serialize] public ISprite ClearSupplyTargetsIcon;
	[Serialize] public ISprite SupplierSelectionOutlineSprite;
	[Serialize] public ISprite SupplierSelectionFillSprite;
	/// <summary>
	/// Four capped line styles cover the dim, full, selected and tentative cases, and
	/// SupplyLineUSpeed is a single float shared by all of them.
	/// </summary>
	[Serialize] public CappedLine SupplyLineDim;
	[Serialize] public CappedLine SupplyLineFull;
	[Serialize] public CappedLine SupplyLineSelected;
	[Serialize] public CappedLine TentativeSupplyLine;
	[Serialize] public float SupplyLineUSpeed;

	[Serialize] public Cursor SupplyChainToolCursor;
	[Serialize] public Cursor SupplyChainToolSelectionCursor;
	[Serialize] public ISoundEffect SupplierSelectSound;
	[Serialize] public ISoundEffect SupplierDeselectSound;
	[Serialize] public ISoundEffect AddSupplyTargetSound;
	[Serialize] public ISoundEffect RemoveSupplyTargetSound;

	[Serialize] public ISprite ResourceTransferProgressAnimationSprite;
}
