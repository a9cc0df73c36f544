/*
 * Builds the set of doors that a door brush places on a ship and draws the spots where doors may
 * go. A clicked location becomes either one door plus its mirror images under the ship's
 * build-mirror settings, or, while the fill-all input is held, a door at every valid location
 * whose bordering parts are still under their door limit. DrawValidDoorLocations pulses its marker
 * colors by the time elapsed since OnSelected stored _timeSelected.
 */
using Garvetix.Ships;
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Doors;
using Halfling.Geometry;
using Halfling.Pooling;
using Halfling.Timing;

using static Garvetix.Gui.CosmoGui;

namespace Garvetix.Game.Gui.Build;

internal class DoorBrushState : BaseBuildState // this is for when you are trying to place a door
{
	private readonly DoorRules _door;
	private readonly HashSet<DoorLocation> _addedDoors = [];
	/// <summary>
	/// Clock time of the last OnSelected call; the marker color pulse in DrawValidDoorLocations is
	/// measured from it.
	/// </summary>
	private Time _timeSelected;
	private readonly Vector2 _mouseLocOffset;
	private DoorLocation? _grabbedDoorLoc = null;

	protected bool _isPressed;

	public DoorBrushState(GameRoot game, IBuildModeProvider buildModeProvider, DoorRules door, Vector2 mouseLocOffset = new(),DoorLocation? grabbedDoorLoc=null) : base(game, buildModeProvider)
	{
		ArgumentNullException.ThrowIfNull(door);

		_door = door;
		_mouseLocOffset=mouseLocOffset;
		_grabbedDoorLoc = grabbedDoorLoc;
	}

	public override void OnSelected() 
	{
		_timeSelected = App.Clock.Time;
		// Selecting the brush switches interior display on in settings, and OnDeselected does not
		// switch it back off.
		Settings.ShowInteriors = true;
	}

	public override void OnDeselected() 
	{
		_isPressed = false;
	}

	/// <summary>
	/// Appends to doors without clearing it. Fill mode runs only when the ship can take a door at
	/// the clicked spot; otherwise this falls back to the clicked door and its mirrors.
	/// </summary>
	private void GetDoorsToAdd(Ship ship, DoorLocation doorLoc, List<DoorInfo> doors) 
	{
		if (Inputs.Design.FillAllDoors && ship.BlueprintDoors.CanAddDoorAt(doorLoc, false, false, !IsEditingBlueprints))
		{
			// Door counts per part are read from CountBordering the first time a part is seen and
			// then raised as doors are picked, so later locations see the doors this pass already
			// chose.
			using var partDoorCounts = TempDictionary<BlueprintPart, int>.Alloc();

			// A null part means an empty cell, which has no limit. Example: a part with MaxDoors 2
			// and one bordering door passes once, its count then becomes 2, and any further
			// location touching it is refused.
			static bool CanAddDoorToPart(BlueprintPart? part, Ship ship, TempDictionary<BlueprintPart, int> partDoorCounts) 
			{
				if (part is null) 
				{
					return true;
				}

				if (!partDoorCounts.TryGetValue(part, out var doorCount)) 
				{
					doorCount = ship.BlueprintDoors.CountBordering(part);
				}

				return doorCount < part.Rules.MaxDoors;
			}

			static void IncreasePartDoorCount(BlueprintPart? part, Ship ship, TempDictionary<BlueprintPart, int> partDoorCounts) 
			{
				if (part is null) 
				{
					return;
				}

				if (!partDoorCounts.TryGetValue(part, out var doorCount)) 
				{
					doorCount = ship.BlueprintDoors.CountBordering(part);
				}

				partDoorCounts[part] = doorCount + 1;
			}

			using var locationsToConsider = TempList<DoorLocation>.Alloc(ship.BlueprintDoors.GetAllValidDoorLocations(true, !IsEditingBlueprints));
			// Moving the clicked location to the front lets it claim part capacity before any
			// other location can use it up.
			locationsToConsider.Remove(doorLoc);
			locationsToConsider.Insert(0, doorLoc);

			foreach (var loc in locationsToConsider) 
			{
				var cell = ship.BlueprintParts[loc.Cell, PartRectType.Normal];
				var oppositeCell = ship.BlueprintParts[loc.OppositeCell, PartRectType.Normal];

				// The clicked location skips the limit check but still raises both counts, so it
				// can push a part to or past its MaxDoors.
				if (loc == doorLoc || (CanAddDoorToPart(cell, ship, partDoorCounts) && CanAddDoorToPart(oppositeCell, ship, partDoorCounts))) 
				{
					IncreasePartDoorCount(cell, ship, partDoorCounts);
					IncreasePartDoorCount(oppositeCell, ship, partDoorCounts);
					doors.Add(new DoorInfo(_door, loc));
				}
			}
		}
		else 
		{
			doors.Add(new DoorInfo(_door, doorLoc));

			// The mirror helper never yields doorLoc itself, so the clicked door is not added
			// twice.
			foreach (var mirroredLoc in GetMirroredDoorLocations(ship, doorLoc)) 
			{
				doors.Add(new DoorInfo(_door, mirroredLoc));
			}
		}
	}

	/// <summary>
	/// Lazily yields the distinct images of loc under each enabled mirror axis, never loc itself.
	/// Each axis flips every location gathered so far, so the axes compose: with vertical and
	/// horizontal on, loc yields its X flip, then the Y flips of loc and of that X flip, for up to
	/// three results. A location that flips onto one already gathered is dropped by the set.
	/// </summary>
	private static IEnumerable<DoorLocation> GetMirroredDoorLocations(Ship ship, DoorLocation loc) 
	{
		if (ship.Metadata.BuildMirrorEnabled) 
		{
			using var addedLocs = TempHashSet<DoorLocation>.Alloc();
			addedLocs.Add(loc);

			if ((ship.Metadata.BuildMirrorAxis & MirrorAxis.Vertical) != 0) 
			{
				// Iterating a copy keeps the loop off the set it adds to.
				using var mirroredLocs = TempList<DoorLocation>.Alloc(addedLocs);
				foreach (var l in mirroredLocs) 
				{
					var mirroredLoc = l.FlipX(ship.Metadata.GetBuildCenterlineX());
					if (addedLocs.Add(mirroredLoc)) 
					{
						yield return mirroredLoc;
					}
				}
			}

			if ((ship.Metadata.BuildMirrorAxis & MirrorAxis.Horizontal) != 0) 
			{
				using var mirroredLocs = TempList<DoorLocation>.Alloc(addedLocs);
				foreach (var l in mirroredLocs) 
				{
					var mirroredLoc = l.FlipY(ship.Metadata.GetBuildCenterlineY());
					if (addedLocs.Add(mirroredLoc)) 
					{
						yield return mirroredLoc;
					}
				}
			}

			if ((ship.Metadata.BuildMirrorAxis & MirrorAxis.DiagonalNESW) != 0) 
			{
				using var mirroredLocs = TempList<DoorLocation>.Alloc(addedLocs);
				foreach (var l in mirroredLocs) 
				{
					var mirroredLoc = l.FlipNESW(ship.Metadata.GetBuildCenterlineNESW());
					if (addedLocs.Add(mirroredLoc)) 
					{
						yield return mirroredLoc;
					}
				}
			}

			if ((ship.Metadata.BuildMirrorAxis & MirrorAxis.DiagonalNWSE) != 0) 
			{
				using var mirroredLocs = TempList<DoorLocation>.Alloc(addedLocs);
				foreach (var l in mirroredLocs) 
				{
					var mirroredLoc = l.FlipNWSE(ship.Metadata.GetBuildCenterlineNWSE());
					if (addedLocs.Add(mirroredLoc)) 
					{
						yield return mirroredLoc;
					}
				}
			}
		}
	}

	private void DrawValidDoorLocations(Ship ship)
	{
		// Without a default door there is no rule to draw the markers with.
		if (ship.Rules.DefaultDoor is null) 
		{
			return;
		}

		// Door locations are in ship space, so the ship's world transform is pushed for the whole
		// loop.
		using (App.Graphics.PushTransformMultiply(ship.WorldTransform))
		{
			foreach (var loc in ship.BlueprintDoors.GetAllValidDoorLocations(false, !IsEditingBlueprints))
			{
				// The color swings between the two legal-location colors as time since selection
				// passes, with the swing driven by LegalDoorLocationInterval.
				Color c = Color.Lerp(Rules.LegalDoorLocationColor1, Rules.LegalDoorLocationColor2, Mathx.Wave((float)(App.Clock.Time - _timeSelected), (float)Rules.LegalDoorLocationInterval));
				ship.Rules.DefaultDoor.DrawBlueprint(loc.Center, 0, loc.Orientation, c, true);
			}
		}
	}


}
