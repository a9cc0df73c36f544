/*
 * Runs a game mode where players create, place, move, make invulnerable and remove ships, and
 * clear the simulation at will, with no player ship and no resource limits. GUI handlers do not
 * change the simulation themselves. They build MPInput objects and enqueue them on the NetManager,
 * and each input's Execute applies the change, after AllowMPInput has admitted that input type.
 * Each frame, Input keeps the cull lock in step with the ship toolbox, and OnInputTick refills
 * money and fuel and sends this player's world mouse position by RPC; SetMouseLocRpc stores the
 * positions that other players send. Each map node's ship count is recorded when the simulation is
 * switched away and drawn as a marker on the galaxy map.
 */
using Garvetix.Data;
using Garvetix.Game.Gui;
using Garvetix.Game.Multiplayer.MPInputs;
using Garvetix.Ships.Roles;
using Halfling.Network.Rpc;
using Halfling.Serialization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Geometry = Halfling.Geometry;
using Network = Halfling.Network;
using Pooling = Halfling.Pooling;

namespace Garvetix.Modes.Creative
{
	/// <summary>
	/// The type name written into serialized data selects this subclass when the data is read back.
	/// </summary>
	[SerialDerivedType(TypeName = "CreativeMode")]
	class CreativeGameModeManager : GameModeManager
	{
		public CreativeModeRules Rules => GameApp.Rules.CreativeMode;

		/// <summary>
		/// The cast throws if Sim.Mode is some other manager type; CreateSimMode only ever produces
		/// CreativeSimModeManager.
		/// </summary>
		public CreativeSimModeManager SimMode => (CreativeSimModeManager)this.Sim.Mode;

		/// <summary>
		/// Optional, so data without this value still loads and leaves it false; MPSetFogOfWarInput
		/// changes it at run time.
		/// </summary>
		[Serialize(Optional = true)]
		public bool FogOfWar { get; set; } = false;

		[Serialize(Optional = true)]
		public bool FriendlyFire { get; set; } = false;

		/// <summary>
		/// How construction works in this game; the players change it through
		/// MPSetConstructionModeInput.
		/// </summary>
		[Serialize(Optional = true)]
		public ConstructionMode ConstructionMode { get; set; } = ConstructionMode.InstantFree;

		/// <summary>
		/// Whether destroyed parts leave resource nuggets; set through
		/// MPSetDestructionDropsResourcesInput.
		/// </summary>
		[Serialize(Optional = true)]
		public bool DestructionDropsResources { get; set; } = false;

		/// <summary>
		/// Has no initializer, so it stays null unless assigned or read from saved data.
		/// </summary>
		[Serialize(Optional = true)]
		public Gui.BenchmarkHelper.ConfigState BenchmarkHelperConfig { get; set; }

		/// <summary>
		/// The tool state that selects, moves, turns and scales objects in the simulation; made
		/// the first time it is asked for, once the game is set up.
		/// </summary>
		public SelectionStates.SelectObjects.SelectObjectsState SelectObjectsState
			=> _selectObjectsState ??= new SelectionStates.SelectObjects.SelectObjectsState(this.Game);

		/// <summary>
		/// Backing field for SelectObjectsState; null until that property is first read.
		/// </summary>
		private SelectionStates.SelectObjects.SelectObjectsState? _selectObjectsState;

		#region Nested

		/// <summary>
		/// Only members marked Serialize are written, because serialization is explicit.
		/// </summary>
		[ReflectiveSerialization(Explicit = true)]
		public class MapNodeData
		{
			/// <summary>
			/// Count of significant ships on the node when the simulation last switched away from
			/// it; OnSwitchingSimulation writes it and DrawMapNodeExtras reads it.
			/// </summary>
			[Serialize(Optional = true)]
			public int NumShips = 0;
		}

		#endregion

		#region Init

		/// <summary>
		/// New-game constructor; the generator is required because InitGalaxyMap uses it to build
		/// the map.
		/// </summary>
		public CreativeGameModeManager(Game.GameRoot game, Generators.Galaxies.GalaxyGenerator galGenerator, CreativeInit init)
			: base(game, init)
		{
			if (galGenerator is null) { throw new ArgumentNullException(nameof(galGenerator)); }
			_galGenerator = galGenerator;
		}

		/// <summary>
		/// Rebuilds the manager from serialized data through the base reader; _galGenerator is not
		/// assigned on this path.
		/// </summary>
		[Halfling.Serialization.Generic.GenericConstructor]
		protected CreativeGameModeManager(Halfling.Serialization.Generic.GenericSerialReader reader)
			: base(reader)
		{
		}

		private readonly Generators.Galaxies.GalaxyGenerator _galGenerator;

		/// <summary>
		/// Base disposal runs first, then the widgets this manager owns; clearing the list keeps a
		/// second Dispose from disposing them again.
		/// </summary>
		public override void Dispose()
		{
			base.Dispose();

			foreach (var disposable in _toDispose)
			{
				disposable.Dispose();
			}
			_toDispose.Clear();
		}

		/// <summary>
		/// The base hash comes first, then the two flags in a fixed order, so peers whose fog or
		/// friendly-fire settings differ produce different hashes.
		/// </summary>
		public override void GetIntegrityHash(Game.Multiplayer.IntegrityHash iHash)
		{
			base.GetIntegrityHash(iHash);
			this.FogOfWar.GetIntegrityHash(iHash);
			this.FriendlyFire.GetIntegrityHash(iHash);
		}

		/// <summary>
		/// One FastRand drives both galaxy generation and the choice of start node, so a given seed
		/// reproduces the same starting point as long as the generator draws in the same way.
		/// </summary>
		public override GalaxyMap.MapRoot InitGalaxyMap(out GalaxyMap.MapNode initNode)
		{
			var galaxyMap = new GalaxyMap.MapRoot(this.Game);

			// When Init is not a CreativeInit, or no seed is present, a seed is drawn from
			// Halfling.App.Rand instead.
			var rand = new Halfling.Random.FastRand((this.Init as CreativeInit)?.RandSeed ?? Halfling.App.Rand.UInt64());

			this._galGenerator.Generate(galaxyMap, rand);

			initNode = galaxyMap.Nodes.GetRandomNode(rand);

			return galaxyMap;
		}

		/// <summary>
		/// Every simulation gets a CreativeSimModeManager, whatever the node; the SimMode cast and
		/// the input handlers depend on this.
		/// </summary>
		public override SimModeManager CreateSimMode(Simulation.SimRoot sim, GalaxyMap.MapNode mapNode) => new CreativeSimModeManager(sim);

		public override void FinishInitNewGame()
		{
			// no player ship
			this.Game.LocalPlayerIndex = -1;
		}

		/// <summary>
		/// The team is assigned for new and loaded games alike, since loaded is not checked.
		/// </summary>
		public override void OnGameStarting(bool loaded)
		{
			base.OnGameStarting(loaded);

			// Not settingup a ship, so team isn't assigned, so do it now.
			this.Game.GetPlayerState(-1).Team = -1;
		}

		/// <summary>
		/// Every messenger maps to index -1, whatever defaultPlayerIndex is, so all players act
		/// through the single player state at -1.
		/// </summary>
		public override int GetMPPlayerIndex(Network.MessengerID playerID, int defaultPlayerIndex)
			=> -1;

		[ReflectiveSerialization(Explicit = true)]
		[SerialDerivedType(TypeName = "ClearSimulation")]
		public class MPClearObjectsInput : Game.Multiplayer.MPInput
		{
			[Serialize]
			public ObjectTypes Types { get; private set; }

			public MPClearObjectsInput(ObjectTypes types)
				=> this.Types = types;

			/// <summary>
			/// Values are distinct bits so they combine; Clear Everything sends 1|2|4 = 7, and
			/// Clear Debris sends 2.
			/// </summary>
			[Flags]
			public enum ObjectTypes
			{
				SignificantShips = 1,
				InsignificantShips = 2,
				Projectiles = 4,
			}

			/// <summary>
			/// Ships that AllowCullShip permits are gathered first and removed afterwards, so
			/// Sim.Ships is not modified while it is being enumerated; bullets are copied to a temp
			/// list for the same reason.
			/// </summary>
			public override void Execute(Game.GameRoot game, int playerIndex, Network.MessengerID playerID, bool force = false)
			{
				// The ship scan is skipped entirely when only Projectiles is set, for example when
				// Types is 4.
				if ((this.Types & (ObjectTypes.SignificantShips | ObjectTypes.InsignificantShips)) != 0)
				{
					using var shipsToRemove = Pooling.TempList<Ships.Ship>.Alloc();

					foreach (var ship in game.Sim.Ships)
					{
						if (game.Sim.Mode.AllowCullShip(ship))
						{
							// The split follows the ship's own significance: with Types = 2, a
							// significant ship is kept and an insignificant one is removed.
							if (ship.IsSignificant)
							{
								if ((this.Types & ObjectTypes.SignificantShips) != 0)
									shipsToRemove.Add(ship);
							}
							else
							{
								if ((this.Types & ObjectTypes.InsignificantShips) != 0)
									shipsToRemove.Add(ship);
							}
						}
					}

					foreach (var ship in shipsToRemove)
					{
						// The ship is disposed and the lost-ship handling is skipped, so a cleared
						// ship does not count as lost.
						game.Sim.Ships.Remove(ship, dispose: true, handleLostShip: false);
					}
				}

				if ((this.Types & ObjectTypes.Projectiles) != 0)
				{
					using var shotsToRemove = Pooling.TempList<Bullets.Bullet>.Alloc();

					shotsToRemove.AddRange(game.Sim.Bullets);

					foreach (var b in shotsToRemove)
					{
						game.Sim.Bullets.Remove(b);
					}
				}
			}
		}

		[ReflectiveSerialization(Explicit = true)]
		[SerialDerivedType(TypeName = "SetFogOfWar")]
		public class MPSetFogOfWarInput : Game.Multiplayer.MPInput
		{
			[Serialize]
			public bool FogOfWar;

			public MPSetFogOfWarInput(bool fogOfWar)
				=> this.FogOfWar = fogOfWar;

			/// <summary>
			/// Sets the mode flag on every peer when executed; the cast assumes the game's mode is
			/// this manager.
			/// </summary>
			public override void Execute(Game.GameRoot game, int playerIndex, Network.MessengerID playerID, bool force = false)
			{
				((CreativeGameModeManager)game.Mode).FogOfWar = this.FogOfWar;
				// Sight circles are invalidated so that visibility is worked out again under the
				// new setting.
				game.Sim.Ships.InvalidateAllSightCircles();
			}
		}

		[ReflectiveSerialization(Explicit = true)]
		[SerialDerivedType(TypeName = "SetFriendlyFire")]
		public class MPSetFriendlyFireInput : Game.Multiplayer.MPInput
		{
			[Serialize]
			public bool FriendlyFire;

			public MPSetFriendlyFireInput(bool friendlyFire)
				=> this.FriendlyFire = friendlyFire;

			/// <summary>
			/// Only the flag changes; the toggle in the menu picks up the new value in the
			/// BeforeFrameInput handler.
			/// </summary>
			public override void Execute(Game.GameRoot game, int playerIndex, Network.MessengerID playerID, bool force = false)
				=> ((CreativeGameModeManager)game.Mode).FriendlyFire = this.FriendlyFire;
		}

		[ReflectiveSerialization(Explicit = true)]
		[SerialDerivedType(TypeName = "RemoveShips")]
		public class MPRemoveShipsInput : Game.Multiplayer.MPInput
		{
			/// <summary>
			/// The list is get-only, so read data fills it in place instead of replacing it.
			/// </summary>
			[Serialize(ReadContentOnly = true)]
			public List<Ships.Ship> Ships { get; } = new List<Ships.Ship>();

			public MPRemoveShipsInput() { }

			public MPRemoveShipsInput(IEnumerable<Ships.Ship> ships)
				=> this.Ships.AddRange(ships);

			/// <summary>
			/// Null entries are skipped, and AllowCullShip is checked again at execution because
			/// the ship's state can change between sending and executing.
			/// </summary>
			public override void Execute(Game.GameRoot game, int playerIndex, Network.MessengerID playerID, bool force = false)
			{
				var mode = (CreativeSimModeManager)game.Sim.Mode;

				foreach (var ship in this.Ships)
				{
					if (ship is null) { continue; }

					if (mode.AllowCullShip(ship))
					{
						game.Sim.Ships.Remove(ship, dispose: true, handleLostShip: false);
					}
				}
			}
		}

		[ReflectiveSerialization(Explicit = true)]
		[SerialDerivedType(TypeName = "MoveShip")]
		public class MPMoveShipInput : Game.Multiplayer.MPInput
		{
			[Serialize]
			public Ships.Ship? Ship { get; private set; }

			[Serialize]
			public Geometry.Vector2 Location { get; private set; }

			[Serialize]
			public Geometry.Direction Rotation { get; private set; }

			public MPMoveShipInput(Ships.Ship ship, Geometry.Vector2 loc, Geometry.Direction rot)
			{
				this.Ship = ship;
				this.Location = loc;
				this.Rotation = rot;
			}

			/// <summary>
			/// Teleports the ship only if a circle of its bounding radius at the target touches no
			/// other ship; otherwise the input does nothing.
			/// </summary>
			public override void Execute(Game.GameRoot game, int playerIndex, Network.MessengerID playerID, bool force = false)
			{
				if (this.Ship is null) { return; }

				var circle = new Geometry.Circle(this.Location, this.Ship.Parts.BoundingRadius);

				using var blockers = Pooling.TempList<Ships.Ship>.Alloc();
				game.Sim.Ships.FindIntersectingWith(
					circle, true, blockers, false,
					s => s != this.Ship);

				if (blockers.Count > 0) { return; }

				this.Ship.Rotation = this.Rotation;
				this.Ship.WorldCenter = this.Location;

				// The body takes WorldLocation, which is read after WorldCenter has been set, so
				// the physics body matches the new transform.
				this.Ship.Physics.Body.Position = this.Ship.WorldLocation;
				this.Ship.Physics.Body.Rotation = this.Rotation;

				// Velocities are zeroed so the ship does not keep its old motion after the jump.
				this.Ship.Physics.Body.AngularVelocity = 0;
				this.Ship.Physics.Body.LinearVelocity = Geometry.Vector2.Zero;
				this.Ship.Physics.Body.AngularVelocity = 0;

				// Updates the ship collection's record of this ship's position to match the new
				// place.
				game.Sim.Ships.RefreshShipPosition(this.Ship);

				// Hack: move auto camera
				if (game.Sim.Camera.ViewController.FrameOfReference is Simulation.Cameras.AutoTrackingFrameOfReference autoCam)
				{
					autoCam.OnShipTeleported(this.Ship);
				}
			}
		}

		[ReflectiveSerialization(Explicit = true)]
		[SerialDerivedType(TypeName = "SetInvulnerable")]
		public class MPSetInvulnerableInput : Game.Multiplayer.MPInput
		{
			[Serialize]
			public bool Invulnerable { get; private set; }

			[Serialize(ReadContentOnly = true)]
			public List<Ships.Ship> Ships { get; } = new List<Ships.Ship>();

			public MPSetInvulnerableInput() { }

			public MPSetInvulnerableInput(IEnumerable<Ships.Ship> ships, bool invulnerable)
			{
				this.Ships.AddRange(ships);
				this.Invulnerable = invulnerable;
			}

			/// <summary>
			/// Applies the one flag to each listed ship; OnInvulnerableToggled chooses that flag
			/// for the whole selection.
			/// </summary>
			public override void Execute(Game.GameRoot game, int playerIndex, Network.MessengerID playerID, bool force = false)
			{
				foreach (var ship in this.Ships)
				{
					if (ship is null) { continue; }

					ship.IsInvulnerable = Invulnerable;
				}
			}
		}

		#endregion

		#region GUI

		/// <summary>
		/// Builds all of this mode's menus and floating toolboxes once, after the base GUI. Each
		/// menu action enqueues an input instead of editing the simulation directly.
		/// </summary>
		protected override void CreateModeSpecificGui()
		{
			base.CreateModeSpecificGui();

			this.Game.Gui.Miniview.Y = 10;

			#region Selected ship menu

			AddShipMenuItems(this.Game.Gui.ShipGui.ShipsCard.Menu);
			AddPartMenuItems(this.Game.Gui.ShipGui.PartsCard.Menu);

			#endregion

			// Window box
			var floatingWindowBoxes = new Halfling.Gui.SimpleBox
			{
				AnchorRect = Halfling.Gui.AnchorPresets.Fill,
				NineSlice = { Flags = Halfling.Gui.NineSliceFlags.None },
			};
			floatingWindowBoxes.Components.Add(Garvetix.Game.Gui.WidgetFader.ShowWhenMapHidden(this.Game, true, true, default));
			// The container fills the screen, so it is set not to block input meant for the
			// widgets or world beneath it.
			floatingWindowBoxes.InputBlockMode = Halfling.Gui.InputBlockMode.None;
			this.Game.Gui.RootWidget.AddChild(floatingWindowBoxes);

			var newShipCategory = new Halfling.Gui.MenuCategory()
			{
				TextProvider = Localization.Strings.KeyString("CreativeMode/NewShip"),
				AutoSize = { AutoWidthMode = Halfling.Gui.AutoSizeMode.Grow },
				StateNormalNineSlice = { Flags = Halfling.Gui.NineSliceFlags.All },
				StateHighlightedNineSlice = { Flags = Halfling.Gui.NineSliceFlags.All },
				StatePressedNineSlice = { Flags = Halfling.Gui.NineSliceFlags.All },
				StateDisabledNineSlice = { Flags = Halfling.Gui.NineSliceFlags.All },
			};
			newShipCategory.Components.Add(Garvetix.Game.Gui.WidgetFader.ShowWhenMapHidden(this.Game, true, true, new Geometry.Vector2(0, -50)));
			// Checked before each frame's input, so the New Ship menu accepts no input while a
			// ship toolbox is open.
			newShipCategory.BeforeFrameInput += (a, b) =>
				newShipCategory.SelfInputActive = !this.Game.Gui.ShipGui.HasOpenToolbox;
			this.Game.Gui.MenuBar.AddChild(newShipCategory);

			// Adds one item per ship rule. A click spawns that ship at the camera's location for
			// the local player, or for player 0 when the index is negative, as it is after
			// FinishInitNewGame.
			foreach (var shipRules in GameApp.Rules.Ships)
			{
				var btn = newShipCategory.AddItem(shipRules.NameKey, null, null);
				btn.Clicked += (a, b) =>
				{
					var input = new MPNewShipInput(
						shipRules.ID, Localization.Strings.GetText("Misc/DefaultShipName"),
						this.Game.LocalPlayerIndex >= 0 ? this.Game.LocalPlayerIndex : 0,
						this.Sim.Camera.Location, Settings.DefaultRoles, Settings.DefaultPaintScheme);

					this.Game.NetManager.EnqueueInput(input);
				};
			}

			#region Ships Toolbox

			var shipsToolbox = new Gui.ShipsToolbox(this.Game)
			{
				SelfActive = false,
				Rect = new(10, 50, 274, 500),
			};
			floatingWindowBoxes.AddChild(shipsToolbox);
			// Added to _toDispose so that Dispose releases this toolbox.
			_toDispose.Add(shipsToolbox);

			var shipsToolboxBtn = new Halfling.Gui.Button
			{
				TextProvider = Localization.Strings.KeyString("CreativeMode/ShipLibrary"),
				AutoSize = { AutoWidthMode = Halfling.Gui.AutoSizeMode.Grow },
				StateNormalTextRenderer = { Padding = new Halfling.Gui.Borders(8, 0, 8, 0) },
				StateHighlightedTextRenderer = { Padding = new Halfling.Gui.Borders(8, 0, 8, 0) },
				StatePressedTextRenderer = { Padding = new Halfling.Gui.Borders(8, 0, 8, 0) },
				StateDisabledTextRenderer = { Padding = new Halfling.Gui.Borders(8, 0, 8, 0) },
			};
			shipsToolboxBtn.Components.Add(Garvetix.Game.Gui.WidgetFader.ShowWhenMapHidden(this.Game, true, true, new(0, -50)));
			shipsToolboxBtn.Clicked += (a, b) =>
			{
				// The library button only opens the toolbox, while the cheat menu items below
				// toggle theirs.
				shipsToolbox.SelfActive = true;
				floatingWindowBoxes.Children.RaiseToFront(shipsToolbox);
			};

			this.Game.Gui.MenuBar.AddChild(shipsToolboxBtn);

			#endregion



			var cheatsCategory = new Halfling.Gui.MenuCategory(Garvetix.Gui.WidgetRules.Instance.HamburgerButton!);
			cheatsCategory.Components.Add(Garvetix.Game.Gui.WidgetFader.ShowWhenMapHidden(this.Game, true, true, new(0, -50)));
			this.Game.Gui.MenuBar.AddChild(cheatsCategory);

			#region Play As

			cheatsCategory.MenuBox.AddChild(new Gui.PlayAsMenu(this.Game));

			#endregion

			#region Random Ships

			{
				var randomShipsToolbox = new Gui.RandomShipsToolbox(this.Game)
				{
					SelfActive = false,
					Rect = new(10, 50, 324, 600),
				};
				floatingWindowBoxes.AddChild(randomShipsToolbox);

				var menuItem = cheatsCategory.AddItem(Localization.Strings.KeyString("CreativeMode/RandomShips/Title"), null, null);
				menuItem.Clicked += (a, b) =>
				{
					randomShipsToolbox.SelfActive = !randomShipsToolbox.SelfActive;
					floatingWindowBoxes.Children.RaiseToFront(randomShipsToolbox);
				};
			}

			#endregion

			// The battle helper is only offered when inputs do not have to go over the network.
			if (!this.Game.NetManager.RequiresNetworkedInputs)
			{
				var battleHelper = new Gui.BattleHelper(this.Game)
				{
					SelfActive = false,
					Rect = new(10, 50, 400, 600),
				};
				floatingWindowBoxes.AddChild(battleHelper);

				var menuItem = cheatsCategory.AddItem(Localization.Strings.KeyString("CreativeMode/BattleHelper/Title"), null, null);
				menuItem.Clicked += (a, b) =>
				{
					battleHelper.SelfActive = !battleHelper.SelfActive;
					floatingWindowBoxes.Children.RaiseToFront(battleHelper);
				};
			}

			// The camera and benchmark helpers only appear in developer mode.
			if (GameApp.IsDeveloperMode)
			{
				var camHelper = new Gui.CameraHelper(this.Game)
				{
					SelfActive = false,
					Rect = new(10, 50, 450, 600),
				};
				floatingWindowBoxes.AddChild(camHelper);

				var menuItem = cheatsCategory.AddItem(Localization.Strings.KeyString("CreativeMode/CameraHelper/Title"), null, null);
				menuItem.Clicked += (a, b) =>
				{
					camHelper.SelfActive = !camHelper.SelfActive;
					floatingWindowBoxes.Children.RaiseToFront(camHelper);
				};
			}

			if (GameApp.IsDeveloperMode)
			{
				var benchmarkHelper = new Gui.BenchmarkHelper(this.Game)
				{
					SelfActive = false,
					Rect = new(10, 50, 450, 400),
				};
				floatingWindowBoxes.AddChild(benchmarkHelper);

				var menuItem = cheatsCategory.AddItem(Localization.Strings.KeyString("CreativeMode/BenchmarkHelper/Title"), null, null);
				menuItem.Clicked += (a, b) =>
				{
					benchmarkHelper.SelfActive = !benchmarkHelper.SelfActive;
					floatingWindowBoxes.Children.RaiseToFront(benchmarkHelper);
				};
			}

			#region Simulation Cleanup

			// Each clear command asks for confirmation unless SuppressConfirmation is active; the
			// handler is async so the dialog can be awaited.
			cheatsCategory.AddItem(Localization.Strings.KeyString("CreativeMode/ClearEverything"), null, async (a, b) =>
			{
				if ((bool)Garvetix.Input.Inputs.General.SuppressConfirmation ||
					await Halfling.Gui.Dialogs.TwoButtonDialog.Show(Localization.Strings.GetText("CreativeMode/ClearEverythingConfirm")) ==
					Halfling.Gui.Dialogs.TwoButtonDialog.DialogResponse.Ok)
				{
					this.Game.NetManager.EnqueueInput(new MPClearObjectsInput(
						MPClearObjectsInput.ObjectTypes.SignificantShips |
						MPClearObjectsInput.ObjectTypes.InsignificantShips |
						MPClearObjectsInput.ObjectTypes.Projectiles));
				}
			});

			cheatsCategory.AddItem(Localization.Strings.KeyString("CreativeMode/ClearDebris"), null, async (a, b) =>
			{
				if ((bool)Garvetix.Input.Inputs.General.SuppressConfirmation ||
					await Halfling.Gui.Dialogs.TwoButtonDialog.Show(Localization.Strings.GetText("CreativeMode/ClearDebrisConfirm")) ==
					Halfling.Gui.Dialogs.TwoButtonDialog.DialogResponse.Ok)
				{
					this.Game.NetManager.EnqueueInput(new MPClearObjectsInput(MPClearObjectsInput.ObjectTypes.InsignificantShips));
				}
			});

			cheatsCategory.AddItem(Localization.Strings.KeyString("CreativeMode/ClearProjectiles"), null, async (a, b) =>
			{
				if ((bool)Garvetix.Input.Inputs.General.SuppressConfirmation ||
					await Halfling.Gui.Dialogs.TwoButtonDialog.Show(Localization.Strings.GetText("CreativeMode/ClearProjectilesConfirm")) ==
					Halfling.Gui.Dialogs.TwoButtonDialog.DialogResponse.Ok)
				{
					this.Game.NetManager.EnqueueInput(new MPClearObjectsInput(MPClearObjectsInput.ObjectTypes.Projectiles));
				}
			});

			#endregion

			var fogOfWar = cheatsCategory.AddToggleItem(
				Halfling.Gui.ToggleButton.Style.Check,
				Localization.Strings.KeyString("CreativeMode/FogOfWar"),
				false, null, null);
			// Local selecting is turned off, so a click does not flip the check mark itself. The
			// click sends the opposite of the shown state, and the BeforeFrameInput handler below
			// shows the value once the input has run.
			fogOfWar.SelectionController.EnableSelect = false;
			fogOfWar.SelectionController.EnableDeselect = false;
			fogOfWar.Clicked += (a, b) =>
				this.Game.NetManager.EnqueueInput(new MPSetFogOfWarInput(!fogOfWar.IsSelected));

			var friendlyFire = cheatsCategory.AddToggleItem(
				Halfling.Gui.ToggleButton.Style.Check,
				Localization.Strings.KeyString("CreativeMode/FriendlyFire"),
				false, null, null);
			friendlyFire.SelectionController.EnableSelect = false;
			friendlyFire.SelectionController.EnableDeselect = false;
			friendlyFire.Clicked += (a, b) =>
				this.Game.NetManager.EnqueueInput(new MPSetFriendlyFireInput(!friendlyFire.IsSelected));

			#region Drag and drop

			// A list item that is never shown; selecting it activates its PlaceShipState, which
			// OnDragEnter uses to place a ship dropped onto the window.
			_loadStateItem = new()
			{
				SelectionController = { SelectionManager = this.Game.Gui.StateSelectionManager! },
			};
			this.Game.Gui.SelectionStates[_loadStateItem] = new SelectionStates.PlaceShipState(this.Game, null);

			#endregion

			// Money and fuel labels are removed because OnInputTick resets both values every tick.
			this.Game.Gui.PlayerMoneyLabel.Unparent();
			this.Game.Gui.PlayerFuelLabel.Unparent();

			// The map button is only shown when there is more than one node and inputs are not
			// networked.
			this.Game.Gui.GlobalGui.ToggleMapButton.SelfActive = this.Game.Map.Nodes.NodeCount > 1 && !this.Game.NetManager.RequiresNetworkedInputs;

			this.Game.Gui.AfterFrameInput += OnHandlingHotkeys;
			this.Game.Gui.DragEnter += OnDragEnter;

			// Copies the mode flags onto the check marks each frame, so every peer's menu follows
			// the state that was executed.
			this.Game.Gui.BeforeFrameInput += (a, b) =>
			{
				fogOfWar.IsSelected = this.FogOfWar;
				friendlyFire.IsSelected = this.FriendlyFire;
			};
		}

		/// <summary>
		/// Widgets this manager owns and releases in Dispose.
		/// </summary>
		private readonly List<IDisposable> _toDispose = new();

		/// <summary>
		/// The ship menu items are shown only while at least one ship is selected. The invulnerable
		/// check shows as set if any selected ship is invulnerable.
		/// </summary>
		private void AddShipMenuItems(Halfling.Gui.MenuCategory shipMenu)
		{
			var allegianceMenu = new Gui.ShipAllegianceMenu(this.Game);
			shipMenu.MenuBox.AddChild(allegianceMenu);

			var aiMenu = new Gui.ShipAiMenu(this.Game);
			shipMenu.MenuBox.AddChild(aiMenu);

			var invulnerableBtn = shipMenu.AddToggleItem(
				Halfling.Gui.ToggleButton.Style.Check,
				Localization.Strings.KeyString("CreativeMode/Invulnerable"),
				false, null, null);
			invulnerableBtn.ToolTips.TextProvider = Localization.Strings.KeyString("CreativeMode/InvulnerableTip");
			invulnerableBtn.SelectionController.EnableSelect = false;
			invulnerableBtn.SelectionController.EnableDeselect = false;
			invulnerableBtn.Clicked += OnInvulnerableToggled;

			var removeBtn = shipMenu.AddItem(
				Localization.Strings.KeyString("CreativeMode/RemoveShip"),
				null, (a, b) => RemoveSelectedShips());
			removeBtn.ToolTips.TextProvider = Localization.Strings.KeyString("CreativeMode/RemoveShipTip");

			this.Game.Gui.ShipGui.ShipsCard.BeforeInputWhileActive((a, b) =>
			{
				var numSelected = this.Sim.PlayerInput.SelectedShips.Count;
				allegianceMenu.SelfActive = numSelected > 0;
				aiMenu.SelfActive = numSelected > 0;
				invulnerableBtn.SelfActive = numSelected > 0;
				invulnerableBtn.IsSelected = this.Sim.PlayerInput.SelectedShips.Any(s => s.IsInvulnerable);
				removeBtn.SelfActive = numSelected > 0;
			});
		}

		/// <summary>
		/// If any selected ship is invulnerable, all of them are made vulnerable; otherwise all are
		/// made invulnerable. For example, with two ships selected and one invulnerable, both end
		/// up vulnerable.
		/// </summary>
		private void OnInvulnerableToggled(object? sender, EventArgs e)
		{
			var isInvulnerable = !this.Sim.PlayerInput.SelectedShips.Any(s => s.IsInvulnerable);

			this.Game.NetManager.EnqueueInput(
				new MPSetInvulnerableInput(this.Sim.PlayerInput.SelectedShips, isInvulnerable));
		}

		private void AddPartMenuItems(Halfling.Gui.MenuCategory partMenu)
		{
			var destructBtn = partMenu.AddItem(
				Localization.Strings.KeyString("CreativeMode/PartDestruct"),
				null, OnPartDestructClicked);
			destructBtn.ToolTips.TextProvider = Localization.Strings.KeyString("CreativeMode/PartDestructTip");
		}

		/// <summary>
		/// The selected parts are read after the dialog closes, so the input holds the selection at
		/// the moment of confirming.
		/// </summary>
		private async void OnPartDestructClicked(object? sender, System.EventArgs e)
		{
			if ((bool)Garvetix.Input.Inputs.General.SuppressConfirmation ||
				await Halfling.Gui.Dialogs.TwoButtonDialog.Show(
					Localization.Strings.GetText("CreativeMode/ConfirmPartDestruct"),
					Localization.Strings.GetText("CreativeMode/PartDestructOkay"), null) ==
				Halfling.Gui.Dialogs.TwoButtonDialog.DialogResponse.Ok)
			{
				var input = new Garvetix.Game.Multiplayer.MPInputs.MPSelfDestructPartsInput(this.Sim.PlayerInput.SelectedParts);
				this.Game.NetManager.EnqueueInput(input);
			}
		}

		/// <summary>
		/// Hotkeys are ignored while a ship toolbox is open.
		/// </summary>
		private void OnHandlingHotkeys(object? sender, EventArgs e)
		{
			if (!this.Game.Gui.ShipGui.HasOpenToolbox)
			{
				if (Garvetix.Input.Inputs.CreativeMode.DeleteShip.WasPressed
					&& this.Sim.PlayerInput.SelectedShips.Count > 0)
				{
					RemoveSelectedShips();
				}

				// MoveShip is read through its bool conversion instead of WasPressed, so it sends
				// move inputs on every frame it reports true.
				if ((bool)Garvetix.Input.Inputs.CreativeMode.MoveShip
					&& this.Sim.PlayerInput.SelectedShips.Count > 0)
				{
					MoveSelectedShipsToDests();
				}
			}
		}

		/// <summary>
		/// The Where filter is enumerated when the MPRemoveShipsInput constructor copies it, after
		/// confirmation, so it sees the selection as it is then.
		/// </summary>
		private async void RemoveSelectedShips()
		{
			if ((bool)Garvetix.Input.Inputs.General.SuppressConfirmation ||
				await Halfling.Gui.Dialogs.TwoButtonDialog.Show(
					Localization.Strings.GetText("CreativeMode/ConfirmRemoveShip"),
					Localization.Strings.GetText("CreativeMode/RemoveShipOkay"), null) ==
				Halfling.Gui.Dialogs.TwoButtonDialog.DialogResponse.Ok)
			{
				this.Game.NetManager.EnqueueInput(new MPRemoveShipsInput(
					this.Sim.PlayerInput.SelectedShips.Where(s => this.SimMode.AllowCullShip(s))));
			}
		}

		/// <summary>
		/// Moves each selected ship to the last destination of its displayed command. With
		/// waypoints A, B and C, the ship jumps to C and takes C's rotation; ships without a valid
		/// command are skipped.
		/// </summary>
		private void MoveSelectedShipsToDests()
		{
			foreach (var ship in this.Sim.PlayerInput.SelectedShips)
			{
				var cmd = ship.Commands.CurDisplayedCommand;
				if (cmd is null || !cmd.IsValid()) { continue; }

				using var dests = Pooling.TempList<(Geometry.Vector2 loc, Geometry.Direction rot, Halfling.Timing.Time delay, Halfling.Graphics.Color color)>.Alloc();
				cmd.GetWorldDestinations(dests, ship.WorldCenter);

				if (dests.Count > 0)
				{
					var last = dests[dests.Count - 1];
					var worldLoc = last.loc;
					var dir = last.rot;

					this.Game.NetManager.EnqueueInput(
						new MPMoveShipInput(ship, worldLoc, dir));
				}
			}
		}

		private Halfling.Gui.ListItem _loadStateItem;

		/// <summary>
		/// Treats the dragged text as a file location and loads a ship image from it. The
		/// place-ship state is entered at once with an empty prototype, and the download and
		/// decoding run on a worker thread.
		/// </summary>
		private async void OnDragEnter(object? sender, Halfling.Windows.DragEventArgs e)
		{
			// Drops are ignored while the build toolbox is open, or when the drag carries no text.
			if (e.Text is null || this.Game.Gui.ShipGui.BuildToolbox.SelfActive) { return; }

			_loadStateItem.IsSelected = true;
			var state = (SelectionStates.PlaceShipState)this.Game.Gui.SelectionStates[_loadStateItem];
			state.SetShipPrototype(null, true);

			e.Accept = true;

			try
			{
				var ship = await Task.Run(async () =>
				{
					await using var ms = new System.IO.MemoryStream();
					await Halfling.Util.DownloadFileAsync(e.Text, ms);

					// The download leaves the stream at its end, so it is rewound before the
					// texture is read from it.
					ms.Position = 0;

					using var tex = Halfling.Graphics.TextureData.LoadFrom(ms);

					var name = Ships.Ship.GetNameFromFilename(e.Text);

					return Ships.Ship.Load(tex, name, this.Game.LocalPlayerIndex, true);
				});

				// The build toolbox may have opened during the load; in that case the ship is
				// discarded and the place state is left.
				if (!this.Game.Gui.ShipGui.BuildToolbox.SelfActive)
				{
					state.SetShipPrototype(ship, true);
				}
				else
				{
					_loadStateItem.IsSelected = false;
				}
			}
			catch (Exception ex)
			{
				_loadStateItem.IsSelected = false;

				// Wait til map is visible (this sim).
				while (Halfling.App.Director.PeekState() != this.Game)
				{
					await this.Game.UntilInput(1);
				}

				// The exception message is escaped so that its characters do not break the
				// dialog's text markup.
				Halfling.Gui.Dialogs.OneButtonDialog.Show(
					Localization.Strings.FormatText("Misc/LoadShipError",
						Halfling.StringTools.EscapeForXml(ex.Message)));
			}
		}

		#endregion

		/// <summary>
		/// A ship is locked only while a ship toolbox is open and a single ship is selected;
		/// otherwise the lock becomes null.
		/// </summary>
		public override void Input()
		{
			base.Input();

			// update cull lock
			var ship = this.Game.Gui.ShipGui.HasOpenToolbox
				? this.Sim.PlayerInput.GetSingleSelectedShip(true)
				: null;

			// Compared by reference so that an input goes out only when the locked ship changes,
			// not on every frame. LocalCullLock is also set in MPNewShipInput.Execute, so a newly
			// spawned ship does not send a duplicate lock input.
			if (!ReferenceEquals(this.LocalCullLock, ship))
			{
				this.LocalCullLock = ship;
				this.Game.NetManager.EnqueueInput(new MPSetCullLockInput(ship));
			}
		}

		/// <summary>
		/// Money and fuel are reset to the starting amounts on every tick, so spending never runs
		/// them down. The mouse RPC is skipped while its invoker is null.
		/// </summary>
		public override void OnInputTick(Halfling.Timing.Time dt)
		{
			base.OnInputTick(dt);

			foreach (var p in this.Game.PlayerStates)
			{
				p.SetMoney(this.Rules.StartingMoney);
				p.SetFuel(this.Rules.StartingFuel);
			}

			this._setMouseLocRpc?.Invoke(this.Sim.WorldMouseLoc, RpcReceivers.Others);
		}

		/// <summary>
		/// Records how many significant ships are on the node being left; the map marker reads this
		/// count.
		/// </summary>
		public override void OnSwitchingSimulation()
		{
			var ns = GetMapNodeData(this.Game.CurrentMapNode);
			ns.NumShips = this.Sim.Ships.SignificantShips.Count();
		}

		/// <summary>
		/// Invoker for the SetMouseLocRpc method named in the attribute.
		/// </summary>
		[RpcInvoker("SetMouseLocRpc")]
		private RpcActionInvoker<Geometry.Vector2>? _setMouseLocRpc;

		/// <summary>
		/// Any node may be switched to, at any time.
		/// </summary>
		public override bool AllowFreeMapNodeSwitch(GalaxyMap.MapNode node)
			=> true;

		/// <summary>
		/// Stored under the name NodeData; being readonly, it is filled in place when read.
		/// </summary>
		[Serialize(Alias = "NodeData", ReadContentOnly = true)]
		private readonly Dictionary<GalaxyMap.MapNode, MapNodeData> _nodeData = new();
		/// <summary>
		/// Creates an empty entry the first time a node is asked about, so the result is never
		/// null, and drawing a node also adds it.
		/// </summary>
		public MapNodeData GetMapNodeData(GalaxyMap.MapNode node)
		{
			if (!this._nodeData.TryGetValue(node, out var nodeData))
			{
				this._nodeData.Add(node, nodeData = new());
			}

			return nodeData;
		}

		/// <summary>
		/// The sprite offset is rotated by rot and scaled before it is added to the node location.
		/// With rot zero, an offset of (10, 0) and a scale of 2, the marker is centered 20 units to
		/// the right of the node.
		/// </summary>
		public override void DrawMapNodeExtras(GalaxyMap.MapNode node, float scale, Geometry.Direction rot, GalaxyMap.NodeInputState inputState)
		{
			var data = GetMapNodeData(node);
			// The marker is skipped on the current node, whose count may be stale until the next
			// switch.
			if (data.NumShips > 0 && node != this.Game.CurrentMapNode)
			{
				var sprite = Rules.Gui.ShipsPresentSprite;
				var center = node.Location + Rules.Gui.ShipsPresentSpriteOffset.RotateAroundOrigin(rot) * scale;
				Halfling.App.Graphics.SetToMaterial(sprite);
				Halfling.App.Graphics.Draw(new Halfling.Graphics.Quad(Geometry.RotRect.CenteredOn(center, sprite.Size * scale, rot), sprite));
			}
		}

		/// <summary>
		/// Keyed by the sender's messenger ID and filled by SetMouseLocRpc; the entry is removed
		/// when that player leaves.
		/// </summary>
		public Dictionary<Network.MessengerID, CursorLoc> OtherPlayerWorldMouseLocs { get; } = new();

		/// <summary>
		/// SetMouseLocRpc only changes Target once an entry exists; both fields start at the first
		/// position received.
		/// </summary>
		public class CursorLoc
		{
			public Geometry.Vector2 Current;

			public Geometry.Vector2 Target;

			public CursorLoc(Geometry.Vector2 loc)
				=> this.Current = this.Target = loc;
		}

		public override void OnPlayerLeft(int playerIndex, Network.MessengerID playerID)
		{
			base.OnPlayerLeft(playerIndex, playerID);
			this.OtherPlayerWorldMouseLocs.Remove(playerID);
		}

		/// <summary>
		/// Ordered delivery keeps an older position from arriving after a newer one.
		/// </summary>
		[Rpc(Mode = Network.TransmitMode.OrderedUDP)]
		private void SetMouseLocRpc(Geometry.Vector2 worldMouseLoc, RpcInfo rpcInfo)
		{
			if (this.OtherPlayerWorldMouseLocs.TryGetValue(rpcInfo.SenderID, out var loc))
			{
				loc.Target = worldMouseLoc;
			}
			else
			{
				this.OtherPlayerWorldMouseLocs[rpcInfo.SenderID] = new(worldMouseLoc);
			}
		}

		/// <summary>
		/// A null input throws. Anything the base allows is accepted; otherwise only the listed
		/// types pass, from any source player, and every other input is rejected.
		/// </summary>
		public override bool AllowMPInput(Game.Multiplayer.MPInput mpInput, int sourcePlayer)
		{
			if (mpInput is null) { throw new ArgumentNullException(nameof(mpInput)); }

			if (base.AllowMPInput(mpInput, sourcePlayer)) { return true; }

			switch (mpInput)
			{
				case Garvetix.Game.Multiplayer.MPInputs.MPSelfDestructPartsInput:
				case SelectionStates.PlaceShipState.MPPlaceShipInput:
				case MPNewShipInput:
				case Gui.PlayAsMenu.MPSetPlayerIndexInput:
				case Garvetix.Game.Multiplayer.MPInputs.MPUpdateShipInput:
				case Garvetix.Game.Multiplayer.MPInputs.MPUpdatePaintInput:
				case MPSetCullLockInput:
				case MPClearObjectsInput:
				case MPSetFogOfWarInput:
				case MPSetFriendlyFireInput:
				case MPRemoveShipsInput:
				case MPMoveShipInput:
				case MPSetInvulnerableInput:
				case Gui.ShipAllegianceMenu.MPSetAllegianceInput:
				case Gui.ShipAiMenu.MPSetAIInput:
					return true;
			}

			return false;
		}
	}
}
