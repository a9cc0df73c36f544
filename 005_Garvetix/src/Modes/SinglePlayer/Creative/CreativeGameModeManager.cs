/*
 * Runs the creative game mode: the galaxy comes from a supplied generator, money and fuel are
 * pinned to rule-set starting values, and the player can spawn, remove, move, clear and drag-load
 * ships freely. Construction builds all mode-specific GUI (menu bar entries, floating toolboxes,
 * hamburger menu commands, ship and part card items) and hooks the hotkey and drag-and-drop
 * handlers onto the game GUI. A per-map-node ship count is kept in a serialized dictionary, along
 * with the friendly-fire toggle. The count is written when the simulation leaves a node and read
 * back to mark other nodes on the map. Each destructive action asks for confirmation in a dialog
 * unless the suppress-confirmation input is held.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Garvetix.Bullets;
using Garvetix.GalaxyMap;
using Garvetix.Game;
using Garvetix.Game.Gui;
using Garvetix.Game.Multiplayer;
using Garvetix.Game.Multiplayer.MPInputs;
using Garvetix.Generators.Galaxies;
using Garvetix.Gui;
using Garvetix.Input;
using Garvetix.Localization;
using Garvetix.Modes.SinglePlayer.Creative;
using Garvetix.Modes.SinglePlayer.Creative.Gui;
using Garvetix.Modes.SinglePlayer.Creative.SelectionStates;
using Garvetix.Ships;
using Garvetix.Ships.Commands;
using Garvetix.Simulation;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Dialogs;
using Halfling.Pooling;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using Halfling.Windows;
using InputManager = Garvetix.Input.Inputs;

namespace Garvetix.Modes.SinglePlayer.Creative {
	/// <summary>
	/// Serialized under the type name "CreativeMode", and rebuilt through the GenericConstructor
	/// reader constructor.
	/// </summary>
	[SerialDerivedType(TypeName = "CreativeMode")]
	internal class CreativeGameModeManager : GameModeManager {
		/// <summary>
		/// Assigned only by the public constructor, which rejects null; InitGalaxyMap relies on it.
		/// </summary>
		private readonly GalaxyGenerator _galGenerator;

		/// <summary>
		/// Shortcut to the creative section of the global rules; read again on every access, not
		/// cached.
		/// </summary>
		public CreativeModeRules Rules {
			get { return GameApp.Rules.CreativeMode; }
		}

		/// <summary>
		/// A list item that is never placed in the GUI tree here; it serves only as the key into
		/// Game.Gui.SelectionStates, so OnDragEnter can switch on the ship-placement state.
		/// </summary>
		private ListItem _loadStateItem;
		private MenuToggleItem _friendlyFire;

		/// <summary>
		/// Whether or not friendly fire in this mode is enabled.
		/// </summary>
		[Serialize(Optional = true)]
		public bool FriendlyFire {
			// get custom property so this data can be serialized
			get { return _friendlyFire.IsSelected; }
			// Writes straight through to the toggle widget, so the widget must exist before
			// deserialization sets this; the reader constructor chains through this(game), which
			// builds the GUI first.
			private set { _friendlyFire.IsSelected = value; }
		}

		/// <summary>
		/// Keyed by map node and readonly with an inline instance, so deserialization has to fill
		/// the existing dictionary rather than replace it.
		/// </summary>
		[Serialize(Alias = "NodeData", ReadContentOnly = true)]
		private readonly Dictionary<MapNode, MapNodeData> _nodeData =
			new Dictionary<MapNode, MapNodeData>();

		/// <summary>
		/// Only explicitly marked members are serialized; NumShips is optional and stays 0 when
		/// absent.
		/// </summary>
		[ReflectiveSerialization(Explicit = true)]
		public class MapNodeData {
			[Serialize(Optional = true)]
			public int NumShips;
		}

		/// <summary>
		/// Objects created by the GUI setup that this manager owns and disposes; only the ships
		/// toolbox is added.
		/// </summary>
		private readonly List<IDisposable> _toDispose = new List<IDisposable>();

		#region Construction etc.

		/// <summary>
		/// Shared by both public paths, so the mode GUI and the hotkey and drag handlers exist
		/// whether the game is new or loaded. The base constructor runs first, which makes Game
		/// usable here.
		/// </summary>
		private CreativeGameModeManager(GameRoot game) :
			base(game) {
			CreateModeSpecificGui(Game.Gui);
			Game.Gui.AfterFrameInput += OnHandlingHotkeys;
			Game.Gui.DragEnter += OnDragEnter;
		}

		public CreativeGameModeManager(GameRoot game, GalaxyGenerator galGenerator) :
			this(game) {
			if (galGenerator == null) { throw new ArgumentNullException("galGenerator"); }
			_galGenerator = galGenerator;
		}

		/// <summary>
		/// Takes the GameRoot from the serialization operation in progress, then opens a nested
		/// operation that exposes this manager as a custom object while its fields are read
		/// reflectively.
		/// </summary>
		[GenericConstructor]
		protected CreativeGameModeManager(GenericSerialReader reader)
			: this(SerialState.CurrentOperation.GetCustomObject<GameRoot>()) {
			using (var state = SerialState.BeginOperation()) {
				state.SetCustomObject(this);
				reader.ReflectiveRead(this);
			}
		}

		/// <summary>
		/// Clearing the list after disposing keeps a second Dispose call from disposing the same
		/// objects twice.
		/// </summary>
		public override void Dispose() {
			base.Dispose();
			foreach (var disposable in _toDispose) { disposable.Dispose(); }
			_toDispose.Clear();
		}

		#endregion

		/// <summary>
		/// Fills a fresh map with the generator and starts at a random node, using the shared
		/// App.Rand for both.
		/// </summary>
		public override MapRoot InitGalaxyMap(out MapNode initNode) {
			var mapRoot = new MapRoot(Game);
			_galGenerator.Generate(mapRoot, App.Rand);
			initNode = mapRoot.Nodes.GetRandomNode(App.Rand);
			return mapRoot;
		}


		public override SimModeManager CreateSimMode(SimRoot sim, MapNode mapNode) {
			return new CreativeSimModeManager(sim);
		}

		/// <summary>
		/// A local player index of -1 means "no team"; ship creation here maps any negative index
		/// to team 0.
		/// </summary>
		public override void FinishInitNewGame() {
			Game.LocalPlayerState.SetMoney(Rules.StartingMoney);
			Game.LocalPlayerState.SetFuel(Rules.StartingFuel);
			Game.LocalPlayerIndex = -1;
		}

		public override void OnGameStarting(bool loaded) {
			// The map button only makes sense when there is more than one node to travel between.
			Game.Gui.GlobalGui.ToggleMapButton.SelfActive = Game.Map.Nodes.NodeCount > 1;
		}


		/// <summary>
		/// Money and fuel are reset every update, so spending never has a lasting effect.
		/// </summary>
		public override void Update() {
			base.Update();
			Game.LocalPlayerState.SetMoney(Rules.StartingMoney);
			Game.LocalPlayerState.SetFuel(Rules.StartingFuel);
		}

		/// <summary>
		/// Records how many significant ships the current node holds before the simulation switches
		/// away; DrawMapNodeExtras shows that count as a marker.
		/// </summary>
		public override void OnSwitchingSimulation() {
			var data = GetMapNodeData(Game.CurrentMapNode);
			data.NumShips = Sim.Ships.SignificantShips.Count();
		}

		/// <summary>
		/// Creative mode allows travel to any node without restriction.
		/// </summary>
		public override bool AllowFreeMapNodeSwitch(MapNode node) {
			return true;
		}

		/// <summary>
		/// Creates an entry on first lookup, so even nodes that were only drawn get an entry with
		/// NumShips 0.
		/// </summary>
		public MapNodeData GetMapNodeData(MapNode node) {
			MapNodeData data;
			if (!_nodeData.TryGetValue(node, out data)) {
				_nodeData.Add(node, data = new MapNodeData());
			}
			return data;
		}

		/// <summary>
		/// Skips the current node, since its ships are already visible. The offset is rotated with
		/// the node and then scaled: with offset (10,0), no rotation and scale 2, the sprite is
		/// centered 20 units right of the node, and a 16x16 sprite is drawn at 32x32.
		/// </summary>
		public override void DrawMapNodeExtras(MapNode node, float scale, Direction rot, NodeInputState inputState) {
			var data = GetMapNodeData(node);
			if (data.NumShips > 0 && node != Game.CurrentMapNode) {
				var offset = Rules.Gui.ShipsPresentSpriteOffset.RotateAroundOrigin(rot) * scale;
				var size = Rules.Gui.ShipsPresentSprite.Size * scale;
				Rect rect = Rect.CenteredOn(node.Location + offset, size);
				App.Graphics.SetToMaterial(Rules.Gui.ShipsPresentSprite);
				var quad = new Quad(rect, rot, Rules.Gui.ShipsPresentSprite);
				App.Graphics.Draw(ref quad);
			}
		}

		/// <summary>
		/// Lets part self-destruct inputs through in addition to whatever the base mode allows;
		/// OnPartDestructClicked sends them.
		/// </summary>
		public override bool AllowMPInput(MPInput mpInput) {
			if (mpInput == null) { throw new ArgumentNullException("mpInput"); }
			return base.AllowMPInput(mpInput) ||
				mpInput is MPSelfDestructPartsInput;
		}

		#region GUI

		private void CreateModeSpecificGui(GameGui guiRoot) {
			guiRoot.Miniview.Y = 10;

			AddShipMenuItems(guiRoot.ShipGui.ShipsCard.Menu);
			AddPartMenuItems(guiRoot.ShipGui.PartsCard.Menu);

			// Full-screen, pass-through container for the floating toolboxes, hidden while the map
			// is shown; keeping them as siblings lets RaiseToFront order them.
			var floatingWindowBoxes = new SimpleBox {
				NineSlice = { Flags = 0 },
				AnchorRect = AnchorPresets.Fill,
				InputBlockMode = InputBlockMode.PassThrough,
			};
			floatingWindowBoxes.Components.Add(WidgetFader.ShowWhenMapHidden(Game, true, true));
			guiRoot.RootWidget.AddChild(floatingWindowBoxes);

			var newShipCategory = new MenuCategory {
				TextProvider = Strings.KeyString("CreativeMode/NewShip"),
				StateNormalNineSlice = { Flags = NineSliceFlags.All },
				StateHighlightedNineSlice = { Flags = NineSliceFlags.All },
				StatePressedNineSlice = { Flags = NineSliceFlags.All },
				StateDisabledNineSlice = { Flags = NineSliceFlags.All }
			};
			newShipCategory.Components.Add(WidgetFader.ShowWhenMapHidden(Game, true, true, new Vector2D(0, -50)));
			// Checked before each frame's input, so the new-ship menu is disabled while a blocking
			// toolbox is open.
			newShipCategory.BeforeFrameInput += (a, b) => {
				newShipCategory.SelfInputActive = !Game.Gui.ShipGui.HasOpenToolboxBlockingInput;
			};
			guiRoot.MenuBar.AddChild(newShipCategory);

			// One menu item per ship rule set. Clicking spawns that ship at the camera position,
			// selects it alone and opens the build toolbox.
			foreach (var shipRules in GameApp.Rules.Ships) {
				var btn = newShipCategory.AddItem(shipRules.NameKey);
				btn.Clicked += (a, b) => {
					// Right after FinishInitNewGame the index is -1, so new ships join team 0.
					var teamId = Game.LocalPlayerIndex >= 0 ?
						Game.LocalPlayerIndex :
						0;
					var ship = new Ship(shipRules, Strings.GetText("Misc/DefaultShipName"), teamId);
					ship.Location = Sim.Camera.Location;
					Sim.Ships.Add(ship);
					Sim.PlayerInput.SelectSingleShip(ship);
					Game.Gui.ShipGui.BuildToolbox.SelfActive = true;
				};
			}

			var shipsToolbox = new ShipsToolbox(Game) {
				SelfActive = false,
				Rect = new Rect(10, 50, 274, 500),
			};
			floatingWindowBoxes.AddChild(shipsToolbox);
			// Only this toolbox is registered for disposal; the other toolboxes are just parented.
			_toDispose.Add(shipsToolbox);

			{
				var btn = new Button {
					TextProvider = Strings.KeyString("CreativeMode/ShipLibrary"),
					AutoSize = { AutoWidthMode = AutoSizeMode.HeightBasedOnWidth }
				};
				btn.StateNormalTextRenderer.Padding = new Borders(8, 0, 8, 0);
				btn.StateHighlightedTextRenderer.Padding = new Borders(8, 0, 8, 0);
				btn.StatePressedTextRenderer.Padding = new Borders(8, 0, 8, 0);
				btn.StateDisabledTextRenderer.Padding = new Borders(8, 0, 8, 0);
				btn.Components.Add(WidgetFader.ShowWhenMapHidden(Game, true, true, new Vector2D(0, -50)));
				btn.Clicked += (a, b) => {
					shipsToolbox.SelfActive = true;
					floatingWindowBoxes.Children.RaiseToFront(shipsToolbox);
				};
				guiRoot.MenuBar.AddChild(btn);
			}
			
			var menuBeam = new MenuCategory(WidgetRules.Instance.HamburgerButton);
			menuBeam.Components.Add(WidgetFader.ShowWhenMapHidden(Game, true, true, new Vector2D(0, -50)));
			guiRoot.MenuBar.AddChild(menuBeam);

			menuBeam.MenuBox.AddChild(new PlayAsMenu(Game));
			
			{
				var randomShipsToolbox = new RandomShipsToolbox(Game) {
					SelfActive = false,
					Rect = new Rect(10, 50, 324, 600),
				};
				floatingWindowBoxes.AddChild(randomShipsToolbox);
				var item = menuBeam.AddItem(Strings.KeyString("CreativeMode/RandomShips/Title"));
				item.Clicked += (a, b) => {
					randomShipsToolbox.SelfActive = !randomShipsToolbox.SelfActive;
					floatingWindowBoxes.Children.RaiseToFront(randomShipsToolbox);
				};
			}

			{
				var battleHelper = new BattleHelper(Game) {
					SelfActive = false,
					Rect = new Rect(10, 50, 400, 600),
				};
				floatingWindowBoxes.AddChild(battleHelper);
				var item = menuBeam.AddItem(Strings.KeyString("CreativeMode/BattleHelper/Title"));
				item.Clicked += (a, b) => {
					battleHelper.SelfActive = !battleHelper.SelfActive;
					floatingWindowBoxes.Children.RaiseToFront(battleHelper);
				};
			}

			{
				var camHelper = new CameraHelper(Game) {
					SelfActive = false,
					Rect = new Rect(10, 50, 450, 600),
				};
				floatingWindowBoxes.AddChild(camHelper);
				var item = menuBeam.AddItem(Strings.KeyString("CreativeMode/CameraHelper/Title"));
				item.Clicked += (a, b) => {
					camHelper.SelfActive = !camHelper.SelfActive;
					floatingWindowBoxes.Children.RaiseToFront(camHelper);
				};
			}

			menuBeam.AddItem(Strings.KeyString("CreativeMode/ClearEverything"),
				null, async (a, b) => {
					// Holding the suppress-confirmation input skips the dialog; otherwise only a
					// Yes answer proceeds.
					bool confirmed = InputManager.General.SuppressConfirmation.IsDown;
					if (!confirmed) {
						var response = await TwoButtonDialog.Show(Strings.GetText("CreativeMode/ClearEverythingConfirm"));
						confirmed = (response == TwoButtonDialog.DialogResponse.Yes);
					}
					if (confirmed) {
						// Removal runs over a pooled snapshot, so Sim.Ships is not changed while
						// it is being enumerated.
						using (TempList<Ship> ships = TempList<Ship>.Alloc()) {
							ships.AddRange(Sim.Ships);
							foreach (var ship in ships) {
								Sim.Ships.Remove(ship);
							}
						}
						using (TempList<Bullet> projs = TempList<Bullet>.Alloc()) {
							projs.AddRange(Sim.Bullets);
							foreach (var proj in projs) {
								Sim.Bullets.Remove(proj);
							}
						}
					}
				});
			menuBeam.AddItem(Strings.KeyString("CreativeMode/ClearDebris"),
				null, async (a, b) => {
					bool confirmed = InputManager.General.SuppressConfirmation.IsDown;
					if (!confirmed) {
						var response = await TwoButtonDialog.Show(Strings.GetText("CreativeMode/ClearDebrisConfirm"));
						confirmed = (response == TwoButtonDialog.DialogResponse.Yes);
					}
					if (confirmed) {
						using (TempList<Ship> ships = TempList<Ship>.Alloc()) {
							// Debris means ships that are not significant and that the current sim
							// mode allows to be culled.
							ships.AddRange(Sim.Ships.Where(s => !s.IsSignificant && Sim.Mode.AllowCullShip(s)));
							foreach (var ship in ships) {
								Sim.Ships.Remove(ship);
							}
						}
					}
				});
			menuBeam.AddItem(Strings.KeyString("CreativeMode/ClearProjectiles"),
				null, async (a, b) => {
					bool confirmed = InputManager.General.SuppressConfirmation.IsDown;
					if (!confirmed) {
						var response = await TwoButtonDialog.Show(Strings.GetText("CreativeMode/ClearProjectilesConfirm"));
						confirmed = (response == TwoButtonDialog.DialogResponse.Yes);
					}
					if (confirmed) {
						using (TempList<Bullet> projs = TempList<Bullet>.Alloc()) {
							projs.AddRange(Sim.Bullets);
							foreach (var proj in projs) {
								Sim.Bullets.Remove(proj);
							}
						}
					}
				});

			// The FriendlyFire property reads and writes this toggle, which is how the setting is
			// saved.
			_friendlyFire = menuBeam.AddToggleItem(ToggleButton.Style.CheckBox, Strings.KeyString("CreativeMode/FriendlyFire"));

			// STATE MANAGEMENT
			_loadStateItem = new ListItem();
			// Registered with a null prototype; OnDragEnter selects the item and supplies the ship
			// later.
			_loadStateItem.SelectionController.SelectionManager = Game.Gui.StateSelectionManager;
			Game.Gui.SelectionStates[_loadStateItem] = new PlaceShipState(Game, null);

			// Money and fuel are pinned each update, so their labels are removed.
			guiRoot.PlayerMoneyLabel.Unparent();
			guiRoot.PlayerFuelLabel.Unparent();
		}

		private void AddShipMenuItems(MenuCategory shipMenu) {
			var allegianceMenu = new ShipAllegianceMenu(Game);
			shipMenu.MenuBox.AddChild(allegianceMenu);
			
			var aiMenu = new ShipAiMenu(Game);
			shipMenu.MenuBox.AddChild(aiMenu);

			var invulnerableBtn = shipMenu.AddToggleItem(ToggleButton.Style.CheckBox, Strings.KeyString("CreativeMode/Invulnerable"));
			invulnerableBtn.ToolTips.TextProvider = Strings.KeyString("CreativeMode/InvulnerableTip");
			invulnerableBtn.Clicked += OnInvulnerableToggled;

			var removeBtn = shipMenu.AddItem(Strings.KeyString("CreativeMode/RemoveShip"));
			removeBtn.ToolTips.TextProvider = Strings.KeyString("CreativeMode/RemoveShipTip");
			removeBtn.Clicked += (a, b) => RemoveSelectedShips();

			// Runs before input while the ships card is active, so menu visibility follows the
			// current selection. The checkbox shows as checked if any selected ship is
			// invulnerable.
			Game.Gui.ShipGui.ShipsCard.BeforeInputWhileActive((a, b) => {
				int numSels = Sim.PlayerInput.SelectedShips.Count;
				allegianceMenu.SelfActive = (numSels > 0);
				aiMenu.SelfActive = (numSels > 0);
				invulnerableBtn.SelfActive = (numSels > 0);
				invulnerableBtn.IsSelected = Sim.PlayerInput.SelectedShips.Any(s => s.IsInvulnerable);
				removeBtn.SelfActive = (numSels > 0);
			});
		}

		/// <summary>
		/// If any selected ship is invulnerable, all become vulnerable, otherwise all become
		/// invulnerable. For example, with two selected ships where one is invulnerable, setTo is
		/// false and both end up vulnerable.
		/// </summary>
		private void OnInvulnerableToggled(object sender, EventArgs e) {
			bool setTo = !Sim.PlayerInput.SelectedShips.Any(s => s.IsInvulnerable);
			foreach (var ship in Sim.PlayerInput.SelectedShips) {
				ship.IsInvulnerable = setTo;
			}
		}

		private void AddPartMenuItems(MenuCategory partMenu) {
			var destructBtn = partMenu.AddItem(Strings.KeyString("CreativeMode/PartDestruct"), null, OnPartDestructClicked);
			destructBtn.ToolTips.TextProvider = Strings.KeyString("CreativeMode/PartDestructTip");

			// Shown only if at least one selected part belongs to a ship that accepts commands
			// from the local player.
			Game.Gui.ShipGui.PartsCard.BeforeInputWhileActive((a, b) => {
				destructBtn.SelfActive = (Sim.PlayerInput.SelectedParts.Any(
					s => s.Ship.Commands.CanExecuteCommandsFromLocalPlayer));
			});
		}

		/// <summary>
		/// The destruction is queued through the network manager as an input, not applied directly;
		/// AllowMPInput is what lets it through.
		/// </summary>
		private async void OnPartDestructClicked(object sender, EventArgs e) {
			bool confirmed = InputManager.General.SuppressConfirmation.IsDown;
			if (!confirmed) {
				var response = await TwoButtonDialog.Show(Strings.GetText("CreativeMode/ConfirmPartDestruct"), Strings.GetText("CreativeMode/PartDestructOkay"));
				confirmed = (response == TwoButtonDialog.DialogResponse.Yes);
			}
			if (confirmed) {
				var input = new MPSelfDestructPartsInput(Sim.PlayerInput.SelectedParts);
				Game.NetManager.EnqueueInput(input);
			}
		}

		#endregion

		#region

		/// <summary>
		/// Attached to AfterFrameInput. Delete fires once per press, while move repeats every frame
		/// the key is held.
		/// </summary>
		private void OnHandlingHotkeys(object sender, EventArgs e) {
			if (!Game.Gui.ShipGui.HasOpenToolboxBlockingInput) {
				if (InputManager.CreativeMode.DeleteShip.WasPressed &&
					Sim.PlayerInput.SelectedShips.Count > 0) {
					RemoveSelectedShips();
				}

				if (InputManager.CreativeMode.MoveShip.IsDown && Sim.PlayerInput.SelectedShips.Count > 0) {
					MoveSelectedShipsToDests();
				}
			}
		}

		private async void RemoveSelectedShips() {
			bool confirmed = InputManager.General.SuppressConfirmation.IsDown;
			if (!confirmed) {
				var response = await TwoButtonDialog.Show(Strings.GetText("CreativeMode/ConfirmRemoveShip"), Strings.GetText("CreativeMode/RemoveShipOkay"));
				confirmed = (response == TwoButtonDialog.DialogResponse.Yes);
			}
			if (confirmed) {
				using (TempList<Ship> ships = TempList<Ship>.Alloc()) {
					ships.AddRange(Sim.PlayerInput.SelectedShips);
					foreach (var ship in ships) {
						Sim.Ships.Remove(ship);
					}
				}
			}
		}

		/// <summary>
		/// Teleports each selected ship to the last destination of its displayed command, and only
		/// when no other ship overlaps that spot.
		/// </summary>
		private void MoveSelectedShipsToDests() {
			foreach (Ship ship in Sim.PlayerInput.SelectedShips) {
				Command cmd = ship.Commands.CurDisplayedCommand;
				if (cmd != null && cmd.IsValid()) {
					using (TempList<(Vector2D, Direction, Time, Halfling.Graphics.Color)> dests = TempList<(Vector2D, Direction, Time, Halfling.Graphics.Color)>.Alloc()) {
						// Destinations are computed relative to the ship's current world center;
						// only the final one is used.
						cmd.GetWorldDestinations(dests, ship.WorldCenter);
						if (dests.Count > 0) {
							var lastDest = dests[dests.Count - 1];
							Vector2D destPos = lastDest.Item1;
							Direction destRot = lastDest.Item2;
							//Only move ship to location if we verify it doesn't overlap with other ships
							Circle testBound = new Halfling.Geometry.Circle(destPos, ship.Parts.BoundingRadius);
							bool overlaps = false;
							using (var otherShips = TempList<Ship>.Alloc()) {
								// The predicate leaves the moving ship out, so it never blocks its
								// own move.
								Sim.Ships.FindIntersectingWith(testBound, true, otherShips, false, s => s != ship);
								if (otherShips.Count > 0) { overlaps = true; }
							}
							if (!overlaps) {
								// Both the ship and its physics body get the new pose, and the
								// body's velocities are zeroed so it stays put.
								// RefreshShipPosition then tells the ship collection that the
								// position changed.
								ship.Rotation = destRot;
								ship.WorldCenter = destPos;
								ship.Physics.Body.Position = ship.WorldLocation;
								ship.Physics.Body.Rotation = (float)destRot;
								ship.Physics.Body.AngularVelocity = 0;
								ship.Physics.Body.LinearVelocity = Microsoft.Xna.Framework.Vector2.Zero;
								ship.Physics.Body.AngularVelocity = 0;
								Sim.Ships.RefreshShipPosition(ship);
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Dropped text is passed to WebRequest.Create as the address of an image to load as a
		/// ship. The placement state is switched on at once with no prototype, and the ship is
		/// filled in once loading finishes.
		/// </summary>
		private async void OnDragEnter(object sender, DragEventArgs e) {
			if (e.Text == null) { return; }

			// Select the button so we run its state
			_loadStateItem.IsSelected = true;
			var state = (PlaceShipState)Game.Gui.SelectionStates[_loadStateItem];
			state.SetShipPrototype(null, true);
			e.Accept = true;

			try {
				// Download and decoding run on a worker thread. The result is handed back to the
				// placement state after the await.
				var ship = await Task.Run(() => {
					WebRequest req = WebRequest.Create(e.Text);
					using (WebResponse wr = req.GetResponse()) {
						using (Stream wrStream = wr.GetResponseStream()) {
							using (MemoryStream ms = new MemoryStream()) {
								wrStream.CopyTo(ms);
								// Rewinds after the copy; otherwise the texture loader would start
								// reading at the end of the buffer.
								ms.Position = 0;
								using (TextureData texData = TextureData.LoadFrom(ms)) {
									var name = Ship.GetNameFromFilename(e.Text);
									// Same team rule as ship creation: a negative local player
									// index means team 0.
									return Ship.Load(texData, name, Game.LocalPlayerIndex >= 0 ? Game.LocalPlayerIndex : 0);
								}
							}
						}
					}
				});
				
				state.SetShipPrototype(ship, true);
			} catch (Exception ex) {
				// On any failure the placement state is deselected and the error message is shown
				// in a dialog.
				_loadStateItem.IsSelected = false;
				OneButtonDialog.Show(Strings.FormatText("Misc/LoadShipError", ex.Message));
			}
		}

		#endregion
	}
}
