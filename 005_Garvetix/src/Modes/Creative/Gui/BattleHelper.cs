/*
 * A creative-mode window that builds two opposing fleets from the ship library, places them in two
 * columns and runs the simulation as a test battle. Each frame, OnEditorGui draws both fleet lists
 * and the Go/Reset/Swap/Clear buttons. OnAddShip loads a ship picked in a dialog and places it
 * through GetShipTransform and InitShip. Each list entry keeps the ship's label and file path, so
 * Reset can wipe the simulation and reload every ship from disk. The title-bar menu settings (AI,
 * init-to-max, spacing, auto camera) take effect when ships are next loaded or placed, and
 * BoundCurrentShips frames the camera around the fight.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Gui;
using Garvetix.Input;
using Garvetix.Localization;
using Garvetix.Simulation.Cameras;
using Garvetix.Ships;
using Garvetix.Ships.AI;
using Garvetix.Ships.Commands;
using Garvetix.Simulation;
using Halfling;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Gui.Components.Children;
using Halfling.Gui.Components.Rects;
using Halfling.Gui.Dialogs;
using Halfling.Gui.Quick;
using Halfling.Gui.Quick.Components;
using Halfling.Gui.Quick.WidgetModifiers;
using Halfling.Graphics.Text;
using Halfling.Pooling;

namespace Garvetix.Modes.Creative.Gui
{
	internal class BattleHelper : QuickWindowBox
	{
		private readonly GameRoot _game;

		/// <summary>
		/// Player one's fleet as (label, library path, live ship). Reset uses the path to reload a
		/// new instance. The field is not readonly because Reset-and-swap exchanges the two lists.
		/// </summary>
		private List<(string Label, string Path, Ship Ship)> _player1Ships =
			new List<(string Label, string Path, Ship Ship)>();

		private List<(string Label, string Path, Ship Ship)> _player2Ships =
			new List<(string Label, string Path, Ship Ship)>();

		/// <summary>
		/// The AI given to each ship as it is placed. It starts as the first rules entry flagged as
		/// the creative default and may be null, in which case InitShip leaves ships without an AI.
		/// </summary>
		private ShipAIRules _ai =
			GameApp.Rules.ShipAIs.Values.FirstOrDefault(ai => ai.IsCreativeModeDefault);

		/// <summary>
		/// Passed as the last argument of every Ship.TryLoad call, both on first add and on reload.
		/// </summary>
		private bool _initToMax = true;
		private bool _autoCamera;
		/// <summary>
		/// The column spacing: player 0 is placed at x = 0 and player 1 at x = _playerDist.
		/// _shipDist is the vertical gap between ships stacked in the same column.
		/// </summary>
		private float _playerDist = 600;
		private float _shipDist = 50;


		/// <summary>
		/// Registers OnEditorGui as the window's quick-GUI callback and adds the settings hamburger
		/// menu to the title bar. It also hooks OnAutomateCamera to run before input on every
		/// frame.
		/// </summary>
		public BattleHelper(GameRoot game) : base(null)
		{
			if (game == null) throw new ArgumentNullException(nameof(game));
			_game = game;
			TitleTextProvider = Strings.KeyString("CreativeMode/BattleHelper/Title");
			BoundsProvider = game.Gui.RootWidget;

			Children.BorderPadding = new Borders(5);
			Children.WidgetPadding = new Vector2(5, 5);

			QuickWidgetManager.Callback += OnEditorGui;
			var settingsMenu = new MenuCategory(WidgetRules.Instance.HamburgerMenu) { DockMode = DockMode.Right };
			settingsMenu.Components.Add(new QuickWidgetManager(OnSettingsMenuGui, settingsMenu.MenuBox));
			TitleBox.DockedChildren.Add(settingsMenu);

			WidgetRules.AddDialogTweens(this);

			BeforeFrameInput += OnAutomateCamera;
		}

		private void OnEditorGui(QuickGui gui)
		{
			gui.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;

			gui.Label(Strings.GetText("CreativeMode/BattleHelper/Player1"),
				QuickWidgetModifiers.FontStyle(FontStyle.Bold)
			);
			OnPlayerGui(gui, _player1Ships, 0);

			gui.EmptySpace(20);

			gui.Label(Strings.GetText("CreativeMode/BattleHelper/Player2"),
				QuickWidgetModifiers.FontStyle(FontStyle.Bold)
			);
			OnPlayerGui(gui, _player2Ships, 1);

			gui.EmptySpace(20);

			using (gui.LayoutRegion(LayoutAlgorithms.StretchLeftToRight,
				QuickWidgetModifiers.DisableAutoHeight,
				QuickWidgetModifiers.Height(50)
			))
			{

				// Go requires a paused sim and at least one ship on each side. Pressing it only
				// unpauses and leaves the clock scale unchanged.
				bool goEnabled = _game.Sim.IsPaused.Displayed && _player1Ships.Count > 0 && _player2Ships.Count > 0;
				if (gui.Button(Strings.GetText("CreativeMode/BattleHelper/Go"),
					QuickWidgetModifiers.Width(75),
					goEnabled ? null : QuickWidgetModifiers.InputDisabled
				))
				{
					_game.Sim.IsPaused = new MPValue<bool>(false);
				}

				bool resetEnabled = _player1Ships.Count > 0 && _player2Ships.Count > 0;
				if (gui.Button(Strings.GetText("CreativeMode/BattleHelper/Reset"),
					QuickWidgetModifiers.Width(75),
					resetEnabled ? null : QuickWidgetModifiers.InputDisabled
				))
				{
					Reset();
				}

				if (gui.Button(Strings.GetText("CreativeMode/BattleHelper/ResetSwap"),
					QuickWidgetModifiers.Width(75),
					resetEnabled ? null : QuickWidgetModifiers.InputDisabled
				))
				{
					(_player1Ships, _player2Ships) = (_player2Ships, _player1Ships);
					Reset();
				}

				bool clearEnabled = _player1Ships.Count > 0 || _player2Ships.Count > 0;
				if (gui.Button(Strings.GetText("CreativeMode/BattleHelper/Clear"),
					QuickWidgetModifiers.Width(75),
					clearEnabled ? null : QuickWidgetModifiers.InputDisabled
				))
				{
					Clear();
				}
			}
		}

		private void Reset()
		{
			// The copies keep labels and paths, because the live lists are cleared next and
			// ReAddShips appends new entries to them. The old Ship instances themselves are not
			// reused.
			var oldHomeShips = new List<(string Label, string Path, Ship Ship)>(_player1Ships);
			var oldAwayShips = new List<(string Label, string Path, Ship Ship)>(_player2Ships);
			ClearBattlefield();
			_player1Ships.Clear();
			_player2Ships.Clear();
			ReAddShips(oldHomeShips, 0);
			ReAddShips(oldAwayShips, 1);

			// The rebuilt battle starts paused with the clock scale at zero, and the camera is
			// framed on the new fleets.
			_game.Sim.IsPaused = new MPValue<bool>(true);
			_game.Sim.Clock.ScaleFactor = 0;
			BoundCurrentShips();
		}

		private void Clear()
		{
			ClearBattlefield();
			_player1Ships.Clear();
			_player2Ships.Clear();

			_game.Sim.IsPaused = new MPValue<bool>(true);
			_game.Sim.Clock.ScaleFactor = 0;
		}

		private void OnPlayerGui(QuickGui gui, List<(string Label, string Path, Ship Ship)> ships, int playerIndex)
		{
			for (int i = 0; i < ships.Count; i++)
			{
				var (label, path, ship) = ships[i];
				using (gui.LayoutRegion(null,
					QuickWidgetModifiers.DisableAutoHeight,
					QuickWidgetModifiers.Height(28)
				))
				{
					// The X button removes the ship from the sim if it is still there and drops
					// the entry. The break stops the loop, because RemoveAt shifts the later
					// entries under the current index.
					if (gui.Button("X",
						QuickWidgetModifiers.Dock(DockMode.Left),
						QuickWidgetModifiers.Width(28)
					))
					{

						if (ship.ExistsInSim(_game.Sim))
							_game.Sim.Ships.Remove(ship, true, true);

						ships.RemoveAt(i);
						break;
					}

					// The label is XML-escaped because the row is drawn with XmlFormatting.
					string text = Strings.FormatText(
						"CreativeMode/BattleHelper/ShipFmt",
						StringTools.EscapeForXml(label), ship.TotalPhysicalValue.ToXmlMoneyString(),
						ship.Crew.Count
					);
					gui.Label(
						text,
						QuickWidgetModifiers.TextAlignLeft,
						QuickWidgetModifiers.XmlFormatting,
						QuickWidgetModifiers.PercentileRect(0, 0, 100, 100)
					);
				}
			}

			if (gui.Button(
				Strings.GetText("CreativeMode/BattleHelper/AddShip")
			))
			{
				OnAddShip(ships, playerIndex);
			}
		}

		/// <summary>
		/// An async void method that spans up to three dialogs. The ship is loaded with playerIndex
		/// as its owner before anything is checked.
		/// </summary>
		private async void OnAddShip(List<(string Label, string Path, Ship Ship)> ships, int playerIndex)
		{
			var result = await ShipLibraryDialog.Show(ShipDialogMode.Load);
			if (result == null) return;

			var ship = Ship.TryLoad(result, true, playerIndex, false, false, _initToMax);
			if (ship != null)
			{
				try
				{
					// Tests a circle of the ship's bounding radius at its planned slot against
					// existing ships, using their non-physics location. If anything overlaps, the
					// user either deletes the overlapping ships or cancels the add.
					float radius = ship.Parts.BoundingRadius;
					var (position, _) = GetShipTransform(ship, playerIndex);
					var circle = new Circle(ref position, radius);
					using var roiShips = TempList<Ship>.Alloc();

					_game.Sim.Ships.FindIntersectingWith(circle, usePhysicsLocation: false, roiShips);

					if (roiShips.Count > 0)
					{
						var response = await TwoButtonDialog.Show(Strings.GetText("CreativeMode/BattleHelper/SpawnBlocked"));
						if (response == TwoButtonDialog.DialogResponse.Positive)
						{
							foreach (var roiShip in roiShips)
							{
								_game.Sim.Ships.Remove(roiShip, true, true);
							}
						}
						else
						{
							return;
						}
					}

					// The illegal-ship warning only appears when the blueprint is invalid, and
					// declining it aborts the add.
					if (!ship.UpdateBlueprintValidity() &&
					    await TwoButtonDialog.Show(Strings.GetText("CreativeMode/IllegalShipWarning")) != TwoButtonDialog.DialogResponse.Positive
					)
						return;
					_game.Sim.Ships.Add(ship);

					// Placement uses only the ships already in the list, because the new ship is
					// appended after InitShip.
					InitShip(ship, playerIndex, ships.Count);
					ships.Add((ship.Metadata.ShipName, result, ship));

					_game.Sim.IsPaused = new MPValue<bool>(true);
					_game.Sim.Clock.ScaleFactor = 0;

					if (_autoCamera)
					{
						_game.Sim.Camera.ViewController.FocusOn(ship);
						// Zooms to fit the blueprint's diameter plus 2 units of margin.
						float diam = ship.BlueprintParts.BoundingRadius * 2 + 2;
						_game.Sim.Camera.ViewController.ZoomToFit(new Vector2(diam, diam));
					}
				}
				finally
				{
					// Every path that returns before Ships.Add, whether a cancel or an exception,
					// leaves ship.Sim null, so the loaded ship is disposed here. Once added, the
					// simulation owns it.
					if (ship.Sim == null)
					{
						ship.Dispose();
					}
				}
			}
		}

		/// <summary>
		/// Sets rotation and center, then calls RefreshShipPosition so the sim's position lookup
		/// matches the new transform.
		/// </summary>
		private void InitShip(Ship ship, int playerIndex, int shipIndex)
		{
			var (pos, dir) = GetShipTransform(ship, playerIndex);
			ship.WorldRotation = dir;
			ship.WorldCenter = pos;
			ship.AI = _ai?.CreateAI();
			_game.Sim.Ships.RefreshShipPosition(ship);
		}

		private (Vector2 Position, Direction Direction) GetShipTransform(Ship ship, int playerIndex)
		{
			// The y position stacks below the largest Bottom among the other ships in the same
			// column. Example: bottoms 40 and 90, _shipDist 50 and radius 30 give y = 90 + 50 + 30
			// = 170. The first ship in a column sits at y = 0.
			var ships = playerIndex == 0 ? _player1Ships : _player2Ships;

			float? bottom = null;
			foreach (var (_, _, otherShip) in ships)
			{
				if (otherShip != ship)
				{
					float otherBottom = otherShip.WorldBoundingCircle.BoundingRect.Bottom;
					if (!bottom.HasValue)
					{
						bottom = otherBottom;
					}
					else
					{
						bottom = Mathx.Max(bottom.Value, otherBottom);
					}
				}
			}

			var position = new Vector2(
				_playerDist * playerIndex,
				bottom.HasValue
					? bottom.Value + _shipDist + ship.WorldBoundingCircle.Radius
					: 0
			);
			// Negates the ship's flight direction and adds π for player 1, so the two columns face
			// opposite ways.
			var direction = new Direction(-(float)ship.FlightDirection + MathF.PI * playerIndex);
			return (position, direction);
		}

		private void OnSettingsMenuGui(QuickGui gui)
		{
			using (gui.MenuSubCategory(Strings.GetText("CreativeMode/BattleHelper/AI")))
			{
				foreach (var ai in GameApp.Rules.ShipAIs.Values)
				{
					if (!ai.IsAvailableInCreativeMode) continue;
					// Radio items for the AIs allowed in creative mode. A new choice applies only
					// to ships placed or reloaded afterwards.
					if (gui.MenuToggleItem(ToggleButton.Style.RadioButton, ai.NameKey.Text, _ai == ai))
					{
						if (_ai != ai) _ai = ai;
					}
				}
			}

			gui.MenuToggleItem(ToggleButton.Style.CheckBox,
				Strings.GetText("CreativeMode/BattleHelper/InitToMax"),
				ref _initToMax
			);
			gui.MenuToggleItem(ToggleButton.Style.CheckBox,
				Strings.GetText("CreativeMode/BattleHelper/AutoCamera"),
				ref _autoCamera
			);

			gui.Label(
				Strings.GetText("CreativeMode/BattleHelper/AutoCameraLbl"),
				QuickWidgetModifiers.XmlFormatting,
				QuickWidgetModifiers.TextAlignLeft
			);


			using (gui.LayoutRegion(
				LayoutAlgorithms.StretchLeftToRight,
				QuickWidgetModifiers.DisableAutoHeight,
				QuickWidgetModifiers.Height(28),
				QuickWidgetModifiers.AutoWidth
			))
			{
				gui.Label(
					Strings.GetText("CreativeMode/BattleHelper/PlayerDistance"),
					QuickWidgetModifiers.AutoWidth,
					QuickWidgetModifiers.TextAlignLeft
				);
				// Distance edits move no existing ships. They apply from the next add or Reset.
				gui.SingleEditField(ref _playerDist,
					QuickWidgetModifiers.Dock(DockMode.Right),
					QuickWidgetModifiers.AutoWidth,
					QuickWidgetModifiers.MinAutoWidth(100)
				);
			}

			using (gui.LayoutRegion(LayoutAlgorithms.StretchLeftToRight,
				QuickWidgetModifiers.DisableAutoHeight,
				QuickWidgetModifiers.Height(28),
				QuickWidgetModifiers.AutoWidth
			))
			{
				gui.Label(
					Strings.GetText("CreativeMode/BattleHelper/ShipDistance"),
					QuickWidgetModifiers.AutoWidth,
					QuickWidgetModifiers.TextAlignLeft
				);
				gui.SingleEditField(ref _shipDist,
					QuickWidgetModifiers.Dock(DockMode.Right),
					QuickWidgetModifiers.AutoWidth,
					QuickWidgetModifiers.MinAutoWidth(100)
				);
			}
		}

		private void OnAutomateCamera(object sender, EventArgs eventArgs)
		{
			// The hotkey toggles auto camera even while paused. Reframing only happens while the
			// sim runs and both fleets are non-empty.
			if (Inputs.CreativeMode.AutoBattleCamera.WasPressed)
			{
				_autoCamera = !_autoCamera;
			}

			if (!_autoCamera || _game.Sim.IsPaused.Displayed || _player1Ships.Count == 0 ||
			    _player2Ships.Count == 0) return;
			BoundCurrentShips();
		}

		private void BoundCurrentShips()
		{
			// A set, so a ship that appears as both a fleet member and a target is counted once.
			using var ships = TempHashSet<Ship>.Alloc();
			void _AddShip(Ship ship)
			{
				if (ship.ExistsInSim(_game.Sim) && ship.IsSignificant)
				{
					ships.Add(ship);
					// Also includes the target of the command currently displayed, when it is an
					// attack command and the target still exists, so the framing covers what each
					// ship is firing at.
					var target = (ship.Commands.CurDisplayedCommand as IAttackCommand)?.Target;
					if (target != null && target.ExistsInSim(_game.Sim))
					{
						ships.Add(target);
					}
				}
			}

			foreach (var ship in _game.Sim.Ships.SignificantShips)
			{
				_AddShip(ship);
			}

			foreach (var (_, _, ship) in _player1Ships)
			{
				_AddShip(ship);
			}

			foreach (var (_, _, ship) in _player2Ships)
			{
				_AddShip(ship);
			}

			// With no qualifying ships, the camera is left unchanged.
			if (ships.Count == 0) return;

			Rect? rect = null;
			foreach (var ship in ships)
			{
				var bbox = ship.WorldBoundingCircle.BoundingRect;
				if (!rect.HasValue)
				{
					rect = bbox;
				}
				else
				{
					var current = rect.Value;
					// The running rect grows to the union of all bounding rects. The camera then
					// centers on a fixed point at its middle and zooms to its size.
					rect = Rect.BoundRects(ref current, ref bbox);
				}
			}

			if (rect.HasValue)
			{
				var sim = _game.Sim;
				var foCtrl = sim.Camera.ViewController;
				foCtrl.FocusOn(new FixedPointFocusTarget(rect.Value.Center));
				sim.Camera.ViewController.ZoomToFit(new Vector2(rect.Value.Width, rect.Value.Height));
			}
		}

		private void ClearBattlefield()
		{
			// Ships and bullets are copied to temporary lists before removal, so the collections
			// being removed from are not the ones enumerated. Every ship in the sim is removed,
			// not just the listed fleets.
			using var allShips = TempList<Ship>.Alloc();
			allShips.AddRange(_game.Sim.Ships);

			foreach (var ship in allShips)
			{
				_game.Sim.Ships.Remove(ship, true, true);
			}

			using var allBullets = TempList<Bullets.Bullet>.Alloc();
			allBullets.AddRange(_game.Sim.Bullets);
			foreach (var bullet in allBullets)
			{
				_game.Sim.Bullets.Remove(bullet);
			}
		}

		private void ReAddShips(List<(string Label, string Path, Ship Ship)> ships, int playerIndex)
		{
			for (int i = 0; i < ships.Count; i++)
			{
				var (label, path, _) = ships[i];
				// Each entry is reloaded from its path. An entry whose ship fails to load is
				// dropped from the rebuilt list without notice.
				var ship = Ship.TryLoad(path, true, playerIndex, false, false, _initToMax);
				if (ship != null)
				{
					_game.Sim.Ships.Add(ship);
					InitShip(ship, playerIndex, i);
					var otherList = playerIndex == 0 ? _player1Ships : _player2Ships;
					otherList.Add((label, path, ship));
				}
			}
		}
	}
}
