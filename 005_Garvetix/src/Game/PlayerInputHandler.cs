using System;
using System.Collections.Generic;
using System.Linq;
using Garvetix.Game.Cameras;
using Garvetix.Input;
using Garvetix.Ships;
using Garvetix.Ships.Commands;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Weapons;
using Halfling;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Input;
using Halfling.Pooling;

namespace Garvetix.Game
{
	/// <summary>
	/// Handles player input for <see cref="GameRoot"/>.
	/// </summary>
	class PlayerInputHandler
	{
		IntVector2D? _pendingCommandMouseOriginLoc;
		bool _pressedToSelect;

		/// <summary>
		/// Gets the <see cref="GameRoot"/> using this
		/// <see cref="PlayerInputHandler"/>.
		/// </summary>
		/// <value>The <see cref="GameRoot"/> using this
		/// <see cref="PlayerInputHandler"/>.</value>
		public GameRoot Game { get; }

		/// <summary>
		/// Gets the rules of the game.
		/// </summary>
		/// <value>The rules of the game.</value>
		public GameRules Rules => Game.Rules;
		
		/// <summary>
		/// Gets the currently selected ships.
		/// </summary>
		/// <value>The currently selected ships.</value>
		public HashSet<Ship> SelectedShips { get; } = new HashSet<Ship>();

		/// <summary>
		/// Gets the currently selected parts.
		/// </summary>
		/// <value>The currently selected parts.</value>
		public HashSet<Part> SelectedParts { get; } = new HashSet<Part>();

		/// <summary>
		/// Gets the commands that are being given but not yet issued.
		/// </summary>
		/// <value>The pending commands by ship.</value>
		public Dictionary<Ship, Command> PendingCommands { get; } = new Dictionary<Ship, Command>();

		/// <summary>
		/// Gets the commandable selected ships.
		/// </summary>
		/// <value>The commandable selected ships.</value>
		public IEnumerable<Ship> CommandableSelectedShips => SelectedShips.Where(s => s.Commands.CanReceiveCommandsFromLocalPlayer);
		
		/// <summary>
		/// Gets the selection rectangle in world space.
		/// </summary>
		/// <value>The selection rectangle in world space.</value>
		public RotRect? WorldSelectionRect { get; private set; }

		/// <summary>
		/// Gets if player input is currently enabled.
		/// </summary>
		/// <value>Whether or not player input is currently enabled.</value>
		public bool IsPlayerControlEnabled => Game.Gui.GetSelectionState() == null && !Game.Gui.ShipGui.HasToolboxBlockingInput;

		/// <summary>
		/// Initializes a new instance of the PlayerInputHandler class.
		/// </summary>
		/// <param name="game">The <see cref="GameRoot"/> using this
		/// <see cref="PlayerInputHandler"/>.</param>
		public PlayerInputHandler(GameRoot game)
		{
			if(game == null) {
				throw new ArgumentNullException("game");
			}

			Game = game;

			// Subscribes so each ship added later gets a split handler, which is removed when the
			// ship is removed.
			Game.Ships.Added += OnShipAdded;
			Game.Ships.Removing += OnShipRemoving;
		}

		/// <summary>
		/// Handles all player input.
		/// </summary>
		public void HandleInput() {
			GetPlayerInputState(out bool showSelected, out bool appendMode, out bool widgetMode, out bool focusMode);
			bool selecting = false;
			bool allowedInput = IsPlayerControlEnabled;
			if(allowedInput) {
				if(focusMode) {
					App.Window.Cursors.CurrentCursor = Rules.Overlays.FocusModeCursor;
				}
		
				bool widgetHandled = InputCommandWidgets(widgetMode, appendMode);
				if(!widgetHandled) {
					InputSelectShipsAndParts(appendMode, focusMode);
					selecting = true;
			
					if(!focusMode) {
						// Input ship commands.
						InputShipCommands(appendMode);
						InputWeaponTargets(appendMode);
					}
				}
		
				// Input control groups.
				for(int i = 0; i < Inputs.ControlGroups.SelectShipGroup.Length; ++i) {
					if(Inputs.ControlGroups.SelectShipGroup[i].WasPressed) {
						using(var shipsInGroup = TempList<Ship>.Alloc()) {
							// Selecting a ship group always clears selected parts; ship selection
							// is replaced unless append is held.
							Game.Ships.GetInControlGroup(i, shipsInGroup, s => s.IsSelectableByLocalPlayer);
							if(shipsInGroup.Count > 0) {
								if(!Inputs.Game.AppendSelection) {
									SelectedShips.Clear();
								}
								SelectedParts.Clear();
								SelectedShips.AddRange(shipsInGroup);
								App.Audio.Play(Rules.GameGui.ShipSelectSound, AudioGroups.Interface);
							}
						}
					}
				}
				for(int i = 0; i < Inputs.ControlGroups.CreateShipGroup.Length; ++i) {
					// Ship groups are saved only when ships are selected and no parts are; saving
					// replaces the old members of group i.
					if(Inputs.ControlGroups.CreateShipGroup[i].WasPressed && (SelectedShips.Count > 0 && SelectedParts.Count == 0)) {
						Game.Ships.ClearControlGroup(i);
						foreach(var ship in SelectedShips) {
							ship.Metadata.ControlGroups.Add(i);
						}
					}
				}

				for(int i = 0; i < Inputs.ControlGroups.SelectPartGroup.Length; ++i) {
					if(Inputs.ControlGroups.SelectPartGroup[i].WasPressed) {
						using(var partsInGroup = TempList<Part>.Alloc()) {
							foreach(var ship in SelectedShips) {
								ship.Parts.GetInControlGroup(i, partsInGroup);
							}

							if(partsInGroup.Count > 0) {
								if(!Inputs.Game.AppendSelection) {
									SelectedParts.Clear();
								}
								SelectedParts.AddRange(partsInGroup);
								App.Audio.Play(Rules.GameGui.PartSelectSound, AudioGroups.Interface);
							}
						}
					}
				}
				for(int i = 0; i < Inputs.ControlGroups.CreatePartGroup.Length; ++i) {
					// Part groups are cleared only on the selected ships, so parts in group i on
					// other ships keep it.
					if(Inputs.ControlGroups.CreatePartGroup[i].WasPressed && (SelectedShips.Count > 0 && SelectedParts.Count > 0)) {
						foreach(var ship in SelectedShips) {
							ship.Parts.ClearControlGroup(i);
						}
						foreach(var part in SelectedParts) {
							part.ControlGroups.Add(i);
						}
					}
				}
		
				// Select all objects.
				if(Inputs.Game.SelectAllShips) {
					bool played = false;
					foreach(var ship in Game.Ships) {
						if(ship.IsSelectableByLocalPlayer) {
							SelectedShips.Add(ship);
							played = true;
						}
					}
					if(played) {
						App.Audio.Play(Rules.GameGui.ShipSelectSound);
					}
				}
				if(Inputs.Game.SelectAllParts) {
					bool played = false;
					foreach(var ship in SelectedShips) {
						foreach(var part in ship.Parts) {
							SelectedParts.Add(part);
							played = true;
						}
					}
					if(played) {
						App.Audio.Play(Rules.GameGui.PartSelectSound);
					}
				}
			} else {
				_pressedToSelect = false;
			}
			// The rect is dropped on frames where selection input did not run, such as when a
			// command widget handled the mouse or input is disabled.
			if(!selecting) {
				WorldSelectionRect = null;
			}

			// Focus key commands.
			if(SelectedParts.Count > 0) {
				if(Inputs.View.RotationFocusSelected.WasPressed) {
					Game.Camera.ViewController.FocusOn(SelectedParts, Inputs.Game.AppendSelection, true, true);
				} else if(Inputs.View.FocusSelected.WasPressed) {
					Game.Camera.ViewController.FocusOn(SelectedParts, Inputs.Game.AppendSelection, true, false);
				}
			} else if(SelectedShips.Count > 0) {
				if(Inputs.View.RotationFocusSelected.WasPressed) {
					Game.Camera.ViewController.FocusOn(SelectedShips, Inputs.Game.AppendSelection, true, true);
				} else if(Inputs.View.FocusSelected.WasPressed) {
					Game.Camera.ViewController.FocusOn(SelectedShips, Inputs.Game.AppendSelection, true, false);
				}
			}
		}

		/// <summary>
		/// Removes insignificant or unselectable <see cref="Ship"/>s and
		/// <see cref="Part"/>s from the selection, as well as the pending
		/// commands of ships that are no longer selected.
		/// </summary>
		public void CullInsignificantSelectedShipsAndParts() {
			// Ships that stopped existing are kept when the game mode forbids culling them;
			// unselectable ships are always removed.
			SelectedShips.RemoveWhere(s => (!s.Exists && Game.Mode.AllowCullShip(s)) || !s.IsSelectableByLocalPlayer);
			SelectedParts.RemoveWhere(p => {
				if(p.Ship != null) {
					return (!p.Ship.Exists && Game.Mode.AllowCullShip(p.Ship)) || !p.Ship.IsSelectableByLocalPlayer;
				}
				return true; // Remove if part is on no ship.
			});
			// Pending commands must only belong to selected ships.
			PendingCommands.RemoveAll(kvp => !SelectedShips.Contains(kvp.Key));
		}

		/// <summary>
		/// Selects only the <see cref="Ship"/> that is passed in.
		/// </summary>
		/// <param name="ship">The <see cref="Ship"/> to select.</param>
		/// <param name="playSound">Whether or not to play the
		/// selection sound.</param>
		public void SelectSingleShip(Ship ship, bool playSound = false) {
			SelectedShips.Clear();
			if(ship != null) {
				SelectedShips.Add(ship);
				if(playSound) {
					App.Audio.Play(Rules.GameGui.ShipSelectSound, AudioGroups.Interface);
				}
			}
		}

		/// <summary>
		/// Selects only the <see cref="Part"/> that is passed in.
		/// </summary>
		/// <param name="part">The <see cref="Part"/> to select.</param>
		/// <param name="playSound">Whether or not to play the
		/// selection sound.</param>
		public void SelectSinglePart(Part part, bool playSound = false) {
			SelectedParts.Clear();
			if (part != null) {
				SelectedParts.Add(part);
				if (playSound) {
					App.Audio.Play(Rules.GameGui.PartSelectSound, AudioGroups.Interface);
				}
			}
		}

		/// <summary>
		/// Deselects all <see cref="Part"/>s whose rules differ from the
		/// ones passed in.
		/// </summary>
		/// <param name="partRules">The rules of the parts to keep selected.</param>
		/// <param name="playSound">Whether or not to play the
		/// selection sound if any parts were deselected.</param>
		public void CullSelectedPartsOtherThan(PartRules partRules, bool playSound = false) {
			if(partRules == null) {
				throw new ArgumentNullException("partRules");
			}
			
			if(SelectedParts.RemoveWhere(p => p.Rules != partRules) > 0 && playSound) {
				App.Audio.Play(Rules.GameGui.PartSelectSound, AudioGroups.Interface);
			}
		}

		/// <summary>
		/// Gets a possible ship under the current grab location.
		/// </summary>
		public Ship GetShipUnderCursor(Predicate<Ship> condition = null) {
			// Only a zero-size rect counts as a click point; any drag with nonzero size returns
			// null.
			if(!WorldSelectionRect.HasValue || WorldSelectionRect.Value.Size != Vector2D.Zero) {
				return null;
			}
			using(var found = TempList<Ship>.Alloc()) {
				GetShipsInRect(WorldSelectionRect.Value.Regularize(), found, condition);
				return found.Count > 0 ? found[0] : null;
			}
		}
		
		/// <summary>
		/// Gets all ships within the selection rectangle.
		/// </summary>
		/// <param name="found">The collection to place the found ships in.
		/// </param>
		/// <param name="focusMode">Whether or not focus mode is enabled.</param>
		public void GetShipsInSelectionRect(ICollection<Ship> found, bool focusMode) {
			if(WorldSelectionRect.HasValue) {
				if(focusMode) {
					GetShipsInRect(WorldSelectionRect.Value.Regularize(), found);
				} else {
					GetShipsInRect(WorldSelectionRect.Value.Regularize(), found, s => s.IsSelectableByLocalPlayer);
				}
			}
		}

		/// <summary>
		/// Gets all parts within the selection rectangle.
		/// </summary>
		/// <param name="found">The collection to place the found parts in.
		/// </param>
		public void GetPartsInSelectionRect(Ship ship, ICollection<Part> found) {
			if(WorldSelectionRect.HasValue) {
				using(var bufferFound = TempList<Part>.Alloc()) {
					ship.Parts.FindIntersectsWithWorldShape(WorldSelectionRect.Value.Regularize(), bufferFound);

					// Select parts with the associated selection priority.
					if(bufferFound.Count > 0) {
						// Keeps only the parts at the highest SelectionPriority under the rect.
						// E.g. with priorities 2, 5 and 5, only the two priority-5 parts are
						// returned.
						int selectionPriority = bufferFound.Max(p => p.Rules.SelectionPriority);
						foreach(var part in bufferFound) {
							if(part.Rules.SelectionPriority == selectionPriority) {
								found.Add(part);
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Gets whether or not there is atleast one ship in the selection
		/// rectangle.
		/// </summary>
		public bool HasShipsInSelectedRect(bool focusMode) {
			using(var found = TempList<Ship>.Alloc()) {
				GetShipsInSelectionRect(found, focusMode);
				return found.Count > 0;
			}
		}
		
		/// <summary>
		/// Gets whether or not there is atleast one part in the selection
		/// rectangle.
		/// </summary>
		public bool HasPartsInSelectionRect(Ship ship) {
			using(var found = TempList<Part>.Alloc()) {
				GetPartsInSelectionRect(ship, found);
				return found.Count > 0;
			}
		}

		/// <summary>
		/// Gets all commandable ships within the selection rectangle.
		/// </summary>
		/// <param name="found">The collection to place the found ships in.
		/// </param>
		public void GetCommandableShipsInSelectionRect(ICollection<Ship> found) {
			if(WorldSelectionRect.HasValue) {
				GetShipsInRect(WorldSelectionRect.Value.Regularize(), found, ship => ship.Commands.CanReceiveCommandsFromLocalPlayer);
			}
		}

		/// <summary>
		/// Gets the single ship that is currently selected.
		/// </summary>
		/// <returns>The single selected ship, or
		/// <c>null</c> if no ships or more than 1 are
		/// selected.</returns>
		public Ship GetSingleSelectedShip(bool allowSelectedParts = true) {
			if(SelectedShips.Count != 1 || (!allowSelectedParts && SelectedParts.Count != 0)) {
				return null;
			}
			return SelectedShips.GetAnyItem();
		}

		/// <summary>
		/// Gets the single part that is currently selected.
		/// </summary>
		/// <returns>The single selected part, or <c>null</c>
		/// if no parts or more than 1 part are selected.</returns>
		public Part GetSingleSelectedPart() {
			if(SelectedParts.Count != 1) {
				return null;
			}
			return SelectedParts.GetAnyItem();
		}

		/// <summary>
		/// Gets the command context associated with what the mouse cursor is
		/// currently looking at.
		/// </summary>
		public CommandContext GetCommandContext() {
			var shipUnderCursor = GetShipUnderCursor(null);
			// Clicking empty space or one of the selected ships issues a point order; an
			// unselected ship only becomes a target if some commandable selected ship is its
			// enemy, and otherwise there is no context.
			if(shipUnderCursor == null || SelectedShips.Contains(shipUnderCursor)) {
				return new CommandContext.PointContext(Game.WorldMouseLoc);
			} else if(SelectedShips.Any(s => s.Commands.CanExecuteCommands && s.IsEnemiesWith(shipUnderCursor))) {
				return new CommandContext.ShipContext(shipUnderCursor);
			} else {
				return null;
			}
		}

		/// <summary>
		/// Gets the player input state.
		/// </summary>
		/// <param name="showSelected">Whether or not to show the selection display.</param>
		/// <param name="appendMode">Whether or not append mode is enabled.</param>
		/// <param name="widgetMode">Whether or not widget mode is enabled.</param>
		/// <param name="focusMode">Whether or not focus mode is enabled.</param>
		public void GetPlayerInputState(out bool showSelected, out bool appendMode, out bool widgetMode, out bool focusMode) {
			appendMode = Inputs.Game.AppendSelection;
			focusMode = Inputs.View.FocusCursorMode;
			// Also true while a press on empty space would not deselect because ship deselection
			// is disabled.
			showSelected = appendMode || focusMode || !Inputs.Game.Selection || !IsPlayerControlEnabled || (!Settings.AllowShipDeselection && !HasShipsInSelectedRect(false));
			widgetMode = appendMode;
		}

		/// <summary>
		/// Gets the weapons that are currently selected.
		/// </summary>
		/// <param name="weapons">The collection to store the found weapons in.</param>
		/// <param name="condition">The optional selection condition.</param>
		public void GetSelectedWeapons(ICollection<Weapon> weapons, Predicate<Weapon> condition = null) {
			if(weapons == null) {
				throw new ArgumentNullException("weapons");
			}

			if(SelectedParts.Count == 0) {
				return;
			}

			using(var allWeapons = TempList<Weapon>.Alloc()) {
				foreach(var part in SelectedParts) {
					part.GetComponents(allWeapons);
					foreach(var weapon in allWeapons) {
						if(condition == null || condition(weapon)) {
							weapons.Add(weapon);
						}
					}
					// GetComponents appends, so the buffer is cleared per part to avoid counting
					// earlier parts' weapons again.
					allWeapons.Clear();
				}
			}
		}

		/// <summary>
		/// Gets whether or not there are any selected weapons.
		/// </summary>
		/// <param name="condition">The optional selection condition.</param>
		/// <returns>Whether or not there are any selected weapons.</returns>
		public bool HasSelectedWeapons(Predicate<Weapon> condition = null) {
			if(SelectedParts.Count == 0) {
				return false;
			}
			using(var allWeapons = TempList<Weapon>.Alloc()) {
				foreach(var part in SelectedParts) {
					part.GetComponents(allWeapons);
					if(condition == null) {
						if(allWeapons.Count > 0) {
							return true;
						}
					} else {
						foreach(var weapon in allWeapons) {
							if(condition(weapon)) {
								return true;
							}
						}
					}
				}
				allWeapons.Clear();
			}
			return false;
		}

		bool InputCommandWidgets(bool widgetMode, bool appendMode) {
			if(SelectedShips.Count > 0 && SelectedParts.Count == 0) {
				float uniformScale = Game.Camera.UniformScale;
				float pixelScale = Game.PixelToWorldScale;
				
				bool handled = false;
				foreach(var ship in CommandableSelectedShips) {
					handled |= ship.Commands.InputCommands(Game.WorldMouseLoc, uniformScale, pixelScale, widgetMode, appendMode);
				}
				return handled;
			}
			return false;
		}
		
		async void InputSelectShipsAndParts(bool appendMode, bool focusMode) {
			// Runs only while the selection button is held after the frame it was pressed; the
			// press frame itself falls to the else branch, which seeds a zero-size rect at the
			// mouse.
			if(WorldSelectionRect != null && Inputs.Game.Selection && !Inputs.Game.Selection.WasPressed) {
				// Awaits one game update so the camera has moved before the rect is reprojected;
				// because this method is async void, the caller continues and its later steps see
				// the rect as it was before this frame's update.
				var startRect = WorldSelectionRect;
				await Game.UntilAfterUpdate(1);
				if(!Equals(WorldSelectionRect, startRect)) {
					return;
				}
				var rect = WorldSelectionRect.Value;
				// Shifts the drag origin by however far the focused camera target moved, so the
				// anchor corner stays on the same world point while the camera follows a ship.
				rect.Location += Game.Camera.ViewController.GetFocusDeltaOfWorldPoint(rect.Location);
				rect.Rotation =  Game.Camera.Rotation;

				var worldMouse = Game.Viewport.TransformScreenPointToWorld(App.Mouse.Location);
				// Un-rotates the mouse into the rect's local frame so Right and Bottom can be set
				// as axis-aligned edges; the rect may be inverted here, which is why readers call
				// Regularize().
				var rotatedMouse = worldMouse.RotateAround(rect.Location, (float)-rect.Rotation);
				rect.Right = rotatedMouse.X;
				rect.Bottom = rotatedMouse.Y;
				WorldSelectionRect = rect;
			} else {
				// A release only counts if the press started a selection this handler saw; when
				// input is disabled, the flag is cleared so a release after a GUI interaction
				// selects nothing.
				if(Inputs.Game.Selection.WasReleased && WorldSelectionRect != null && _pressedToSelect) {
					_pressedToSelect = false;
					if(focusMode) {
						using(var found = TempList<Ship>.Alloc()) {
							GetShipsInSelectionRect(found, true);
							// If we're already focusing on a ship, and only
							// one ship is being found, search within that ship
							// for more parts to focus on.
							if((found.Count == 1) && Game.Camera.ViewController.IsFocusedOnLinkKey(found[0], true)) {
								using(var parts = TempList<Part>.Alloc()) {
									Game.PlayerInput.GetPartsInSelectionRect(found[0], parts);
									if(parts.Count > 0) {
										Game.Camera.ViewController.FocusOn(parts, appendMode, true, false);
									}
								}
							}
				
							// Otherwise, focus on the found ships.
							else if(found.Count > 0) {
								Game.Camera.ViewController.FocusOn(found, appendMode, true, false);
							}
						}
					} else {
						using(var foundShips = TempList<Ship>.Alloc()) {
							GetShipsInSelectionRect(foundShips, false);
							var ship = GetSingleSelectedShip();
				
							// If a single ship is already selected, search for
							// parts within that ship to select instead.
							if(ship != null && foundShips.Count == 1 && foundShips[0] == ship) {
								using(var foundParts = TempList<Part>.Alloc()) {
									GetPartsInSelectionRect(ship, foundParts);
									// Same-typed expansion needs exactly one part found; with two
									// or more hits the key is ignored.
									if(foundParts.Count == 1 && Inputs.Game.SelectSameTypedParts.WasReleased) {
										foundParts.AddRange(ship.Parts.GetPartsMatchingSelection(foundParts[0], Inputs.Game.SelectSameTypedPartsIgnoreRotation.WasReleased));
									}
									
									// Clear out any existing selection.
									if(!appendMode) {
										SelectedParts.Clear();
									}
				
									// Select everything found.
									bool played = false;
									foreach(var part in foundParts) {
										SelectedParts.Add(part);
										played = true;
									}
									if(played) {
										App.Audio.Play(Rules.GameGui.PartSelectSound, AudioGroups.Interface);
									}
								}
							}
				
							// Otherwise, select ships.
							else if((Settings.AllowShipDeselection && SelectedParts.Count == 0) || foundShips.Count > 0) {
								// Clear out any existing selection.
								if(!appendMode) {
									SelectedShips.Clear();
									SelectedParts.Clear();
								}
				
								// Select everything found.
								bool played = false;
								foreach(var found in foundShips) {
									SelectedShips.Add(found);
									// Selecting any ship always drops the part selection, even in
									// append mode.
									SelectedParts.Clear();
									played = true;
								}
								if(played) {
									App.Audio.Play(Rules.GameGui.ShipSelectSound, AudioGroups.Interface);
									
									// Clears pending same-type presses so a release during this
									// ship click cannot expand a later part click.
									Inputs.Game.SelectSameTypedParts.ResetPresses();
									Inputs.Game.SelectSameTypedPartsIgnoreRotation.ResetPresses();
								}
							}
							else {
								// Clear out any existing selection.
								if(!appendMode) {
									SelectedParts.Clear();
								}
							}
						}
					}
				} else if(Inputs.Game.Selection.WasPressed) {
					_pressedToSelect = true;
				}
				// Starts a new zero-size rect at the mouse for the next frame unless the GUI
				// consumed the input this frame.
				if(!Game.Gui.Reacted) {
					WorldSelectionRect = new RotRect(Game.WorldMouseLoc, Vector2D.Zero, Game.Camera.Rotation);
				} else {
					WorldSelectionRect = null;
				}
			}
		}
		
		void InputShipCommands(bool appendMode) {
			if(SelectedShips.Count > 0 && SelectedParts.Count == 0) {
				if(Inputs.Game.Command.WasPressed) {
					var context = GetCommandContext();
					foreach(var ship in SelectedShips.Where(s => s.Commands.CanExecuteCommands)) {
						var command = ship.Commands.CreateCommand(context, appendMode);
						if(command != null) {
							PendingCommands[ship] = command;
						}
					}
					// Spreads the commands around the mouse point so ships ordered together do not
					// share one destination.
					Command.SeparateCommands(PendingCommands.Values, Game.WorldMouseLoc);
					// Screen point of the press, used as the drag origin while the button is held;
					// it is set whenever commands were started.
					_pendingCommandMouseOriginLoc = App.Mouse.Location;
				} else if(Inputs.Game.Command.WasReleased) {
					int messagesLeft = 0;
					foreach(var command in PendingCommands.Values) {
						// Every pending command is stamped with the release time, including ones
						// then skipped as invalid.
						command.PlayerTimeGiven = App.Clock.Time;
						if(command.IsValid() && command.Ship.Commands.CanExecuteCommands) {
							// messagesLeft is shared across all ships so feedback messages are
							// limited per order, not per ship.
							command.Ship.Commands.GiveCommand(command, appendMode, ref messagesLeft);
						}
					}
					PendingCommands.Clear();
					_pendingCommandMouseOriginLoc = null;
				} else if(Inputs.Game.Command) {
					foreach(var command in PendingCommands.Values) {
						command.RightClickAdjust(Game.WorldMouseLoc, App.Mouse.Location, _pendingCommandMouseOriginLoc.Value);
					}
				} else {
					// Pending commands are dropped whenever the button is up or parts are
					// selected, so commands never outlive the press that began them.
					PendingCommands.Clear();
					_pendingCommandMouseOriginLoc = null;
				}
			} else {
				PendingCommands.Clear();
				_pendingCommandMouseOriginLoc = null;
			}
		}
		
		void InputWeaponTargets(bool appendMode) {
			if(Inputs.Game.Command.WasReleased) {
				// Targets the selection-shape part under the cursor on the topmost ship there;
				// null when no ship or part is under it.
				var targetedPart = Game.Ships.FindUnderPoint(Game.WorldMouseLoc)?.Parts.GetPartUnderWorldPoint(Game.WorldMouseLoc, PartRectType.Selection);
				if(targetedPart != null) {				
					using(var allWeapons = TempList<Weapon>.Alloc()) {
						foreach(var part in SelectedParts) {
							part.GetComponents(allWeapons);
						}
						if(allWeapons.Count > 0) {
							int messagesLeft = 0;
							foreach(var weapon in allWeapons) {
								// Weapons only take targets on ships their own ship is at war
								// with; others are skipped quietly.
								if(weapon.Ship.IsEnemiesWith(targetedPart.Ship)) {
									weapon.GiveExplicitTarget(targetedPart, appendMode, ref messagesLeft);
								}
							}
						}
					}
				}
			}
		}
		
		void GetShipsInRect(RotRect rect, ICollection<Ship> found, Predicate<Ship> condition = null) {
			// Pads small rects up to a minimum world size that scales with zoom, so a click hits
			// ships near the cursor. E.g. at UniformScale 10 the minimum is 4 x 4; a 1 x 3 rect is
			// inflated by 1.5 and 0.5 per side.
			var inflatedSize = new Vector2D(0.4f, 0.4f) * Game.Camera.UniformScale;
			var inflatedRect = rect.Inflate(Math.Max(0f, (inflatedSize.X - rect.Width) / 2f), Math.Max(0f, (inflatedSize.Y - rect.Height) / 2f));
			
			Game.Ships.FindIntersectingWith(inflatedRect, found, ship => {
				// Did the ship match the filter?
				if(condition != null && !condition(ship)) {
					return false;
				}

				// Check if the selection rect intersects it.
				var worldCircle = ship.TransformShapeToWorld(ship.Parts.BoundingCircle.Value);
				return inflatedRect.IntersectsWith(worldCircle);
			});
		}	
		
		void OnShipAdded(Ship ship) {
			ship.StructureContiguity.ShipSplit += OnShipSplit;
		}

		void OnShipRemoving(Ship ship) {
			ship.StructureContiguity.ShipSplit -= OnShipSplit;
		}

		void OnShipSplit(Ship oldShip, Ship newShip) {
			if(SelectedShips.Contains(oldShip)) {
				// A split keeps both halves selected only when the broken-off piece is
				// significant.
				if(newShip.IsSignificant) {
					SelectedShips.Add(newShip);
				}
			}
		}
	}
}
