/*
 * Runs the career game mode on top of the shared game mode manager. It generates the galaxy map
 * with per-star-system data and sets up new games and starting ships. It also decides which parts
 * and multiplayer inputs are allowed, and tracks fame, faction reputation, crew limits and
 * difficulty settings. Per-node data in _nodeData is filled while the map is generated and
 * refreshed by OnSwitchingSimulation; map drawing, jump checks, crew counts and the game-over
 * check all read it. Fame and reputation changes queue on-screen announcements that share
 * _pendingMissionAnim, so they play one at a time. WriteTo writes the difficulty IDs under the
 * same names the serial constructor reads back.
 */
using Garvetix.Backgrounds;
using Garvetix.Data;
using Garvetix.Factions;
using Garvetix.Game;
using Garvetix.Game.Gui;
using Garvetix.Game.Multiplayer;
using Garvetix.Game.Multiplayer.MPInputs;
using Garvetix.Game.SelectionStates;
using Garvetix.Generators.Simulation;
using Garvetix.GalaxyMap;
using Garvetix.Gui;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Halfling.Application;
using Halfling.Collections;
using Garvetix.Modes.Career.Comms;
using Garvetix.Modes.Career.Map;
using Garvetix.Modes.Career.Missions;
using Garvetix.Modes.Career.Missions.Objectives;
using Garvetix.Modes.Career.Missions.Rewards;
using Garvetix.Modes.Career.TechTree;
using Halfling.Geometry;
using Halfling.Gui.Dialogs;
using Garvetix.Localization;
using Halfling.Graphics;
using Halfling.Graphics.Text;
using System.IO;
using System.Linq;
using Garvetix.Ships;
using Garvetix.Ships.Parts;
using Halfling.Network;
using Halfling.Gui;
using Halfling.Gui.Components.Text;
using Garvetix.Simulation;
using System.Diagnostics.CodeAnalysis;
using Garvetix.Graphics;
using System.Text;
using Halfling.Input;
using Halfling.Pooling;
using System.Threading.Tasks;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using Halfling.Gui.Animation;
using Garvetix.Gui.SettingsConfig;
using Garvetix.Ships.Doors;
using Halfling;
using Garvetix.Modes.Career;
using Garvetix.Input;
using Garvetix.Ships.Crew;
using System.Runtime.InteropServices;
using Halfling.Gui.Quick;
using System.Runtime.CompilerServices;
using Halfling.Logging;
using Halfling.Random;
using Garvetix.Modes.Creative.MPInputs;

namespace Garvetix.Modes.Career
{
	[SerialDerivedType("CareerMode"), ReflectiveSerialization(Explicit = true)]
	internal class CareerGameModeManager : GameModeManager
	{
		/// <summary>
		/// Every human player slot is put on this team in FinishInitNewGame. It is also the
		/// fallback player index for init slots without a team, and the index given to observers.
		/// </summary>
		public const int HUMAN_PLAYER_TEAM = 0;

		/// <summary>
		/// Handed out by IsPartLocked and IsDoorLocked even when they return false.
		/// </summary>
		private readonly static ITextProvider s_lockedTooltip =
			Garvetix.Localization.Strings.KeyString("CareerMode/PartLocked");


		#region Static features

		/// <summary>
		/// Per-star-system state kept in _nodeData for every map node. It is created while the map
		/// is generated and serialized with the game, so systems the player has left keep their
		/// details.
		/// </summary>
		[ReflectiveSerialization(Explicit = true)]
		public class MapNodeData
		{
			/// <summary>
			/// Drawn from the map-generation random stream as the node is added, so it depends on
			/// the galaxy seed and on the order nodes are created.
			/// </summary>
			[Serialize]
			public ulong RandomSeed;

			/// <summary>
			/// Null when the system has no tier range; the map text, tooltip, save header and
			/// visit-mission fame prereq all skip it in that case.
			/// </summary>
			[Serialize]
			public Range<int>? TierRange;

			/// <summary>
			/// Null falls back to the first entry of the sector type list in SectorType.
			/// </summary>
			[Serialize(Optional = true)]
			public ID<SectorTypeRules>? SectorTypeID;

			/// <summary>
			/// Marks the starting system; InitGalaxyMap sets it on the node closest to the origin
			/// when no node has it after generation.
			/// </summary>
			[Serialize(Optional = true)]
			public bool IsInitNode;

			/// <summary>
			/// Centre used for placing starter ships and for forcing spawns in FinishInitNewGame.
			/// </summary>
			[Serialize(Optional = true)]
			public Vector2 SpawnPoint;

			/// <summary>
			/// Maps player index to crew count. It is recorded when the simulation leaves this node
			/// and cleared when the node becomes current, so GetTotalPlayerCrew can count crew in
			/// systems that are not loaded.
			/// </summary>
			[Serialize(Optional = true, ReadContentOnly = true)]
			public readonly Dictionary<int, int> HumanPlayerCrew = new();

			/// <summary>
			/// Count of the local player's significant ships left here when the simulation switched
			/// away. A value above zero allows jumps to this node and draws the friendlies marker.
			/// It also keeps the game-over window from appearing.
			/// </summary>
			[Serialize(Optional = true)]
			public int NumFriendlyShips;

			public SectorTypeRules SectorType
			{
				get
				{
					// A set ID must exist in SectorTypesByID or the dictionary lookup throws; a
					// null ID returns SectorTypes[0].
					if (SectorTypeID is { } id)
						return GameApp.Rules.CareerMode.SectorTypesByID[id];
					else // Not set? Use default sector type.
						return GameApp.Rules.CareerMode.SectorTypes[0];
				}
			}
		}

		#endregion



		#region Member data

		/// <summary>
		/// Shown, made interactive and flashed each frame by UpdateToolboxButtons.
		/// </summary>
		private ToggledImageButton _commsBtn;
		private MissionsHud _missionsHud;
		/// <summary>
		/// Created on the first click of the mission log button, then only shown or hidden.
		/// </summary>
		private CareerLogWindow _missionLog;

		/// <summary>
		/// Non-null while the game-over window is on screen. Update creates and removes it, and
		/// AllowSaveGame blocks saving while it exists.
		/// </summary>
		private GameOverGui _gameOverGui;

		/// <summary>
		/// Keyed by map node. GetMapNodeData indexes it directly, so every node on the map needs an
		/// entry; InitGalaxyMap adds one as each node is generated.
		/// </summary>
		[Serialize(Alias = "NodeData", ReadContentOnly = true)]
		private readonly Dictionary<MapNode, MapNodeData> _nodeData = new();

		/// <summary>
		/// Factions without an entry count as zero reputation through GetCount.
		/// </summary>
		[Serialize(Alias = "FactionReputations", Optional = true, ReadContentOnly = true)]
		private readonly Dictionary<ID<FactionRules>, int> _factionReputations = new();

		/// <summary>
		/// Per-faction fractional reputation loss carried from one AccumulateReputationLoss call to
		/// the next.
		/// </summary>
		[Serialize(Alias = "AccumulatedReputationLoss", Optional = true, ReadContentOnly = true)]
		private readonly Dictionary<ID<FactionRules>, float> _accumulatedReputationLoss = new();

		/// <summary>
		/// Tail of the announcement queue: each animation method swaps in its own task and awaits
		/// the previous one. It starts completed, so the first animation runs at once.
		/// </summary>
		private Task _pendingMissionAnim = Task.CompletedTask;

		/// <summary>
		/// Backing field for PlayerFame; changing it through the property is what clamps the value,
		/// raises the event and triggers the level-up animation.
		/// </summary>
		private int p_playerFame;
		private PlayerFameLabel p_playerFameLabel;

		#endregion



		#region Member properties

		public CareerModeRules Rules => GameApp.Rules.CareerMode;

		public new CareerInit Init => (CareerInit)base.Init;


		/// <summary>
		/// Rules in effect; only a confirmed SetCombatDifficulty call changes them.
		/// </summary>
		public CombatDifficultyRules CombatDifficulty { get; private set; }

		/// <summary>
		/// Holds the confirmed difficulty and possibly a pending one that has been chosen but not
		/// confirmed; see SetCombatDifficulty.
		/// </summary>
		public MPValue<ID<CombatDifficultyRules>> CombatDifficultyID { get; private set; }		

		public EconDifficultyRules EconDifficulty { get; private set; }

		public MPValue<ID<EconDifficultyRules>> EconDifficultyID { get; private set; }		

		public CrewScarcityRules CrewScarcity { get; private set; }

		public MPValue<ID<CrewScarcityRules>> CrewScarcityID { get; private set; }

		/// <summary>
		/// The initializer supplies true when a save has no value for it; the new-game constructor
		/// replaces it with the init setting.
		/// </summary>
		[Serialize(Optional = true)]
		public MPValue<bool> DisableCrewConstruction { get; set; } = new MPValue<bool>(true);

		[Serialize(Optional = true)]
		public MPValue<bool> DisableExploration { get; set; }

		[Serialize(Optional = true)]
		public MPValue<bool> DisableSalvaging { get; set; }

		[Serialize(Optional = true)]
		public MPValue<bool> DisableNebulas { get; set; }


		public bool IsSalvagingDisabled => DisableSalvaging.Confirmed && DisableCrewConstruction.Confirmed; 


		/// <summary>
		/// The cast holds because CreateSimMode only makes CareerSimModeManager instances.
		/// </summary>
		public CareerSimModeManager SimMode => (CareerSimModeManager)Sim.Mode;

		/// <summary>
		/// Throws if the current node has no entry in _nodeData.
		/// </summary>
		public MapNodeData CurrentMapNodeData => GetMapNodeData(Game.CurrentMapNode);

		public SectorTypeRules CurrentSectorType => CurrentMapNodeData.SectorType;		


		/// <summary>
		/// Filled with the visit-system missions built by CreateVisitNodeMissions when the map is
		/// generated.
		/// </summary>
		[Serialize(ReadContentOnly = true, Optional = true)]
		public MissionList GameGlobalAvailableMissions { get; private set; } = new MissionList();

		public MissionList GameGlobalPendingRewards { get; } = new MissionList();

		public MissionManager Missions { get; }

		public TechManager Techs { get; }

		[Serialize(Optional = true)]
		public int PlayerFame
		{
			get => p_playerFame;
			set
			{
				// Fame never drops below zero: setting -50 stores 0.
				value = Mathx.Max(value, 0);

				// Setting the same value raises no event and plays no animation.
				if (value != p_playerFame)
				{
					int oldFame = p_playerFame;
					// The title is read before and after the change, so crossing a FameTitles
					// threshold can be detected.
					var oldTitle = GetCurrentFameTitle();

					p_playerFame = value;
					Game.EventHub.OnPlayerFameChanged(oldFame, value);

					var newTitle = GetCurrentFameTitle();

					// Animate level up.
					if (value > oldFame && oldTitle != newTitle &&
						SerialState.CurrentOperation is null)
					{
						// Plays only on gains that change the title, and not while a serialization
						// operation is in progress, so loading a save with high fame does not
						// replay the announcement.
						DoFameLevelUpAnimation(newTitle);
					}
				}
			}
		}

		public PlayerFameLabel PlayerFameLabel
		{
			// Throws until CreateModeSpecificGui has created the label.
			get => p_playerFameLabel ?? throw new InvalidOperationException("PlayerFameLabel not created yet.");
			private set => p_playerFameLabel = value;
		}

		public CommsToolbox CommsToolbox { get; private set; }

		/// <summary>
		/// Saving stays blocked while the game-over window is shown.
		/// </summary>
		public override bool AllowSaveGame => _gameOverGui is null;

		#endregion



		#region Constructors

		/// <exception cref="ArgumentNullException"/>
		public CareerGameModeManager(GameRoot game, CareerInit init) : base(game, init)
		{
			// The init indices select entries of the rules arrays directly, so an index outside an
			// array throws. The values are confirmed at once because a new game has no pending
			// choice.
			SetCombatDifficulty(Rules.CombatDifficultyLevels[init.CombatDifficultyIndex].ID, confirmed: true);
			SetEconDifficulty(Rules.EconDifficultyLevels[init.EconDifficultyIndex].ID, confirmed: true);
			SetCrewScarcity(Rules.CrewScarcityLevels[init.CrewScarcityIndex].ID, confirmed: true);

			// These replace the property initializers, including the true default of
			// DisableCrewConstruction.
			DisableCrewConstruction = new MPValue<bool>(init.DisableCrewConstruction);
			DisableExploration = new MPValue<bool>(init.DisableExploration);
			DisableSalvaging = new MPValue<bool>(init.DisableSalvaging);
			DisableNebulas = new MPValue<bool>(init.DisableNebulas);

			Missions = new MissionManager(game);

			Techs = new TechManager(game);
			// Every tech unlock raises e_unlockedPartsChanged, so listeners can re-check which
			// parts are locked.
			Techs.TechUnlocked += (_, _) => e_unlockedPartsChanged?.Invoke(this, EventArgs.Empty);


		}

		/// <exception cref="ArgumentNullException"/>
		[GenericConstructor]
		protected CareerGameModeManager(GenericSerialReader reader) : base(reader)
		{
			// A save may lack a difficulty value; then the rules entry flagged IsDefault is used.
			// First throws if no entry is flagged. The same pattern follows for econ difficulty
			// and crew scarcity.
			if (reader.HasValueAt(nameof(CombatDifficulty)))
			{
				var cdrID = reader.ReadFromPath<ID<CombatDifficultyRules>>(nameof(CombatDifficulty));
				SetCombatDifficulty(cdrID, confirmed: true);
			}
			else
				SetCombatDifficulty(Rules.CombatDifficultyLevels.First(cdr => cdr.IsDefault).ID, confirmed: true);

			if (reader.HasValueAt(nameof(EconDifficulty)))
			{
				var edrID = reader.ReadFromPath<ID<EconDifficultyRules>>(nameof(EconDifficulty));
				SetEconDifficulty(edrID, confirmed: true);
			}
			else
				SetEconDifficulty(Rules.EconDifficultyLevels.First(edr => edr.IsDefault).ID, confirmed: true);

			if (reader.HasValueAt(nameof(CrewScarcity)))
			{
				var csrID = reader.ReadFromPath<ID<CrewScarcityRules>>(nameof(CrewScarcity));
				SetCrewScarcity(csrID, confirmed: true);
			}
			else
				SetCrewScarcity(Rules.CrewScarcityLevels.First(csr => csr.IsDefault).ID, confirmed: true);

			Missions = new MissionManager(Game);
			// Missions are read unconditionally, so the save needs a Missions entry; Techs below
			// is optional.
			Missions.ReadFrom(reader.GetReaderAtPath("Missions"));

			Techs = new TechManager(Game);
			if (reader.HasValueAt("Techs"))
				Techs.ReadFrom(reader.GetReaderAtPath("Techs"));
		}

		#endregion



		#region GameModeManager implementation

		public override MapRoot InitGalaxyMap([NotNull] out MapNode initNode)
		{
			var seed = Init.RandSeed;

			if (GameApp.IsDeveloperMode)
				Logger.Log("Galaxy seed: " + seed);

			// One random stream drives map generation, node seeds and visit-mission rewards, in
			// that order, so the same seed and rules rebuild the same galaxy.
			var rand     = new FastRand(seed);
			var mapRoot  = new MapRoot(Game);

			// Out-of-range size indices are clamped: -1 picks the first map size and a too-large
			// index picks the last.
			int sizeIndex = Mathx.Clamp(Init.MapSizeIndex, 0, Rules.MapSizes.Length - 1);
			// The generator has no per-node callback; node data is attached as each node is added
			// to the map during generation (and dropped again if a spawner removes the node).
			EventHandler<MapNode> onNodeAdded = (_, node) =>
			{
				var data = new MapNodeData();
				// Seeds are taken in node-creation order from the same stream the generator draws
				// from.
				data.RandomSeed = rand.UInt64();

				_nodeData[node] = data;
			};
			// Keeps _nodeData in step when generation removes a node again.
			EventHandler<MapNode> onNodeRemoved = (_, node) => _nodeData.Remove(node);
			mapRoot.Nodes.NodeAdded   += onNodeAdded;
			mapRoot.Nodes.NodeRemoved += onNodeRemoved;
			// The finally block detaches both handlers even if generation throws, so later node
			// changes neither create data nor draw from rand.
			try
			{
				Rules.MapSizes[sizeIndex].MapGenerator.Generate(mapRoot, rand);
			}
			finally
			{
				mapRoot.Nodes.NodeAdded   -= onNodeAdded;
				mapRoot.Nodes.NodeRemoved -= onNodeRemoved;
			}

			// Pick star system with initNode defined, or the one closest to the center if none exists.
			initNode = mapRoot.Nodes.FirstOrDefault(n => GetMapNodeData(n).IsInitNode);
			// If no node was marked, the node nearest (0, 0) is chosen and marked, so later
			// IsInitNode lookups find it.
			if (initNode is null)
			{
				initNode = mapRoot.Nodes.GetNodeClosestTo(Vector2.Zero);
				GetMapNodeData(initNode).IsInitNode = true;
			}


			// Runs after the init node is known because that node gets no visit mission.
			CreateVisitNodeMissions(mapRoot, initNode, rand);
			return mapRoot;
		}

		public override SimModeManager CreateSimMode(SimRoot sim, MapNode mapNode)
		{
			return new CareerSimModeManager(sim);
		}


		public override void FinishInitNewGame()
		{
			// Goes through the PlayerFame setter, so the fame-changed event fires.
			PlayerFame = EconDifficulty.StartingFame;

			// Set teams.
			for (int i = 0; i < Rules.MaxPlayers; i++)
				Game.GetPlayerState(i).Team = HUMAN_PLAYER_TEAM;

			// Each faction's civilian player joins its military player's team, so both are on the
			// same side.
			foreach (var fac in GameApp.Rules.Factions)
                Game.GetPlayerState(fac.CivilianPlayerIndex).Team = fac.MilitaryPlayerIndex;

            var spawnPoint = CurrentMapNodeData.SpawnPoint;

			void _InitPlayer(Ship starterShip)
			{
				// A starter ship that breaks the career ship rules stops the new game with an
				// exception.
				if (!Rules.IsShipDesignLegal(starterShip))
					throw new Exception("The selected ship design is not legal.");

				// Clear author so we don't show the same ship over and over.
				starterShip.Metadata.Author = "";

				// The spawn position is searched around the node's SpawnPoint using the ship's
				// bounding radius.
				starterShip.WorldCenter = ShipSpawner.GetSpawnLocation(Sim, spawnPoint,
					starterShip.WorldBoundingRadius, Sim.Rand);

				Sim.Ships.Add(starterShip);
				starterShip.InitializeToMax();

				// Gives every commandable MP player control group 0 for the ship.
				starterShip.Metadata.AddControlGroupForCommandablePlayers(0, Init.MPPlayers, this);

				if (starterShip.IsLocalPlayerShip)
					Sim.Camera.WorldLocation = starterShip.WorldCenter;

				// Starting money.
				var playerState = Game.GetPlayerState(starterShip.Metadata.PlayerIndex);
				// Example: starting money 10000, blueprint cost 6000 and required techs costing
				// 1500 and 500 leave 2000. With free build the player keeps all 10000.
				if (SimMode.AllowFreeBuild)
					playerState.Money = EconDifficulty.StartingMoney;
				else
					playerState.Money = EconDifficulty.StartingMoney - starterShip.GetTotalBlueprintCost();

				// Assume all the starting ship's techs are unlocked.
				using var _ = TempHashSet<TechRules>.Alloc();
				// Fills the pooled set with every tech the ship's design needs. Each tech is
				// unlocked so the player can build and repair the ship's parts.
				Rules.GetTechsRequired(starterShip, _);
				foreach (var tech in _)
				{
					Techs.UnlockTech(tech.ID);

					if (!SimMode.AllowFreeBuild) // If free building is allowed, just pretend no money was spent unlocking techs.
						playerState.Money -= tech.Cost;
				}
			}

			// Spawns inside this scope are forced near the spawn point; the override ends when the
			// using block closes.
			using (Sim.Stasis.ForceSpawnsNear(spawnPoint))
			{
				// Earlier code should have already determined that the save game contains a ship for each player.

				if (Init.StarterShip is ({ } shipName, { } shipData))
				{
					// A single chosen starter ship is loaded for player index 0 from its raw
					// bytes.
					using var shipStream = new MemoryStream(shipData);
					var ship = Ship.Load(shipStream, shipName, playerIndex: 0, randSeed: Sim.Rand.UInt64());

					_InitPlayer(ship);
				}
				else // Use starting ships from MP slots.
				{
					foreach (var playerInit in Init.MPPlayers)
					{
						// Only non-observer slots with exactly one ship get a starter ship; the
						// slot's team is used as the player index.
						if (!playerInit.IsObserver && playerInit.Ships.Count == 1)
						{
							var shipInit = playerInit.Ships[0];

							var ship = LoadSpawnShip(playerInit.Team, shipInit);
							_InitPlayer(ship);
						}
					}
				}
			}		
		}


		public override void OnGameStarting(bool loaded)
		{
			base.OnGameStarting(loaded);

			// Since PlayerID does not get saved, ships may have a different PlayerID from the player's original PlayerID in multiplayer.
			foreach (var ship in Sim.Ships)
			{
				// The player index is restored only when the original index still belongs to a
				// human player; other ships keep their current index.
				if (ship.Metadata.OriginalPlayerIndex is { } originalPlayerIndex && Game.HumanPlayersIndexes.Contains(originalPlayerIndex))
					ship.Metadata.PlayerIndex = originalPlayerIndex;
			}

			// Select the local player's ships on a new game, or if ships of other players are selected.
			if (!loaded || Sim.PlayerInput.SelectedShips.Any(s => !s.IsLocalPlayerShip))
			{
				// On a new game, or when a loaded selection includes another player's ships, the
				// selection is replaced by the local player's significant ships.
				Sim.PlayerInput.ClearSelectedShips();
				Sim.PlayerInput.SelectShips(Sim.Ships.LocalPlayerShips.Where(s => s.IsSignificant),
					updateMode: false);
			}

			// Fix for the DiscoverPOIsObjective bugged in v17.4 and earlier.
			foreach (var mission in Missions)
			{
				// The predicate returns false for every objective, so HasObjective never stops
				// early. Every DiscoverPOIsObjective it reaches gets its missing POI discovered
				// states filled in.
				mission.HasObjective((Objective objective) =>
				{
					(objective as DiscoverPOIsObjective)?.FixMissingPOIDiscoveredStates();
					return false; // Keep going through the predicate.
				});
            }
        }

		public override void GetIntegrityHash(IntegrityHash iHash)
		{
			base.GetIntegrityHash(iHash);
			// Adds mission state to the hash after the base state.
			Missions.GetIntegrityHash(iHash);
		}

		public override void Update()
		{
			base.Update();

			// Game over.
			if (_gameOverGui is null && !Sim.Ships.IsDoingLocalJump && !Game.IsDoingNodeJump)
			{
				// Check human player ships.
				if (Sim.Ships.HumanPlayerShips.None(s => s.Crew.Assigned.Count > 0))
				{
					// Reached only when no human ship here has assigned crew. The window then
					// appears only if no other node recorded friendly ships, and the whole check
					// is skipped during a local jump or node jump.
					if (_nodeData.None(kvp => kvp.Key != Game.CurrentMapNode && kvp.Value.NumFriendlyShips > 0))
					{
						_gameOverGui = new GameOverGui(Game);
						// Inserted below the floating windows, so those stay on top of it.
						Game.Gui.RootWidget.Children.InsertBelow(Game.Gui.FloatingWindows, _gameOverGui);
					}
				}
			}

			if (_gameOverGui is not null)
			{
				// If another non-orphaned player ship has been found, eliminate the game over window.
				if (Sim.Ships.HumanPlayerShips.Any(s => s.Crew.Assigned.Count > 0))
				{
					// The window is removed as soon as any human ship has assigned crew again.
					_gameOverGui.Unparent();
					_gameOverGui = null;
				}
			}

			// Runs on every frame.
			Missions.ExpireMissionAssociationCaches();
		}


		public override void OnSwitchingSimulation(SimRoot oldSim)
		{
			// Snapshot taken before leaving the current node: the local significant ship count and
			// each human player's crew. The map, jump checks, the game-over check and
			// GetTotalPlayerCrew read it while the node is not loaded.
			var data = CurrentMapNodeData;
			data.NumFriendlyShips = Sim.Ships.LocalPlayerSignificantShips.Count();

			foreach (var playerIndex in Game.HumanPlayersIndexes)
				data.HumanPlayerCrew[playerIndex] = Sim.Crew.CountCrewForPlayer(playerIndex);
		}

		public override void OnSwitchedSimulation()
		{
			var data = CurrentMapNodeData;

			// Stored crew counts for the node that is current after the switch are dropped; its
			// crew is counted from the live simulation instead.
			data.HumanPlayerCrew.Clear();
		}


		public override bool IsPartLocked(PartRules part, bool hasExisting, bool isRepair, out ITextProvider tooltip, int? playerIndex = null)
		{
			tooltip = s_lockedTooltip;
			// Existing parts and repairs are never locked. New parts are locked only when
			// construction is not Unlimited and TechManager reports them locked.
			return !hasExisting && !isRepair &&
			       EconDifficulty.ConstructionMode != ConstructionMode.Unlimited && // Don't lock parts if construction is unlimited!
			       Techs.IsPartLocked(part.ID);
		}

		public override bool IsDoorLocked(DoorRules door, bool hasExisting, bool isRepair, out ITextProvider tooltip)
		{
			tooltip = s_lockedTooltip;
			// Same rule as for parts: existing doors and repairs pass, and new doors need their
			// tech unless construction is Unlimited.
			return !hasExisting && !isRepair &&
			       EconDifficulty.ConstructionMode != ConstructionMode.Unlimited && // Don't lock doors if construction is unlimited!
			       Techs.IsDoorLocked(door.ID);
		}

		public override bool IsToggleChoiceLocked(PartRules part, ID<PartToggleGuiRules> toggleID, int choice, Ship ship)
		{
			// Toggle choices have no existing-part or repair exemption; only Unlimited
			// construction bypasses the tech check.
			return EconDifficulty.ConstructionMode != ConstructionMode.Unlimited && Techs.IsToggleChoiceLocked(toggleID, choice);
		}

		#endregion



		#region Statistics methods

		/// <summary>
		/// Returns the color to use to represent <paramref name="tier"/>.
		/// Tiers outside the bounds use the color for the nearest bound.
		/// </summary>
		public static Color GetTierColor(int tier)
		{
			// Entries are scanned in order, so DangerLevelColors must be sorted by ascending Tier.
			// With entries (tier 1, A) and (tier 5, B), tier 0 gives A, tier 3 blends A and B
			// halfway in HSVA, and tier 7 falls through to B.
			for (int i = 0; i < GameApp.Rules.CareerMode.Gui.DangerLevelColors.Length; i++)
			{
				var rules = GameApp.Rules.CareerMode.Gui.DangerLevelColors[i];

				if (tier <= rules.Tier)
				{
					if (i == 0)
						return rules.Color;

					var lower  = GameApp.Rules.CareerMode.Gui.DangerLevelColors[i - 1];
					float lerp = Mathx.InverseLerp(lower.Tier, rules.Tier, tier);

					return Color.LerpHSVA(lower.Color, rules.Color, lerp);
				}
			}

			var lastRules = GameApp.Rules.CareerMode.Gui.DangerLevelColors;
			return lastRules[^1].Color;
		}


		/// <summary>
		/// Converts <paramref name="shipValue"/> to a tier value based on <see cref="CareerGuiRules.TierValueMaximums"/>.
		/// </summary>
		public int GetEstimatedTier(int shipValue)
		{
			// Maximums must ascend. Example with maximums 100, 500 and 2000: value 100 gives tier
			// 1, value 300 gives tier 2, and value 5000 gives tier 4, one past the array length.
			for (int i = 0; i < Rules.Gui.TierValueMaximums.Length; i++)
			{
				if (shipValue <= Rules.Gui.TierValueMaximums[i])
					return i + 1;
			}

			return Rules.Gui.TierValueMaximums.Length + 1;
		}

		#endregion



		#region Galaxy map GUI methods

		public override void GetMapNodeText(MapNode node, StringBuilder sb)
		{
			// The node name is escaped because the result is XML-formatted markup; the appended
			// tags set text size and colour.
			sb.Append(node.Name.EscapeForXml());

			var data = GetMapNodeData(node);

			if (data.TierRange is { } tierRange)
			{
				sb.Append(' ');
				sb.Append(tierRange.ToXmlTierString());
			}

			if (node.ControllingFaction is { } fac)
			{
				var facRules = GameApp.Rules.GetFactionRules(fac);
				var facIcon = facRules.TextIconXml;
				var facName = facRules.NameKey;

				sb.Append($"\n{facIcon}<s16><gray>{facName}</gray></s16>");
			}

			// Last line describes the sector type.
			sb.Append($"<s16>\n<gray>{data.SectorType.NameKey}</gray></s16>");
		}

		public override void DrawMapNodeExtras(MapNode node, float scale, Direction rot, NodeInputState inputState)
		{
			// The friendlies marker is skipped on the current node, where the player's ships are.
			if (GetMapNodeData(node).NumFriendlyShips > 0 && node != Game.CurrentMapNode)
			{
				var sprite = Rules.Map.FriendliesPresentSprite;
				// The offset is rotated with the map and then scaled, so the marker keeps its
				// place relative to the node at any zoom or rotation.
				Vector2 center = node.Location + Rules.Map.FriendliesPresentSpriteOffset.RotateAroundOrigin(rot) * scale;
				Halfling.App.Graphics.SetToMaterial(sprite);
				Halfling.App.Graphics.Draw(new Quad(RotRect.CenteredOn(center, sprite.Size * scale, rot), sprite));
			}
		}

		public override string GetMapNodeToolTip(MapNode node)
		{
			// The pooled string builder is returned when the method exits.
			using var _ = TempStringBuilder.Alloc(out var sb);

			sb.Append(Strings.FormatText("CareerMode/StarSystemFmt", node.Name));

			var data = GetMapNodeData(node);
			sb.AppendLine(Strings.FormatText("CareerMode/StarSystemTypeFmt", data.SectorType.NameKey));

			if (data.TierRange is { } tierRange)
				sb.AppendLine(Strings.FormatText("CareerMode/StarSystemTierFmt", tierRange.ToXmlTierString()));

			using (var strengths = TempList<(FactionRules fac, float strength)>.Alloc())
			{
				// Add faction strengths.
				GetOrderedFactionStrengths(node, strengths, out float totalStrength);

				// Example: strengths 30 and 10 give a total of 40 and lines of 75% and 25%,
				// strongest first.
				if (strengths.Count > 0)
				{
					for (int i = 0; i < strengths.Count; i++)
					{
						var (faction, fStrength) = strengths[i];

						float percentage = fStrength / totalStrength * 100;

						sb.AppendLine(Strings.FormatText("CareerMode/StarSystemFactionLineFmt",
							faction.TextIconXml, faction.NameKey, percentage));
					}
				}
              
				// Trim drops the newline left by the last AppendLine.
				return sb.ToString().Trim();
			}
		}

		public override bool ShowNodeUnvisited(MapNode node)
		{
			// A node counts as visited once its simulation is in the archive, or while it is the
			// current node.
			return node != Game.CurrentMapNode && !Game.SimArchive.ContainsSim(node);
		}

		/// <summary>
		/// Links from the current node are always usable; any other link needs an archived
		/// simulation for its destination.
		/// </summary>
		public override bool CanJumpBetween(MapNode fromNode, MapNode toNode)
		{
			// Player must have visited the system first.
			return fromNode == Game.CurrentMapNode || Game.SimArchive.ContainsSim(toNode);
		}

		public override void InputMap()
		{
			// Ignored when the GUI already handled input, a selection state is active or a node
			// jump is running.
			if (Game.Gui.Reacted || Game.Gui.GetSelectionState() is not null || Game.IsDoingNodeJump)
				return;

			if (Inputs.General.UIClick.WasPressed)
			{
				var node = Game.Map.Nodes.GetNodeUnderCursor();

				if (node is not null && node != Game.CurrentMapNode)
				{
					// Jumps go through the network input queue; AllowMPInput repeats the same
					// friendly-ships-or-developer check when the input arrives.
					if (GetMapNodeData(node).NumFriendlyShips > 0 || GameApp.IsDeveloperMode)
						Game.NetManager.EnqueueInput(new MPJumpToNodeInput(node));
				}
			}
		}

		public override void DrawMap()
		{
			if (Game.Gui.GetSelectionState() is null && !Game.IsDoingNodeJump)
			{
				var node = Game.Map.Nodes.GetNodeUnderCursor();
				// Shows the hover hint under the same conditions that let InputMap start a jump,
				// except developer mode.
				if (node is not null && node != Game.CurrentMapNode && GetMapNodeData(node).NumFriendlyShips > 0)
				{
					BaseSelectionState.DrawTextUnderCursor(Strings.GetText("CareerMode/GotoNode"));
				}
			}
		}

		#endregion



		#region Methods

		public MapNodeData GetMapNodeData(MapNode node)
		{
			// Dictionary indexer: a node without data throws KeyNotFoundException.
			return _nodeData[node];
		}

		public void GetOrderedFactionStrengths(MapNode node, List<(FactionRules, float)> strengths, out float totalStrength)
		{
			totalStrength = 0f;

			// Add faction strengths.
			foreach (var fac in GameApp.Rules.Factions)
			{
				// Factions missing from the node's strengths are left out. The list is appended
				// to, not cleared, so callers pass an empty list.
				if (node.FactionStrengths.TryGetValue(fac.ID, out float fStrength))
				{
					strengths.Add((fac, fStrength));
					// The total covers only the factions found, so their percentages add up to
					// 100.
					totalStrength += fStrength;
				}
			}

			// Sort descending order.
			strengths.Sort((a, b) => b.Item2.CompareTo(a.Item2));
		}

		/// <summary>
		/// Debug menus in the overall Game class.
		/// </summary>
		public override void OnDebugMenus(QuickGui gui)
		{
			// The toggle is hidden during replays. Its result is applied on each call: on sets the
			// local player's index to -4, off sets it to 0.
			if (!Game.NetManager.IsViewingReplay)
			{
				if (gui.MenuToggleItem(ToggleButton.Style.PressThrough, "All Players",
					Game.LocalPlayerIndex == -4))
				{
					Game.SetHumanPlayerIndex(Game.NetManager.LocalPlayerID, -4);
				}
				else
				{
					Game.SetHumanPlayerIndex(Game.NetManager.LocalPlayerID, 0);
				}
			}
		}


		public override void FillSaveHeaderInfo(GameSaveHandler.SaveHeaderInfo saveHeaderInfo)
		{
			// The tier goes into the save header only when the simulation has a map node and that
			// node has a tier range.
			if (Sim.MapNode != null && CurrentMapNodeData!.TierRange is { } tier)
				saveHeaderInfo.Tier = tier;

			saveHeaderInfo.Credits = Game.LocalPlayerMoney;
			saveHeaderInfo.Fame = PlayerFame;
		}

		/// <inheritdoc/>
		public override bool AllowMPInput(MPInput mpInput, int sourcePlayerIndex, MessengerID sourcePlayerID)
		{
			if (mpInput is null)
				throw new ArgumentNullException(nameof(mpInput));

			// Inputs the base class accepts pass straight through; everything else must match the
			// career list below.
			if (base.AllowMPInput(mpInput, sourcePlayerIndex, sourcePlayerID))
				return true;

			// Any input type not listed is rejected. A jump is accepted only toward a node other
			// than the current one that holds friendly ships, unless developer mode is on,
			// matching InputMap.
			return mpInput switch
			{
				MPUpdateShipInput      => true,
				MPUpdatePaintInput     => true,
				MPSetDestinationMapNodeInput => true,
				MPReadyFtlJumpInput    => true,
				MPOpenCommsInput       => true,
				MPCloseCommsInput      => true,
				MPTransferShipControlInput => true,
				MPTransferMoneyInput   => true,
				MissionLogTab.MPAbandonMissionInput  => true,
				CommHireTab.MPHireCrewInput        => true,
				CommMissionsTab.MPAcceptMissionInput   => true,
				CommMissionsTab.MPDeclineMissionInput  => true,
				CommMissionsTab.MPMissionPaymentInput  => true,
				CommTechsTab.MPBuyTechInput         => true,
				PlaceCustomMarkerState.MPCreateCustomMarkerInput => true,
				PlaceCustomMarkerState.MPRenameCustomMarkerInput => true,
				PlaceCustomMarkerState.MPDeleteCustomMarkerInput => true,
				CareerModeSettingsTab.MPSetCombatDifficultyInput   => true,
				CareerModeSettingsTab.MPSetEconDifficultyInput     => true,
				CareerModeSettingsTab.MPSetCrewScarcityInput       => true,
				CareerModeSettingsTab.MPSetExplorationDisabledInput=> true,
				CareerModeSettingsTab.MPSetSalvagingDisabledInput  => true,
				CareerModeSettingsTab.MPSetCrewConstructionDisabledInput => true,
				CareerModeSettingsTab.MPSetNebulasDisabledInput => true,
				MPNewShipInput         => true,
				MPShipSurrenderedInput => true,
				Comms.CommsToolbox.MPRemoveHailerInput    => true,
				MPJumpToNodeInput { } mpJump when mpJump.Destination != Game.CurrentMapNode &&
					(GetMapNodeData(mpJump.Destination).NumFriendlyShips > 0 || GameApp.IsDeveloperMode) => true,
				
				_ => false,
			};
		}

        /// <inheritdoc/>
        public override bool AllowAutoSlow() => Game.NetManager.IsHost;

		/// <inheritdoc/>
		public override void OnPlayerLeft(int playerIndex, MessengerID playerID)
		{
			// The sim mode hands ships left by the departed player to the remaining players.
			SimMode.RedistributeOrphanedPlayerShips();
		}

		#endregion



		#region Mission animation methods

		/// <summary>
		/// Queued announcement. If a mission completion and then a fame level-up are requested in
		/// the same frame, the second awaits the first's task and appears only after the first
		/// removes its labels.
		/// </summary>
		public async void DoNewMissionAnimation(Mission m)
		{
			if (m is null)
				throw new ArgumentNullException(nameof(m));

			// Delay if another animation is in progress.
			var otherTask = _pendingMissionAnim;
			// The queue swap happens before any await, so animations play in the order the methods
			// are called.
			var ourTaskSource = new TaskCompletionSource();
			_pendingMissionAnim = ourTaskSource.Task;
			await otherTask;


			#region Prepare labels

			// The header sits at Y 48 and the mission name at Y 89; the 50% percentile rect
			// centres both horizontally.
			var newMissionLbl = new Label
			{
				TextProvider = Garvetix.Localization.Strings.KeyString("CareerMode/NewMission"),
				PercentileRect = new Rect(50, 0, 0, 0),
				Y = 48,
			};
			newMissionLbl.TextRenderer.FontSize       = 36;
			newMissionLbl.TextRenderer.Font           = WidgetRules.Instance.ShadowGlowFont;
			newMissionLbl.TextRenderer.Color          = Color.White;
			newMissionLbl.TextRenderer.HAlignment     = HAlignment.Center;
			newMissionLbl.TextRenderer.VAlignment     = VAlignment.Top;
			newMissionLbl.TextRenderer.Clip           = false;
			newMissionLbl.TextRenderer.OversizeMode   = OversizeMode.Shrink;

			Game.Gui.RootWidget.AddChild(newMissionLbl);


			var nameLbl = new Label
			{
				Text = m.Name.Text.ToUpper(),
				PercentileRect = new Rect(50, 0, 0, 0),
				Y = 89,
			};
			nameLbl.TextRenderer.FontSize       = 20;
			nameLbl.TextRenderer.Font           = WidgetRules.Instance.ShadowGlowFont;
			nameLbl.TextRenderer.HAlignment     = HAlignment.Center;
			nameLbl.TextRenderer.VAlignment     = VAlignment.Top;
			nameLbl.TextRenderer.Clip           = false;
			nameLbl.TextRenderer.OversizeMode   = OversizeMode.Shrink;

			Game.Gui.RootWidget.AddChild(nameLbl);

			#endregion


			// Animate.
			Halfling.App.Audio.Play(Rules.Gui.Missions.NewMissionSound, AudioGroups.Interface);

			// The labels stay until both colour animations have ended.
			await Task.WhenAll
			(
				newMissionLbl.Animator.DoColorAnimation(Rules.Gui.Missions.NewMissionColorAnim),
				nameLbl.Animator.DoColorAnimation(Rules.Gui.Missions.NewMissionNameColorAnim)
			);

			// Free labels.
			Game.Gui.RootWidget.Children.Remove(newMissionLbl);
			Game.Gui.RootWidget.Children.Remove(nameLbl);


			// Start next animation (if any).
			ourTaskSource.SetResult();
		}

		public async void DoMissionCompletedAnimation(Mission m)
		{
			if (m is null)
				throw new ArgumentNullException(nameof(m));

			// Get temp reward info.
			using var animInfos = TempDictionary<Reward, object>.Alloc();
			// Reward info is captured now, before waiting in the queue, and handed back to
			// OnRewardAnimation when that reward's label appears.
			foreach (var reward in m.Rewards)
			{
				reward.OnRewardPreAnimation(Game, out var rewardInfo);
				animInfos.Add(reward, rewardInfo);
			}

			// Delay if another animation is in progress.
			var otherTask = _pendingMissionAnim;
			var ourTaskSource = new TaskCompletionSource();
			_pendingMissionAnim = ourTaskSource.Task;
			await otherTask;


			#region Prepare labels

			// Missions whose metatype supplies an override key show that text instead of the
			// default one.
			var completedLbl = new Label
			{
				TextProvider   = m.Metatype.OverrideMissionCompletedKey ?? Strings.KeyString("CareerMode/MissionCompleted"),
				PercentileRect = new Rect(50, 0, 0, 0),
				Y              = 48,
			};
			completedLbl.TextRenderer.FontSize       = 36;
			completedLbl.TextRenderer.Font           = WidgetRules.Instance.ShadowGlowFont;
			completedLbl.TextRenderer.Color          = Color.White;
			completedLbl.TextRenderer.HAlignment     = HAlignment.Center;
			completedLbl.TextRenderer.VAlignment     = VAlignment.Top;
			completedLbl.TextRenderer.Clip           = false;
			completedLbl.TextRenderer.OversizeMode   = OversizeMode.Shrink;

			Game.Gui.RootWidget.AddChild(completedLbl);


			var nameLbl = new Label
			{
				Text = m.Name.Text.ToUpper(),
				PercentileRect = new Rect(50, 0, 0, 0),
				Y = 89,
			};
			nameLbl.TextRenderer.FontSize       = 20;
			nameLbl.TextRenderer.Font           = WidgetRules.Instance.ShadowGlowFont;
			nameLbl.TextRenderer.HAlignment     = HAlignment.Center;
			nameLbl.TextRenderer.VAlignment     = VAlignment.Top;
			nameLbl.TextRenderer.Clip           = false;
			nameLbl.TextRenderer.OversizeMode   = OversizeMode.Shrink;

			Game.Gui.RootWidget.AddChild(nameLbl);

			#endregion


			// Animate.
			Halfling.App.Audio.Play(Rules.Gui.Missions.MissionCompletedSound, AudioGroups.Interface);

			// Wait for in-animations.
			var tasks = new List<Task>();
			// All in, out and reward animation tasks go into one list and are awaited together at
			// the end.
			tasks.Add(completedLbl.Animator.DoColorAnimation(Rules.Gui.Missions.MissionCompletedColorAnimIn));
			tasks.Add(nameLbl.Animator.DoColorAnimation(Rules.Gui.Missions.MissionCompletedNameColorAnimIn));

			var rewardLabels = new List<Label>();
			foreach (var r in m.Rewards)
			{
				// A reward with no text gets no label, no delay and no OnRewardAnimation call.
				if (r.GetRewardText(1, Game) is not null) // Only if something visible happens.
				{
					// The first reward waits its own delay and later ones wait the
					// additional-reward delay, so the labels appear one after another.
					if (rewardLabels.Count == 0)
						await Halfling.App.Clock.UntilElapsed(Rules.Gui.Missions.MissionCompletedFirstRewardAnimDelayIn);
					else
						await Halfling.App.Clock.UntilElapsed(Rules.Gui.Missions.MissionCompletedAdditionalRewardAnimDelayIn);

					r.OnRewardAnimation(Game, animInfos[r]);

					// Y = 116 + 21 × index: the first reward sits at 116, the second at 137 and
					// the third at 158.
					var rewardLbl = new Label
					{
						PercentileRect = new Rect(50, 0, 0, 0),
						Y              = 116 + 21 * rewardLabels.Count
					};
					rewardLbl.TextRenderer.FontSize         = 14;
					rewardLbl.TextRenderer.Font             = WidgetRules.Instance.ShadowGlowFont;
					rewardLbl.TextRenderer.HAlignment       = HAlignment.Center;
					rewardLbl.TextRenderer.VAlignment       = VAlignment.Top;
					rewardLbl.TextRenderer.Clip             = false;
					rewardLbl.TextRenderer.OversizeMode     = OversizeMode.Shrink;
					rewardLbl.TextRenderer.XmlFormatting    = true;

					Game.Gui.RootWidget.AddChild(rewardLbl);

					rewardLabels.Add(rewardLbl);
					tasks.Add(rewardLbl.Animator.DoColorAnimation(Rules.Gui.Missions.MissionCompletedRewardColorAnimIn));

					// Runs unawaited. Each drawn frame it sets the text for a factor rising from 0
					// to 1 over the tick duration, then settles on the text for factor 1.
					async void DoRewardTextTick()
					{
						var startTime = Halfling.App.Clock.Time;
						var endTime = startTime + Rules.Gui.Missions.MissionCompletedRewardTickDuration;
						while (Halfling.App.Clock.Time < endTime)
						{
							float lerpFactor = Mathx.InverseLerp(startTime, endTime, Halfling.App.Clock.Time);
							rewardLbl.Text = r.GetRewardText(lerpFactor, Game);
							await Game.UntilDraw(1);
						}
						rewardLbl.Text = r.GetRewardText(1, Game);
					}
					DoRewardTextTick();
				}
			}

			// Hold after the last reward appears, before anything fades out.
			await Halfling.App.Clock.UntilElapsed(Rules.Gui.Missions.MissionCompletedDelayAfterLastReward);

			// Wait for out-animations.
			tasks.Add(completedLbl.Animator.DoColorAnimation(Rules.Gui.Missions.MissionCompletedColorAnimOut));
			tasks.Add(nameLbl.Animator.DoColorAnimation(Rules.Gui.Missions.MissionCompletedNameColorAnimOut));

			// Reward labels fade out in order, staggered with the same first and additional delays
			// as on the way in.
			for (int i = 0; i < rewardLabels.Count; i++)
			{
				if (i == 0)
					await Halfling.App.Clock.UntilElapsed(Rules.Gui.Missions.MissionCompletedFirstRewardAnimDelayOut);
				else
					await Halfling.App.Clock.UntilElapsed(Rules.Gui.Missions.MissionCompletedAdditionalRewardAnimDelayOut);

				tasks.Add(rewardLabels[i].Animator.DoColorAnimation(Rules.Gui.Missions.MissionCompletedRewardColorAnimOut));
			}

			// Completes when every in, out and reward animation has finished.
			await Task.WhenAll(tasks);


			// Free labels.
			Game.Gui.RootWidget.Children.Remove(completedLbl);
			Game.Gui.RootWidget.Children.Remove(nameLbl);
			foreach (var rewardLbl in rewardLabels)
				Game.Gui.RootWidget.Children.Remove(rewardLbl);


			// Start next animation (if any).
			ourTaskSource.SetResult();
		}

		/// <summary>
		/// Same queue, layout and label cleanup as DoNewMissionAnimation, with the failure text,
		/// sound and colours.
		/// </summary>
		public async void DoMissionFailedAnimation(Mission m)
		{
			if (m is null)
				throw new ArgumentNullException(nameof(m));

			// Delay if another animation is in progress.
			var otherTask = _pendingMissionAnim;
			var ourTaskSource = new TaskCompletionSource();
			_pendingMissionAnim = ourTaskSource.Task;
			await otherTask;


			#region Prepare labels

			var failedLbl = new Label
			{
				TextProvider = Garvetix.Localization.Strings.KeyString("CareerMode/MissionFailed"),
				PercentileRect = new Rect(50, 0, 0, 0),
				Y = 48,
			};
			failedLbl.TextRenderer.FontSize     = 36;
			failedLbl.TextRenderer.Font         = WidgetRules.Instance.ShadowGlowFont;
			failedLbl.TextRenderer.Color        = Color.White;
			failedLbl.TextRenderer.HAlignment   = HAlignment.Center;
			failedLbl.TextRenderer.VAlignment   = VAlignment.Top;
			failedLbl.TextRenderer.Clip         = false;
			failedLbl.TextRenderer.OversizeMode = OversizeMode.Shrink;

			Game.Gui.RootWidget.AddChild(failedLbl);


			var nameLbl = new Label
			{
				Text = m.Name.Text.ToUpper(),
				PercentileRect = new Rect(50, 0, 0, 0),
				Y = 89,
			};
			nameLbl.TextRenderer.FontSize       = 20;
			nameLbl.TextRenderer.Font           = WidgetRules.Instance.ShadowGlowFont;
			nameLbl.TextRenderer.HAlignment     = HAlignment.Center;
			nameLbl.TextRenderer.VAlignment     = VAlignment.Top;
			nameLbl.TextRenderer.Clip           = false;
			nameLbl.TextRenderer.OversizeMode   = OversizeMode.Shrink;

			Game.Gui.RootWidget.AddChild(nameLbl);

			#endregion


			// Animate.
			Halfling.App.Audio.Play(Rules.Gui.Missions.MissionFailedSound, AudioGroups.Interface);

			await Task.WhenAll
			(
				failedLbl.Animator.DoColorAnimation(Rules.Gui.Missions.MissionFailedColorAnim),
				nameLbl.Animator.DoColorAnimation(Rules.Gui.Missions.MissionFailedNameColorAnim)
			);

			// Free labels.
			Game.Gui.RootWidget.Children.Remove(failedLbl);
			Game.Gui.RootWidget.Children.Remove(nameLbl);


			// Start next animation (if any).
			ourTaskSource.SetResult();
		}

		/// <summary>
		/// Queued like the mission announcements. On a victory title, the victory dialog opens
		/// after this animation releases its queue slot, so a following queued animation can start
		/// while the dialog is open.
		/// </summary>
		public async void DoFameLevelUpAnimation(FameTitleRules ftr)
		{
			if (ftr is null)
				throw new ArgumentNullException(nameof(ftr));

			// Delay if another animation is in progress.
			var otherTask = _pendingMissionAnim;
			var ourTaskSource = new TaskCompletionSource();
			_pendingMissionAnim = ourTaskSource.Task;
			await otherTask;


			#region Prepare labels

			var levelUpLbl = new Label
			{
				TextProvider    = Strings.KeyString("CareerMode/FameLevelUp"),
				PercentileRect  = new Rect(50, 0, 0, 0),
				Y               = 48,
			};
			levelUpLbl.TextRenderer.FontSize        = 36;
			levelUpLbl.TextRenderer.Font            = WidgetRules.Instance.ShadowGlowFont;
			levelUpLbl.TextRenderer.Color           = Color.White;
			levelUpLbl.TextRenderer.HAlignment      = HAlignment.Center;
			levelUpLbl.TextRenderer.VAlignment      = VAlignment.Top;
			levelUpLbl.TextRenderer.Clip            = false;
			levelUpLbl.TextRenderer.OversizeMode    = OversizeMode.Shrink;

			Game.Gui.RootWidget.AddChild(levelUpLbl);


			var titleLbl = new Label
			{
				Text            = ftr.NameKey.Text.ToUpper(),
				PercentileRect  = new Rect(50, 0, 0, 0),
				Y               = 89,
			};
			titleLbl.TextRenderer.FontSize       = 20;
			titleLbl.TextRenderer.Font           = WidgetRules.Instance.ShadowGlowFont;
			titleLbl.TextRenderer.HAlignment     = HAlignment.Center;
			titleLbl.TextRenderer.VAlignment     = VAlignment.Top;
			titleLbl.TextRenderer.Clip           = false;
			titleLbl.TextRenderer.OversizeMode   = OversizeMode.Shrink;

			Game.Gui.RootWidget.AddChild(titleLbl);

			#endregion


			// Animate.
			Halfling.App.Audio.Play(Rules.Gui.Missions.FameLevelUpSound, AudioGroups.Interface);

			await Task.WhenAll
			(
				levelUpLbl.Animator.DoColorAnimation(Rules.Gui.Missions.FameLevelUpColorAnim),
				titleLbl.Animator.DoColorAnimation(Rules.Gui.Missions.FameLevelUpNameColorAnim)
			);

			// Free labels.
			Game.Gui.RootWidget.Children.Remove(levelUpLbl);
			Game.Gui.RootWidget.Children.Remove(titleLbl);


			// Start next animation (if any).
			ourTaskSource.SetResult();

			// Do victory screen after FameLevelUp animation.
			if (ftr.IsVictory)
			{
				OneButtonDialog.Show(Strings.GetText("CareerMode/Victory"), null);
			}
		}

		/// <summary>
		/// Shows the faction icon, the faction name and the newly reached title in upper case. It
		/// waits in the same queue as the mission announcements.
		/// </summary>
		public async void DoReputationLevelUpAnimation(ReputationTitleRules rtr, ID<FactionRules> faction)
		{
			if (rtr is null)
				throw new ArgumentNullException(nameof(rtr));

			// Delay if another animation is in progress.
			var otherTask = _pendingMissionAnim;
			var ourTaskSource = new TaskCompletionSource();
			_pendingMissionAnim = ourTaskSource.Task;
			await otherTask;

			// Find faction.
			var facRules = GameApp.Rules.GetFactionRules(faction);


			#region Prepare labels

			var levelUpLbl = new Label
			{
				TextProvider = Strings.KeyString("CareerMode/ReputationLevelUp"),
				PercentileRect = new Rect(50, 0, 0, 0),
				Y = 48,
			};
			levelUpLbl.TextRenderer.FontSize       = 36;
			levelUpLbl.TextRenderer.Font           = WidgetRules.Instance.ShadowGlowFont;
			levelUpLbl.TextRenderer.Color          = Color.White;
			levelUpLbl.TextRenderer.HAlignment     = HAlignment.Center;
			levelUpLbl.TextRenderer.VAlignment     = VAlignment.Top;
			levelUpLbl.TextRenderer.Clip           = false;
			levelUpLbl.TextRenderer.OversizeMode   = OversizeMode.Shrink;

			Game.Gui.RootWidget.AddChild(levelUpLbl);


			// The title line contains the faction's XML icon, which is why XmlFormatting is turned
			// on for this label below.
			var titleLbl = new Label
			{
				Text = Strings.FormatText("CareerMode/ReputationLevelTitleFmt",
					facRules.TextIconXml, facRules.NameKey.Text.ToUpper(), rtr.NameKey.Text.ToUpper()),
				PercentileRect = new Rect(50, 0, 0, 0),
				Y = 89,
			};
			titleLbl.TextRenderer.FontSize       = 20;
			titleLbl.TextRenderer.Font           = WidgetRules.Instance.ShadowGlowFont;
			titleLbl.TextRenderer.HAlignment     = HAlignment.Center;
			titleLbl.TextRenderer.VAlignment     = VAlignment.Top;
			titleLbl.TextRenderer.Clip           = false;
			titleLbl.TextRenderer.OversizeMode   = OversizeMode.Shrink;
			titleLbl.TextRenderer.XmlFormatting  = true;

			Game.Gui.RootWidget.AddChild(titleLbl);

			#endregion


			// Animate.
			Halfling.App.Audio.Play(Rules.Gui.Missions.ReputationLevelUpSound, AudioGroups.Interface);

			await Task.WhenAll
			(
				levelUpLbl.Animator.DoColorAnimation(Rules.Gui.Missions.ReputationLevelUpColorAnim),
				titleLbl.Animator.DoColorAnimation(Rules.Gui.Missions.ReputationLevelUpNameColorAnim)
			);

			// Free labels.
			Game.Gui.RootWidget.Children.Remove(levelUpLbl);
			Game.Gui.RootWidget.Children.Remove(titleLbl);


			// Start next animation (if any).
			ourTaskSource.SetResult();
		}

		/// <summary>
		/// Mirrors DoReputationLevelUpAnimation with the down text, sound and colours; rtr is the
		/// new, lower title.
		/// </summary>
		public async void DoReputationLevelDownAnimation(ReputationTitleRules rtr, ID<FactionRules> faction)
		{
			if (rtr is null)
				throw new ArgumentNullException(nameof(rtr));

			// Delay if another animation is in progress.
			var otherTask = _pendingMissionAnim;
			var ourTaskSource = new TaskCompletionSource();
			_pendingMissionAnim = ourTaskSource.Task;
			await otherTask;

			// Find faction.
			var facRules = GameApp.Rules.GetFactionRules(faction);


			#region Prepare labels

			var levelUpLbl = new Label
			{
				TextProvider = Strings.KeyString("CareerMode/ReputationLevelDown"),
				PercentileRect = new Rect(50, 0, 0, 0),
				Y = 48,
			};
			levelUpLbl.TextRenderer.FontSize = 36;
			levelUpLbl.TextRenderer.Font = WidgetRules.Instance.ShadowGlowFont;
			levelUpLbl.TextRenderer.Color = Color.White;
			levelUpLbl.TextRenderer.HAlignment = HAlignment.Center;
			levelUpLbl.TextRenderer.VAlignment = VAlignment.Top;
			levelUpLbl.TextRenderer.Clip = false;
			levelUpLbl.TextRenderer.OversizeMode = OversizeMode.Shrink;

			Game.Gui.RootWidget.AddChild(levelUpLbl);


			var titleLbl = new Label
			{
				Text = Strings.FormatText("CareerMode/ReputationLevelTitleFmt",
					facRules.TextIconXml, facRules.NameKey.Text.ToUpper(), rtr.NameKey.Text.ToUpper()),
				PercentileRect = new Rect(50, 0, 0, 0),
				Y = 89,
			};
			titleLbl.TextRenderer.FontSize = 20;
			titleLbl.TextRenderer.Font = WidgetRules.Instance.ShadowGlowFont;
			titleLbl.TextRenderer.HAlignment = HAlignment.Center;
			titleLbl.TextRenderer.VAlignment = VAlignment.Top;
			titleLbl.TextRenderer.Clip = false;
			titleLbl.TextRenderer.OversizeMode = OversizeMode.Shrink;
			titleLbl.TextRenderer.XmlFormatting = true;

			Game.Gui.RootWidget.AddChild(titleLbl);

			#endregion


			// Animate.
			Halfling.App.Audio.Play(Rules.Gui.Missions.ReputationLevelDownSound, AudioGroups.Interface);

			await Task.WhenAll
			(
				levelUpLbl.Animator.DoColorAnimation(Rules.Gui.Missions.ReputationLevelDownColorAnim),
				titleLbl.Animator.DoColorAnimation(Rules.Gui.Missions.ReputationLevelDownNameColorAnim)
			);

			// Free labels.
			Game.Gui.RootWidget.Children.Remove(levelUpLbl);
			Game.Gui.RootWidget.Children.Remove(titleLbl);


			// Start next animation (if any).
			ourTaskSource.SetResult();
		}

		#endregion



		#region Player fame methods

		/// <summary>
		/// FameTitles must be sorted by ascending Fame, and titles[0] applies at any fame. With
		/// thresholds 0, 100 and 500, fame 250 gives the second title and fame 500 gives the third.
		/// </summary>
		public FameTitleRules GetCurrentFameTitle()
		{
			var titles = Rules.FameTitles;

			var title = titles[0];
			for (int i = 1; i < titles.Length; i++)
			{
				if (PlayerFame < titles[i].Fame)
					break;
				else
					title = titles[i];
			}

			return title;
		}

		/// <summary>
		/// Returns null if the player can never meet the prereq.
		/// </summary>
		public int? GetFamePrereq(int totalCrew, bool considerFreeBuild = true)
		{
			// Above the top of the crew count range no fame is enough, so null is returned;
			// GetMaxCrew never asks beyond that top.
			if (totalCrew > CrewScarcity.CrewFamePrereqCountRange.Max)
				return null; // Fame never high enough to meet prereq.

			if (considerFreeBuild && SimMode.AllowFreeBuild)
				return 0; // No fame required to meet prereq.

			// Example with crew range 4 to 20, fame range 0 to 1000 and multiple 50: 12 crew is
			// halfway, so the fame is 500, which stays 500 after rounding to a multiple of 50.
			float lerpFactor = Mathx.InverseLerp
			(
				CrewScarcity.CrewFamePrereqCountRange.Min,
				CrewScarcity.CrewFamePrereqCountRange.Max,
				totalCrew
			);

			int unroundedFame = (int)Mathx.Ceiling(Mathx.Lerp
			(
				(float)CrewScarcity.CrewFamePrereqFameRange.Min,
				(float)CrewScarcity.CrewFamePrereqFameRange.Max,
				lerpFactor
			));

			// The ceiled fame is rounded to the nearest multiple of
			// CrewFamePrereqFameRoundToMultiple.
			return (int)(Mathx.Round((float)unroundedFame / CrewScarcity.CrewFamePrereqFameRoundToMultiple)
				* CrewScarcity.CrewFamePrereqFameRoundToMultiple);
		}

		public int GetMaxCrew(int playerFame, bool considerFreeBuild)
		{
			// Binary search.
			var range = CrewScarcity.CrewFamePrereqCountRange;
			// With free build considered and allowed, the cap is simply the top of the crew range.
			if (considerFreeBuild && SimMode.AllowFreeBuild)
				return CrewScarcity.CrewFamePrereqCountRange.Max;

			// Binary search for the largest crew count whose prereq the fame meets, assuming
			// prereqs never fall as crew rises. Over 4 to 20, mid is 12: if the fame meets the
			// prereq for 12 the range becomes 12 to 20, otherwise 4 to 11.
			while (range.IsRanged)
			{
				// The +1 rounds mid up, so a range like 7 to 8 tests 8 and always shrinks instead
				// of repeating 7.
				int mid = (range.Min + range.Max + 1) / 2;

				var prereq = GetFamePrereq(mid, considerFreeBuild);
				if (playerFame >= prereq)
					range.Min = mid;
				else
					range.Max = mid - 1;
			}

			// If even Min fails, the range collapses onto Min, so the result is never below the
			// range's Min.
			return range.Min;
		}

		public int GetCurrentMaxCrew()
		{
			return GetMaxCrew(PlayerFame, true);
		}

		/// <summary>
		/// Counts the player's total crew in the current star system and all other star systems.
		/// </summary>
		public int GetTotalPlayerCrew(int playerIndex)
		{
			// Live crew on the current node plus the counts stored for every other node when it
			// was left.
			int crew = Sim.Crew.CountCrewForPlayer(playerIndex);

			foreach (var node in Game.Map.Nodes)
			{
				if (node != Game.CurrentMapNode)
				{
					var data = GetMapNodeData(node);
					crew += data.HumanPlayerCrew.GetCount(playerIndex);
				}
			}

			return crew;
		}

		#endregion



		#region Reputation methods

		public int GetFactionReputation(ID<FactionRules> faction)
		{
			return _factionReputations.GetCount(faction);
		}

		public void SetFactionReputation(ID<FactionRules> faction, int reputation)
		{
			// Only a real change fires the event and may animate.
			int oldRep = _factionReputations.GetCount(faction);

			if (oldRep != reputation)
			{
				var oldTitle = GetCurrentReputationTitle(faction);

				_factionReputations.SetCount(faction, reputation);
				Game.EventHub.OnFactionReputationChanged(faction, oldRep, reputation);

				var newTitle = GetCurrentReputationTitle(faction);
				// A title change animates up or down depending on whether the reputation rose.
				if (oldTitle != newTitle)
				{
					if (reputation > oldRep)
						DoReputationLevelUpAnimation(newTitle, faction);
					else
						DoReputationLevelDownAnimation(newTitle, faction);
				}
			}
		}

		public int AddFactionReputation(ID<FactionRules> faction, int amount)
		{
			// Returns the new total: reputation 20 plus -5 stores and returns 15.
			amount += _factionReputations.GetCount(faction);
			SetFactionReputation(faction, amount);
			return amount;
		}

		public void AccumulateReputationLoss(int valueDamage, ID<FactionRules> faction, bool isCivilian)
		{
			// Civilian and military damage cost reputation at different per-value rates.
			float lossPerDamage = isCivilian ? Rules.ReputationLossPerValueDamageCivilian
				: Rules.ReputationLossPerValueDamageMilitary;

			float totalLoss = valueDamage * lossPerDamage;

			_accumulatedReputationLoss.TryGetValue(faction, out float currentLoss);
			// The econ difficulty factor scales the loss before it is added to the fraction
			// carried from earlier calls.
			currentLoss += totalLoss * EconDifficulty.ReputationRewardFactor;

			// Remove integer portion of reputation, then write back the remainder for next update.
			int intLoss = (int)Mathx.Ceiling(currentLoss);
			// Ceiling deducts whole points up front, and the remainder kept is zero or negative. A
			// loss of 2.3 deducts 3 and keeps -0.7; a later loss of 1.0 gives 0.3, which deducts 1
			// and again keeps -0.7.
			AddFactionReputation(faction, -intLoss);
			currentLoss -= intLoss;

			_accumulatedReputationLoss[faction] = currentLoss;
		}

		public ReputationTitleRules GetCurrentReputationTitle(ID<FactionRules> faction)
		{
			// ReputationTitles must be sorted by ascending Reputation; titles[0] applies at any
			// reputation, negative included.
			var titles = Rules.ReputationTitles;
			int rep = GetFactionReputation(faction);

			var title = titles[0];
			for (int i = 1; i < titles.Length; i++)
			{
				if (rep < titles[i].Reputation)
					break;
				else
					title = titles[i];
			}

			return title;
		}

		#endregion 



		#region Difficulty level methods

		public override SettingsTab GetCurrentGameSettingsTab()
		{
			return new CareerModeSettingsTab(this);
		}

		public void SetCombatDifficulty(ID<CombatDifficultyRules> id, bool confirmed)
		{
			// Confirmed calls change both the rules object and the confirmed ID. Unconfirmed calls
			// record only a pending ID and keep the earlier confirmed ID in the MPValue, so the
			// active rules stay unchanged.
			if (confirmed)
			{
				// First throws when the ID is not among the rules' levels.
				CombatDifficulty   = Rules.CombatDifficultyLevels.First(cdr => cdr.ID == id);
				CombatDifficultyID = new MPValue<ID<CombatDifficultyRules>>(id);
			}
			else
				CombatDifficultyID = new MPValue<ID<CombatDifficultyRules>>(id, CombatDifficultyID.Confirmed);
		}

		public void SetEconDifficulty(ID<EconDifficultyRules> id, bool confirmed)
		{
			if (confirmed)
			{
				var prev = EconDifficulty;

				EconDifficulty   = Rules.EconDifficultyLevels.First(edr => edr.ID == id);
				EconDifficultyID = new MPValue<ID<EconDifficultyRules>>(id);

				// Blueprint parts of human ships are flagged for revalidation only when the
				// confirmed level actually changes.
				if (prev != EconDifficulty && Sim is not null) // Sim is null if this is the main menu.
				{
					// EconDifficulty affects certain blueprint part validity, e.g. magazines. So parts should revalidate when difficulty changes.
					foreach (var ship in Sim.Ships.HumanPlayerShips)
						ship.BlueprintParts.FlagAllForValidityUpdate();
				}

			}
			else
				EconDifficultyID = new MPValue<ID<EconDifficultyRules>>(id, EconDifficultyID.Confirmed);
		}

		public void SetCrewScarcity(ID<CrewScarcityRules> id, bool confirmed)
		{
			if (confirmed)
			{
				CrewScarcity   = Rules.CrewScarcityLevels.First(csr => csr.ID == id);
				CrewScarcityID = new MPValue<ID<CrewScarcityRules>>(id);
			}
			else
				CrewScarcityID = new MPValue<ID<CrewScarcityRules>>(id, CrewScarcityID.Confirmed);
		}

		public override bool IsHumanPlayerIndex(int playerIndex)
		{
			// Human players are indices 0 to MaxPlayers − 1: with 4 maximum players, index 3 is
			// human and index 4 is not.
			return playerIndex >= 0 && playerIndex < Rules.MaxPlayers;
		}

		#endregion



		protected override void WriteTo(GenericSerialWriter writer)
		{
			base.WriteTo(writer);

			// Written under the same names the serial constructor checks with HasValueAt; renaming
			// these properties would make loading fall back to the default levels.
			writer.WriteToPath(nameof(CombatDifficulty), CombatDifficulty.ID);
			writer.WriteToPath(nameof(EconDifficulty), EconDifficulty.ID);
			writer.WriteToPath(nameof(CrewScarcity), CrewScarcity.ID);

			Missions.WriteTo(writer.GetWriterAtPath("Missions"));
			Techs.WriteTo(writer.GetWriterAtPath("Techs"));
		}

		private void CreateVisitNodeMissions(MapRoot map, MapNode initNode, Rand rand)
		{
			// Create these missions in all systems EXCEPT the init system.
			// The mechanics for this mission kind of preclude the init system.
			foreach (var toNode in map.Nodes)
			{
				// The init node is skipped.
				if (toNode != initNode)
				{
					var mission = new Mission(Game, Rules.SystemVisitMissions.Metatype);

					var objectives = new List<Objective>();
					objectives.Add(new GotoNodeObjective(toNode));
					objectives.Add(new ReceiveRewardsObjective(toNode.UniqueID));
					// Sequential objective: reach the node first, then collect the rewards there.
					mission.AddObjective(new SequentialObjective(objectives));

					// Create rewards.
					var createdObjects = new SpawnedObjectCollection();

					// The node's tier range drives both reward strength and the fame prereq.
					// FamePrereqPerLowTier is indexed by the range's low tier, so it needs an
					// entry for every low tier the map can produce; without a range, no prereq is
					// set.
					var tierRange = GetMapNodeData(toNode).TierRange;

					foreach (var rewardSpawner in Rules.SystemVisitMissions.Rewards)
					{
						// A reward spawner may return null, in which case no reward is added. All
						// spawners share createdObjects and the node's tier range.
						var r = rewardSpawner.CreateReward(mission, rand, createdObjects,
							Vector2.Zero, tierRange, mission.Faction);

						if (r is not null)
							mission.AddReward(r);
					}

					// Determine fame prereq based on the lowest tier.
					if (tierRange is { } range)
						mission.FamePrereq = Rules.SystemVisitMissions.FamePrereqPerLowTier[range.Min];

					// The mission is offered in every system linked to its destination.
					mission.AvailableInMapNodes = new List<ObjectID>(toNode.Connections.Select(n => n.UniqueID));

					GameGlobalAvailableMissions.AddMission(mission);
				}
			}
		}

		protected override int GetInitHumanPlayerIndex(MPPlayerInit playerInit, int rawIndex)
		{
			// The slot's team doubles as its player index; a null slot gets HUMAN_PLAYER_TEAM.
			return playerInit?.Team ?? HUMAN_PLAYER_TEAM;
		}

		protected override int GetInitObserverPlayerIndex(MPPlayerInit playerInit, int rawIndex)
		{
			return HUMAN_PLAYER_TEAM;
		}

        /// <summary>
        /// Loads a ship using the MPShipInit.ShipData parameter.
        /// </summary>
        protected Ship LoadSpawnShip(int playerIndex, MPShipInit shipInit)
		{
			if (shipInit is null)
				throw new ArgumentNullException(nameof(shipInit));

			// The stream is disposed whether loading succeeds or throws.
			using var stream = new MemoryStream(shipInit.ShipData);

            try
            {
                // On any load failure, the raw ship bytes are attached to crash reports under the
                // ship name plus ".ship", and the exception is rethrown unchanged.
                return Ship.Load(stream, shipInit.ShipName, playerIndex, randSeed: Sim.Rand.UInt64());
            }
            catch
            {
                // Let our generic error handler in Main.cs create a crash report, including this data.
                ErrorReporter.AttachFilesOnCrash.Add((shipInit.ShipData, shipInit.ShipName + ".ship"));
                throw;
            }
		}

		protected override void CreateModeSpecificGui()
		{
			base.CreateModeSpecificGui();

			// Mission log
			var missionLogBtn		  = new ImageButton(Rules.Gui.Missions.LogIcon);
			missionLogBtn.CopySettingsFrom(WidgetRules.Instance.FlatButton);
            missionLogBtn.Size		  = new Vector2(40.0f, 40);
            missionLogBtn.ToolTips.TextProvider = Strings.KeyString("CareerMode/MissionLogTip");
            missionLogBtn.Hotkey	  = Inputs.Game.MissionLog;
            Game.Gui.MenuBar.AddChild(missionLogBtn);
            missionLogBtn.Clicked	 += OnMissionLogClicked;

			// The new-ship button offers only ship classes listed in AllowedShipClasses.
			CreateNewShipButton(GameApp.Rules.Ships.Where(r => Rules.AllowedShipClasses.Contains(r.ID)));

			// Comms button
			_commsBtn                = new ToggledImageButton(Rules.Gui.Comms.ToolIcon, ShipGui.SHIP_UI_MODE_BUTTON);
			_commsBtn.ToolTips.TextProvider = Strings.KeyString("CareerMode/CommsTip");
			_commsBtn.InputStateController.Hotkey = Inputs.Comms.OpenClose;

            CommsToolbox = new CommsToolbox(Game);
            // The comms button opens and closes the comms toolbox through the ship GUI.
            Game.Gui.ShipGui.AddToolbox(Game.Gui, this._commsBtn, CommsToolbox);

            // Add window for Mission HUD, and implement a comp for repositioning Mission HUD.
            _missionsHud = new MissionsHud(Game, Missions);
			Game.Gui.RootWidget.Children.InsertBelow(Game.Gui.CurrenciesBox, _missionsHud);

			// The missions HUD moves whenever the codex HUD appears, disappears or changes its
			// rect, and the direct call sets the initial position.
			Game.Gui.CodexHudGui.SelfActivated	  += ResetMissionsHudPosition;
			Game.Gui.CodexHudGui.SelfDeactivated  += ResetMissionsHudPosition;
            Game.Gui.CodexHudGui.LocalRectChanged += ResetMissionsHudPosition;
			ResetMissionsHudPosition(null, null);

			// Player fame widget.
			PlayerFameLabel = new PlayerFameLabel(this);
			PlayerFameLabel.TextRenderer.Font	      = WidgetRules.Instance.ShadowGlowFont;
			PlayerFameLabel.TextRenderer.Color	      = WidgetRules.Instance.FameTextColor;
			PlayerFameLabel.TextRenderer.OversizeMode = OversizeMode.Shrink;
            PlayerFameLabel.TextRenderer.HAlignment	  = HAlignment.Right;
			PlayerFameLabel.TextRenderer.VAlignment   = VAlignment.Top;
			PlayerFameLabel.TextRenderer.InternalLineAlignment = VAlignment.Center;
			PlayerFameLabel.AutoSize.AutoHeightMode = AutoSizeMode.AutoShrinkGrow;
			PlayerFameLabel.AutoSize.AutoWidthMode = AutoSizeMode.AutoShrinkGrow;
			Game.Gui.CurrenciesBox.AddChild(PlayerFameLabel);
			Game.Gui.CurrenciesBox.Children.LayoutAlgorithm	= LayoutAlgorithms.TileTopRightVertical;
			Game.Gui.CurrenciesBox.Children.WidgetPadding	= new Vector2(0, 0);
            // Moves the resources display down by 26 once, when this GUI is built.
            Game.Gui.PlayerResourcesDisplay.Y				+= 26;
			Game.Gui.RootWidget.AddChild(new WantedLabel(this));

			// CustomMarkerBtn
			var customMarkerBtn = new ImageListItem(Rules.CustomMarkerIcon, WidgetRules.Instance.ToolButton);
			customMarkerBtn.ToolTips.TextProvider = Strings.KeyString("CareerMode/CustomMarkerTip");
			customMarkerBtn.ToolTipDisplay = Game.Gui.ToolTipLabelAbove;
			customMarkerBtn.Hotkey = Inputs.Game.CustomMarker;
			customMarkerBtn.AnchorRect = AnchorPresets.BottomRight;
			customMarkerBtn.Size = new Vector2(24, 24);
			// Anchored bottom right: 10 in from the right edge and 5 above the minimap's top.
			customMarkerBtn.X = -10 - customMarkerBtn.Size.X;
			customMarkerBtn.Y = Game.Gui.Minimap.Top - 5 - customMarkerBtn.Size.Y;
			customMarkerBtn.SelectionController.SelectionManager = Game.Gui.StateSelectionManager;
			customMarkerBtn.SelectionController.DeselectWhenDeactivated = true;
			customMarkerBtn.SelectionController.EnableDeselect          = true;
			customMarkerBtn.Components.Add(WidgetFader.ShowWhenMapHidden(Game, controlActiveState: false, controlOpacity: true,
										   fadeOutOffset: new Vector2(0, 200)));
            // The minimap sits in the global panel, so the button goes just below that panel.
            Game.Gui.RootWidget.Children.InsertBelow(Game.Gui.GlobalGui, customMarkerBtn);

			var placeCustomMarker = new PlaceCustomMarkerState(Game);
			// Selecting the button enters the marker placement state.
			Game.Gui.SelectionStates.Add(customMarkerBtn, placeCustomMarker);            

			// Multiplayer ship control and money transfers.
			if (Init.MPPlayers is { Count: > 1 } players)
			{
				// The transfer menus exist only when there is more than one MP player.
				var transferBtn   = Game.Gui.ShipGui.ShipsCard.Menu;
				var shipsMenu     = transferBtn.AddSubCategory(Strings.KeyString("CareerMode/TransferShipControl"));

				// Moves the new submenu to just after the transfer crew or resources button.
				transferBtn.MenuBox.Children.MoveChild(shipsMenu,
					transferBtn.MenuBox.Children.IndexOf(Game.Gui.ShipGui.ShipsCard.TransferCrewOrResourcesButton) + 1);

                foreach (var player in players)
				{
					if (player.PlayerID != Game.NetManager.LocalPlayerID)
					{
						// Each other player gets one entry. It asks for confirmation unless
						// SuppressConfirmation is held, then sends one transfer input per selected
						// commandable ship.
						shipsMenu.AddItem(player.Name, onClick: async (_, _) =>
						{
							if (!Inputs.General.SuppressConfirmation)
							{
								string message = Strings.FormatText
								(
									"CareerMode/TransferShipControlConfirmFmt",
									player.Name
								);

								var dialog = await TwoButtonDialog.Show(message);

								if (dialog != TwoButtonDialog.DialogResponse.Yes)
									return;
							}

							foreach (var ship in Sim.PlayerInput.SelectedCommandableShips)
								Game.NetManager.EnqueueInput(new MPTransferShipControlInput(ship, player.PlayerID));
						});
					}
				}

				Game.Gui.PlayerMoneyLabel.InputBlockMode = InputBlockMode.OnlyWhenMouseOver;
				Game.Gui.PlayerMoneyLabel.ConfigureAltClick(Inputs.General.UIAltClick, (_, _) =>
				{
					var btn = new ContextMenu();

					var transferSubcategory = btn.AddSubCategory(Strings.GetText("CareerMode/TransferMoney"));
					foreach (var player in players)
					{
						if (player.PlayerID != Game.NetManager.LocalPlayerID)
						{
							transferSubcategory.AddItem(player.Name,
								onClick: async (_, _) =>
								{
									// The validator accepts whole numbers from 1 up to the local
									// player's money; the char filter allows only digits.
									var dialog = new TwoButtonTextEntryDialog(
										Strings.FormatText("CareerMode/TransferMoneyFmt", player.Name), 0.ToString(),
										validator: (str) => int.TryParse(str, out int amount) && amount > 0 && amount <= Game.LocalPlayerMoney)
									{
										TextEditField = { TextEditController = { CharFilter = CharFilters.UnsignedInteger } },
									};

									// After the dialog closes, the amount is checked again against
									// the money at that moment; null text counts as cancelled.
									await Halfling.App.Director.PushState(dialog);

									// If not cancelled,
									if (dialog.Text is not null && int.TryParse(dialog.Text, out int amount) &&
									    amount > 0 && amount <= Game.LocalPlayerMoney)
										Game.NetManager.EnqueueInput(new MPTransferMoneyInput(amount, player.PlayerID));
								});
						}
					}
					btn.ShowNearCursor(Game.Gui);
				}, WidgetRules.Instance.RightClickCursor);
			}

			Game.Gui.ShipGui.UpdatingToolboxButtons += UpdateToolboxButtons;

			// In multiplayer, the chat box is repositioned under the missions HUD whenever the
			// HUD's rect changes.
			_missionsHud.LocalRectChanged += (_, _) =>
			{
				if (Game.NetManager is BaseMPManager mpManager)
					OnPositionChatBox(mpManager.ChatBox);
			};

			// Each frame, the marker button's active state follows the minimap's.
			Game.Gui.BeforeFrameInput += (_, _) => customMarkerBtn.SelfActive = Game.Gui.Minimap.SelfActive;

			return;

            void ResetMissionsHudPosition(object sender, EventArgs e)
            {
                // With the codex HUD active, the missions HUD goes 10 below it; otherwise it sits
                // at (10, 50).
                if (Game.Gui.CodexHudGui.SelfActive)
                    _missionsHud.Location = new Vector2(10, Game.Gui.CodexHudGui.Bottom + 10);
                else
                    _missionsHud.Location = new Vector2(10, 50);
            }
        }

		// Open log window.
		private void OnMissionLogClicked(object sender, EventArgs e)
		{
			// The log window is built lazily on the first click; later clicks toggle it and raise
			// it to the front when shown.
			if (_missionLog is null)
			{
				_missionLog = new CareerLogWindow(Game);
				Game.Gui.FloatingWindows.AddChild(_missionLog);
			}
			else
			{
				if (_missionLog.SelfActive)
					_missionLog.SelfActive = false;
				else
				{
					_missionLog.SelfActive = true;
					Game.Gui.FloatingWindows.Children.RaiseToFront(_missionLog);
				}
			}
		}

		protected override void OnPositionChatBox(GameChatBox chatBox)
		{
			// The positions are chained: the missions HUD goes 10 below the playerboard and the
			// chat box 10 below the HUD. This overrides the position ResetMissionsHudPosition set.
			_missionsHud.Location = new Vector2(10, _playerboard.Bottom + 10);

			chatBox.Location = new Vector2(10, _missionsHud.Bottom + 10);
        }

        private void UpdateToolboxButtons(bool showShipButtons)
        {
            _commsBtn.SelfActive = showShipButtons;
            // The button is interactive when a selected ship accepts crew commands from the local
            // player, or when some ship is hailing the local player.
            _commsBtn.SelfInputActive = Sim.PlayerInput.SelectedShips.Any(s => s.Commands.CanExecuteCrewCommandsFromLocalPlayer) || SimMode.ShipsHailingPlayer.ContainsKey(Game.LocalPlayerIndex);

            // The button flashes only while ship buttons show, the comms toolbox is closed and a
            // ship is hailing the local player.
            if (showShipButtons && !CommsToolbox.SelfActive && SimMode.ShipsHailingPlayer.ContainsKey(Game.LocalPlayerIndex))
			{
				// Flash color white
				var normal = Color.White;
				var peak   = new Color(2, 2, 2, 2);
				// Mathx.Blink over clock time moves the scale between white and a
				// brighter-than-white peak.
				var curr   = Color.Lerp(normal, peak, Mathx.Blink(Halfling.App.Clock.Time, 0.5f, 0.5f));

				_commsBtn.RenderSettings.ColorScale = curr;
			}
			else
			{
				_commsBtn.RenderSettings.ColorScale = Color.White;
			}
        }

		protected override BackgroundKey GetNewSimBackgroundKey(MapNode mapNode, Rand rand)
		{
			var data = GetMapNodeData(mapNode);

			// The sector type's background styles take priority; otherwise a default in-game style
			// is picked. The style pick and the background seed both come from rand, so the same
			// rand state gives the same background.
			var style = data.SectorType.BackgroundStyles is { } styles
				? rand.SelectElement(styles)
				: rand.SelectElement(GameApp.Rules.Game.Backgrounds.DefaultInGameStyles).ID;

			return new BackgroundKey(style, rand.UInt64());
		}
	}
}
