/*
 * Shows a three-by-three grid that sets the flight direction of the player's selected ships: eight
 * arrow items ring a central ship logo. Clicking an arrow queues one network input per selected
 * ship instead of changing any ship directly. On each active frame, before input is handled, the
 * grid reads the current selection again. It uses that to highlight arrows and to show a ship in
 * the centre cell.
 */
using System;
using System.Linq;
using Garvetix.Game.Multiplayer.MPInputs;
using Garvetix.Gui;
using Garvetix.Ships;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Gui.Components;
using Halfling.Input;

namespace Garvetix.Game.Gui;

internal class ShipDirectionChooser : LayoutBox
{
	private readonly GameRoot _game;
	/// <summary>
	/// One clickable item per compass direction, kept so the refresh step can set each one's
	/// selected state.
	/// </summary>
	private readonly ListItem _upLeft, _up, _upRight, _right, _downRight, _down, _downLeft, _left;
	private readonly ShipLogoButton _logo;

	public ShipDirectionChooser(GameRoot game)
	{
		_game = game ?? throw new ArgumentNullException(nameof(game));

		NineSlice.Flags = NineSliceFlags.None;
		AutoSize.AutoWidthMode = AutoSizeMode.Dynamic;
		AutoSize.AutoHeightMode = AutoSizeMode.Dynamic;

		// Cells run clockwise from the top-left at offsets 0, 48 and 96, so the arrows ring the
		// centre cell at (48, 48) and the grid spans 144 by 144.
		_upLeft = new ListItem(WidgetRules.Instance.ArrowUpLeft)
		{
			Rect = new Rect(0, 0, 48, 48)
		};
		_upLeft.Clicked += (_, _) => SetFlightDirection(ShipFlightDirection.UpLeft);
		AddChild(_upLeft);
		_up = new ListItem(WidgetRules.Instance.ArrowUp)
		{
			Rect = new Rect(48, 0, 48, 48)
		};
		_up.Clicked += (_, _) => SetFlightDirection(ShipFlightDirection.Up);
		AddChild(_up);
		_upRight = new ListItem(WidgetRules.Instance.ArrowUpRight)
		{
			Rect = new Rect(96, 0, 48, 48)
		};
		_upRight.Clicked += (_, _) => SetFlightDirection(ShipFlightDirection.UpRight);
		AddChild(_upRight);
		_right = new ListItem(WidgetRules.Instance.ArrowRight)
		{
			Rect = new Rect(96, 48, 48, 48)
		};
		_right.Clicked += (_, _) => SetFlightDirection(ShipFlightDirection.Right);
		AddChild(_right);
		_downRight = new ListItem(WidgetRules.Instance.ArrowDownRight)
		{
			Rect = new Rect(96, 96, 48, 48)
		};
		_downRight.Clicked += (_, _) => SetFlightDirection(ShipFlightDirection.DownRight);
		AddChild(_downRight);
		_down = new ListItem(WidgetRules.Instance.ArrowDown)
		{
			Rect = new Rect(48, 96, 48, 48)
		};
		_down.Clicked += (_, _) => SetFlightDirection(ShipFlightDirection.Down);
		AddChild(_down);
		_downLeft = new ListItem(WidgetRules.Instance.ArrowDownLeft)
		{
			Rect = new Rect(0, 96, 48, 48)
		};
		_downLeft.Clicked += (_, _) => SetFlightDirection(ShipFlightDirection.DownLeft);
		AddChild(_downLeft);
		_left = new ListItem(WidgetRules.Instance.ArrowLeft)
		{
			Rect = new Rect(0, 48, 48, 48)
		};
		_left.Clicked += (_, _) => SetFlightDirection(ShipFlightDirection.Left);
		AddChild(_left);
		_logo = new ShipLogoButton(game, null, Settings.GetCurrentPlayerColor)
		{
			Rect = new Rect(48, 48, 48, 48),
			StateNormalNineSlice = {Flags = NineSliceFlags.None}
		};
		// The centre logo's own input state is switched off, so it only displays a ship and is not
		// a ninth button.
		_logo.InputStateController.SelfActive = false;
		AddChild(_logo);
		// Registers the refresh that keeps highlights and logo in step with the selection.
		this.BeforeInputWhileActive(OnUpdatingUIState);
	}

	private void OnUpdatingUIState(object sender, EventArgs e)
	{
		// The centre logo shows whatever GetSingleSelectedShip returns for the current selection.
		_logo.Ship = _game.Sim.PlayerInput.GetSingleSelectedShip(true);
		// Any() lets several arrows light at once: if one selected ship displays Up and another
		// Left, both those arrows are highlighted, and an empty selection lights none.
		_upLeft.IsSelected = _game.Sim.PlayerInput.SelectedShips.Any(static ship => ship.Metadata.FlightDirection.Displayed is ShipFlightDirection.UpLeft);
		_up.IsSelected = _game.Sim.PlayerInput.SelectedShips.Any(static ship => ship.Metadata.FlightDirection.Displayed is ShipFlightDirection.Up);
		_upRight.IsSelected = _game.Sim.PlayerInput.SelectedShips.Any(static ship => ship.Metadata.FlightDirection.Displayed is ShipFlightDirection.UpRight);
		_right.IsSelected = _game.Sim.PlayerInput.SelectedShips.Any(static ship => ship.Metadata.FlightDirection.Displayed is ShipFlightDirection.Right);
		_downRight.IsSelected = _game.Sim.PlayerInput.SelectedShips.Any(static ship => ship.Metadata.FlightDirection.Displayed is ShipFlightDirection.DownRight);
		_down.IsSelected = _game.Sim.PlayerInput.SelectedShips.Any(static ship => ship.Metadata.FlightDirection.Displayed is ShipFlightDirection.Down);
		_downLeft.IsSelected = _game.Sim.PlayerInput.SelectedShips.Any(static ship => ship.Metadata.FlightDirection.Displayed is ShipFlightDirection.DownLeft);
		_left.IsSelected = _game.Sim.PlayerInput.SelectedShips.Any(static ship => ship.Metadata.FlightDirection.Displayed is ShipFlightDirection.Left);
	}

	/// <summary>
	/// Sends the same direction for every selected ship, so an empty selection sends nothing;
	/// highlights change only once a ship's displayed direction changes.
	/// </summary>
	private void SetFlightDirection(ShipFlightDirection sfd)
	{
		foreach (var ship in _game.Sim.PlayerInput.SelectedShips)
		{
			_game.NetManager.EnqueueInput(new MPSetFlightDirectionInput(ship, sfd));
		}
	}
}
