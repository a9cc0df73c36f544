/*
 * Lets the player hover over existing ship parts or doors in build mode and hands a picked-up item
 * to a child build state. While GrabbedState is set, overlay drawing, HUD text, FTL drive info and
 * context buttons are passed to that child, and the trashcan button or a reset clears it. With
 * nothing grabbed, the overlay outlines the door or part under the mouse and its mirror copies,
 * shows the cost of removing them, and caches crew path info per hovered part. When the child
 * raises Executed, the grab ends unless the append-selection input is held.
 */
using System.Text;
using Garvetix.Data;
using Garvetix.Game.SelectionStates;
using Garvetix.Ships;
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Doors;
using Garvetix.Ships.Parts;
using Garvetix.Simulation.Overlays;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Input;

using static Garvetix.Gui.CosmoGui;

namespace Garvetix.Game.Gui.Build;

internal class GrabPartState : BaseBuildState
{
	private readonly Func<bool> _clearOnEscape;
	private readonly Button _trashcanBtn;
	/// <summary>
	/// Backing field for GrabbedState; assign through the property so the selection hooks and the
	/// Executed subscription stay paired.
	/// </summary>
	private BaseBuildState p_grabbedState;

	public override bool ClearOnEscape => _clearOnEscape();

	/// <summary>
	/// Null when nothing is grabbed.
	/// </summary>
	public override string HudInfo => this.GrabbedState?.HudInfo;

	public override List<PendingFtlDrive> PendingFtlDrives => GrabbedState?.PendingFtlDrives;

	public BaseBuildState GrabbedState
	{
		get => p_grabbedState;
		// The old child is deselected and unsubscribed before the new one is selected and
		// subscribed, so only the current child raises OnGrabStateExecuted. Assigning the same
		// state again does nothing.
		set
		{
			if (value != p_grabbedState)
			{
				if (p_grabbedState != null)
				{
					p_grabbedState.OnDeselected();
					p_grabbedState.Executed -= OnGrabStateExecuted;
				}

				p_grabbedState = value;

				if (p_grabbedState != null)
				{
					p_grabbedState.OnSelected();
					p_grabbedState.Executed += OnGrabStateExecuted;
				}
			}
		}
	}

	/// <summary>
	/// Crew paths for _lastHoverPart, rebuilt only when the hovered part changes.
	/// </summary>
	private readonly List<(List<IntVector2> PathLocs, CappedLine Line)> _crewPaths = [];
	private readonly StringBuilder _extraCursorText = new();
	/// <summary>
	/// Part that the cached crew info belongs to; set to null whenever that cache must not be
	/// reused.
	/// </summary>
	private BlueprintPart? _lastHoverPart;

	public GrabPartState(GameRoot game, IBuildModeProvider buildModeProvider, Func<bool> clearOnEscape)
		: base(game, buildModeProvider)
	{
		ArgumentNullException.ThrowIfNull(clearOnEscape);
		_clearOnEscape = clearOnEscape;

		_trashcanBtn = new ImageButton(Rules.TrashcanSprite);
		_trashcanBtn.CopySettingsFrom(Garvetix.Gui.WidgetRules.Instance.SquareButton);
		_trashcanBtn.Size = new Vector2(50, 50);
		_trashcanBtn.ToolTips.TextProvider = Localization.Strings.KeyString("BuildBox/DeletePartTip");
		_trashcanBtn.Hotkey = Inputs.Design.Delete;
		// A click, or the Delete design hotkey, only clears GrabbedState.
		_trashcanBtn.Clicked += (a, b) => GrabbedState = null;
	}

	/// <summary>
	/// Returns true only when a grab was actually cleared.
	/// </summary>
	public override bool TryReset()
	{
		if (GrabbedState != null)
		{
			GrabbedState = null;
			return true;
		}

		return false;
	}

	public override void GetContextButtons(List<Widget> btns)
	{
		base.GetContextButtons(btns);

		if (GrabbedState != null)
		{
			GrabbedState.GetContextButtons(btns);

			// The trashcan is offered only while something is held.
			btns.Add(_trashcanBtn);
		}
	}

	public override void OnDeselected()
	{
		GrabbedState = null;
		_lastHoverPart = null;
	}

	protected override void DrawUnderlayImpl()
	{
		GrabbedState?.DrawUnderlay();
	}

	protected override void DrawOverlayImpl()
	{
		if (this.GrabbedState != null)
		{
			// Clearing the hover part forces the crew paths to be rebuilt once grabbing ends.
			_lastHoverPart = null;

			this.GrabbedState.DrawOverlay();
			return;
		}

		// No hover feedback is drawn while Game.Gui.Reacted is set.
		if (Game.Gui.Reacted)
		{
			return;
		}

		var ship = Sim.PlayerInput.GetSingleSelectedShip(true);
		if (ship is null) 
		{
			_lastHoverPart = null;
			return;
		}

		using (App.Graphics.PushTransformMultiply(ship.WorldTransform))
		{
			// A door under the mouse takes precedence over the part beneath it.
			var door = ship.BlueprintDoors.GetDoorUnderWorldPoint(Sim.WorldMouseLoc);
			if (door is not null)
			{
				var pos = door.Location.Center;
				var size = door.Rules.GetDoorSize(door.Location.Orientation);
				var nineRect = Rect.CenteredOn(pos, size);
				Rules.GrabPartNineSlice.Draw(nineRect, Direction.Zero, Color.White);

				using ShipUpdateInfo a = ShipUpdateInfo.Alloc(ship);
				// The removals are gathered in a pooled ShipUpdateInfo that is disposed at the end
				// of the scope; its contents feed the cost text drawn under the cursor.
				a.RemoveBlueprintDoor(door, !IsEditingBlueprints);

				foreach (var mirroredDoor in GetMirroredDoors(door, includeSelf: false))
				{
					pos = mirroredDoor.Location.Center;
					size = mirroredDoor.Rules.GetDoorSize(mirroredDoor.Location.Orientation);
					nineRect = Rect.CenteredOn(pos, size);
					Rules.GrabPartNineSlice.Draw(nineRect, Direction.Zero, Color.White);
					a.RemoveBlueprintDoor(mirroredDoor, !IsEditingBlueprints);
				}

				DrawCostTextUnderCursor(a);
				_lastHoverPart = null;
			}
			else
			{
				var shipPos = ship.TransformPointFromWorld(Sim.WorldMouseLoc);
				var partLoc = BaseSelectionState.GetPartLoc(shipPos, IntVector2.One);
				var partUnderCursor = ship.BlueprintParts[partLoc, PartRectType.Normal];
				if (partUnderCursor is not null)
				{
					DrawBuffInfoForPart(partUnderCursor);
					Rules.GrabPartNineSlice.Draw(partUnderCursor.Rect, Direction.Zero, Color.White);

					using ShipUpdateInfo a = ShipUpdateInfo.Alloc(ship);
					// Settings.GrabLeavesCorridors is passed through as the flag that decides
					// whether corridors stay when the part is taken out.
					a.TryRemoveBlueprintPart(partUnderCursor, !IsEditingBlueprints, out _, leaveCorridors: Settings.GrabLeavesCorridors);

					foreach (var mirroredPart in GetMirroredParts(partUnderCursor, includeSelf: false))
					{
						DrawBuffInfoForPart(mirroredPart);
						Rules.GrabPartNineSlice.Draw(mirroredPart.Rect, Direction.Zero, Color.White);
						a.TryRemoveBlueprintPart(mirroredPart, !IsEditingBlueprints, out _, leaveCorridors: Settings.GrabLeavesCorridors);
					}

					// GetCrewPathInfo runs only when the hovered part changes; on other frames the
					// cached paths and text are drawn again.
					if (partUnderCursor != _lastHoverPart)
					{
						_crewPaths.Clear();
						_extraCursorText.Clear();
						GetCrewPathInfo(ship, partUnderCursor, _crewPaths, _extraCursorText, (part, id) => GetToggleMode(ship, part, id), ignoreSquad: 0);
					}

					DrawCrewPaths(_crewPaths);
					DrawCostTextUnderCursor(a, _extraCursorText.Length > 0 ? _extraCursorText.ToString() : null);

					_lastHoverPart = partUnderCursor;
				}
				else
				{
					_crewPaths.Clear();
					_extraCursorText.Clear();
					_lastHoverPart = null;
				}
			}
		}

		// Uses ship, which was checked for null above; a damaged part under the mouse gets status
		// bars whatever was outlined.
		var part = ship.Parts.GetPartUnderWorldPoint(Sim.WorldMouseLoc);
		if (part != null && part.Damage > 0)
		{
			Sim.Overlays.DrawStatusBarsFor(part, false, false, null);
		}
	}

	private void OnGrabStateExecuted(object sender, EventArgs e) 
	{
		// Holding append-selection keeps the grabbed state active after it executes, so it can be
		// applied again.
		if (Inputs.Game.AppendSelection)
		{
			return;
		}

		GrabbedState = null;
	}
}
