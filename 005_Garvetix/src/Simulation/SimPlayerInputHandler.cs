using System;
using System.Collections.Generic;
using System.Linq;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Game.Multiplayer.MPInputs;
using Garvetix.Input;
using Garvetix.Resources;
using Garvetix.Ships;
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Crew.Jobs;
using Garvetix.Ships.Commands;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Weapons;
using Garvetix.Ships.Resources;
using Garvetix.Simulation.Cameras;
using Halfling;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Pooling;

namespace Garvetix.Simulation;

/// <summary>
/// The local player's selection in a <see cref="SimRoot"/>: the selected ships and parts, the
/// commands being given but not yet issued, the selection rectangle, and what lies under the
/// cursor.
/// </summary>
internal class SimPlayerInputHandler
{
	#region Properties
	/// <summary>
	/// The sim this handler belongs to.
	/// </summary>
	public SimRoot Sim { get; }

	/// <summary>
	/// The game of the sim; null for a sim that belongs to no game.
	/// </summary>
	public GameRoot? Game => Sim.Game;

	/// <summary>
	/// The selected ships, in the order they were selected.
	/// </summary>
	public List<Ship> SelectedShips { get; } = new();

	/// <summary>
	/// The selected parts.
	/// </summary>
	public HashSet<Part> SelectedParts { get; } = new();

	/// <summary>
	/// The commands that are being given but not yet issued, by ship.
	/// </summary>
	public Dictionary<Ship, Command> PendingCommands { get; } = new();

	/// <summary>
	/// The selected ships that the local player may command.
	/// </summary>
	public IEnumerable<Ship> SelectedCommandableShips => SelectedShips.Where(s => s.Commands.IsCommandableByLocalPlayer);

	/// <summary>
	/// Same as <see cref="SelectedCommandableShips"/>.
	/// </summary>
	public IEnumerable<Ship> CommandableSelectedShips => SelectedCommandableShips;

	/// <summary>
	/// The selected ships that can carry out the local player's commands now (they have an
	/// operational command part).
	/// </summary>
	public IEnumerable<Ship> SelectedCommandExecutableShips => SelectedShips.Where(s => s.Commands.CanExecuteCommandsFromLocalPlayer);

	/// <summary>
	/// The selected ships whose crew takes the local player's orders: the local player's ships,
	/// whether or not a command part is operational.
	/// </summary>
	public IEnumerable<Ship> SelectedCrewCommandableShips => SelectedShips.Where(s => s.Commands.IsCommandableByLocalPlayer);

	/// <summary>
	/// The selection rectangle in world space while one is being dragged; its size may be
	/// negative, so readers regularize it.
	/// </summary>
	public RotRect? WorldSelectionRect { get; set; }

	/// <summary>
	/// Whether the player controls the sim directly: a game is running, and no selection state
	/// (tool) and no toolbox has taken over the input.
	/// </summary>
	public bool IsPlayerControlEnabled =>
		Game != null && Game.Gui.GetSelectionState() == null && !Game.Gui.ShipGui.HasOpenToolbox;

	// The selection rectangle in the camera's frame (see WorldSelectionRect), and whether the
	// Selection press that started it was seen here.
	RotRect? _frSelectionRect;
	bool _pressedToSelect;
	// The input that gives the pending commands on the Command button's release, and the screen
	// point where the button went down.
	MPEnqueueCommandsInput? _pendingCommandsInput;
	Vector2? _pendingCommandMouseOriginLoc;
	#endregion

	#region Constructors
	public SimPlayerInputHandler(SimRoot sim)
	{
		Sim = sim ?? throw new ArgumentNullException(nameof(sim));
	}
	#endregion

	#region Input
	/// <summary>
	/// The player's input in space, from the sim's input: only while the player controls the sim
	/// directly (a tool or toolbox holding the input comes first), the command widgets of the
	/// selected ships, else selecting with the mouse and (out of focus mode) orders by the Command
	/// button; then the control groups and select-all keys. The focus keys work always.
	/// </summary>
	public void HandleInput()
	{
		GetPlayerInputState(out _, out bool appendMode, out bool widgetMode, out bool focusMode);
		bool selecting = false;
		if (IsPlayerControlEnabled)
		{
			if (focusMode)
				Game!.Cursor = Sim.Rules.SimGui.FocusModeCursor;

			if (!InputCommandWidgets(widgetMode, appendMode))
			{
				InputSelectShipsAndParts(appendMode, focusMode);
				selecting = true;
				if (!focusMode)
				{
					InputShipCommands(appendMode);
					// The selected weapons take a part of any ship under the mouse as their target.
					InputWeaponTargets(appendMode, PartInputMode.On);
				}
			}
			InputControlGroups();
			InputSelectAll();
		}
		else
			_pressedToSelect = false;
		// The rectangle is dropped on frames where selection input did not run: a command widget
		// took the mouse, or the player has no control.
		if (!selecting)
			_frSelectionRect = null;
		WorldSelectionRect = _frSelectionRect is RotRect fr ? Sim.Camera.ViewController.TransformFrameShapeToWorld(fr.Regularize()) : null;
		InputFocusKeys();
	}

	/// <summary>
	/// While Selection is held the rectangle follows the mouse; on its release a click (a rectangle
	/// too small to matter) or a box selects the ships in it, or the parts in it of the single
	/// selected ship when only that ship is there. Append adds to the selection; in focus mode the
	/// camera focuses on them instead.
	/// </summary>
	void InputSelectShipsAndParts(bool appendMode, bool focusMode)
	{
		var viewController = Sim.Camera.ViewController;
		if (_frSelectionRect is RotRect rect && Inputs.Game.Selection && !Inputs.Game.Selection.WasPressed)
		{
			rect.Rotation = viewController.FRRotation;
			Vector2 rightBottom = viewController.FRMouseLoc.RotateAround(rect.Location, -rect.Rotation);
			rect.Right = rightBottom.X;
			rect.Bottom = rightBottom.Y;
			_frSelectionRect = rect;
			return;
		}

		// A release only counts after a press this handler saw, not after one the GUI took.
		if (Inputs.Game.Selection.WasReleased && _frSelectionRect != null && _pressedToSelect)
		{
			_pressedToSelect = false;
			using var foundShips = TempList<Ship>.Alloc();
			GetShipsInSelectionRect(foundShips, focusMode);
			var ship = GetSingleSelectedShip(allowSelectedParts: true);
			if (focusMode)
			{
				// Already focused on the one ship found: its parts in the rectangle instead.
				if (foundShips.Count == 1 && viewController.IsFocusedOnShipOrParts(foundShips[0], true))
				{
					using var parts = TempList<Part>.Alloc();
					GetPartsInSelectionRect(foundShips[0], parts);
					if (parts.Count > 0)
						viewController.FocusOn(parts, appendMode, true);
				}
				else if (foundShips.Count > 0)
					viewController.FocusOn(foundShips, appendMode, true);
			}
			// The single selected ship alone in the rectangle: its parts are selected instead (with
			// CtrlSelectsParts, only while SelectParts is held).
			else if (ship != null && foundShips.Count == 1 && foundShips[0] == ship && (!Settings.CtrlSelectsParts || Inputs.Game.SelectParts))
			{
				using var foundParts = TempList<Part>.Alloc();
				GetPartsInSelectionRect(ship, foundParts);
				// A double click on one part takes its likes too (a triple one of any rotation).
				if (foundParts.Count == 1 && Inputs.Game.SelectSameTypedParts.WasReleased)
					foundParts.AddRange(ship.Parts.GetPartsMatchingSelection(foundParts[0], Inputs.Game.SelectSameTypedPartsIgnoreRotation.WasReleased, false));
				if (!appendMode)
					SelectedParts.Clear();
				SelectedParts.UnionWith(foundParts);
				if (foundParts.Count > 0)
					App.Audio.Play(Sim.Rules.SimGui.PartSelectSound, AudioGroups.Interface);
			}
			else if ((Settings.AllowShipDeselection && SelectedParts.Count == 0) || foundShips.Count > 0)
			{
				if (!appendMode)
					SelectedShips.Clear();
				// Selecting ships drops the part selection, even in append mode.
				SelectedParts.Clear();
				foreach (var found in foundShips)
				{
					if (!SelectedShips.Contains(found))
						SelectedShips.Add(found);
				}
				if (foundShips.Count > 0)
				{
					App.Audio.Play(Sim.Rules.SimGui.ShipSelectSound, AudioGroups.Interface);
					// A release during this ship click must not widen a later part click.
					Inputs.Game.SelectSameTypedParts.ResetPresses();
					Inputs.Game.SelectSameTypedPartsIgnoreRotation.ResetPresses();
				}
			}
			else if (!appendMode)
				SelectedParts.Clear();
		}
		else if (Inputs.Game.Selection.WasPressed)
			_pressedToSelect = true;

		// A rectangle of no size at the mouse, for the next frame, unless the GUI took the input.
		_frSelectionRect = Game!.Gui.Reacted ? null : new RotRect(viewController.FRMouseLoc, Vector2.Zero, viewController.FRRotation);
	}

	/// <summary>
	/// The command widgets of the selected ships' orders take the mouse (while no parts are
	/// selected); returns whether one of them reacted.
	/// </summary>
	bool InputCommandWidgets(bool widgetMode, bool appendMode)
	{
		if (SelectedShips.Count == 0 || SelectedParts.Count > 0)
			return false;
		bool reacted = false;
		foreach (var ship in SelectedCommandableShips)
			reacted = ship.Commands.InputCommands(Sim.WorldMouseLoc, App.Mouse.Location, _pendingCommandMouseOriginLoc, Sim.Camera.UniformScale, Sim.PixelToWorldScale, widgetMode, appendMode, reacted);
		return reacted;
	}

	/// <summary>
	/// The button that gives orders in space (Command, the right button): whether it went down
	/// this frame, is held, and went up this frame.
	/// </summary>
	static void ReadOrderButton(out bool pressed, out bool down, out bool released)
	{
		pressed = Inputs.Game.Command.WasPressed;
		down = Inputs.Game.Command.IsDown;
		released = Inputs.Game.Command.WasReleased;
	}

	/// <summary>
	/// Orders by the Command button to the selected ships (while no parts are selected): its press
	/// makes the pending commands for what lies under the mouse (a hovered indicator's context
	/// first), holding it adjusts them (a drag sets the facing), and its release gives them to every
	/// machine as one input.
	/// </summary>
	void InputShipCommands(bool appendMode)
	{
		ReadOrderButton(out bool pressed, out bool down, out bool released);
		if (SelectedShips.Count > 0 && SelectedParts.Count == 0 && (pressed || down || released))
		{
			if (pressed)
			{
				PendingCommands.Clear();
				var context = Game!.Gui.UICommandContext ?? GetCommandContext();
				_pendingCommandsInput = context == null ? null
					: CommandManager.GetGroupCommandInput(context, SelectedCommandExecutableShips.ToList(), appendMode, Settings.EnableArrivalMatching, true);
				foreach (var command in _pendingCommandsInput?.Commands ?? Enumerable.Empty<Command>())
					PendingCommands[command.Ship] = command;
				_pendingCommandMouseOriginLoc = App.Mouse.Location;
				return;
			}
			if (!released)
			{
				foreach (var command in PendingCommands.Values)
					command.HoldClickAdjust(Sim.WorldMouseLoc, App.Mouse.Location, _pendingCommandMouseOriginLoc ?? App.Mouse.Location);
				return;
			}
			if (_pendingCommandsInput is { } input)
			{
				foreach (var command in input.Commands)
					command.PlayerTimeGiven = App.Clock.Time;
				input.Commands.RemoveAll(c => !c.IsValid() || !c.Ship.Commands.CanExecuteCommandsFromLocalPlayer);
				if (!input.IsEmpty)
					Game!.NetManager.EnqueueInput(input);
			}
		}
		// Pending commands never outlive the press that began them.
		PendingCommands.Clear();
		_pendingCommandsInput = null;
		_pendingCommandMouseOriginLoc = null;
	}

	/// <summary>
	/// The control group keys: select the ships (or the selected ships' parts) of group i, make
	/// the selection group i, or take the selection out of it.
	/// </summary>
	void InputControlGroups()
	{
		bool append = Inputs.Game.AppendSelection;
		for (int i = 0; i < Inputs.ControlGroups.SelectShipGroup.Length; i++)
		{
			if (!Inputs.ControlGroups.SelectShipGroup[i].WasPressed)
				continue;
			using var ships = TempList<Ship>.Alloc();
			Sim.Ships.GetInControlGroup(i, ships, s => s.IsSelectable);
			if (ships.Count > 0)
			{
				// The ship selection is replaced unless appending; selected parts always go.
				SelectShips(ships, !append, false);
				SelectedParts.Clear();
				App.Audio.Play(Sim.Rules.SimGui.ShipSelectSound, AudioGroups.Interface);
			}
		}
		for (int i = 0; i < Inputs.ControlGroups.CreateShipGroup.Length; i++)
		{
			if (Inputs.ControlGroups.CreateShipGroup[i].WasPressed && SelectedShips.Count > 0 && SelectedParts.Count == 0)
			{
				Sim.Ships.ClearControlGroup(i);
				foreach (var ship in SelectedShips)
					ship.Metadata.ControlGroups.Add(i);
			}
		}
		for (int i = 0; i < Inputs.ControlGroups.RemoveFromShipGroup.Length; i++)
		{
			if (Inputs.ControlGroups.RemoveFromShipGroup[i].WasPressed && SelectedParts.Count == 0)
			{
				foreach (var ship in SelectedShips)
					ship.Metadata.ControlGroups.Remove(i);
			}
		}

		for (int i = 0; i < Inputs.ControlGroups.SelectPartGroup.Length; i++)
		{
			if (!Inputs.ControlGroups.SelectPartGroup[i].WasPressed)
				continue;
			using var parts = TempList<Part>.Alloc();
			foreach (var ship in SelectedShips)
			{
				if (ship.Metadata.PartControlGroups.TryGetValue(i, out var group))
					parts.AddRange(group.Select(p => ship.Parts.GetExactPart(p)).Where(p => p != null));
			}
			if (parts.Count > 0)
			{
				if (!append)
					SelectedParts.Clear();
				SelectedParts.UnionWith(parts);
				App.Audio.Play(Sim.Rules.SimGui.PartSelectSound, AudioGroups.Interface);
			}
		}
		// Part groups are shared by the players commanding the ship, so they change through inputs;
		// only on the selected ships (a group keeps its parts on other ships).
		for (int i = 0; i < Inputs.ControlGroups.CreatePartGroup.Length; i++)
		{
			if (Inputs.ControlGroups.CreatePartGroup[i].WasPressed && SelectedShips.Count > 0 && SelectedParts.Count > 0)
			{
				foreach (var ship in SelectedShips)
					Game!.NetManager.EnqueueInput(new MPSetPartGroupInput(ship, i, SelectedParts.Where(p => p.Ship == ship).Select(p => new PartSaveData(p))));
			}
		}
		for (int i = 0; i < Inputs.ControlGroups.RemoveFromPartGroup.Length; i++)
		{
			if (!Inputs.ControlGroups.RemoveFromPartGroup[i].WasPressed)
				continue;
			foreach (var ship in SelectedShips)
			{
				var removed = SelectedParts.Where(p => p.Ship == ship).Select(p => new PartSaveData(p)).ToHashSet();
				if (ship.Metadata.PartControlGroups.TryGetValue(i, out var group) && group.Overlaps(removed))
					Game!.NetManager.EnqueueInput(new MPSetPartGroupInput(ship, i, group.Where(p => !removed.Contains(p)).ToList()));
			}
		}
	}

	/// <summary>
	/// SelectAllShips adds every ship of the local player's that may be selected; SelectAllParts
	/// every part of the selected ships.
	/// </summary>
	void InputSelectAll()
	{
		if (Inputs.Game.SelectAllShips.WasPressed)
		{
			int count = SelectedShips.Count;
			SelectShips(Sim.Ships.LocalPlayerShips.Where(s => s.IsSelectable).ToList(), false, false);
			if (SelectedShips.Count > count)
				App.Audio.Play(Sim.Rules.SimGui.ShipSelectSound, AudioGroups.Interface);
		}
		if (Inputs.Game.SelectAllParts.WasPressed)
		{
			int count = SelectedParts.Count;
			foreach (var ship in SelectedShips)
				SelectedParts.UnionWith(ship.Parts);
			if (SelectedParts.Count > count)
				App.Audio.Play(Sim.Rules.SimGui.PartSelectSound, AudioGroups.Interface);
		}
	}

	/// <summary>
	/// The focus keys: the camera on the selected parts (else ships), on the selected ships'
	/// attack targets, or on both; the rotation keys turn the camera with a single target too.
	/// </summary>
	void InputFocusKeys()
	{
		IEnumerable<IFocusTarget> selected = SelectedParts.Count > 0 ? SelectedParts : SelectedShips;
		var targets = SelectedShips.Select(s => (s.Commands.CurDisplayedCommand as IAttackCommand)?.Target).OfType<Ship>();
		if (Inputs.View.RotationFocusTargets.WasPressed)
			FocusOn(targets, true);
		else if (Inputs.View.FocusMidpoint.WasPressed)
			FocusOn(SelectedShips.Concat(targets), false);
		else if (Inputs.View.FocusTargets.WasPressed)
			FocusOn(targets, false);
		else if (Inputs.View.RotationFocusSelected.WasPressed)
			FocusOn(selected, true);
		else if (Inputs.View.FocusSelected.WasPressed)
			FocusOn(selected, false);
	}

	/// <summary>
	/// Focuses the camera on <paramref name="targets"/> (added to the focus with AppendSelection):
	/// a single one becomes the frame of reference, and with <paramref name="rotation"/> the frame
	/// of rotation too; several clear both.
	/// </summary>
	void FocusOn(IEnumerable<IFocusTarget> targets, bool rotation)
	{
		var distinctTargets = targets.Distinct().ToList();
		var viewController = Sim.Camera.ViewController;
		if (distinctTargets.Count == 1)
		{
			var target = distinctTargets[0];
			viewController.FocusOn(target, Inputs.Game.AppendSelection, true, false, target is IFrameOfReference,
				rotation && target is IFrameOfRotation, true, true, rotation || viewController.FrameOfRotation != target);
		}
		else if (distinctTargets.Count > 1)
			viewController.FocusOn(distinctTargets, Inputs.Game.AppendSelection, true, true, true);
	}
	#endregion

	#region Selecting
	/// <summary>
	/// Whether <paramref name="ship"/> is selected.
	/// </summary>
	public bool IsShipSelected(Ship ship) => SelectedShips.Contains(ship);

	/// <summary>
	/// Adds <paramref name="ship"/> to the selection if the local player may select it.
	/// </summary>
	/// <returns>Whether the ship is selected now.</returns>
	public bool SelectShip(Ship ship, bool playSound = true)
	{
		if (ship == null || !ship.IsSelectable)
			return false;
		if (!SelectedShips.Contains(ship))
		{
			SelectedShips.Add(ship);
			if (playSound)
				App.Audio.Play(Sim.Rules.SimGui.ShipSelectSound, AudioGroups.Interface);
		}
		return true;
	}

	/// <summary>
	/// Selects <paramref name="ships"/>. With <paramref name="forceDeselect"/>, the ships and parts
	/// selected before are deselected first; otherwise the ships are added to the selection. With
	/// <paramref name="updateMode"/>, the tool the player was using on the old selection is put
	/// away.
	/// </summary>
	public void SelectShips(IEnumerable<Ship> ships, bool forceDeselect = true, bool updateMode = true)
	{
		if (ships == null)
			throw new ArgumentNullException(nameof(ships));

		if (forceDeselect)
		{
			SelectedShips.Clear();
			SelectedParts.Clear();
		}
		foreach (var ship in ships)
		{
			if (!SelectedShips.Contains(ship))
				SelectedShips.Add(ship);
		}
		if (updateMode)
			Game?.Gui.StateSelectionManager.ClearSelected();
	}

	/// <summary>
	/// Selects only <paramref name="ship"/>; null clears the ship selection.
	/// </summary>
	public void SelectSingleShip(Ship? ship, bool playSound = false)
	{
		SelectedShips.Clear();
		if (ship != null)
		{
			SelectedShips.Add(ship);
			if (playSound)
				App.Audio.Play(Sim.Rules.SimGui.ShipSelectSound, AudioGroups.Interface);
		}
	}

	/// <summary>
	/// Removes <paramref name="ship"/> from the selection, with its selected parts.
	/// </summary>
	public void DeselectShip(Ship ship)
	{
		if (SelectedShips.Remove(ship))
			SelectedParts.RemoveWhere(p => p.Ship == ship);
	}

	/// <summary>
	/// Deselects every ship, and so every part.
	/// </summary>
	public void ClearSelectedShips()
	{
		SelectedShips.Clear();
		SelectedParts.Clear();
	}

	/// <summary>
	/// The single selected ship; null when none or more than one is selected.
	/// </summary>
	/// <param name="allowSelectedParts">Whether the ship counts while parts are selected.</param>
	/// <param name="forBuild">For the build tools, which work on the ship's parts: parts may be
	/// selected.</param>
	/// <param name="requireCommandable">Only a ship the local player may command.</param>
	public Ship? GetSingleSelectedShip(bool allowSelectedParts = false, bool forBuild = false, bool requireCommandable = false)
	{
		if (SelectedShips.Count != 1)
			return null;
		if (!allowSelectedParts && !forBuild && SelectedParts.Count != 0)
			return null;
		var ship = SelectedShips[0];
		if (requireCommandable && !ship.Commands.IsCommandableByLocalPlayer)
			return null;
		return ship;
	}

	/// <summary>
	/// The single selected part; null when none or more than one is selected.
	/// </summary>
	public Part? GetSingleSelectedPart() => SelectedParts.Count == 1 ? SelectedParts.GetAnyItem() : null;

	/// <summary>
	/// Deselects the parts whose rules differ from <paramref name="partRules"/>.
	/// </summary>
	public void CullSelectedPartsOtherThan(PartRules partRules, bool playSound = false)
	{
		if (partRules == null)
			throw new ArgumentNullException(nameof(partRules));
		if (SelectedParts.RemoveWhere(p => p.Rules != partRules) > 0 && playSound)
			App.Audio.Play(Sim.Rules.SimGui.PartSelectSound, AudioGroups.Interface);
	}

	/// <summary>
	/// Deselects the parts with the rules <paramref name="partRules"/>.
	/// </summary>
	public void CullSelectedPartsOfType(PartRules partRules, bool playSound = false)
	{
		if (partRules == null)
			throw new ArgumentNullException(nameof(partRules));
		if (SelectedParts.RemoveWhere(p => p.Rules == partRules) > 0 && playSound)
			App.Audio.Play(Sim.Rules.SimGui.PartSelectSound, AudioGroups.Interface);
	}
	#endregion

	#region Under the cursor and in the selection rectangle
	/// <summary>
	/// The topmost ship under the mouse that meets <paramref name="condition"/>, or null.
	/// </summary>
	public Ship? GetShipUnderCursor(Predicate<Ship>? condition = null) =>
		Sim.Ships.FindUnderPoint(Sim.WorldMouseLoc, false, condition);

	/// <summary>
	/// The part under the mouse on <paramref name="ship"/>, or on the ship
	/// under the mouse when <paramref name="ship"/> is null.
	/// </summary>
	public Part? GetPartUnderCursor(Ship? ship = null)
	{
		ship ??= GetShipUnderCursor();
		return ship?.Parts.GetPartUnderWorldPoint(Sim.WorldMouseLoc);
	}

	/// <summary>
	/// A nugget under the mouse, or null.
	/// </summary>
	public Nugget? GetNuggetUnderCursor()
	{
		using var found = TempList<Nugget>.Alloc();
		Sim.Nuggets.FindUnderPoint(Sim.WorldMouseLoc, found);
		return found.Count > 0 ? found[0] : null;
	}

	/// <summary>
	/// Adds the ships in the selection rectangle to <paramref name="found"/>: any ship in focus
	/// mode, else the ships the local player may select.
	/// </summary>
	public void GetShipsInSelectionRect(ICollection<Ship> found, bool focusMode)
	{
		if (WorldSelectionRect.HasValue)
		{
			if (focusMode)
				GetShipsInRect(WorldSelectionRect.Value.Regularize(), found);
			else
				GetShipsInRect(WorldSelectionRect.Value.Regularize(), found, s => s.IsSelectable);
		}
	}

	/// <summary>
	/// Adds the ships in the selection rectangle that the local player may command to
	/// <paramref name="found"/>.
	/// </summary>
	public void GetCommandableShipsInSelectionRect(ICollection<Ship> found)
	{
		if (WorldSelectionRect.HasValue)
			GetShipsInRect(WorldSelectionRect.Value.Regularize(), found, s => s.Commands.IsCommandableByLocalPlayer);
	}

	/// <summary>
	/// Adds the parts of <paramref name="ship"/> in the selection rectangle to
	/// <paramref name="found"/>: of the parts there, only those of the highest selection priority.
	/// </summary>
	public void GetPartsInSelectionRect(Ship ship, ICollection<Part> found)
	{
		if (!WorldSelectionRect.HasValue)
			return;

		using var bufferFound = TempList<Part>.Alloc();
		ship.Parts.FindIntersectsWithWorldShape(WorldSelectionRect.Value.Regularize(), bufferFound);
		if (bufferFound.Count == 0)
			return;

		// E.g. with priorities 2, 5 and 5, only the two priority-5 parts are found.
		int selectionPriority = bufferFound.Max(p => p.Rules.SelectionPriority);
		foreach (var part in bufferFound)
		{
			if (part.Rules.SelectionPriority == selectionPriority)
				found.Add(part);
		}
	}

	/// <summary>
	/// Whether any part of <paramref name="ship"/> lies in the selection rectangle.
	/// </summary>
	public bool HasPartsInSelectionRect(Ship ship)
	{
		using var found = TempList<Part>.Alloc();
		GetPartsInSelectionRect(ship, found);
		return found.Count > 0;
	}

	private void GetShipsInRect(RotRect rect, ICollection<Ship> found, Predicate<Ship>? condition = null)
	{
		// Pads small rects up to a minimum world size that scales with zoom, so a click hits
		// ships near the cursor. E.g. at UniformScale 10 the minimum is 4 x 4; a 1 x 3 rect is
		// inflated by 1.5 and 0.5 per side.
		var inflatedSize = new Vector2(0.4f, 0.4f) * Sim.Camera.UniformScale;
		var inflatedRect = rect.Inflate(Math.Max(0f, (inflatedSize.X - rect.Width) / 2f), Math.Max(0f, (inflatedSize.Y - rect.Height) / 2f));
		Sim.Ships.FindIntersectingWith(inflatedRect, false, found, condition);
	}
	#endregion

	#region Commands and weapons
	/// <summary>
	/// What a command given at the mouse would act on: a point in space (empty space, or one of the
	/// selected ships), another ship while a selected ship can execute commands (an enemy to
	/// attack, any ship to follow), or nothing (null).
	/// </summary>
	public CommandContext? GetCommandContext() => GetCommandContext(true, false, false, true);

	/// <summary>
	/// Like <see cref="GetCommandContext()"/>, with the kinds of context wanted: a nugget under
	/// the mouse comes first, then a part of the ship under it, then that ship (while a selected
	/// ship can execute commands), then the point (over empty space or a selected
	/// ship). Null when none of the wanted kinds is there.
	/// </summary>
	public CommandContext? GetCommandContext(bool includePoint, bool includeParts, bool includeNuggets, bool includeShips)
	{
		if (includeNuggets && GetNuggetUnderCursor() is { } nugget)
			return new CommandContext.NuggetContext(nugget);

		var shipUnderCursor = GetShipUnderCursor();
		if (includeParts && shipUnderCursor != null && GetPartUnderCursor(shipUnderCursor) is { } part)
			return new CommandContext.PartContext(part);
		if (shipUnderCursor == null || SelectedShips.Contains(shipUnderCursor))
			return includePoint ? new CommandContext.PointContext(Sim.WorldMouseLoc) : null;
		if (includeShips && SelectedShips.Any(s => s.Commands.CanExecuteCommands))
			return new CommandContext.ShipContext(shipUnderCursor);
		return null;
	}

	/// <summary>
	/// A click of the salvage tool on <paramref name="part"/>: each selected ship whose crew takes
	/// the local player's orders is told to salvage it (or, with <paramref name="cancel"/>, to stop
	/// salvaging it). A double (or more) click takes every part of that ship with the same rules.
	/// Junk ships in sight that the player may attack are salvaged, and the player's own ships
	/// only with <paramref name="allowSalvageOwnShip"/>. Returns whether any order was given.
	/// </summary>
	public bool HandleSalvageContextClicked(Part part, int clicks, bool allowSalvageOwnShip, bool cancel)
	{
		if (part == null)
			throw new ArgumentNullException(nameof(part));
		if (Game == null)
			return false;

		var ship = part.Ship;
		if (!cancel && !(ship.IsWithinSightOfLocalPlayer && (allowSalvageOwnShip || (ship.CanBeAttackedByLocalPlayer && ship.IsJunk && !ship.IsSelected))))
			return false;

		using var parts = TempList<Part>.Alloc();
		if (clicks >= 2)
			parts.AddRange(ship.Parts.Where(p => p.Rules == part.Rules));
		else
			parts.Add(part);

		bool ordered = false;
		foreach (var commandable in SelectedCrewCommandableShips)
		{
			var resourcesToIgnore = cancel ? null : commandable.Metadata.GetAutoCollectResourceTypes();
			foreach (var p in parts)
			{
				bool salvaging = commandable.Resources.IsSalvaging(p, MPValueType.Displayed);
				if (cancel && salvaging)
				{
					Game.NetManager.EnqueueInput(new MPCancelSalvagePartInput(commandable, p));
					ordered = true;
				}
				else if (!cancel && !salvaging && p.IsWithinSightOfLocalPlayer)
				{
					Game.NetManager.EnqueueInput(new MPSalvagePartInput(commandable, p, resourcesToIgnore!, false));
					ordered = true;
				}
			}
		}

		if (ordered)
			App.Audio.Play(cancel ? Sim.Rules.SimGui.SalvageCancelSound : Sim.Rules.SimGui.SalvageSound, AudioGroups.Interface);
		return ordered;
	}

	/// <summary>
	/// A click of the salvage tool on <paramref name="nugget"/>: each selected ship whose crew
	/// takes the local player's orders moves as much of it as it has room for into its best
	/// receiving storages (or, with <paramref name="cancel"/>, drops its transfers from it). A
	/// double (or more) click takes every nugget of the same resource type in sight. Returns
	/// whether any order was given.
	/// </summary>
	public bool HandleNuggetContextClicked(Nugget nugget, int clicks, bool cancel)
	{
		if (nugget == null)
			throw new ArgumentNullException(nameof(nugget));
		if (Game == null)
			return false;

		using var nuggets = TempList<Nugget>.Alloc();
		if (clicks >= 2)
			nuggets.AddRange(Sim.Nuggets.Where(n => n.ResourceType == nugget.ResourceType && n.IsWithinSightOfLocalPlayer));
		else if (nugget.IsWithinSightOfLocalPlayer || cancel)
			nuggets.Add(nugget);

		bool ordered = false;
		foreach (var ship in SelectedCrewCommandableShips)
		{
			foreach (var n in nuggets)
			{
				if (cancel)
				{
					foreach (var job in ResourceTransferJob.GetTransferJobsFor(n, MPValueType.Displayed).ToList())
					{
						if (job.Ship == ship)
						{
							Game.NetManager.EnqueueInput(new MPCancelMoveResourcesInput(job, int.MaxValue));
							ordered = true;
						}
					}
					continue;
				}

				int remaining = n.Quantity;
				using var sinks = TempList<(IResourceSink sink, int capacity)>.Alloc();
				ship.Resources.GetAllAvailableResourceSinks(n.ResourceType, MPValueType.Displayed, sinks, true, false, true);
				while (remaining > 0)
				{
					var sink = ship.Resources.GetBestReceivingSink(n, remaining, MPValueType.Displayed, out int capacity, sinks);
					if (sink == null || capacity <= 0)
						break;
					int amount = Math.Min(remaining, capacity);
					Game.NetManager.EnqueueInput(new MPMoveResourcesInput(n, sink, amount, ship.Jobs.AllocLocalJobID()));
					remaining -= amount;
					ordered = true;
				}
			}
		}

		if (ordered)
			App.Audio.Play(cancel ? Sim.Rules.SimGui.NuggetCollectCancelSound : Sim.Rules.SimGui.NuggetCollectSound, AudioGroups.Interface);
		return ordered;
	}

	/// <summary>
	/// The state of the player's modifier inputs.
	/// </summary>
	/// <param name="showSelected">Whether the current selection is shown (rather than what the
	/// rectangle being dragged would select).</param>
	/// <param name="appendMode">Whether selections add to the current one.</param>
	/// <param name="widgetMode">Whether the command widgets show and react to the mouse: while
	/// ShowCommandWidgets is held, or always with the AlwaysShowCommandWidgets setting.</param>
	/// <param name="focusMode">Whether clicks focus the camera instead of selecting.</param>
	public void GetPlayerInputState(out bool showSelected, out bool appendMode, out bool widgetMode, out bool focusMode)
	{
		appendMode = Inputs.Game.AppendSelection;
		focusMode = Inputs.View.FocusCursorMode;
		// Also true while a press on empty space would not deselect because ship deselection
		// is disabled.
		showSelected = appendMode || focusMode || !Inputs.Game.Selection || !IsPlayerControlEnabled ||
			(!Settings.AllowShipDeselection && !HasShipsInSelectionRect(false));
		widgetMode = Inputs.Game.ShowCommandWidgets || Settings.AlwaysShowCommandWidgets;
	}

	/// <summary>
	/// Like <see cref="GetPlayerInputState(out bool, out bool, out bool, out bool)"/>, with which
	/// ships' parts respond to the mouse: under plain selection only the parts of the single
	/// selected ship, none while the player has no control.
	/// </summary>
	public void GetPlayerInputState(out bool showSelected, out bool appendMode, out bool widgetMode, out bool focusMode, out PartInputMode partsMode)
	{
		GetPlayerInputState(out showSelected, out appendMode, out widgetMode, out focusMode);
		partsMode = IsPlayerControlEnabled ? PartInputMode.SelectedShipOnly : PartInputMode.Off;
	}

	private bool HasShipsInSelectionRect(bool focusMode)
	{
		using var found = TempList<Ship>.Alloc();
		GetShipsInSelectionRect(found, focusMode);
		return found.Count > 0;
	}

	/// <summary>
	/// Adds the weapons of the selected parts that meet <paramref name="condition"/> to
	/// <paramref name="weapons"/>.
	/// </summary>
	public void GetSelectedWeapons(ICollection<Weapon> weapons, Predicate<Weapon>? condition = null)
	{
		if (weapons == null)
			throw new ArgumentNullException(nameof(weapons));
		foreach (var part in SelectedParts)
		{
			foreach (var component in part.Components)
			{
				if (component is Weapon weapon && (condition == null || condition(weapon)))
					weapons.Add(weapon);
			}
		}
	}

	/// <summary>
	/// Weapon targeting by the command button: on its release over a part, the selected weapons
	/// that can be given a target and whose ships may attack that part's ship take it as their
	/// explicit target (added to their targets with <paramref name="appendMode"/>). With
	/// <paramref name="partsMode"/> Off nothing is targeted; with SelectedShipOnly only parts of
	/// selected ships.
	/// </summary>
	public void InputWeaponTargets(bool appendMode, PartInputMode partsMode)
	{
		ReadOrderButton(out _, out _, out bool released);
		if (partsMode == PartInputMode.Off || Game == null || !released)
			return;

		var target = GetPartUnderCursor();
		if (target == null || (partsMode == PartInputMode.SelectedShipOnly && !IsShipSelected(target.Ship)))
			return;

		using var weapons = TempList<Weapon>.Alloc();
		GetSelectedWeapons(weapons, w => w.Rules.CanBeGivenExplicitTarget && w.Part != target && target.Ship.CanBeAttackedBy(w.Ship, true));
		if (weapons.Count == 0)
			return;

		var input = new MPEnqueueTargetsInput(append: appendMode, playLocalSound: true);
		foreach (var weapon in weapons)
			input.Targets.Add((weapon, new(weapon, target, Game.AllocLocalTargetID())));
		Game.NetManager.EnqueueInput(input);
	}

	/// <summary>
	/// Whether any selected part has a weapon that meets <paramref name="condition"/>.
	/// </summary>
	public bool HasSelectedWeapons(Predicate<Weapon>? condition = null)
	{
		foreach (var part in SelectedParts)
		{
			foreach (var component in part.Components)
			{
				if (component is Weapon weapon && (condition == null || condition(weapon)))
					return true;
			}
		}
		return false;
	}
	#endregion
}
