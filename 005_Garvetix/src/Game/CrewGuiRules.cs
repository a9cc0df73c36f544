/*
 * Serialized settings for the crew and squad interface: cursors, text colours for crew counts,
 * toolbar icons, selection sprites, sounds, and the circle, nine-slice and line renderers drawn
 * around crew, squads and their targets. The class uses explicit reflective serialization, so only
 * members marked Serialize are read or written. None of them is marked Optional, unlike in the
 * part GUI rule classes below. It has no behaviour of its own, and most visuals come in pairs, one
 * for a tentative state and one for a selected state.
 */
using Garvetix.Localization;
using Garvetix.Ships.Parts;
using Garvetix.Simulation.Overlays;
using Halfling.Audio;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Serialization;
using Halfling.Windows;
using Garvetix.Data;

namespace Garvetix.Game
{
	[ReflectiveSerialization(Explicit = true)]
	class CrewGuiRules
	{
		[Serialize] public Cursor CrewCursor;
		[Serialize] public Cursor SquadsCursor;
		[Serialize] public Cursor AssignToSquadCursor;
		[Serialize] public Cursor TargetSquadCursor;
		/// <summary>
		/// Three text colours, one each for a crew count that is enough, too low or too high.
		/// </summary>
		[Serialize] public Color SufficientCrewTextColor;
		[Serialize] public Color InsufficientCrewTextColor;
		[Serialize] public Color TooManyCrewTextColor;
		[Serialize] public ISprite ToolIcon;
		[Serialize] public ISprite AddCrewIcon;
		[Serialize] public ISprite MaxCrewIcon;
		[Serialize] public ISprite RemoveCrewIcon;
		[Serialize] public ISprite ClearPriorityTargetsIcon;
		[Serialize] public ISprite CrewSelectionOutlineSprite;
		[Serialize] public ISprite CrewSelectionFillSprite;
		[Serialize] public float CrewSelectionRadius;
		[Serialize] public ISoundEffect CrewSelectSound;
		[Serialize] public ISoundEffect SquadSelectSound;
		[Serialize] public ISoundEffect AssignToSquadSound;
		[Serialize] public ISoundEffect ChangeRoleColorSound;
		[Serialize] public ISoundEffect TargetSquadSound;
		[Serialize] public CircleRenderer TentativeCrewCircle;
		[Serialize] public CircleRenderer SelectedCrewCircle;
		[Serialize] public CircleRenderer SquadCrewTentativeCircle;
		[Serialize] public CircleRenderer SquadCrewSelectedCircle;
		/// <summary>
		/// Squad outlines have a plain and a mirrored variant, and each variant has a tentative and
		/// a selected form, which gives four nine-slices here.
		/// </summary>
		[Serialize] public NineSlice TentativeSquadNineSlice;
		[Serialize] public NineSlice TentativeMirroredSquadNineSlice;
		[Serialize] public NineSlice SelectedSquadNineSlice;
		[Serialize] public NineSlice SelectedMirroredSquadNineSlice;
		[Serialize] public CappedLine TentativeSquadLine;
		[Serialize] public CappedLine SelectedSquadLine;
		[Serialize] public NineSlice CrewSquadTentativeNineSlice;
		[Serialize] public NineSlice CrewSquadSelectedNineSlice;
		/// <summary>
		/// The target lines and the crew path lines below each pair two CappedLine renderers with
		/// one float speed that both share.
		/// </summary>
		[Serialize] public CappedLine TentativeSquadTargetLine;
		[Serialize] public CappedLine SelectedSquadTargetLine;
		[Serialize] public float SquadTargetLineUSpeed;
		[Serialize] public NineSlice TentativeSquadTargetNineSlice;
		[Serialize] public NineSlice SelectedSquadTargetNineSlice;
		[Serialize] public NineSlice SquadTentativeTargetNineSlice;
		[Serialize] public CappedLine TentativeCrewPathLine;
		[Serialize] public CappedLine SelectedCrewPathLine;
		[Serialize] public float CrewPathLineUSpeed;
		[Serialize] public ISprite RoleSprite;
		[Serialize] public CappedLine RoleDragLine;
		[Serialize] public ISprite PriorityDisableSprite;
		/// <summary>
		/// The mirror line is configured through a nested MirrorLineRules object, with separate
		/// sprites for its off and on states.
		/// </summary>
		[Serialize] public MirrorLineRules MirrorLine;
		[Serialize] public ISprite MirrorOffSprite;
		[Serialize] public ISprite MirrorOnSprite;
	}
}
