/*
 * Holds the cursors, sprites, sound effects, circle, line and nine-slice renderers, timings and
 * colors that configure the crew GUI, as one data class with no methods or logic. Every field is
 * public and marked Serialize under ReflectiveSerialization with Explicit set, so the values are
 * meant to come from serialized data. No field is given a value here, so any field the data leaves
 * out keeps its type's default.
 */
using Halfling;
using Halfling.Serialization;
using Garvetix.Simulation.Overlays;
using Halfling.Graphics;
using Halfling.Windows;
using Halfling.Timing;
using Halfling.Audio;
using Halfling.IO;

namespace Garvetix.Game.Gui.Crew
{
	[ReflectiveSerialization(Explicit = true)]
	class CrewGuiRules
	{
		/// <summary>
		/// One cursor per crew-GUI action; the fields are independent and none falls back to
		/// another.
		/// </summary>
		[Serialize]
		public Cursor SelectCrewCursor;
		[Serialize]
		public Cursor AssignToSquadCursor;
		[Serialize]
		public Cursor SetCrewRoleCursor;
		[Serialize]
		public Cursor TargetToolCursor;
		[Serialize]
		public Cursor TargetToolSelectionCursor;

		[Serialize]
		public ISprite ToolIcon;
		[Serialize]
		public ISprite RosterIcon;
		[Serialize]
		public ISprite SelectCrewIcon;
		[Serialize]
		public ISprite TargetToolOffIcon;
		[Serialize]
		public ISprite TargetToolOnIcon;
		[Serialize]
		public ISprite ClearSquadTargetsIcon;
		[Serialize]
		public ISprite TransferCrewIcon;
		[Serialize]
		public ISprite CrewSelectionOutlineSprite;
		[Serialize]
		public ISprite CrewSelectionFillSprite;

		/// <summary>
		/// The sounds come in matched pairs where an action can be undone, such as squad select and
		/// deselect, or adding and removing a squad target.
		/// </summary>
		[Serialize]
		public ISoundEffect CrewSelectSound;
		[Serialize]
		public ISoundEffect AssignToSquadSound;
		[Serialize]
		public ISoundEffect ChangeRoleColorSound;
		[Serialize]
		public ISoundEffect SetCrewRoleSound;
		[Serialize]
		public ISoundEffect SquadSelectSound;
		[Serialize]
		public ISoundEffect SquadDeselectSound;
		[Serialize]
		public ISoundEffect AddSquadTargetSound;
		[Serialize]
		public ISoundEffect RemoveSquadTargetSound;

		/// <summary>
		/// Tentative, selected and squad states each get both a circle and a capped line, and squad
		/// crew also get a dim circle and line.
		/// </summary>
		[Serialize]
		public CircleRenderer TentativeCrewCircle;
		[Serialize]
		public CircleRenderer SelectedCrewCircle;
		[Serialize]
		public CircleRenderer SquadCrewCircle;
		[Serialize]
		public CircleRenderer SquadCrewDimCircle;
		[Serialize]
		public CappedLine TentativeCrewLine;
		[Serialize]
		public CappedLine SelectedCrewLine;
		[Serialize]
		public CappedLine SquadCrewLine;
		[Serialize]
		public CappedLine SquadCrewDimLine;
		[Serialize]
		public NineSlice TentativeSquadNineSlice;
		[Serialize]
		public NineSlice SelectedSquadNineSlice;

		[Serialize]
		public CappedLine TentativeCrewPathLine;
		[Serialize]
		public CappedLine SelectedCrewPathLine;
		/// <summary>
		/// A plain float with no range check here, so zero or a negative value passes through
		/// unchanged.
		/// </summary>
		[Serialize]
		public float CrewPathLineUSpeed;

		[Serialize]
		public ISprite RoleSprite;
		[Serialize]
		public ISprite RoleCursorSprite;
		[Serialize]
		public CappedLine RoleDragLine;

		[Serialize]
		public ISprite PriorityDisableSprite;

		[Serialize]
		public MirrorLineRules MirrorLine;
		[Serialize]
		public ISprite MirrorOffSprite;
		[Serialize]
		public ISprite MirrorOnSprite;

		[Serialize]
		public Color CrewHighlightDimColor;
		[Serialize]
		public ISprite CrewHighlightSprite;

		[Serialize]
		public NineSlice PartHighlightNineSlice;
		/// <summary>
		/// This tween time is a bare float, while the pulse intervals below use Time.
		/// </summary>
		[Serialize]
		public float PartHighlightTweenTime;
		[Serialize]
		public NineSlice SelectedPartNineSlice;
		[Serialize]
		public NineSlice SelectedMirroredPartNineSlice;
		[Serialize]
		public NineSlice TentativePartNineSlice;
		[Serialize]
		public NineSlice TentativeMirroredPartNineSlice;
		[Serialize]
		public NineSlice TentativeTargetNineSlice;
		[Serialize]
		public NineSlice SetCrewRoleNineSlice;
		[Serialize]
		public NineSlice AlreadySetCrewRoleNineSlice;

		[Serialize]
		public ISprite RandomizeCrewIcon;
		[Serialize]
		public ISprite FavoriteSprite;
		[Serialize]
		public ISprite FavoriteUnderlaySprite;

		[Serialize]
		public CappedLine TargetLineDim;
		[Serialize]
		public CappedLine TargetLineFull;
		[Serialize]
		public CappedLine TargetLineSelected;
		[Serialize]
		public CappedLine TentativeTargetLine;
		/// <summary>
		/// Like CrewPathLineUSpeed, this is an unchecked float.
		/// </summary>
		[Serialize]
		public float TargetLineUSpeed;

		[Serialize]
		public ISprite CrewOverlayIcon;
		[Serialize]
		public ISprite CrewOverlayIconBackgroundSprite;
		[Serialize]
		public Color SourceOverlayDimColor;
		/// <summary>
		/// The pulsing state takes a Range of two colors, while the dim and selected states each
		/// take a single Color.
		/// </summary>
		[Serialize]
		public Range<Color> SourceOverlayPulsingColorRange;
		/// <summary>
		/// This Time interval is not checked here, so a zero interval is accepted as is.
		/// </summary>
		[Serialize]
		public Time SourceOverlayPulseInterval;
		[Serialize]
		public Color SourceOverlaySelectedColor;
		[Serialize]
		public Color TargetOverlayDimColor;
		/// <summary>
		/// The target overlay mirrors the source overlay's fields: a dim color, a pulsing range
		/// with its interval, and a selected color.
		/// </summary>
		[Serialize]
		public Range<Color> TargetOverlayPulsingColorRange;
		[Serialize]
		public Time TargetOverlayPulseInterval;
		[Serialize]
		public Color TargetOverlaySelectedColor;
	}
}
