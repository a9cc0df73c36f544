/*
 * Lets the player pick up resources from a tile on the selected ship, or from a nearby nugget, and
 * drop them into a sink tile, sending each move as a multiplayer input. Input and DrawOverlay
 * follow the same flow. Each first re-checks the held tile through CullSelectedTile, then looks
 * for a source or a sink under the cursor and repeats the action on mirrored tiles, pairing them
 * by mirror axis. Shared state is the held source, the quantity still to deliver and a flag
 * marking the press that did the pickup. The validity checks subtract anticipated pickups and
 * deliveries, so moves already queued are counted.
 */
#nullable enable
using System;
using System.Collections.Generic;
using Garvetix.Data;
using Garvetix.Game.Multiplayer;
using Garvetix.Game.Multiplayer.MPInputs;
using Garvetix.Game.SelectionStates;
using Garvetix.Input;
using Garvetix.Localization;
using Garvetix.Resources;
using Garvetix.Ships;
using Garvetix.Ships.Commands;
using Garvetix.Ships.Crew.Jobs;
using Garvetix.Ships.Parts.Crew;
using Garvetix.Ships.Parts.Resources;
using Garvetix.Ships.Resources;
using Garvetix.Gui;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.Gui.Components.Text;
using Halfling.Input;
using Halfling.Pooling;

namespace Garvetix.Game.Gui.Resources;

class MoveResourcesState : BaseResourcesState
{
	/// <summary>
	/// Built once in the constructor and offered as a context button only while a non-nugget tile
	/// is held.
	/// </summary>
	private readonly ImageButton _ejectBtn;
	/// <summary>
	/// The held source tile; null means the tool is in pick-up mode. It is cleared on deselect, on
	/// reset, on alt-click release, when it stops being a valid source, or when the held quantity
	/// reaches zero.
	/// </summary>
	private IResourceSource? _selectedTile;
	/// <summary>
	/// Units still to deliver from the held tile. Every frame this is capped by what the tile still
	/// has after pending pickups.
	/// </summary>
	private int _quantity;
	/// <summary>
	/// True from the press that picked up a tile until the tool button is released. Releasing that
	/// same press counts as a drop, so a drag from source to sink works. That press is also not
	/// taken as a second click on the source.
	/// </summary>
	private bool _initialClick;

	public override bool ClearOnEscape => false;
	/// <summary>
	/// Matches IsValidPutDownTile, which refuses to put nuggets into airlocks.
	/// </summary>
	public override bool ShowAirlockTiles =>
		_selectedTile is not null && _selectedTile is not Nugget;

	public MoveResourcesState(GameRoot game) : base(game)
	{
		_ejectBtn = new ImageButton(Rules.EjectResourcesSprite);
		_ejectBtn.CopySettingsFrom(WidgetRules.Instance.SquareButton);
		_ejectBtn.Size = new Vector2(50, 50);
		_ejectBtn.ToolTips.TextProvider = Strings.KeyString("ResourcesBox/EjectResourcesTip");
		_ejectBtn.Hotkey = Inputs.Resources.Eject;
		_ejectBtn.Clicked += OnEjectClicked;
	}

	public override void Input()
	{
		if (ConsumptionToggleButton.IsMouseOverAny || SupplyToggleButton.IsMouseOverAny)
			return;
		var ship = Sim.PlayerInput.GetSingleSelectedShip();
		if (ship is null)
			return;
		// Re-checks the held tile before the cursor and the clicks use it, since the tile may have
		// been emptied or left the ship since the last frame.
		CullSelectedTile(ship);
		Game.Cursor = _selectedTile != null ? Rules.MoveResourcesPutDownCursor : Rules.MoveResourcesPickUpCursor;
		// Acts on any press, or on the release of the press that did the pickup, which gives
		// drag-and-drop.
		if (Inputs.Game.UseTool.WasPressed ||
			(_selectedTile != null && _initialClick && Inputs.Game.UseTool.WasReleased))
		{
			if (_selectedTile == null)
			{
				var tile = GetTileUnderCursor<IResourceSource>(ship, typed: true, flex: true, ui: true, nugget: true);
				if (tile != null && IsValidPickUpTile(ship, tile, null, out var remainingResources))
				{
					_selectedTile = tile;
					// For example, with Move5 held and 3 units left, quantity is min(5, 3) = 3.
					// With no modifier it becomes every unit available.
					_quantity = Mathx.Min(GetDesiredQuantity(), remainingResources);
					App.Audio.Play(
						Rules.PickUpResourcesSound,
						AudioGroups.Interface);
					_initialClick = true;
				}
			}
			else
			{
				var tile = GetTileUnderCursor<IResourceSink>(ship, typed: true, flex: true, ui: true, airlock: true);
				// A new click on the held source, not the pickup press, adds another desired
				// amount, capped by what is left.
				if (
					ReferenceEquals(tile, _selectedTile) && !_initialClick)
				{
					if (IsValidPickUpTile(ship, _selectedTile, null, out var remaining))
					{
						_quantity = Mathx.Min(_quantity + GetDesiredQuantity(), remaining);
						App.Audio.Play(
							Rules.PickUpResourcesSound,
							AudioGroups.Interface);
					}
				}
				else
				{
					// Mirrored sources are gathered before the drop, so each mirrored sink can be
					// paired with the source on the same axis.
					using var pickupTiles = TempDictionary<MirrorAxis, IResourceSource>.Alloc();
					foreach (var (pickupTile, axis) in GetMirroredTiles(
						ship, _selectedTile,
						true, true, true, false))
					{
						if (IsValidPickUpTile(ship, pickupTile, _selectedTile))
							pickupTiles.Add(axis, pickupTile);
					}

					if (tile != null && IsValidPutDownTile(tile, _selectedTile, out var remainingCap))
					{
						// For example, holding 10 with Move5 down and room for 3 in the sink:
						// min(5, min(10, 3)) = 3 moves and 7 stay held.
						var quantity = Mathx.Min(GetDesiredQuantity(), Mathx.Min(_quantity, remainingCap));
						_quantity -= quantity;
						_DoMove(_selectedTile, tile, quantity);
						foreach (var (sinkTile, axis) in GetMirroredTiles(ship, tile, true, true, true, true))
						{
							if (
								pickupTiles.TryGetValue(axis, out var pickupTile) &&
								IsValidPutDownTile(sinkTile, pickupTile, out var rc))
							{
								// Mirrored moves reuse the primary amount, capped by each mirrored
								// sink's room, and do not reduce _quantity.
								_DoMove(pickupTile, sinkTile, Mathx.Min(quantity, rc));
							}
						}
						// While units remain, the tile stays held, so the rest can be dropped
						// somewhere else.
						if (_quantity <= 0)
							_selectedTile = null;
						App.Audio.Play(
							Rules.PutDownResourcesSound,
							AudioGroups.Interface);
					}
				}
			}
		}
		else if (Inputs.General.UIAltClick.WasReleased)
		{
			// Drops the held tile without moving anything.
			_selectedTile = null;
		}
		// Resetting once the button is up makes the next press a fresh click.
		if (!Inputs.Game.UseTool.IsDown)
			_initialClick = false;

		void _DoMove(IResourceSource source, IResourceSink sink, int amount)
		{
			// The job ID is taken from the jobs of whatever GetJobOwner returns for this source,
			// sink and local player, and travels with the input.
			var jobID = MPMoveResourcesInput.GetJobOwner(source, sink, Game.LocalPlayerIndex).Jobs
				.AllocLocalJobID();
			Game.NetManager.EnqueueInput(new MPMoveResourcesInput(source, sink, amount, jobID));
			if (source.SortPriority == 4 &&
				sink.GetSortPriority(false, MPValueType.Displayed) < 4)
			{
				// If the export target only accepts resources of the player's choosing, then
				// exporting resources should automatically disable consumption.
				if (((source as BaseResourceStorage)?.Consumer ??
					 (source as TypedResourceGrid.ResourceTile)?.Grid.Consumer) is { } consumer &&
					consumer.Rules.HasConsumptionToggle)
				{
					// Each update is recorded in the ship's resources history, sent as an input,
					// and marks the ship as having unsaved changes.
					using var update = ResourcesUpdateInfo.Alloc(ship);
					update.SetResourceConsumptionEnabled(consumer, false);
					ship.ResourcesHistory.RegisterUpdate(update);
					Game.NetManager.EnqueueInput(new MPUpdateResourcesInput(update));
					ship.Metadata.HasUnsavedChanges = true;
				}
			}
			if (source.SortPriority > sink.GetSortPriority(false, MPValueType.Displayed))
			{
				// If the player exports the resource from a high-priority device to a device
				// which doesn't accept it, disable supply from the export target.
				if (((sink as BaseResourceStorage) ?? (sink as TypedResourceGrid.ResourceTile)?.Grid) is
					{ Rules.HasSupplyToggle: true } supply)
				{
					using var update = ResourcesUpdateInfo.Alloc(ship);
					update.SetResourceSupplyEnabled(supply, false);
					ship.ResourcesHistory.RegisterUpdate(update);
					Game.NetManager.EnqueueInput(new MPUpdateResourcesInput(update));
					ship.Metadata.HasUnsavedChanges = true;
				}
			}
		}
	}

	public override void DrawOverlay()
	{
		if (ConsumptionToggleButton.IsMouseOverAny || SupplyToggleButton.IsMouseOverAny)
			return;
		var ship = Sim.PlayerInput.GetSingleSelectedShip();
		if (ship is null)
			return;
		CullSelectedTile(ship);
		// Drawing happens in ship space. Tile locations are relative to the ship, and the mouse is
		// converted into that space further down.
		using var _ = App.Graphics.PushTransformMultiply(ship.WorldTransform);
		if (_selectedTile is null)
		{
			// When the GUI handled the mouse this frame, no pickup hover is drawn.
			if (Game.Gui.Reacted)
				return;
			var hover = GetTileUnderCursor<IResourceSource>(ship, typed: true, flex: true, ui: true, nugget: true);
			if (hover is not null && IsValidPickUpTile(ship, hover, null))
			{
				DrawHoverSourceTile(hover, Rules.MoveResourcesTileHoverPickUpSprite);
				if (hover as IGameObjectToolTip is { } hoverToolTip)
					Game.Gui.SetGameObjectForToolTip(hoverToolTip);
				foreach (var (mirrored, _) in GetMirroredTiles(ship, hover, true, true, true, false))
				{
					if (IsValidPickUpTile(ship, mirrored, hover))
						DrawHoverSourceTile(mirrored, Rules.MoveResourcesTileHoverPickUpSprite);
				}
				Game.Gui.PlayerResourcesDisplay.ShowResource(hover.ResourceType);
				return;
			}
		}
		else
		{
			// Pairs sources by axis the same way as Input, so the preview shows what a drop would
			// do.
			using var mirroredPickups = TempDictionary<MirrorAxis, IResourceSource>.Alloc();
			DrawHoverSourceTile(_selectedTile, Rules.MoveResourcesTileHoverPutDownSprite);
			foreach (var (pickupTile, axis) in GetMirroredTiles(
				ship, _selectedTile,
				true, true, true, false))
			{
				if (IsValidPickUpTile(ship, pickupTile, _selectedTile))
				{
					DrawHoverSourceTile(pickupTile, Rules.MoveResourcesTileHoverPutDownSprite);
					mirroredPickups.Add(axis, pickupTile);
				}
			}
			// The held tiles above are drawn even when the GUI reacted. Only the sink hover and
			// the lines are skipped.
			if (Game.Gui.Reacted)
				return;
			var hover = GetTileUnderCursor<IResourceSink>(ship, typed: true, flex: true, ui: true, airlock: true);
			if (hover is not null && IsValidPutDownTile(hover, _selectedTile))
			{
				DrawHoverSinkTile(hover, Rules.MoveResourcesTileHoverPutDownSprite);
				DrawCursorLine(
					_selectedTile.GetVisualLocationOnShip(ship),
					hover.GetVisualLocationOnShip(ship, _selectedTile));
				foreach (var (mirrored, axis) in GetMirroredTiles(ship, hover, true, true, true, true))
				{
					if (mirroredPickups.TryGetValue(axis, out var pickupTile) &&
						IsValidPutDownTile(mirrored, pickupTile))
					{
						DrawHoverSinkTile(mirrored, Rules.MoveResourcesTileHoverPutDownSprite);
						DrawCursorLine(
							pickupTile.GetVisualLocationOnShip(ship),
							mirrored.GetVisualLocationOnShip(ship, pickupTile));
					}
				}
			}
			else
			{
				// With no valid sink, the line follows the mouse, converted from world space into
				// ship space.
				var goal = ship.TransformPointFromWorld(Sim.WorldMouseLoc);
				DrawCursorLine(_selectedTile.GetVisualLocationOnShip(ship), goal);
			}
			BaseSelectionState.DrawTextUnderCursor($"<good>{_quantity}</good>");
			Game.Gui.PlayerResourcesDisplay.ShowResource(_selectedTile.ResourceType);
		}

		void DrawHoverSourceTile(IResourceSource tile, ISprite sprite)
		{
			var visLocation = tile.GetVisualLocationOnShip(ship);
			var rect = Rect.CenteredOn(visLocation, sprite.Size);
			App.Graphics.SetToMaterial(sprite);
			App.Graphics.Draw(new Quad(rect, sprite));
		}
		void DrawCursorLine(Vector2 sourceLoc, Vector2 sinkLoc)
		{
			// The sink is passed first. The time-scaled offset animates the line, with speed set
			// by the rules value.
			Rules.MoveResourcesCursorLine.Draw(
				sinkLoc, sourceLoc, Color.White, 1,
				(float)App.Clock.Time * Rules.MoveResourcesCursorLineSpeed);
		}

		void DrawHoverSinkTile(IResourceSink tile, ISprite sprite)
		{
			var visLocation = tile.GetVisualLocationOnShip(ship);
			var rect = Rect.CenteredOn(visLocation, sprite.Size);
			App.Graphics.SetToMaterial(sprite);
			App.Graphics.Draw(new Quad(rect, sprite));
		}
	}

	public override void GetContextButtons(List<Widget> btns)
	{
		base.GetContextButtons(btns);
		if (_selectedTile != null && _selectedTile is not Nugget)
		{
			// Enabled only when the held tile, or a valid mirrored copy, touches a contiguous
			// airlock. Otherwise the icon uses the disabled shader.
			_ejectBtn.SelfInputActive = _HasAirlocks();
			_ejectBtn.ImageSprite.Shader =
				_ejectBtn.SelfInputActive ? Rules.ClearSupplyTargetsIcon.Shader : WidgetRules.Instance.DisabledIconShader;
			btns.Add(_ejectBtn);
		}

		bool _HasAirlocks()
		{
			if (_HasAirlockFor(_selectedTile))
				return true;
			foreach (var (tile, _) in GetMirroredTiles(
				_selectedTile.Ship, _selectedTile,
				true, true, true, false))
			{
				if (
					IsValidPickUpTile(_selectedTile.Ship, tile, _selectedTile) &&
					_HasAirlockFor(tile))
				{
					return true;
				}
			}
			return false;
		}
		
		bool _HasAirlockFor(IResourceSource tile) =>
			Airlock.HasContiguousWith(tile.Part, tile.TileRect!.Value.Location);
	}

	/// <summary>
	/// Returns true only when there was a held tile to drop, so the reset used the action.
	/// </summary>
	public override bool TryReset()
	{
		if (_selectedTile != null)
		{
			_selectedTile = null;
			return true;
		}

		return false;
	}

	public override void OnDeselected() => _selectedTile = null;

	/// <summary>
	/// Runs every frame from Input and DrawOverlay. It drops the held tile once it fails the pickup
	/// check; otherwise it shrinks the quantity to what is left.
	/// </summary>
	private void CullSelectedTile(Ship ship)
	{
		if (_selectedTile != null)
		{
			if (!IsValidPickUpTile(ship, _selectedTile, null, out var remainingResources))
			{
				_selectedTile = null;
				_quantity = 0;
				return;
			}
			_quantity = Mathx.Min(_quantity, remainingResources);
		}
	}

	private static bool IsValidPickUpTile(Ship ship, IResourceSource tile, IResourceSource? selectedTile) =>
		IsValidPickUpTile(ship, tile, selectedTile, out _);
	/// <summary>
	/// remainingResources is the tile's resources minus the pickups anticipated from queued jobs,
	/// so 10 on the tile with 4 pending gives 6. When selectedTile is given, other tiles must share
	/// its resource type.
	/// </summary>
	private static bool IsValidPickUpTile(
		Ship ship, IResourceSource tile, IResourceSource? selectedTile, out int remainingResources)
	{
		// Source tile must have resources
		remainingResources = tile.Resources - ship.Resources.GetAnticipatedPickUp(
			tile, MPValueType.Displayed);
		if (remainingResources <= 0)
			return false;

		// Source tile must be of the same resource type
		if (selectedTile != null && !ReferenceEquals(tile, selectedTile) &&
			tile.ResourceType != selectedTile.ResourceType)
		{
			return false;
		}

		// Source tile must be on the same ship
		if (tile is Nugget nugget)
		{
			// Nuggets are checked by distance instead of ship: they are allowed while closer to
			// the ship's bounding circle than the crew lose-home-ship warning distance.
			if (ship.DetWorldBoundingCircle.DistanceTo(nugget.DetWorldLocation) >=
				GameApp.Rules.Crew.LoseHomeShipWarningDistance)
			{
				return false;
			}
		}
		else if (tile.Ship != ship)
		{
			return false;
		}

		return true;
	}

	private static bool IsValidPutDownTile(IResourceSink tile, IResourceSource source) =>
		IsValidPutDownTile(tile, source, out _);
	private static bool IsValidPutDownTile(
		IResourceSink tile, IResourceSource source, out int remainingCapacity)
	{
		// Stays 0 on every early rejection.
		remainingCapacity = 0;
		// Don't put delivered resources back to source
		if (tile == source)
			return false;

		// Block putting nuggets into airlocks
		if (
			tile is Airlock &&
			source is Nugget)
		{
			return false;
		}

		// Sink tile must have room and not be reserved for another resource type
		var manualType = tile.GetManualReceivableResourceType(MPValueType.Displayed);
		// A default ID means the sink has no manual type restriction.
		if (manualType != default(ID<ResourceRules>) && 
			manualType != source.ResourceType)
		{
			return false;
		}
		var remainingDeliveries = tile.Ship.Resources.GetAnticipatedDelivery(
			tile, MPValueType.Displayed);
		// Anticipated deliveries are subtracted from the capacity, so room 20 with 15 pending
		// gives 5.
		remainingCapacity = tile.GetRemainingCapacity(source.ResourceType, true)
			- remainingDeliveries;
		if (remainingCapacity <= 0)
			return false;

		// Check reachability
		if (!source.IsSinkReachable(tile))
			return false;

		return true;
	}
	/// <summary>
	/// With no modifier held, a large value is returned. Callers bring it down with Min to the full
	/// available amount.
	/// </summary>
	private static int GetDesiredQuantity()
	{
		if (Inputs.Resources.Move1.IsDown)
			return 1;
		if (Inputs.Resources.Move5.IsDown)
			return 5;
		return 32767;
	}

	/// <summary>
	/// Ejects the full current contents of the held tile and of each valid mirrored tile to the
	/// nearest contiguous airlock. Tiles with no airlock are skipped. _quantity is ignored and the
	/// held tile stays set.
	/// </summary>
	private void OnEjectClicked(object? sender, EventArgs e)
	{
		if (_selectedTile != null)
		{
			_EjectTile(_selectedTile);
			foreach (var (mirrored, _) in GetMirroredTiles(
				_selectedTile.Ship, _selectedTile, true, true, true, false))
			{
				if (IsValidPickUpTile(_selectedTile.Ship, mirrored, _selectedTile))
					_EjectTile(mirrored);
			}
		}

		void _EjectTile(IResourceSource tile)
		{
			var airlock = Airlock.GetNearestContiguousWith(
				tile.Ship, tile.TileRect!.Value.Location);
			if (airlock is not null)
			{
				Game.NetManager.EnqueueInput(new MPMoveResourcesInput(
					tile, airlock, tile.Resources, tile.Ship.Jobs.AllocLocalJobID(), false));
			}
		}
	}
}
