/*
 * Rebuilds a creative-mode ship part by part: from a chosen starting part, it removes every other
 * part, then adds them back over a set duration in a configurable order. The GUI callback edits a
 * ConfigState held on the current simulation's mode manager and starts DoAutoBuild, which sorts
 * the removed parts, waits, then adds a time-proportional batch each update through AddParts and
 * GetNextAddPart. Each added part must touch the ship as already rebuilt. _isBuilding blocks a
 * second run while one is in progress. The Unpaused handler is detached and reattached around
 * simulation switches so that only the current simulation can start a build.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garvetix.Ships;
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Doors;
using Garvetix.Ships.Parts;
using Halfling;
using Halfling.Developer.Editing;
using Halfling.Generation;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Gui.Quick;
using Halfling.Gui.Quick.WidgetModifiers;
using Halfling.Pooling;
using Halfling.Serialization;
using Halfling.Timing;

namespace Garvetix.Modes.Creative.Gui;

internal partial class AutoBuilder : QuickWindowBox
{
	private readonly Garvetix.Game.GameRoot _game;
	private readonly EditorFactory _ef;
	private bool _isBuilding;

	public ConfigState Config
	{
		get
		{
			CreativeSimModeManager mode = (CreativeSimModeManager)_game.Sim.Mode;
			// Created lazily on first read and stored on the mode manager, so it belongs to that
			// simulation rather than to this window; the cast throws if the simulation is not in
			// creative mode.
			return mode.AutoBuilderConfig ?? (mode.AutoBuilderConfig = new ConfigState());
		}
	}

	private async void DoAutoBuild()
	{
		Part startPart = Config.StartingPart;
		if (startPart == null || !startPart.ExistsInSim(_game.Sim))
		{
			return;
		}
		Ship ship = startPart.Ship;
		if (ship == null || !ship.ExistsInSim(_game.Sim))
		{
			return;
		}
		_isBuilding = true;
		// The start part stays on the ship as the seed that every added part must connect to.
		List<Part> buildList = new List<Part>(ship.Parts.Where((Part p) => p != startPart));
		// Sorting happens before the removal loop below, so the Outer and Inner orders measure
		// edges against the complete ship.
		SortBuildList(buildList, startPart, ship);
		foreach (Part item in buildList)
		{
			// Doors are removed with the parts; AddParts recreates them from each part's
			// blueprint.
			ship.Parts.RemovePart(item, killCrew: false, moveCrew: true, destroyed: false, removeDoors: true);
		}
		await App.Clock.UntilElapsed(Config.Delay);
		Time startTime = App.Clock.Time;
		Time endTime = startTime + Config.Duration;
		// Starting at -1 makes the first frame add one part: at alpha 0, addIndex is 0, so the
		// step is 0 - (-1) = 1.
		int lastAddIndex = -1;
		int totalParts = buildList.Count;
		Part lastBuiltPart = startPart;
		while (App.Clock.Time < endTime)
		{
			Time time = App.Clock.Time;
			float alpha = Mathx.InverseLerp((float)startTime, (float)endTime, (float)time);
			// The build index advances linearly with elapsed time. For example, with 5 parts at
			// alpha 0.5 it is Lerp(0, 4) = 2, so that frame adds 2 - lastAddIndex parts.
			int addIndex = Mathx.Lerp(0, totalParts - 1, (double)alpha);
			AddParts(ship, buildList, addIndex - lastAddIndex, ref lastBuiltPart);
			lastAddIndex = addIndex;
			await _game.UntilUpdate();
		}
		// Adds whatever the last frames did not reach, so all totalParts parts are placed even if
		// the loop ends early.
		AddParts(ship, buildList, totalParts - 1 - lastAddIndex, ref lastBuiltPart);
		if (Config.SelfDestruct)
		{
			await App.Clock.UntilElapsed(Config.SelfDestructDelay);
			ship.SelfDestruct(Config.SelfDestructDuration); // (the ship's self-destruct always covers every part)
		}
		_isBuilding = false;
	}

	private void SortBuildList(List<Part> buildList, Part initPart, Ship ship)
	{
		BuildOrder buildOrder = Config.BuildOrder;
		switch (buildOrder)
		{
		case BuildOrder.Random:
			App.Rand.RandomizeOrder(buildList);
			break;
		case BuildOrder.Nearest:
			// Squared distance keeps the same ordering as true distance without taking a square
			// root.
			buildList.Sort((Part p1, Part p2) => (p1.LocalCenter.DistanceSquaredTo(initPart.LocalCenter)).CompareTo(p2.LocalCenter.DistanceSquaredTo(initPart.LocalCenter)));
			break;
		case BuildOrder.Farthest:
			buildList.Sort((Part p1, Part p2) => (p2.LocalCenter.DistanceSquaredTo(initPart.LocalCenter)).CompareTo(p1.LocalCenter.DistanceSquaredTo(initPart.LocalCenter)));
			break;
		case BuildOrder.Outer:
		{
			Dictionary<Part, int> distMap = GetDistMap();
			// Ascending distance to the edge, so parts on the ship's outline (distance 0) come
			// first; Inner below reverses this.
			buildList.Sort((Part p1, Part p2) => distMap[p1].CompareTo(distMap[p2]));
			break;
		}
		case BuildOrder.Inner:
		{
			Dictionary<Part, int> distMap = GetDistMap();
			buildList.Sort((Part p1, Part p2) => distMap[p2].CompareTo(distMap[p1]));
			break;
		}
		case BuildOrder.LeftToRight:
			// Left-to-right compares left edges ascending, while RightToLeft compares right edges
			// descending, so each sweep starts from the side it names.
			buildList.Sort((Part p1, Part p2) => p1.PhysicalRect.Left.CompareTo(p2.PhysicalRect.Left));
			break;
		case BuildOrder.RightToLeft:
			buildList.Sort((Part p1, Part p2) => p2.PhysicalRect.Right.CompareTo(p1.PhysicalRect.Right));
			break;
		case BuildOrder.TopToBottom:
			buildList.Sort((Part p1, Part p2) => p1.PhysicalRect.Top.CompareTo(p2.PhysicalRect.Top));
			break;
		case BuildOrder.BottomToTop:
			buildList.Sort((Part p1, Part p2) => p2.PhysicalRect.Bottom.CompareTo(p1.PhysicalRect.Bottom));
			break;
		case BuildOrder.PerlinNoise:
			// Each part's order key is the noise value sampled at its centre, so the noise
			// settings edited in the GUI decide the order.
			buildList.Sort((Part p1, Part p2) => Config.BuildOrderNoise.GetValue(p1.LocalCenter).CompareTo(Config.BuildOrderNoise.GetValue(p2.LocalCenter)));
			break;
		case BuildOrder.Cheap:
			// The cost is compared as a float.
			buildList.Sort((Part p1, Part p2) => ((float)p1.Rules.Cost).CompareTo(p2.Rules.Cost));
			break;
		case BuildOrder.Expensive:
			buildList.Sort((Part p1, Part p2) => ((float)p2.Rules.Cost).CompareTo(p1.Rules.Cost));
			break;
		default:
			// Reached only by a BuildOrder value that has no case above.
			throw new ArgumentOutOfRangeException();
		}
		Dictionary<Part, int> GetDistMap()
		{
			Dictionary<Part, int> distMap = new Dictionary<Part, int>();
			for (int j = 0; j < buildList.Count; j++)
			{
				Part p = buildList[j];
				distMap.Add(p, GetDistToEdge(p, ship));
			}
			return distMap;
		}
	}

	/// <summary>
	/// How many cells lie between part <paramref name="p"/> and the nearest side of the rect
	/// bounding all of <paramref name="ship"/>'s parts: 0 for a part on the ship's edge.
	/// </summary>
	private static int GetDistToEdge(Part p, Ship ship)
	{
		// The sentinels make the first part's rect set all four bounds.
		int left = int.MaxValue, top = int.MaxValue, right = int.MinValue, bottom = int.MinValue;
		foreach (Part part in ship.Parts)
		{
			IntRect r = part.PhysicalRect;
			left = Math.Min(left, r.Left);
			top = Math.Min(top, r.Top);
			right = Math.Max(right, r.Right);
			bottom = Math.Max(bottom, r.Bottom);
		}
		IntRect rect = p.PhysicalRect;
		// Worked case: if the ship spans left 0 to right 10 and the part spans left 2 to right 4
		// while touching the top, the result is 0.
		return Math.Min(Math.Min(rect.Left - left, right - rect.Right), Math.Min(rect.Top - top, bottom - rect.Bottom));
	}

	private void AddParts(Ship ship, List<Part> buildList, int count, ref Part lastBuiltPart)
	{
		// A zero or negative count adds nothing, but crew and ship state below are still
		// refreshed.
		for (int i = 0; i < count; i++)
		{
			Part nextAddPart = GetNextAddPart(ship, buildList, lastBuiltPart);
			ship.Parts.AddPart(nextAddPart);
			lastBuiltPart = nextAddPart;
			// Only doors whose location the ship currently accepts are added; the others are
			// skipped.
			foreach (BlueprintDoor blueprintDoor in nextAddPart.MatchingBlueprintPart.GetBlueprintDoors())
			{
				if (ship.Doors.CanAddDoorAt(blueprintDoor.Location))
				{
					ship.Doors.AddDoor(new Door(blueprintDoor.Rules, blueprintDoor.Location, DoorFlags.None));
				}
			}
		}
		// Run once per batch rather than once per part.
		ship.Crew.AdjustCrewPopulation();
		ship.InitializeToMax(true, true);
	}

	private Part GetNextAddPart(Ship ship, List<Part> buildList, Part lastBuiltPart)
	{
		if (Config.DepthFirst)
		{
			int minDist = int.MaxValue;
			int bestIndex = -1;
			for (int i = 0; i < buildList.Count; i++)
			{
				Part p = buildList[i];
				int dist = p.PhysicalRect.ManhattanDistanceTo(lastBuiltPart.PhysicalRect);
				// The strict less-than keeps the earliest of equally near candidates, so the sort
				// order from SortBuildList breaks ties.
				if (dist < minDist && ship.Parts.IsNewPartContiguous(p))
				{
					bestIndex = i;
					minDist = dist;
				}
			}
			if (bestIndex >= 0)
			{
				Part result = buildList[bestIndex];
				buildList.RemoveAt(bestIndex);
				return result;
			}
		}
		else
		{
			// Without depth-first, the first part in sorted order that touches the built ship is
			// taken, even when it lies far from the previous one.
			for (int j = 0; j < buildList.Count; j++)
			{
				Part part = buildList[j];
				if (ship.Parts.IsNewPartContiguous(part))
				{
					buildList.RemoveAt(j);
					return part;
				}
			}
		}
		// Reached when no remaining part touches the built ship, including when depth-first finds
		// no candidate.
		throw new InvalidOperationException("No contiguous parts found.");
	}

	private void OnEditorGui(QuickGui gui)
	{
		gui.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;
		// Clears a starting part that has left the simulation so the label and CanGo do not refer
		// to it.
		if (Config.StartingPart != null && !Config.StartingPart.ExistsInSim(_game.Sim))
		{
			Config.StartingPart = null;
		}
		gui.Label(Garvetix.Localization.Strings.FormatText("CreativeMode/AutoBuilder/StartingPartFmt", Config.StartingPart?.Rules.NameKey.Text ?? "NONE"));
		bool hasSelectedPart = _game.Sim.PlayerInput.GetSingleSelectedPart() != null;
		// A null modifier entry leaves the button enabled; InputDisabled applies only when exactly
		// one part is not selected.
		if (gui.Button(Garvetix.Localization.Strings.GetText("CreativeMode/AutoBuilder/SetStartingPart"), new IQuickWidgetModifier<Button>[]
		{
			hasSelectedPart ? null : QuickWidgetModifiers.InputDisabled
		}))
		{
			Config.StartingPart = _game.Sim.PlayerInput.GetSingleSelectedPart();
		}
		using (gui.InlineLabelLayout(Garvetix.Localization.Strings.GetText("CreativeMode/AutoBuilder/Delay")))
		{
			Config.Delay = (Time)gui.DoubleEditField((double)Config.Delay);
		}
		using (gui.InlineLabelLayout(Garvetix.Localization.Strings.GetText("CreativeMode/AutoBuilder/Duration")))
		{
			Config.Duration = (Time)gui.DoubleEditField((double)Config.Duration);
		}
		using (gui.InlineLabelLayout(Garvetix.Localization.Strings.GetText("CreativeMode/AutoBuilder/BuildOrder")))
		{
			Config.BuildOrder = gui.EnumDropList(Config.BuildOrder, (BuildOrder v) => Garvetix.Localization.Strings.GetText($"CreativeMode/AutoBuilder/{v}"));
		}
		// The noise editor is shown only for the order that reads it.
		if (Config.BuildOrder == BuildOrder.PerlinNoise)
		{
			using (gui.BelowLabelLayout(Garvetix.Localization.Strings.GetText("CreativeMode/AutoBuilder/PerlinNoise")))
			{
				_ef.OnEditorGui(gui, null, Config.BuildOrderNoise);
			}
		}
		Config.DepthFirst = gui.ToggleButton(default(ToggleButton.Style), Garvetix.Localization.Strings.GetText("CreativeMode/AutoBuilder/DepthFirst"), Config.DepthFirst);
		gui.ToggleButton(default(ToggleButton.Style), Garvetix.Localization.Strings.GetText("CreativeMode/AutoBuilder/SelfDestruct"), ref Config.SelfDestruct);
		if (Config.SelfDestruct)
		{
			using (gui.InlineLabelLayout(Garvetix.Localization.Strings.GetText("CreativeMode/AutoBuilder/SelfDestructDelay")))
			{
				Config.SelfDestructDelay = (Time)gui.DoubleEditField((double)Config.SelfDestructDelay);
			}
			using (gui.InlineLabelLayout(Garvetix.Localization.Strings.GetText("CreativeMode/AutoBuilder/SelfDestructDuration")))
			{
				Config.SelfDestructDuration = (Time)gui.DoubleEditField((double)Config.SelfDestructDuration);
			}
			gui.ToggleButton(default(ToggleButton.Style), Garvetix.Localization.Strings.GetText("CreativeMode/AutoBuilder/SelfDestructAllParts"), ref Config.SelfDestructAllParts);
		}
		gui.ToggleButton(default(ToggleButton.Style), Garvetix.Localization.Strings.GetText("CreativeMode/AutoBuilder/GoWhenUnpaused"), ref Config.GoWhenUnpaused);
		bool canGo = CanGo();
		// Stays disabled while CanGo is false, so a click cannot start a second concurrent build.
		if (gui.Button(Garvetix.Localization.Strings.GetText("CreativeMode/AutoBuilder/Start"), new IQuickWidgetModifier<Button>[]
		{
			QuickWidgetModifiers.Height(50f),
			canGo ? null : QuickWidgetModifiers.InputDisabled
		}))
		{
			DoAutoBuild();
		}
	}

	private static void ProcessCell(IntVector2 cell, ref TempHashSet<IntVector2> usedCells, ref TempHashSet<IntVector2> nextCells)
	{
		if (!usedCells.Contains(cell))
		{
			nextCells.Add(cell);
		}
	}

	private bool CanGo()
	{
		if (!_isBuilding && Config.StartingPart != null && Config.StartingPart.ExistsInSim(_game.Sim))
		{
			// A zero or negative duration would give an empty time range for the InverseLerp in
			// DoAutoBuild.
			return Config.Duration > (Time)0f;
		}
		return false;
	}

	private void OnSwitchingSimulation(object? sender, EventArgs e)
	{
		// Detaches from the outgoing simulation before it is replaced; OnSwitchedSimulation
		// attaches to the new one.
		_game.Sim.Unpaused -= OnUnpaused;
	}

	private void OnSwitchedSimulation(object? sender, EventArgs e)
	{
		_game.Sim.Unpaused += OnUnpaused;
	}

	private void OnUnpaused(object? sender, EventArgs e)
	{
		// Goes through the same CanGo check as the Start button.
		if (Config.GoWhenUnpaused && CanGo())
		{
			DoAutoBuild();
		}
	}

	/// <summary>
	/// Only the members marked Serialize are saved, and each may be absent when read.
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	public class ConfigState
	{
		[Serialize(Optional = true)]
		public Part StartingPart;

		[Serialize(Optional = true)]
		public Time Delay = (Time)0f;

		[Serialize(Optional = true)]
		public Time Duration = (Time)10f;

		[Serialize(Optional = true)]
		public BuildOrder BuildOrder;

		[Serialize(Optional = true)]
		public bool DepthFirst;

		[Serialize(Optional = true)]
		public bool SelfDestruct;

		[Serialize(Optional = true)]
		public Time SelfDestructDelay;

		[Serialize(Optional = true)]
		public Time SelfDestructDuration = (Time)5f;

		[Serialize(Optional = true)]
		public bool SelfDestructAllParts;

		/// <summary>
		/// Read into the existing instance, so the default grid size holds for any content that is
		/// not stored.
		/// </summary>
		[Serialize(Optional = true, ReadContentOnly = true)]
		public PerlinNoise2D BuildOrderNoise = new PerlinNoise2D
		{
			GridSize = new Vector2(0.1f, 0.1f)
		};

		[Serialize(Optional = true)]
		public bool GoWhenUnpaused;
	}

	/// <summary>
	/// Each value selects one branch in SortBuildList.
	/// </summary>
	public enum BuildOrder
	{
		Random,
		Nearest,
		Farthest,
		Outer,
		Inner,
		LeftToRight,
		RightToLeft,
		TopToBottom,
		BottomToTop,
		Cheap,
		Expensive,
		PerlinNoise
	}
}
