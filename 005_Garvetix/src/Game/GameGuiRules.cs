/*
 * Holds the in-game GUI settings read from data, nesting the build, paint, repair, crew and
 * resource rules alongside icons, cursors, sounds and colors. The constructor first fills every
 * serialized field by reflection, then indexes the part trigger, targetor and toggle arrays into
 * read-only dictionaries keyed by each entry's own ID. Those dictionaries are built only at
 * construction, so they match the arrays only as long as the arrays are not changed afterward.
 * Minimap is the one member here marked for portable hashing.
 */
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
using Garvetix.Game.Gui.Crew;
using Garvetix.Game.Gui.Paint;

namespace Garvetix.Game;

[ReflectiveSerialization(Explicit = true)]
[ReflectivePortableHashing(Explicit = true)]
internal class GameGuiRules
{
	[Serialize]
	public ISoundEffect MoneyTickUpSound;

	[Serialize]
	public ISoundEffect MoneyTickDownSound;

	[Serialize]
	public UIColorRules Colors;

	[Serialize]
	public ShipIndicatorRules ShipIndicators;

	[Serialize]
	public BuildGuiRules Build;

	[Serialize]
	public PaintGuiRules Paint;

	/// <summary>
	/// A jagged array: each inner array is its own list of brushes, and nothing requires the lists
	/// to have equal lengths.
	/// </summary>
	[Serialize]
	public BrushRules[][] Brushes;

	[Serialize]
	public RepairGuiRules Repairs;

	[Serialize]
	public Gui.Resources.ResourceGuiRules Resources;

	[Serialize]
	public CrewGuiRules Crew;

	/// <summary>
	/// The only member here marked PortableHash, alongside the class's ReflectivePortableHashing
	/// attribute.
	/// </summary>
	[Serialize]
	[PortableHash]
	public MinimapRules Minimap;

	[Serialize]
	public PartStatRules[] PartStats;

	[Serialize]
	public ISprite CloseHudButtonIcon;

	[Serialize]
	public ISprite PopoutConnector;

	[Serialize]
	public ISprite PopoutArrow;

	[Serialize]
	public ISprite RoofToggleOnIcon;

	[Serialize]
	public ISprite RoofToggleOffIcon;

	[Serialize]
	public ISprite FormationIcon;

	[Serialize]
	public ISprite CancelFormationIcon;

	[Serialize]
	public ISprite DirectControlOnIcon;

	[Serialize]
	public ISprite DirectControlOffIcon;

	[Serialize]
	public ISprite MoveIcon;

	[Serialize]
	public ISprite RotateIcon;

	[Serialize]
	public ISprite StrafeIcon;

	[Serialize]
	public ISprite AttackIcon;

	[Serialize]
	public ISprite HaltIcon;

	[Serialize]
	public Cursor MoveCursor;

	[Serialize]
	public Cursor StrafeCursor;

	[Serialize]
	public Cursor RotateCursor;

	[Serialize]
	public Cursor AttackCursor;

	[Serialize]
	public Cursor TargetCursor;

	[Serialize]
	public Cursor DirectControlAimCursor;

	[Serialize]
	public Cursor DirectControlAimDisabledCursor;

	[Serialize]
	public float DirectControlMaxTargetDistance;

	[Serialize]
	public CircleRenderer DirectControlSoftTargetCircle;

	[Serialize]
	public CircleRenderer DirectControlHardTargetCircle;

	/// <summary>
	/// Optional, so unlike the other sounds here it may be absent from data.
	/// </summary>
	[Serialize(Optional = true)]
	public ISoundEffect DirectControlHardTargetSound;

	[Serialize]
	public ISprite CancelPartSelectionIcon;

	[Serialize]
	public ISprite TargetIcon;

	[Serialize]
	public ISprite CancelTargetIcon;

	[Serialize]
	public ISprite AutoThrustOffIcon;

	[Serialize]
	public ISprite AutoThrustOnIcon;

	[Serialize]
	public ISprite GalaxyMapIcon;

	[Serialize]
	public ISprite PauseSprite;

	[Serialize]
	public ISprite IncreaseSpeedSprite;

	[Serialize]
	public ISprite DecreaseSpeedSprite;

	[Serialize]
	public PartTriggerGuiRules[] PartTriggers;

	[Serialize]
	public PartTargetorGuiRules[] PartTargetors;

	[Serialize]
	public PartToggleGuiRules[] PartToggles;

	[Serialize]
	public ISoundEffect ErrorSound;

	[Serialize]
	public int ErrorFlashCount;

	/// <summary>
	/// Stored as a plain float, while BuildGuiRules.ErrorFlashInterval is a Time.
	/// </summary>
	[Serialize]
	public float ErrorFlashInterval;

	[Serialize]
	public Color ErrorFlashColor;

	[Serialize]
	public ISoundEffect PlotCourseSound;

	[Serialize]
	public Color ShipLogoColorFactor;

	[Serialize]
	public Color ShipLogoRedprintsColor;

	[Serialize]
	public Color ShipLogoUnselectedColorFactor;

	[Serialize]
	public ISoundEffect FameTickUpSound;

	[Serialize]
	public ISoundEffect FameTickDownSound;

	[Serialize]
	public ObjectIndicatorRules ObjectIndicators;

	[Serialize]
	public Cursor ForceMoveCursor;

	/// <summary>
	/// The galaxy map's jump button.
	/// </summary>
	[Serialize]
	public ISprite FtlJumpIcon;

	[Serialize]
	public Cursor FtlJumpCursor;

	/// <summary>
	/// The line from each jumping ship to the destination of a local FTL jump.
	/// </summary>
	[Serialize]
	public CappedLine FtlJumpLine;

	/// <summary>
	/// How fast the texture of <see cref="FtlJumpLine"/> runs toward the destination, in line
	/// texture lengths per second at a camera scale of 1.
	/// </summary>
	[Serialize]
	public float FtlJumpLinePulseSpeed;

	/// <summary>
	/// The color of FTL points (landmarks and stations ships can jump to) in indicators and names.
	/// </summary>
	[Serialize]
	public Color FtlPointColor;

	/// <summary>
	/// Filled by the constructor from PartTriggers; being get-only, it cannot be replaced after
	/// construction.
	/// </summary>
	public IReadOnlyDictionary<ID<PartTriggerGuiRules>, PartTriggerGuiRules> TriggersByID { get; }

	public IReadOnlyDictionary<ID<PartTargetorGuiRules>, PartTargetorGuiRules> TargetorsByID { get; }

	public IReadOnlyDictionary<ID<PartToggleGuiRules>, PartToggleGuiRules> TogglesByID { get; }

	/// <summary>
	/// Marked as the generic constructor and takes the serial reader and the progress tracker.
	/// </summary>
	[GenericConstructor]
	public GameGuiRules(GenericSerialReader reader, ProgressTracker pt)
	{
		// Must run first: the loops below read PartTriggers, PartTargetors and PartToggles, which
		// are null until this call fills them.
		reader.ReflectiveRead(this, progressTracker: pt);
		Dictionary<ID<PartTriggerGuiRules>, PartTriggerGuiRules> triggersByID = new Dictionary<ID<PartTriggerGuiRules>, PartTriggerGuiRules>();
		foreach (PartTriggerGuiRules partTriggerGuiRules in PartTriggers)
		{
			// Dictionary.Add throws ArgumentException when two triggers share a TriggerID, so
			// duplicate IDs in data stop construction; for example, triggers with IDs A, B, A fail
			// on the third entry.
			triggersByID.Add(partTriggerGuiRules.TriggerID, partTriggerGuiRules);
		}
		TriggersByID = triggersByID;
		Dictionary<ID<PartTargetorGuiRules>, PartTargetorGuiRules> targetorsByID = new Dictionary<ID<PartTargetorGuiRules>, PartTargetorGuiRules>();
		foreach (PartTargetorGuiRules partTargetorGuiRules in PartTargetors)
		{
			// Same rule as for triggers: a repeated TargetorID makes Add throw.
			targetorsByID.Add(partTargetorGuiRules.TargetorID, partTargetorGuiRules);
		}
		TargetorsByID = targetorsByID;
		Dictionary<ID<PartToggleGuiRules>, PartToggleGuiRules> togglesByID = new Dictionary<ID<PartToggleGuiRules>, PartToggleGuiRules>();
		foreach (PartToggleGuiRules partToggleGuiRules in PartToggles)
		{
			// A repeated ToggleID throws here too, after the trigger and targetor maps have
			// already been built.
			togglesByID.Add(partToggleGuiRules.ToggleID, partToggleGuiRules);
		}
		TogglesByID = togglesByID;
	}
}
