/*
 * Groups data-read settings for the ship build editor: tool sprites, cursors, colors, selection
 * nine-slices, sounds and crew path lines. Except for LastCrewPathLine, each field is marked for
 * serialization and filled from data, and the class holds no logic.
 */
using System;
using System.Collections.Generic;
using Garvetix.Data;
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
internal class BuildGuiRules
{
	[Serialize]
	public ISprite EditShipToolIcon;

	/// <summary>
	/// Editor groups are keyed by their own typed ID, so a lookup needs an ID of EditorGroupRules
	/// rather than a string.
	/// </summary>
	[Serialize]
	public Dictionary<ID<EditorGroupRules>, EditorGroupRules> EditorGroups;

	[Serialize]
	public StatBarRules[] StatBars;

	/// <summary>
	/// Uses the same MirrorLineRules type as the paint editor's own MirrorLine, and each is set
	/// from its own data.
	/// </summary>
	[Serialize]
	public MirrorLineRules MirrorLine;

	/// <summary>
	/// A count paired with ErrorFlashInterval, which is a Time value here; GameGuiRules holds a
	/// similar pair with a plain float interval.
	/// </summary>
	[Serialize]
	public int ErrorFlashCount;

	[Serialize]
	public Time ErrorFlashInterval;

	[Serialize]
	public Color BlueprintUnderlayColor;

	[Serialize]
	public Color AutoDoorValidColor;

	[Serialize]
	public Color AutoDoorInvalidColor;

	[Serialize]
	public Color AutoDoorInvalidCursorColor;

	/// <summary>
	/// Read alongside LegalDoorLocationColor2 and LegalDoorLocationInterval; together these are the
	/// three settings for legal door locations.
	/// </summary>
	[Serialize]
	public Color LegalDoorLocationColor1;

	[Serialize]
	public Color LegalDoorLocationColor2;

	[Serialize]
	public Time LegalDoorLocationInterval;

	[Serialize]
	public ISprite BlueprintsOffSprite;

	[Serialize]
	public ISprite BlueprintsOnSprite;

	[Serialize]
	public ISprite RemovePartSprite;

	[Serialize]
	public ISprite GrabPartSprite;

	[Serialize]
	public ISprite SelectPartsSprite;

	[Serialize]
	public ISprite MirrorOffSprite;

	[Serialize]
	public ISprite MirrorOnSprite;

	[Serialize]
	public Color RemovePartColor;

	[Serialize]
	public Color RemovePartLineColor;

	[Serialize]
	public CappedLine RemovePartXLine;

	/// <summary>
	/// Applies to RemovePartXLine; the paint rules keep a matching RemoveDecalXLineRectDeflate.
	/// </summary>
	[Serialize]
	public float RemovePartXLineRectDeflate;

	[Serialize]
	public Color GrabPartColor;

	[Serialize]
	public Color GrabPartLineColor;

	[Serialize]
	public Cursor GrabPartCursor;

	[Serialize]
	public Cursor RemovePartCursor;

	[Serialize]
	public Cursor SelectPartsCursor;

	[Serialize]
	public NineSlice SelectedPartNineSlice;

	[Serialize]
	public NineSlice SelectedMirroredPartNineSlice;

	[Serialize]
	public NineSlice TentativeSelectedPartNineSlice;

	[Serialize]
	public NineSlice TentativeSelectedMirroredPartNineSlice;

	[Serialize]
	public ISprite PartSelectionOutlineSprite;

	[Serialize]
	public ISprite PartSelectionFillSprite;

	[Serialize]
	public ISprite ProhibitedZoneSprite;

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
	public ISprite CopyPartsSprite;

	[Serialize]
	public ISprite CutPartsSprite;

	[Serialize]
	public ISprite PastePartsSprite;

	[Serialize]
	public ISprite DeletePartsSprite;

	[Serialize]
	public ISprite CancelPastePartsSprite;

	[Serialize]
	public ISoundEffect BuildSound;

	[Serialize]
	public ISoundEffect MakeItSoSound;

	[Serialize]
	public ISoundEffect BlueprintAddSound;

	[Serialize]
	public ISoundEffect BlueprintDeleteSound;

	[Serialize]
	public ISprite FtlStatSprite;

	[Serialize]
	public ISprite StatBlockSprite;

	[Serialize]
	public float FtlOverlayAlpha;

	/// <summary>
	/// A range of hues rather than a single hue, paired with the single alpha in FtlOverlayAlpha.
	/// </summary>
	[Serialize]
	public Range<float> FtlOverlayHueRange;

	/// <summary>
	/// CrewPathWarningLine is the other style for drawing the same crew path.
	/// </summary>
	[Serialize]
	public CappedLine CrewPathLine;

	[Serialize]
	public CappedLine CrewPathWarningLine;

	/// <summary>
	/// The copy of the crew path line (normal or warning) last used to render a crew path; null
	/// until a path is first drawn. Not read from data.
	/// </summary>
	public CappedLine LastCrewPathLine;

	/// <summary>
	/// The speed of the crew path line along its U texture axis.
	/// </summary>
	[Serialize]
	public float CrewPathLineUSpeed;

	/// <summary>
	/// A 2D offset used when crew paths overlap.
	/// </summary>
	[Serialize]
	public Vector2 CrewPathOverlapSeparation;
}
