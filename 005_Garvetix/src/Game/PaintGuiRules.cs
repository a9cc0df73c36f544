/*
 * Data-read settings for the ship paint editor, following the build editor's layout with decals in
 * place of parts: tool sprites, cursors, colors, selection nine-slices, the paint sound and the
 * paint scheme icon. Every field is serialized, and the class holds no logic.
 */
using Garvetix.Game.Gui.Brushes;
using Garvetix.Localization;
using Garvetix.Simulation.Overlays;
using Halfling;
using Halfling.Audio;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using Halfling.Windows;

namespace Garvetix.Game;

[ReflectiveSerialization(Explicit = true)]
internal class PaintGuiRules
{
	[Serialize]
	public ISprite PaintShipToolIcon;

	/// <summary>
	/// Its own MirrorLineRules instance, separate from BuildGuiRules.MirrorLine, so the two editors
	/// can be set differently.
	/// </summary>
	[Serialize]
	public MirrorLineRules MirrorLine;

	[Serialize]
	public ISprite RemoveDecalSprite;

	[Serialize]
	public ISprite GrabDecalSprite;

	[Serialize]
	public ISprite SelectDecalsSprite;

	[Serialize]
	public ISprite MirrorOffSprite;

	[Serialize]
	public ISprite MirrorOnSprite;

	[Serialize]
	public Color RemoveDecalColor;

	[Serialize]
	public Color RemoveDecalLineColor;

	[Serialize]
	public CappedLine RemoveDecalXLine;

	/// <summary>
	/// Applies to RemoveDecalXLine, as RemovePartXLineRectDeflate does to RemovePartXLine.
	/// </summary>
	[Serialize]
	public float RemoveDecalXLineRectDeflate;

	[Serialize]
	public Color GrabDecalColor;

	[Serialize]
	public Color GrabDecalLineColor;

	[Serialize]
	public Cursor GrabDecalCursor;

	[Serialize]
	public Cursor RemoveDecalCursor;

	[Serialize]
	public Cursor SelectDecalsCursor;

	/// <summary>
	/// Four nine-slices in two pairs, selected and tentative, each with a mirrored variant.
	/// </summary>
	[Serialize]
	public NineSlice SelectedDecalNineSlice;

	[Serialize]
	public NineSlice SelectedMirroredDecalNineSlice;

	[Serialize]
	public NineSlice TentativeSelectedDecalNineSlice;

	[Serialize]
	public NineSlice TentativeSelectedMirroredDecalNineSlice;

	/// <summary>
	/// Outline and fill sprites for decal selection, matching the ones the build rules have for
	/// parts.
	/// </summary>
	[Serialize]
	public ISprite DecalSelectionOutlineSprite;

	[Serialize]
	public ISprite DecalSelectionFillSprite;

	[Serialize]
	public ISprite RotateLeftSprite;

	[Serialize]
	public ISprite RotateRightSprite;

	[Serialize]
	public ISprite FlipHorizontalSprite;

	[Serialize]
	public ISprite FlipVerticalSprite;

	[Serialize]
	public ISprite TrashcanSprite;

	[Serialize]
	public ISprite CopyDecalsSprite;

	[Serialize]
	public ISprite CutDecalsSprite;

	[Serialize]
	public ISprite PasteDecalsSprite;

	[Serialize]
	public ISprite DeleteDecalsSprite;

	[Serialize]
	public ISprite CancelPasteDecalsSprite;

	/// <summary>
	/// The only sound in the paint rules.
	/// </summary>
	[Serialize]
	public ISoundEffect PaintSound;

	[Serialize]
	public ISprite PaintSchemeIcon;
}
