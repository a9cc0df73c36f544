/*
 * Builds a ship simulation object out of its managers for metadata, roles, parts, doors, crew,
 * physics, blueprints, decals and resources. The constructor creates and registers them in a fixed
 * order. Sight, radar, alliance, attack and damage questions are passed to the simulation's game
 * mode, while values and repair needs are summed from the managers. A design travels from
 * SaveDesign into an OBNode tree, then a header plus gzip stream, then the pixels of a PNG, and
 * Load walks the same path back, remapping part IDs and filling blueprints before physical parts
 * are matched to them. Game saves go through the IGenericSerializable writer and the reader
 * constructor, which use the same named paths. Static helpers clone ships, read cost figures
 * without building a ship, and mirror cells and rects across build centrelines.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Game.Multiplayer.MPInputs;
using Garvetix.Gui;
using Garvetix.Localization;
using Garvetix.Ships.AI;
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Blueprints.Graphics;
using Garvetix.Ships.Commands;
using Garvetix.Ships.Crew;
using Garvetix.Ships.Crew.Jobs;
using Garvetix.Ships.Crew.Pathing;
using Garvetix.Ships.Crew.Roles;
using Garvetix.Ships.Doors;
using Garvetix.Ships.Fire;
using Garvetix.Ships.Paint;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Ammo;
using Garvetix.Ships.Parts.Resources;
using Garvetix.Ships.Resources;
using Garvetix.Ships.Special;
using Garvetix.Ships.Construction;
using Garvetix.Generators.Simulation;
using Garvetix.Ships.Parts.Crew;
using Garvetix.Ships.Parts.Ftl;
using Garvetix.Ships.Parts.Graphics;
using Garvetix.Ships.Parts.Sensors;
using Garvetix.Ships.Parts.Thrusters;
using Garvetix.Ships.Parts.Weapons;
using Garvetix.Ships.Repairs;
using Garvetix.Ships.Repairs.Graphics;
using Garvetix.Ships.Rendering;
using Garvetix.Ships.Roles;
using Garvetix.Simulation;
using Garvetix.Simulation.Cameras;
using Garvetix.Simulation.MediaEffects;
using Halfling;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.Gui.Dialogs;
using Halfling.IO;
using Halfling.Logging;
using Halfling.ObjectBits;
using Halfling.ObjectText;
using Halfling.Physics2D.Dynamics;
using Halfling.Pooling;
using Halfling.Random;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Serialization.Base;
using Halfling.Serialization.Binary;
using Halfling.Serialization.Generic;
using Halfling.Serialization.ObjectBits;
using Halfling.Timing;
using JetBrains.Profiler.Api;

namespace Garvetix.Ships
{
	[TrackMultipleReferences(ExcludeSerializers = new Type[] { typeof(BinarySerializer) })]
	internal partial class Ship : SimObject, ISelectableSimObject, IGenericSerializable, ITarget, IFocusTarget, IFrameOfReference, IFrameOfRotation
	{
		// Cache for IsWithinSightOfLocalPlayer. Null means it has not been worked out since the
		// last ResetSightCache.
		private bool? _inSightOfLocalPlayer;

		// Starts as the thread that ran the constructor. The ShipThread setter refuses to swap one
		// thread straight for another.
		private Thread p_shipThread = Thread.CurrentThread;

		private ShipScriptAccess p_scriptAccess;

		private ShipAI p_ai;

		// Written uncompressed ahead of the gzip'd design. Loaders check for it to tell a
		// saved-ship stream from a ship image.
		private static readonly char[] SAVE_FILE_HEADER = "COSMOSHIP".ToCharArray();

		public bool IsDisposed { get; private set; }

		// To move the ship to another thread, set this to null first and then to the new thread.
		// Setting a non-null value while one is held throws. Clearing to null is allowed at any
		// time.
		public Thread ShipThread
		{
			get
			{
				return p_shipThread;
			}
			set
			{
				if (p_shipThread != null && value != null)
				{
					throw new InvalidOperationException("Should clear ship thread before setting it to a new thread.");
				}
				p_shipThread = value;
			}
		}

		// Fixed at construction. Loaders look up saved part and door IDs in these rules, and
		// SaveDesign writes their ID so a design reloads under the same rules.
		public ShipRules Rules { get; }

		public ShipMetadata Metadata { get; }

		public RoleManager Roles { get; }

		public PartsManager Parts { get; }

		public DoorsManager Doors { get; }

		public ExternalWallsManager ExternalWalls { get; }

		public StructureContiguityManager StructureContiguity { get; }

		public PathContiguityManager PathContiguity { get; }

		public ThrusterManager Thrusters { get; }

		public FtlManager Ftl { get; }

		public WeaponManager Weapons { get; }

		public SensorManager Sensors { get; }

		public ShipNebulasTracker Nebulas { get; }

		public ShipCrewManager Crew { get; }

		public ShipRenderer Renderer { get; }

		public ShipPhysics Physics { get; }

		public FireManager Fires { get; }

		public CommandManager Commands { get; }

		public PathManager Paths { get; }

		public JobManager Jobs { get; }

		public BlueprintPartsManager BlueprintParts { get; }

		public BlueprintDoorsManager BlueprintDoors { get; }

		public BlueprintContiguityManager BlueprintContiguity { get; }

		public BlueprintRenderer BlueprintRenderer { get; }

		public ExternalBlueprintWallsManager ExternalBlueprintWalls { get; }

		public ShipHistoryManager BuildHistory { get; }

		public PaintHistoryManager PaintHistory { get; }

		public RoleHistoryManager RoleHistory { get; }

		public DestroyedPartsManager DestroyedParts { get; }

		public DestroyedDoorsManager DestroyedDoors { get; }

		public RedprintRenderer RedprintRenderer { get; }

		public ExternalRedprintWallsManager ExternalRedprintWalls { get; }

		public DecalsManager Decals1 { get; }

		public DecalsManager Decals2 { get; }

		/// <summary>
		/// Decals1 and Decals2 by their layer.
		/// </summary>
		public IReadOnlyDictionary<DecalLayer, DecalsManager> DecalLayers { get; }

		public ResourceManager Resources { get; }

		public ResourcesHistoryManager ResourcesHistory { get; }

		/// <summary>
		/// The queue of parts, doors and repairs the crew builds, made when first needed (a ship
		/// nobody builds on has none).
		/// </summary>
		public ConstructionManager ConstructionManager
		{
			get
			{
				// Reading this property is enough to create and register the queue, so code that
				// only wants to check for one should read OptionalConstructionManager instead.
				if (_constructionManager == null)
				{
					base.Components.Add(_constructionManager = new ConstructionManager(this));
				}
				return _constructionManager;
			}
		}

		/// <summary>
		/// The construction queue if one was made, else null.
		/// </summary>
		public ConstructionManager OptionalConstructionManager => _constructionManager;

		private ConstructionManager _constructionManager;

		// Returns the same renderer the constructor creates. It offers the optional-style name
		// alongside OptionalConstructionManager.
		public BlueprintRenderer OptionalBlueprintRenderer => BlueprintRenderer;

		#region Special components
		// Kept alongside base.Components so special components can be found by type and written in
		// saves. AddSpecialComponent and RemoveSpecialComponent update both collections together.
		private readonly List<SpecialShipComponent> _specialComponents = new List<SpecialShipComponent>();

		/// <summary>
		/// The components that make the ship a landmark, station, gate and the like.
		/// </summary>
		public IReadOnlyList<SpecialShipComponent> SpecialComponents => _specialComponents;

		public ISpecialShipIndicator SpecialShipIndicator { get; set; }

		/// <summary>
		/// The source of the ship's indicator (its blip and icon on the game's screen).
		/// </summary>
		public ShipIndicatorSource IndicatorSource { get; }

		/// <summary>
		/// Whether ships of <paramref name="playerIndex"/> may jump to this ship (a gate or landmark
		/// that allows it).
		/// </summary>
		public bool IsUsableFtlPointFor(int playerIndex) => SpecialShipIndicator?.IsUsableFtlPointFor(playerIndex) ?? false;

		// False without a Game, and in that case the indicator is not asked at all.
		public bool IsUsableFtlPointForLocalPlayer => Game != null && IsUsableFtlPointFor(Game.LocalPlayerIndex);

		public ISpecialSightProvider SpecialSightProvider { get; set; }

		public ISpecialSignificanceProvider SpecialSignificanceProvider { get; set; }

		public ISpecialStasisHandler SpecialStasisHandler { get; set; }

		/// <summary>
		/// Whether the ship may go into stasis now: its stasis handler decides, and a ship without
		/// one always may.
		/// </summary>
		public bool OnEnteringStasis() => SpecialStasisHandler?.OnEnteringStasis() ?? true;

		/// <summary>
		/// Settles what only goes on while the ship is in the live sim, before it is stored in
		/// stasis: its fires go out and its queued construction is dropped.
		/// </summary>
		public void DoPreStasisActions()
		{
			Fires.ClearFires();
			// The null-conditional stops a ship with no construction queue from creating one just
			// to cancel it.
			OptionalConstructionManager?.CancelAll();
		}

		/// <summary>
		/// Makes the ship a landmark, station or the like, as a spawner asks.
		/// </summary>
		public void AddFeatures(SpawnedShipFeatures features) => ShipSpawner.AddFeatures(this, features);

		/// <summary>
		/// Fills the ship's resource storages with <paramref name="loadout"/>, picked from
		/// <paramref name="seed"/>.
		/// </summary>
		public void AddResourceLoadout(List<ResourceTypeLoadoutRules> loadout, ulong seed) => ShipSpawner.AddResourceLoadout(this, loadout, seed);

		// A set, so adding the same label twice keeps one copy.
		private readonly HashSet<string> _labels = new HashSet<string>();

		/// <summary>
		/// The names a spawner gave the ship.
		/// </summary>
		public IReadOnlyCollection<string> Labels => _labels;

		public void AddLabel(string label)
		{
			if (label == null)
			{
				throw new ArgumentNullException("label");
			}
			_labels.Add(label);
		}

		public ISpecialCommandContext SpecialCommandContext { get; set; }

		// Registers the component in the special list, for lookup and saving, and in the object's
		// components, where it takes part like any other component.
		public void AddSpecialComponent(SpecialShipComponent component)
		{
			if (component == null)
			{
				throw new ArgumentNullException("component");
			}
			_specialComponents.Add(component);
			base.Components.Add(component);
		}

		public void RemoveSpecialComponent(SpecialShipComponent component)
		{
			if (component == null)
			{
				throw new ArgumentNullException("component");
			}
			// The component is taken out of base.Components only if it was in the special list. A
			// component added to Components some other way stays there.
			if (_specialComponents.Remove(component))
			{
				base.Components.Remove(component);
			}
		}

		public bool TryGetSpecialComponent<T>(out T component) where T : SpecialShipComponent
		{
			// Finds the first match in insertion order. OfType also matches subclasses of T, so
			// asking for a base type can return a derived component.
			component = _specialComponents.OfType<T>().FirstOrDefault();
			return component != null;
		}
		#endregion

		/// <summary>
		/// The spawner tags the ship was made under (the simulation generator finds it by them).
		/// </summary>
		public HashSet<ID<SimObjectSpawner>> Tags { get; set; }

		/// <summary>
		/// Whether crew leave the ship by themselves (to build or carry resources elsewhere).
		/// </summary>
		public bool AllowAutoCrewExit { get; set; } = true;

		public FastRand Rand { get; }

		// Created on first read and then reused for the ship's lifetime.
		public ShipScriptAccess ScriptAccess => p_scriptAccess ?? (p_scriptAccess = new ShipScriptAccess(this));

		public ShipAI AI
		{
			get
			{
				return p_ai;
			}
			set
			{
				// Assigning the same AI again does nothing. Otherwise the old AI is detached by
				// clearing its Node before the new one is attached to this ship.
				if (value != p_ai)
				{
					if (p_ai != null)
					{
						p_ai.Node = null;
					}
					p_ai = value;
					if (p_ai != null)
					{
						p_ai.Node = this;
					}
				}
			}
		}

		// Needs the ship to be in a simulation, because it reads Sim.Mode without a null check.
		public bool IsSignificant => Sim.Mode.IsShipSignificant(this);

		public int PlayerIndex => Metadata.PlayerIndex;

		/// <summary>
		/// Whether the ship belongs to a human player (false outside a simulation).
		/// </summary>
		public bool IsHumanPlayerShip => Sim?.Mode.IsHumanPlayerAllegiance(Metadata.PlayerIndex) == true;

		public bool IsInView => IsOnScreen;

		// Checks against the ship's own Sim, so a ship outside any simulation is not shown.
		public bool ShowOnMinimap => ShouldShowInMinimap(Sim);

		/// <summary>
		/// The ship's own invulnerability, which it keeps through saves; <see cref="IsInvulnerable"/>
		/// adds the mode's.
		/// </summary>
		public bool SelfInvulnerable { get; set; }

		public float WorldBoundingRadius => WorldBoundingCircle.Radius;

		/// <summary>
		/// The bounds of the built parts, turned with the ship, in world space.
		/// </summary>
		public RotRect SelectionRect => TransformShapeToWorld(new RotRect((Rect)Parts.BoundingRect.GetValueOrDefault(IntRect.Zero), Direction.Zero));

		// Passes the test to the parts manager, so it checks the built parts and not the bounding
		// circle.
		public bool IntersectsWith(RotRect rr) => Parts.IntersectsWithWorldShape(rr);

		/// <summary>
		/// Whether the creative mode's object selection tool holds the ship.
		/// </summary>
		public bool IsSelectedBySelectTool => (Game?.Mode as Garvetix.Modes.Creative.CreativeGameModeManager)?.SelectObjectsState?.IsObjectSelected(this) ?? false;

		// The confirmed flight direction, turned by the ship's world rotation.
		public Direction WorldFlightDirection => TransformRotationToWorld(FlightDirection);

		// Base values leave out the crew, which the callers add or compare apart.
		public int BasePhysicalValue => Parts.TotalMoneyValue - Parts.GetTotalCostToRepairDamagedParts() + Doors.TotalMoneyValue;

		// The crew's share is left out here. TotalBlueprintCost adds crew capacity times the crew
		// cost.
		public int BaseBlueprintCost => TotalBlueprintCostWithoutCrew;

		// Unlike NeedsRepairs, this ignores killed crew and only looks at damaged parts and
		// destroyed parts or doors.
		public bool NeedsPhysicalRepairs => Parts.DamagedParts.Count > 0 || NeedsRebuild;

		// Based on command rights, not on comparing PlayerIndex with the local player.
		public bool IsLocalPlayerShip => Commands.IsCommandableByLocalPlayer;

		// True for ships the local player can command, for every ship when the local team is -1,
		// and for allied ships. Outside a Game, only commandable ships qualify.
		public bool IsViewableByLocalPlayer
		{
			get
			{
				if (IsLocalPlayerShip)
				{
					return true;
				}
				if (Game != null)
				{
					if (Game.LocalPlayerState.Team == -1)
					{
						return true;
					}
					if (Sim.Mode.AreAllies(Metadata.PlayerIndex, Game.LocalPlayerIndex))
					{
						return true;
					}
				}
				return false;
			}
		}

		public bool IsWithinSightOfLocalPlayer
		{
			get
			{
				// The first read works out sight for the local player's team and stores it. Later
				// reads return the stored value until ResetSightCache clears it. The first read
				// needs a Game.
				bool? cached = _inSightOfLocalPlayer;
				if (!cached.HasValue)
				{
					bool? inSight = (_inSightOfLocalPlayer = IsWithinSightOfTeam(Game.LocalPlayerState.Team));
					return inSight.GetValueOrDefault();
				}
				return cached.GetValueOrDefault();
			}
		}

		// This and the local-player checks below read Game and Sim without null checks, so they
		// need a running game.
		public bool IsWithinRadarOfLocalPlayer => IsWithinRadarOfTeam(Game.LocalPlayerState.Team);

		public bool IsEnemiesWithLocalPlayer => IsEnemiesWith(Game.LocalPlayerIndex);

		public bool IsAlliesWithLocalPlayer => IsAlliesWith(Game.LocalPlayerIndex);

		// A player index of -3 marks junk. DefaultToAttackFrom treats junk as a default target
		// even when it is not an enemy.
		public bool IsJunk => Metadata.PlayerIndex == -3;

		// True when at least one currently selected ship would attack this one by default, and
		// false when nothing is selected.
		public bool DefaultToAttack => Sim.PlayerInput.SelectedShips.Any((Ship s) => DefaultToAttackFrom(s));

		public bool CanBeAttackedByLocalPlayer => CanBeAttackedBy(Game.LocalPlayerIndex);

		// False outside a simulation or while self-destructing. Otherwise the game mode's legality
		// check decides.
		public bool IsConstructionLegal
		{
			get
			{
				if (Sim != null && !IsSelfDestructing)
				{
					return Sim.Mode.GetConstructionLegality(this) == Modes.ConstructionLegality.Legal;
				}
				return false;
			}
		}

		public bool IsSelected
		{
			get
			{
				if (Sim != null)
				{
					return Sim.PlayerInput.SelectedShips.Contains(this);
				}
				return false;
			}
		}

		// The ship must first be in sight. With deselection turned off, a ship the local player
		// cannot command can only be selected while no local-player ship is selected. For example,
		// with one of your own ships selected, an enemy ship reports false.
		public bool IsSelectable
		{
			get
			{
				if (IsWithinSightOfLocalPlayer)
				{
					if (!Settings.AllowShipDeselection && !IsLocalPlayerShip)
					{
						List<Ship> selectedShips = Sim.PlayerInput.SelectedShips;
						return !selectedShips.Any((Ship s) => s.IsLocalPlayerShip);
					}
					return true;
				}
				return false;
			}
		}

		// Uses the bounding circle, so a ship only partly in view counts as on screen.
		// IsCenterOnScreen below needs the center point inside the view.
		public bool IsOnScreen
		{
			get
			{
				if (Sim != null)
				{
					RotRect worldViewRect = Sim.WorldViewRect;
					Circle worldBoundingCircle = WorldBoundingCircle;
					return worldViewRect.IntersectsWith(ref worldBoundingCircle);
				}
				return false;
			}
		}

		public bool IsCenterOnScreen
		{
			get
			{
				if (Sim != null)
				{
					RotRect worldViewRect = Sim.WorldViewRect;
					Vector2 worldCenter = WorldCenter;
					return worldViewRect.Contains(ref worldCenter);
				}
				return false;
			}
		}

		// Reads the confirmed value of the multiplayer pair. SaveDesign writes the Displayed value
		// instead.
		public Direction FlightDirection => Metadata.FlightDirection.Confirmed.ToDirection();

		/// <summary>
		/// The center of the ship's parts in world space; setting it moves the ship so that its
		/// center lands there (with the rotation it has).
		/// </summary>
		public Vector2 WorldCenter
		{
			get => Parts.WorldCenter;
			// Moves the whole ship by the difference. With a center at (10, 5), setting (12, 5)
			// shifts WorldLocation by (2, 0).
			set => WorldLocation += value - Parts.WorldCenter;
		}

		public Circle WorldBoundingCircle => Parts.WorldBoundingCircle;

		// Starts at Time.MinValue. OnAfterFtlJump sets it to the simulation's logical time, and it
		// is kept through saves.
		public Time FullRefundTime { get; set; } = Time.MinValue;

		// Built-part value minus the cost to repair damaged parts, plus doors and crew. For
		// example, parts 1000, repairs 200, doors 50 and crew 300 give 1150.
		public int TotalPhysicalValue => Parts.TotalMoneyValue - Parts.GetTotalCostToRepairDamagedParts() + Doors.TotalMoneyValue + Crew.TotalMoneyValue;

		/// <summary>
		/// How strong the ship is reckoned (e.g. for mission tiers): its physical value, crew
		/// included, so damage lowers it.
		/// </summary>
		public int DifficultyValue => TotalPhysicalValue;

		// For example, blueprint parts 800, doors 40 and a crew capacity of 6 at 25 per crewman
		// give 990.
		public int TotalBlueprintCost => BlueprintParts.TotalMoneyValue + BlueprintDoors.TotalMoneyValue + BlueprintParts.TotalCrewCapacity * GameApp.Rules.Crew.CostPerCrew;

		public int TotalBlueprintCostWithoutCrew => BlueprintParts.TotalMoneyValue + BlueprintDoors.TotalMoneyValue;

		public bool PhysicalMatchesBlueprints
		{
			get
			{
				if (Parts.MatchesBlueprints)
				{
					return Doors.MatchesBlueprints;
				}
				return false;
			}
		}

		public bool AreBlueprintsValid => BlueprintParts.IsValid && BlueprintDoors.IsValid;

		// Needs at least one blueprint part. UpdateBlueprintValidity refreshes both validity flags
		// and then returns this same check.
		public bool CanSaveBlueprints => BlueprintParts.Count > 0 && AreBlueprintsValid;

		public bool NeedsRepairs
		{
			get
			{
				// With no damage and nothing to rebuild, repairs are still needed when crew were
				// killed and the assigned crew fall short of the built parts' capacity plus the
				// destroyed parts' capacity. For example, capacity 8 plus 2 destroyed with 7
				// assigned gives true.
				if (Parts.DamagedParts.Count <= 0 && !NeedsRebuild)
				{
					if (Crew.KilledCrew > 0)
					{
						return Crew.Assigned.Count < Crew.TotalCrewCapacity + DestroyedParts.TotalCrewCapacity;
					}
					return false;
				}
				return true;
			}
		}

		public bool NeedsRebuild
		{
			get
			{
				if (DestroyedParts.Count <= 0)
				{
					return DestroyedDoors.Count > 0;
				}
				return true;
			}
		}

		/// <summary>
		/// Whether the ship takes no damage: its own invulnerability, or the mode's rule for it
		/// (Build Battle's build phase, Career's invulnerable player). Set, it sets the ship's own.
		/// </summary>
		public bool IsInvulnerable
		{
			// Setting only writes SelfInvulnerable. Setting false therefore leaves any
			// invulnerability the mode grants in place.
			get => SelfInvulnerable || Sim?.Mode.IsInvulnerable(this) == true;
			set => SelfInvulnerable = value;
		}

		// Set once by SelfDestruct and copied to ships made by CloneEmptyFrom.
		public bool IsSelfDestructing { get; private set; }

		// Public ships always start with a default role. Load uses the private constructor without
		// one and adds a role only if the design has none.
		public Ship(ShipRules rules, string shipName, int playerIndex, ulong? randSeed = null, ObjectID id = default)
			: this(rules, shipName, playerIndex, randSeed, createDefaultRole: true, id)
		{
		}

		// The ID is made unique in the simulation when the ship joins it; a loaded ship keeps its
		// saved ID when it is free.
		private Ship(ShipRules rules, string shipName, int playerIndex, ulong? randSeed, bool createDefaultRole, ObjectID uniqueID = default)
			: base(uniqueID, "Ship: " + shipName)
		{
			// Each manager is built with the ship, which at that point holds only the managers
			// created before it. A manager constructor that reads another manager from the ship
			// depends on this order.
			Rules = rules;
			base.Name = "Ship: " + shipName;
			base.Components.Add(Metadata = new ShipMetadata(this, shipName, playerIndex));
			base.Components.Add(Roles = new RoleManager(createDefaultRole));
			base.Components.Add(Parts = new PartsManager(this));
			base.Components.Add(Doors = new DoorsManager(this));
			base.Components.Add(StructureContiguity = new StructureContiguityManager(this));
			base.Components.Add(PathContiguity = new PathContiguityManager(this));
			base.Components.Add(Thrusters = new ThrusterManager(this));
			base.Components.Add(Ftl = new FtlManager(this));
			base.Components.Add(Weapons = new WeaponManager(this));
			base.Components.Add(Sensors = new SensorManager(this));
			// The nebula tracker is not added to Components here.
			Nebulas = new ShipNebulasTracker(this);
			// The crew and fire managers add themselves (after the crew manager's pre-update proxy).
			Crew = new ShipCrewManager(this);
			base.Components.Add(Renderer = new ShipRenderer(this));
			base.Components.Add(ExternalWalls = new ExternalWallsManager(this));
			base.Components.Add(Physics = new ShipPhysics(this));
			Fires = new FireManager(this);
			base.Components.Add(Commands = new CommandManager(this));
			base.Components.Add(Paths = new PathManager(this));
			base.Components.Add(Jobs = new JobManager());
			base.Components.Add(BlueprintParts = new BlueprintPartsManager(this));
			base.Components.Add(BlueprintDoors = new BlueprintDoorsManager(this));
			base.Components.Add(BlueprintContiguity = new BlueprintContiguityManager(this));
			base.Components.Add(BlueprintRenderer = new BlueprintRenderer(this));
			base.Components.Add(ExternalBlueprintWalls = new ExternalBlueprintWallsManager(this));
			base.Components.Add(DestroyedParts = new DestroyedPartsManager());
			base.Components.Add(DestroyedDoors = new DestroyedDoorsManager(this));
			base.Components.Add(RedprintRenderer = new RedprintRenderer(this));
			base.Components.Add(ExternalRedprintWalls = new ExternalRedprintWallsManager(this));
			// The decal managers take the renderer's quad sets, so Renderer must be created before
			// them.
			base.Components.Add(Decals1 = new DecalsManager(this, Renderer.DecalQuads1));
			base.Components.Add(Decals2 = new DecalsManager(this, Renderer.DecalQuads2));
			DecalLayers = new Dictionary<DecalLayer, DecalsManager>
			{
				{ DecalLayer.Decals1, Decals1 },
				{ DecalLayer.Decals2, Decals2 },
			};
			// The resource manager adds itself to the components once it is wired to the crew and
			// structure.
			Resources = new ResourceManager(this);
			BuildHistory = new ShipHistoryManager(this, UpdateShipFlags.Build | UpdateShipFlags.DestroyBlocking);
			PaintHistory = new PaintHistoryManager(this);
			RoleHistory = new RoleHistoryManager(this);
			ResourcesHistory = new ResourcesHistoryManager(this);
			// The indicator source adds itself to the components.
			IndicatorSource = new ShipIndicatorSource(this);
			// A given randSeed makes the ship's random stream repeatable. Without one, the seed is
			// drawn from the application's random source.
			Rand = new FastRand(randSeed ?? App.Rand.UInt64());
			// Only handlers attached during construction, such as by a component constructor that
			// received the ship, can see this event.
			this.ComponentsCreated?.Invoke(this, EventArgs.Empty);
		}

		// The deserializer constructor builds the ship with its saved ID, an empty name, player 0 and
		// seed 0. The real values are then filled in from the reader, and the random state is restored
		// later from "Rand" when that path is present.
		[GenericConstructor]
		private Ship(GenericSerialReader reader)
			: this(GameApp.Rules.GetShipRules(reader.ReadFromPath<ID<ShipRules>>("RulesID")), "", 0, 0uL, createDefaultRole: true,
				reader.ReadOptionalFromPath("UniqueID", default(ObjectID)))
		{
			if (reader == null)
			{
				throw new ArgumentNullException("reader");
			}
			using SerialState serialState = SerialState.BeginOperation();
			// Registers this instance under the reader's source key for the serial operation, so
			// other saved references to the ship can resolve to it.
			serialState.TrackObject(reader.SourceKey, this);
			if (reader.HasValueAt("Roles"))
			{
				Roles.ReadFrom(reader.GetReaderAtPath("Roles"));
			}
			// Whatever was read, the ship ends up with at least one role.
			if (Roles.Count == 0)
			{
				Roles.AddDefaultExistingShipRole();
			}
			// These paths are read unconditionally and must be present. The sections guarded by
			// HasValueAt may be missing from a save, and the managers then keep their new-ship
			// state.
			Metadata.ReadFrom(reader.GetReaderAtPath("Metadata"));
			Parts.ReadFrom(reader.GetReaderAtPath("Parts"));
			Doors.ReadFrom(reader.GetReaderAtPath("Doors"));
			Crew.ReadFrom(reader.GetReaderAtPath("Crew"));
			Jobs.ReadFrom(reader.GetReaderAtPath("Jobs"));
			Physics.ReadFrom(reader.GetReaderAtPath("Physics"));
			Commands.ReadFrom(reader.GetReaderAtPath("Commands"));
			if (reader.HasValueAt("Weapons"))
			{
				Weapons.ReadFrom(reader.GetReaderAtPath("Weapons"));
			}
			BlueprintParts.ReadFrom(reader.GetReaderAtPath("BlueprintParts"));
			BlueprintDoors.ReadFrom(reader.GetReaderAtPath("BlueprintDoors"));
			if (reader.HasValueAt("DestroyedParts"))
			{
				DestroyedParts.ReadFrom(reader.GetReaderAtPath("DestroyedParts"));
			}
			if (reader.HasValueAt("DestroyedDoors"))
			{
				DestroyedDoors.ReadFrom(reader.GetReaderAtPath("DestroyedDoors"));
			}
			if (reader.HasValueAt("Decals1"))
			{
				Decals1.ReadFrom(reader.GetReaderAtPath("Decals1"));
			}
			if (reader.HasValueAt("Decals2"))
			{
				Decals2.ReadFrom(reader.GetReaderAtPath("Decals2"));
			}
			if (reader.HasValueAt("FullRefundTime"))
			{
				FullRefundTime = reader.ReadFromPath<Time>("FullRefundTime");
			}
			if (reader.HasValueAt("Fires"))
			{
				Fires.ReadFrom(reader.GetReaderAtPath("Fires"));
			}
			// Restores the random state over the seed-0 stream the constructor set up. Without
			// this path the ship keeps that seed-0 stream.
			if (reader.HasValueAt("Rand"))
			{
				reader.ReadContentFromPath("Rand", Rand);
			}
			// No AI is created when the path is missing, when it holds null, or when the ID's text
			// is empty. Otherwise the AI is built from its rules, and its state is read from the
			// "AI" path.
			ID<ShipAIRules>? aiType = ((!reader.HasValueAt("AIType")) ? null : reader.ReadFromPath<ID<ShipAIRules>?>("AIType"));
			if (aiType.HasValue)
			{
				ID<ShipAIRules> aiTypeID = aiType.Value;
				if (aiTypeID.ToString() != "")
				{
					ShipAIRules shipAIRules = GameApp.Rules.ShipAIs[aiTypeID];
					AI = shipAIRules.CreateAI();
					AI.ReadFrom(reader.GetReaderAtPath("AI"));
				}
			}
			// Goes through the setter to SelfInvulnerable, which is what WriteTo saves, so
			// mode-granted invulnerability is never baked into a save.
			IsInvulnerable = reader.ReadOptionalFromPath<bool>("IsInvulnerable", false);
			// Added through AddSpecialComponent so each loaded component lands in both the special
			// list and base.Components.
			foreach (SpecialShipComponent component in reader.ReadOptionalFromPath("SpecialComponents", Array.Empty<SpecialShipComponent>()))
			{
				AddSpecialComponent(component);
			}
			Metadata.CullPartMetadata();
		}

		// IsDisposed is set only after the base dispose has finished.
		public override void Dispose()
		{
			base.Dispose();
			IsDisposed = true;
		}

		// The order of these calls is part of the hash. Reordering them changes every ship's hash.
		public override void GetIntegrityHash(IntegrityHash iHash)
		{
			base.GetIntegrityHash(iHash);
			if (AI != null)
			{
				AI.GetIntegrityHash(iHash);
			}
			else
			{
				// Hashes a 0 when there is no AI, so ships with and without an AI still contribute
				// a value in that place.
				0.GetIntegrityHash(iHash);
			}
			Roles.GetIntegrityHash(iHash);
			Crew.GetIntegrityHash(iHash);
			Jobs.GetIntegrityHash(iHash);
			Parts.GetIntegrityHash(iHash);
			Doors.GetIntegrityHash(iHash);
			Weapons.GetIntegrityHash(iHash);
			Fires.GetIntegrityHash(iHash);
			Commands.GetIntegrityHash(iHash);
			Thrusters.GetIntegrityHash(iHash);
			Sensors.GetIntegrityHash(iHash);
			Physics.GetIntegrityHash(iHash);
			Rand.GetIntegrityHash(iHash);
		}

		/// <summary>
		/// How the ship takes part in the career's missions (and <paramref name="mission"/>, the
		/// mission); none outside a career game.
		/// </summary>
		public Modes.Career.Missions.MissionAssociation GetMissionAssociation(out Modes.Career.Missions.Mission? mission)
		{
			if (Game?.Mode is Modes.Career.CareerGameModeManager career)
			{
				return career.Missions.GetMissionAssociation(this, out mission);
			}
			mission = null;
			return Modes.Career.Missions.MissionAssociation.None;
		}

		// With a null sim and allowNullSim, this is true only when the ship is in no simulation.
		// With a sim, it is true only when the ship is in that sim and has at least one built
		// part, so a ship emptied of parts counts as gone.
		public bool ExistsInSim(SimRoot sim, bool allowNullSim = false)
		{
			if (sim == null)
			{
				if (allowNullSim)
				{
					return Sim == null;
				}
				throw new ArgumentNullException("sim");
			}
			if (Sim == sim)
			{
				return Parts.Count > 0;
			}
			return false;
		}

		// Writes a design under version 2. Only the blueprint plan is written: built parts, crew
		// and damage are left out.
		public void SaveDesign(OBNode node)
		{
			if (node == null)
			{
				throw new ArgumentNullException("node");
			}
			App.ObjectsBitsSerializer.Write(node.GetOrMakeChild("Version"), 2);
			App.ObjectsBitsSerializer.Write(node.GetOrMakeChild("ShipRulesID"), Rules.ID);
			App.ObjectsBitsSerializer.Write(node.GetOrMakeChild("Name"), Metadata.ShipName);
			App.ObjectsBitsSerializer.Write(node.GetOrMakeChild("Author"), Metadata.Author);
			App.ObjectsBitsSerializer.Write(node.GetOrMakeChild("Description"), Metadata.Description);
			Roles.WriteTo(App.ObjectsBitsSerializer.CreateGenericSerialWriter(node.GetOrMakeChild("Roles")));
			// Each metadata table below is filtered to entries whose parts exactly match a
			// blueprint part, so settings left behind by removed parts are not saved.
			Dictionary<int, HashSet<PartSaveData>> controlGroups = new Dictionary<int, HashSet<PartSaveData>>();
			foreach (var (group, groupParts) in Metadata.PartControlGroups)
			{
				foreach (PartSaveData partData in groupParts)
				{
					if (BlueprintParts.GetExactPart(partData) != null)
					{
						if (!controlGroups.TryGetValue(group, out var savedParts))
						{
							controlGroups.Add(group, savedParts = new HashSet<PartSaveData>());
						}
						savedParts.Add(partData);
					}
				}
			}
			App.ObjectsBitsSerializer.Write(node.GetOrMakeChild("PartControlGroups"), controlGroups);
			Dictionary<(PartSaveData, ID<PartToggleGuiRules>), int> toggleStates = new Dictionary<(PartSaveData, ID<PartToggleGuiRules>), int>();
			foreach (var (toggleKey, state) in Metadata.PartUIToggleStates)
			{
				var (partData, toggleID) = toggleKey;
				if (BlueprintParts.GetExactPart(partData) != null)
				{
					toggleStates.Add((partData, toggleID), state);
				}
			}
			App.ObjectsBitsSerializer.Write(node.GetOrMakeChild("PartUIToggleStates"), toggleStates);
			// Crew source roles also need the role ID to exist in this ship's roles.
			Dictionary<PartSaveData, int> crewSourceRoles = new Dictionary<PartSaveData, int>();
			foreach (var (partData, roleID) in Metadata.CrewSourceRoles)
			{
				if (BlueprintParts.GetExactPart(partData) != null && Roles.GetRoleByID(roleID) != null)
				{
					crewSourceRoles.Add(partData, roleID);
				}
			}
			App.ObjectsBitsSerializer.Write(node.GetOrMakeChild("CrewSourceRoles"), crewSourceRoles);
			// Pairs whose source or target is missing are dropped. The rest are grouped into a
			// list of targets for each source.
			Dictionary<PartSaveData, List<PartSaveData>> crewSourceTargets = new Dictionary<PartSaveData, List<PartSaveData>>();
			foreach (KeyValuePair<PartSaveData, PartSaveData> crewSourceTarget in Metadata.CrewSourceTargets)
			{
				var (sourcePart, targetPart) = crewSourceTarget;
				if (BlueprintParts.GetExactPart(sourcePart) != null && BlueprintParts.GetExactPart(targetPart) != null)
				{
					if (!crewSourceTargets.TryGetValue(sourcePart, out var targets))
					{
						crewSourceTargets.Add(sourcePart, targets = new List<PartSaveData>());
					}
					targets.Add(targetPart);
				}
			}
			App.ObjectsBitsSerializer.Write(node.GetOrMakeChild("CrewSourceTargets"), crewSourceTargets);
			Dictionary<PartSaveData, List<PartSaveData>> ammoSupplierTargets = new Dictionary<PartSaveData, List<PartSaveData>>();
			foreach (KeyValuePair<PartSaveData, PartSaveData> ammoSupplierTarget in Metadata.AmmoSupplierTargets)
			{
				var (supplierPart, targetPart) = ammoSupplierTarget;
				if (BlueprintParts.GetExactPart(supplierPart) != null && BlueprintParts.GetExactPart(targetPart) != null)
				{
					if (!ammoSupplierTargets.TryGetValue(supplierPart, out var targets))
					{
						ammoSupplierTargets.Add(supplierPart, targets = new List<PartSaveData>());
					}
					targets.Add(targetPart);
				}
			}
			App.ObjectsBitsSerializer.Write(node.GetOrMakeChild("AmmoSupplierTargets"), ammoSupplierTargets);
			// Kept as a reversible dictionary, the same type Load reads back.
			ReversibleDictionary<(PartSaveData, ID<PartComponentRules>), PartSaveData> weaponSelfTargets = new ReversibleDictionary<(PartSaveData, ID<PartComponentRules>), PartSaveData>();
			foreach (KeyValuePair<(PartSaveData, ID<PartComponentRules>), PartSaveData> weaponSelfTarget in Metadata.WeaponSelfTargets)
			{
				var (weaponKey, targetPart) = weaponSelfTarget;
				var (weaponPart, componentID) = weaponKey;
				if (BlueprintParts.GetExactPart(weaponPart) != null && BlueprintParts.GetExactPart(targetPart) != null)
				{
					weaponSelfTargets.Add((weaponPart, componentID), targetPart);
				}
			}
			App.ObjectsBitsSerializer.Write(node.GetOrMakeChild("WeaponSelfTargets"), weaponSelfTargets);
			// Only the weapon part must exist here, because the target is a point relative to the
			// ship, not a part.
			Dictionary<(PartSaveData, ID<PartComponentRules>), Vector2> relativeTargets = new Dictionary<(PartSaveData, ID<PartComponentRules>), Vector2>();
			foreach (var (weaponKey, target) in Metadata.WeaponShipRelativeTargets)
			{
				var (weaponPart, componentID) = weaponKey;
				if (BlueprintParts.GetExactPart(weaponPart) != null)
				{
					relativeTargets.Add((weaponPart, componentID), target);
				}
			}
			App.ObjectsBitsSerializer.Write(node.GetOrMakeChild("WeaponShipRelativeTargets"), relativeTargets);
			Dictionary<(PartSaveData, ID<PartComponentRules>), int?> directControlBindings = new Dictionary<(PartSaveData, ID<PartComponentRules>), int?>();
			foreach (var (weaponKey, binding) in Metadata.WeaponDirectControlBindings)
			{
				var (weaponPart, componentID) = weaponKey;
				if (BlueprintParts.GetExactPart(weaponPart) != null)
				{
					directControlBindings.Add((weaponPart, componentID), binding);
				}
			}
			App.ObjectsBitsSerializer.Write(node.GetOrMakeChild("WeaponDirectControlBindings"), directControlBindings);
			App.ObjectsBitsSerializer.Write(node.GetOrMakeChild("Parts"), BlueprintParts.GetSaveData());
			App.ObjectsBitsSerializer.Write(node.GetOrMakeChild("Doors"), BlueprintDoors.GetSaveData());
			// Writes the Displayed values, so the design keeps what the player set even before
			// multiplayer confirmation.
			App.ObjectsBitsSerializer.Write(node.GetOrMakeChild("FlightDirection"), Metadata.FlightDirection.Displayed);
			App.ObjectsBitsSerializer.Write(node.GetOrMakeChild("BuildCenterlineX"), Metadata.BuildCenterlineX, typeof(Range<int>?));
			App.ObjectsBitsSerializer.Write(node.GetOrMakeChild("BuildCenterlineY"), Metadata.BuildCenterlineY, typeof(Range<int>?));
			App.ObjectsBitsSerializer.Write(node.GetOrMakeChild("FormationOrder"), Metadata.FormationOrder);
			App.ObjectsBitsSerializer.Write(node.GetOrMakeChild("RoofBaseColor"), Metadata.RoofBaseColor);
			// Saved as the texture's file name without extension, or null when the roof has no
			// texture. Load resolves it through the roof rules.
			App.ObjectsBitsSerializer.Write(node.GetOrMakeChild("RoofBaseTexture"), Metadata.RoofBaseTexture?.CreateParams.FilePath.FilenameWithoutExtension, typeof(string));
			App.ObjectsBitsSerializer.Write(node.GetOrMakeChild("RoofDecalColor1"), Metadata.RoofDecalColor1);
			App.ObjectsBitsSerializer.Write(node.GetOrMakeChild("RoofDecalColor2"), Metadata.RoofDecalColor2);
			App.ObjectsBitsSerializer.Write(node.GetOrMakeChild("Decals1"), Decals1.GetSaveData());
			App.ObjectsBitsSerializer.Write(node.GetOrMakeChild("Decals2"), Decals2.GetSaveData());
			App.ObjectsBitsSerializer.Write(node.GetOrMakeChild("PaintCenterlineX"), Metadata.PaintCenterlineX, typeof(Range<int>?));
			App.ObjectsBitsSerializer.Write(node.GetOrMakeChild("PaintCenterlineY"), Metadata.PaintCenterlineY, typeof(Range<int>?));
			App.ObjectsBitsSerializer.Write(node.GetOrMakeChild("DefaultAttackRadius"), Metadata.DefaultAttackRadius.Displayed, typeof(float?));
			App.ObjectsBitsSerializer.Write(node.GetOrMakeChild("DefaultAttackRotation"), Metadata.DefaultAttackRotation.Displayed, typeof(Direction?));
		}

		// The header goes out uncompressed and the node goes through gzip. leaveOpen keeps the
		// caller's stream usable, and disposing the gzip stream flushes its data before returning.
		public void SaveDesign(Stream stream)
		{
			stream.WriteHeader(SAVE_FILE_HEADER);
			OBNode node = new OBNode();
			SaveDesign(node);
			using (GZipStream gZipStream = new GZipStream(stream, CompressionLevel.Optimal, leaveOpen: true))
			{
				node.WriteTo(gZipStream);
			}
		}

		/// <summary>
		/// The saved design (<see cref="SaveDesign(Stream)"/>) carried in the pixels of a square
		/// picture, four bytes a pixel, as <see cref="TextureDataStream"/> reads it back.
		/// </summary>
		public TextureData SaveDesignToTextureData()
		{
			using MemoryStream memoryStream = new MemoryStream();
			SaveDesign(memoryStream);
			byte[] bytes = memoryStream.ToArray();
			// Four bytes per pixel, rounded up, laid out in the smallest square that holds them.
			// For example, 1000 bytes give 250 pixels and a 16 by 16 image, with the last 6 pixels
			// left fully transparent.
			int pixels = (bytes.Length + 3) / 4;
			int size = Math.Max(1, (int)Math.Ceiling(Math.Sqrt(pixels)));
			TextureData textureData = new TextureData(size, size, 1, TextureFormat.R8G8B8A8);
			textureData.Clear(new IntColor(0, 0, 0, 0));
			for (int i = 0; i < pixels; i++)
			{
				int b = i * 4;
				// Pixels are filled row by row: pixel i sits at column i % size and row i / size,
				// with bytes b to b+3 as red, green, blue and alpha. The first byte is always in
				// range because i < pixels.
				textureData[i % size, i / size] = new IntColor(bytes[b], _Byte(b + 1), _Byte(b + 2), _Byte(b + 3));
			}
			return textureData;
			// Pads a final partial pixel with zeros. For example, 1001 bytes leave pixel 250 with
			// one real byte and three zeros.
			byte _Byte(int index) => index < bytes.Length ? bytes[index] : (byte)0;
		}

		// With dialogOnError false the catch filter does not match, so exceptions reach the caller
		// and error stays false. With it true, errors are logged, reported in a dialog and flagged
		// through error.
		public void SaveDesignAs(string filepath, bool dialogOnError, out bool error)
		{
			if (filepath == null)
			{
				throw new ArgumentNullException("filepath");
			}
			error = false;
			try
			{
				string directoryName = Path.GetDirectoryName(filepath);
				if (directoryName != null)
				{
					Directory.CreateDirectory(directoryName);
				}
				using TextureData textureData = SaveDesignToTextureData();
				using (FileStream stream = _OpenFileStream())
				{
					textureData.SaveTo(stream, ImageFileFormat.PNG);
					// Cleared only after the image has been written to the opened file.
					Metadata.HasUnsavedChanges = false;
				}
			}
			catch (Exception err) when (dialogOnError)
			{
				Logger.Log(err.ToString());
				Metrics.OnException(err);
				if (err is UnauthorizedAccessException)
				{
					OneButtonDialog.Show(Strings.FormatText("Misc/SaveShipUnauthorizedAccess", StringTools.EscapeForXml(filepath), StringTools.EscapeForXml(err.Message)));
				}
				else
				{
					OneButtonDialog.Show(Strings.FormatText("Misc/SaveShipError", StringTools.EscapeForXml(filepath), StringTools.EscapeForXml(err.Message)));
				}
				error = true;
			}
			FileStream _OpenFileStream()
			{
				// Retries opening the file for one specific IOException HResult, up to 10 attempts
				// with a 250 ms sleep between them. Any other error, or the tenth failure, is
				// thrown.
				int attemptsLeft = 10;
				while (true)
				{
					attemptsLeft--;
					try
					{
						return new FileStream(filepath, FileMode.Create, FileAccess.Write);
					}
					catch (IOException ex) when (ex.HResult == -2147024864)
					{
						if (attemptsLeft <= 0)
						{
							throw;
						}
						Thread.Sleep(250);
					}
				}
			}
		}

		public async void ShowSaveDialog(bool renameShip)
		{
			// The dialog gives null when the player cancels, and then nothing is saved.
			string filename = await ShipLibraryDialog.Show(ShipDialogMode.Save, Metadata.ShipName);
			if (filename == null)
			{
				return;
			}
			SaveDesignAs(filename, dialogOnError: true, out var error);
			if (renameShip && !error)
			{
				string nameFromFilename = GetNameFromFilename(filename);
				// Inside a game the rename goes out as a network input so every player applies it.
				// Outside a game the metadata is changed directly.
				if (Game != null)
				{
					Game.NetManager.EnqueueInput(new MPSetShipInfoInput(this, nameFromFilename, Metadata.Author, Metadata.Description));
				}
				else
				{
					Metadata.ShipName = nameFromFilename;
				}
			}
		}

		// Team -1 gets sight from every ship. Any other team gets it only from ships on that team.
		public bool GivesSightFor(int team)
		{
			if (team != -1)
			{
				return team == Metadata.Team;
			}
			return true;
		}

		public bool IsWithinSightOfTeam(int team)
		{
			if (team == -1)
			{
				return true;
			}
			// A ship is visible to a team when it is on that team and the mode grants it sight, or
			// when the team's sight circles overlap its physics bounding circle. Enemy ships only
			// pass through the circle test.
			if ((!GivesSightFor(team) || !Sim.Mode.DoesShipHaveSight(this)) && !Sim.Ships.TeamSightCirclesIntersectWith(team, Physics.WorldBoundingCircle))
			{
				return false;
			}
			return true;
		}

		// Without a Game, the player index itself is used as the team.
		public bool IsWithinSightOfPlayer(int playerIndex) => IsWithinSightOfTeam(Game?.GetPlayerState(playerIndex).Team ?? playerIndex);

		public bool IsWithinRadarOfPlayer(int playerIndex) => IsWithinRadarOfTeam(Game?.GetPlayerState(playerIndex).Team ?? playerIndex);

		public bool IsSelectableBy(int playerIndex) => IsWithinSightOfPlayer(playerIndex);

		// A null ship gives false rather than throwing.
		public bool IsSamePlayerAs(Ship ship) => ship != null && ship.Metadata.PlayerIndex == Metadata.PlayerIndex;

		/// <summary>
		/// The bounding radius, at least <paramref name="minRadius"/> (a ship with no parts has
		/// none).
		/// </summary>
		public float GetWorldBoundingRadius(float minRadius = 0f) => Mathx.Max(WorldBoundingRadius, minRadius);

		public int GetTotalBlueprintCost() => TotalBlueprintCost;

		/// <summary>
		/// Readies the ship: with <paramref name="physical"/> its ammo is filled and its crew
		/// assigned (see <see cref="InitializeToReady"/>), with <paramref name="resources"/> its
		/// resource storages are filled.
		/// </summary>
		public void InitializeToMax(bool physical = true, bool resources = true)
		{
			if (physical)
			{
				InitializeToReady();
			}
			if (resources)
			{
				// Only storage and grid components are filled. Other components are left
				// untouched.
				foreach (Part part in Parts)
				{
					foreach (PartComponent component in part.Components)
					{
						switch (component)
						{
							case ResourceStorage storage:
								storage.InitializeToMax();
								break;
							case TypedResourceGrid typedGrid:
								typedGrid.InitializeToMax();
								break;
							case FlexResourceGrid flexGrid:
								flexGrid.InitializeToMax();
								break;
						}
					}
				}
			}
		}

		/// <summary>
		/// Gives each part a health picked in <paramref name="range"/> (fractions of its maximum,
		/// at least 1) from <paramref name="randSeed"/>, so the same seed gives the same health;
		/// nothing without a range.
		/// </summary>
		public void SetRandomHealth(Range<float>? range, ulong randSeed)
		{
			// No range means nothing changes, and no random values are drawn.
			if (range is not Range<float> healthRange)
			{
				return;
			}
			var rand = new FastRand(randSeed);
			foreach (Part part in Parts)
			{
				// For example, MaxHealth 200 with range 0.25 to 0.5 gives min 50 and max 100. A
				// tiny range such as 0 to 0.001 gives min 1 and max 0, and Mathx.Max lifts max to
				// 1, so the health is 1.
				int min = Mathx.Max((int)(part.Rules.MaxHealth * healthRange.Min), 1);
				int max = Mathx.Min((int)(part.Rules.MaxHealth * healthRange.Max), part.Rules.MaxHealth);
				part.Health = rand.Int32(min, Mathx.Max(min, max));
			}
		}

		/// <summary>
		/// Points the simulation's camera at the ship.
		/// </summary>
		public void FocusCamera() => Sim?.Camera.ViewController.FocusOn(this);

		// Needs a simulation, because it reads Sim.Mode directly.
		public bool IsWithinRadarOfTeam(int team)
		{
			return Sim.Mode.IsShipOnRadar(this, team);
		}

		// Clears the cached answer so the next IsWithinSightOfLocalPlayer read works it out again.
		public void ResetSightCache()
		{
			_inSightOfLocalPlayer = null;
		}

		// A ship is never its own enemy, and outside a simulation no ship is an enemy. The
		// player-index overload needs a simulation.
		public bool IsEnemiesWith(Ship ship)
		{
			if (ship == null)
			{
				throw new ArgumentNullException("ship");
			}
			if (ship != this && Sim != null)
			{
				return Sim.Mode.AreEnemies(Metadata.PlayerIndex, ship.Metadata.PlayerIndex);
			}
			return false;
		}

		public bool IsEnemiesWith(int playerIndex)
		{
			return Sim.Mode.AreEnemies(Metadata.PlayerIndex, playerIndex);
		}

		// A ship is always its own ally, even outside a simulation. Another ship is an ally only
		// when a simulation's mode says so.
		public bool IsAlliesWith(Ship ship)
		{
			if (ship == null)
			{
				throw new ArgumentNullException("ship");
			}
			if (ship != this)
			{
				if (Sim != null)
				{
					return Sim.Mode.AreAllies(Metadata.PlayerIndex, ship.Metadata.PlayerIndex);
				}
				return false;
			}
			return true;
		}

		public bool IsAlliesWith(int playerIndex)
		{
			return Sim.Mode.AreAllies(Metadata.PlayerIndex, playerIndex);
		}

		public bool CanBeDamagedBy(Ship ship, Ship target, HealthType? healthType = null)
		{
			if (ship == null)
			{
				throw new ArgumentNullException("ship");
			}
			if (Sim == null)
			{
				return false;
			}
			// The mode is told whether the damaged target is this ship and whether the attacker is
			// this ship, so it can rule on self-damage separately.
			if (Sim.Mode.CanDamage(ship.Metadata.PlayerIndex, Metadata.PlayerIndex, healthType, target == this, ship == this))
			{
				return true;
			}
			return false;
		}

		// A ship cannot attack itself unless allowSelfTarget is set. Like the player-index
		// overload, this needs a simulation.
		public bool CanBeAttackedBy(Ship ship, bool allowSelfTarget = false)
		{
			if (ship == null)
			{
				throw new ArgumentNullException("ship");
			}
			if (allowSelfTarget || ship != this)
			{
				return Sim.Mode.CanAttack(ship.Metadata.PlayerIndex, Metadata.PlayerIndex);
			}
			return false;
		}

		public bool CanBeAttackedBy(int playerIndex)
		{
			return Sim.Mode.CanAttack(playerIndex, Metadata.PlayerIndex);
		}

		// The attacker must be able to run commands and be allowed to attack this ship. This ship
		// must also be junk or an enemy.
		public bool DefaultToAttackFrom(Ship ship)
		{
			if (ship == null)
			{
				throw new ArgumentNullException("ship");
			}
			if (ship.Commands.CanExecuteCommands && CanBeAttackedBy(ship) && (IsJunk || IsEnemiesWith(ship)))
			{
				return true;
			}
			return false;
		}

		// Paths and their meaning match the reader constructor, which reads the same names back.
		void IGenericSerializable.WriteTo(GenericSerialWriter writer, ProgressTracker progressTracker, MemberInfo member)
		{
			writer.WriteToPath("RulesID", Rules.ID);
			writer.WriteToPath("UniqueID", UniqueID);
			Roles.WriteTo(writer.GetWriterAtPath("Roles"));
			Metadata.WriteTo(writer.GetWriterAtPath("Metadata"));
			Parts.WriteTo(writer.GetWriterAtPath("Parts"));
			Doors.WriteTo(writer.GetWriterAtPath("Doors"));
			Crew.WriteTo(writer.GetWriterAtPath("Crew"));
			Jobs.WriteTo(writer.GetWriterAtPath("Jobs"));
			Physics.WriteTo(writer.GetWriterAtPath("Physics"));
			Commands.WriteTo(writer.GetWriterAtPath("Commands"));
			Weapons.WriteTo(writer.GetWriterAtPath("Weapons"));
			BlueprintParts.WriteTo(writer.GetWriterAtPath("BlueprintParts"));
			BlueprintDoors.WriteTo(writer.GetWriterAtPath("BlueprintDoors"));
			DestroyedParts.WriteTo(writer.GetWriterAtPath("DestroyedParts"));
			DestroyedDoors.WriteTo(writer.GetWriterAtPath("DestroyedDoors"));
			Decals1.WriteTo(writer.GetWriterAtPath("Decals1"));
			Decals2.WriteTo(writer.GetWriterAtPath("Decals2"));
			writer.WriteToPath("FullRefundTime", FullRefundTime);
			Fires.WriteTo(writer.GetWriterAtPath("Fires"));
			writer.WriteToPath("Rand", Rand);
			if (AI != null)
			{
				writer.WriteToPath("AIType", AI.Rules.ID);
				AI.WriteTo(writer.GetWriterAtPath("AI"));
			}
			else
			{
				// A null AIType is written when there is no AI, so the reader creates no AI for
				// this ship.
				writer.WriteToPath("AIType", null, typeof(ID<ShipAIRules>?));
			}
			// Saves only the ship's own flag. Invulnerability the mode grants is left out.
			writer.WriteToPath("IsInvulnerable", SelfInvulnerable);
			writer.WriteToPath("SpecialComponents", _specialComponents.ToArray());
		}

		public void MatchPhysicalToBlueprints(bool adjustCrew)
		{
			// Destroyed records are cleared first, so the rebuild does not leave them pending.
			ClearDestroyed();
			using ShipUpdateInfo shipUpdateInfo = ShipUpdateInfo.Alloc(this);
			shipUpdateInfo.MatchPhysicalToBlueprints();
			shipUpdateInfo.Apply();
			if (adjustCrew)
			{
				Crew.AdjustCrewPopulation();
			}
		}

		// The update is collected in a pooled ShipUpdateInfo and applied in one step. The using
		// disposes it afterwards.
		public void MatchBlueprintsToPhysical(bool matchDestroyed)
		{
			using ShipUpdateInfo shipUpdateInfo = ShipUpdateInfo.Alloc(this);
			shipUpdateInfo.MatchBlueprintsToPhysical(matchDestroyed);
			shipUpdateInfo.Apply();
		}

		// Doors are cleared before parts.
		public void ClearBlueprints()
		{
			BlueprintDoors.Clear();
			BlueprintParts.Clear();
		}

		public void ClearDestroyed()
		{
			DestroyedDoors.Clear();
			DestroyedParts.Clear();
		}

		// True only when the gap between what is built and the blueprints is exactly the
		// rebuilding of destroyed parts and doors.
		public bool ConstructionEqualsRebuild()
		{
			// Any unmatched physical door other than a hole means the construction is more than a
			// rebuild.
			if (Doors.UnmatchedDoors.Count((Door d) => !d.Rules.IsHole) > 0)
			{
				return false;
			}
			// Each unmatched blueprint door needs a destroyed door with the same rules at its
			// location, and the counts must be equal.
			if (DestroyedDoors.Count != BlueprintDoors.UnmatchedDoors.Count || BlueprintDoors.UnmatchedDoors.Any((BlueprintDoor d) => DestroyedDoors[d.Location]?.Rules != d.Rules))
			{
				return false;
			}
			// Every unmatched physical part must have been spawned from a destroyed one.
			if (Parts.UnmatchedParts.Count((Part p) => !p.SpawnedFromDestroyed) > 0)
			{
				return false;
			}
			// Each unmatched blueprint part needs a destroyed part with the same rules at its
			// location, looked up by normal rect, and the counts must be equal.
			if (DestroyedParts.Count != BlueprintParts.UnmatchedParts.Count || BlueprintParts.UnmatchedParts.Any((BlueprintPart p) => DestroyedParts[p.Location, PartRectType.Normal]?.Rules != p.Rules))
			{
				return false;
			}
			return true;
		}

		// Repeated calls do nothing once self-destruct has started. Each part starts at once with
		// the same duration.
		public void SelfDestruct(Time duration)
		{
			if (IsSelfDestructing)
			{
				return;
			}
			IsSelfDestructing = true;
			foreach (Part part in Parts)
			{
				part.SelfDestruct((Time)0f, duration);
			}
		}

		public void InitializeToReady(bool isPvp = false)
		{
			// Path contiguity is refreshed before any crew are assigned.
			PathContiguity.UpdateContiguity();
			using TempList<AmmoStorage> ammoStorages = TempList<AmmoStorage>.Alloc();
			using TempList<PartCrew> crewParts = TempList<PartCrew>.Alloc();
			foreach (Part part in Parts)
			{
				foreach (PartComponent component in part.Components)
				{
					if (component is AmmoStorage ammoStorage)
					{
						ammoStorages.Add(ammoStorage);
					}
					else if (component is PartCrew partCrew)
					{
						crewParts.Add(partCrew);
					}
				}
			}
			// Components are gathered first and handled afterwards. The Ship check skips any whose
			// Ship is no longer this ship by the time it is handled.
			foreach (AmmoStorage ammoStorage in (List<AmmoStorage>)ammoStorages)
			{
				if (ammoStorage.Ship == this)
				{
					ammoStorage.InitializeToMax(isPvp);
				}
			}
			bool assignedAny;
			// Passes repeat while any part reports an assignment, so parts that got no crew in one
			// pass get another try. The loop ends after a pass that assigns nothing.
			do
			{
				assignedAny = false;
				foreach (PartCrew partCrew in (List<PartCrew>)crewParts)
				{
					if (partCrew.Ship == this)
					{
						// The call comes before the || so every part is asked in each pass, even
						// after another part has already assigned.
						assignedAny = partCrew.AssignInitialCrew() || assignedAny;
					}
				}
			}
			while (assignedAny);
			// Crew are placed only after all assignment passes are done.
			foreach (PartCrew partCrew in (List<PartCrew>)crewParts)
			{
				if (partCrew.Ship == this)
				{
					partCrew.TeleportAssignedCrew();
				}
			}
		}

		public bool UpdateBlueprintValidity()
		{
			BlueprintParts.UpdateValidity();
			BlueprintDoors.UpdateValidity();
			return AreBlueprintsValid;
		}

		// Any layer other than the two decal layers throws.
		public DecalsManager GetDecalsLayer(DecalLayer layer)
		{
			return layer switch
			{
				DecalLayer.Decals1 => Decals1, 
				DecalLayer.Decals2 => Decals2, 
				_ => throw new ArgumentOutOfRangeException("layer", layer, null), 
			};
		}

		public int GetTotalSellValue()
		{
			int total = 0;
			using TempDictionary<PartRules, int> partDiscounts = TempDictionary<PartRules, int>.Alloc();
			Parts.GetDiscounts(partDiscounts);
			foreach (Part part in Parts)
			{
				// The parts manager fills the discount table first, then each part steps its
				// rules' count. While AddCount returns a positive count the part counts at the
				// mode's sale refund of its cost, otherwise at its full cost.
				total += ((partDiscounts.AddCount(part.Rules, 1) > 0) ? Sim.Mode.GetSaleRefund(part.Rules.Cost) : part.Rules.Cost);
			}
			using TempDictionary<DoorRules, int> doorDiscounts = TempDictionary<DoorRules, int>.Alloc();
			Doors.GetDiscounts(doorDiscounts);
			foreach (Door door in Doors)
			{
				total += ((doorDiscounts.AddCount(door.Rules, 1) > 0) ? Sim.Mode.GetSaleRefund(door.Rules.Cost) : door.Rules.Cost);
			}
			// Each assigned crewman adds the rules' refund. The cost of repairing damaged parts is
			// taken off the total at the end.
			total += Crew.Assigned.Count * Crew.Rules.RefundPerCrewman;
			return total - Parts.GetTotalCostToRepairDamagedParts();
		}

		// The ship must exist in the given sim and be significant. Ships the local player commands
		// are always shown, and other ships only while on the local player's radar.
		public bool ShouldShowInMinimap(SimRoot sim)
		{
			if (ExistsInSim(sim) && IsSignificant)
			{
				if (!IsLocalPlayerShip)
				{
					return IsWithinRadarOfLocalPlayer;
				}
				return true;
			}
			return false;
		}

		public event EventHandler<EventArgs> ComponentsCreated;

		public event EventHandler<EventArgs> BeforeFtlJump;

		public event EventHandler<EventArgs> AfterFtlJump;

		public void OnBeforeFtlJump()
		{
			this.BeforeFtlJump?.Invoke(this, EventArgs.Empty);
		}

		// FullRefundTime is recorded before the handlers run, so they already see the new value.
		public void OnAfterFtlJump()
		{
			FullRefundTime = Sim.LogicalTime;
			this.AfterFtlJump?.Invoke(this, EventArgs.Empty);
		}

		// Expected hits are damageChancePerPart times the number of eligible parts. Each whole hit
		// picks a part for sure, and the fraction left over picks one by chance. For example, a
		// chance of 0.25 over 10 parts gives 2.5, meaning two certain hits and one with a 50%
		// chance.
		public void ApplyContinuousDamage(float damageChancePerPart, float damageFractionPerPart, MultiMediaEffectRules mediaEffects = null, Predicate<Part> partFilter = null,
			int minHealthRemaining = 0)
		{
			using TempList<Part> partsToDamage = TempList<Part>.Alloc();
			using TempList<Part> candidates = TempList<Part>.Alloc();
			// With a filter, only parts that pass it count toward the expected hits.
			int eligibleCount = ((partFilter != null) ? Parts.Count((Part p) => partFilter(p)) : Parts.Count);
			for (float hitsLeft = damageChancePerPart * eligibleCount; hitsLeft > 0f; hitsLeft -= 1f)
			{
				// Once the candidates run out, the pending damage is applied before the
				// highest-health set is rebuilt, so the new ratios include hits already chosen.
				// With no eligible parts the loop stops.
				if (candidates.Count == 0)
				{
					applyCurrentDamage();
					GetHighestHealthRatioParts(candidates);
					if (candidates.Count == 0)
					{
						break;
					}
				}
				// When hitsLeft is 1 or less, the pick happens only if a random value falls below
				// it. Skipped picks still use up the remaining hit.
				if (!(hitsLeft > 1f) && !(Sim.Rand.Single() < hitsLeft))
				{
					continue;
				}
				int index = Sim.Rand.Int32(0, candidates.Count - 1);
				Part chosen = candidates[index];
				candidates.RemoveAt(index);
				partsToDamage.Add(chosen);
			}
			applyCurrentDamage();
			void applyCurrentDamage()
			{
				for (int i = 0; i < partsToDamage.Count; i++)
				{
					Part part = partsToDamage[i];
					if (mediaEffects != null)
					{
						using DataStack.StackFramePopper stackFramePopper = DataStack.PushStackFrame<Part>(part);
						Ship ship = part.Ship;
						Vector2 center = part.Rect.Center;
						Vector2 p = ship.TransformPointToWorld(center);
						Direction d = part.Ship.TransformRotationToWorld(part.Direction);
						MultiMediaEffectNode multiMediaEffectNode = MultiMediaEffectNode.Alloc(mediaEffects, Sim, p, d);
						MediaEffectParams effectParams = multiMediaEffectNode.Parameters;
						// The effect gets the ship's velocity at that point, so it moves with the
						// ship.
						System.Numerics.Vector2 worldVel = part.Ship.Physics.Body.GetLinearVelocityFromWorldPoint(p);
						effectParams.FrameOfReference = (Vector2)worldVel;
						multiMediaEffectNode.Parameters.Intensity = damageFractionPerPart;
						multiMediaEffectNode.PlayOneShot();
					}
					// The damage is rounded up, so any damage fraction above zero deals at least 1
					// health. With minHealthRemaining above 0, it stops short of leaving the part
					// with less than that.
					int damage = (int)Mathx.Ceiling(damageFractionPerPart * part.Rules.MaxHealth);
					if (minHealthRemaining > 0)
						damage = Math.Min(damage, part.Health - minHealthRemaining);
					// With minHealthRemaining 10 and health 12, a damage of 5 is cut to 2. At
					// health 8 the cut leaves -2, and the part is not hit. With minHealthRemaining
					// 0, OnHit runs even for 0 damage.
					if (damage > 0 || minHealthRemaining <= 0)
						part.OnHit(damage);
				}
				// Clearing the list keeps parts from being hit twice when this runs again later in
				// the same call.
				partsToDamage.Clear();
			}
			// Collects the eligible parts that share the highest health ratio. For example, ratios
			// 1.0, 1.0 and 0.6 give the two parts at 1.0.
			void GetHighestHealthRatioParts(IList<Part> parts)
			{
				float highestRatio = 0f;
				foreach (Part part in Parts)
				{
					if (partFilter == null || partFilter(part))
					{
						float ratio = (float)part.Health / (float)part.Rules.MaxHealth;
						// Ties are added to the list and a strictly higher ratio clears it.
						// Because the start is 0, parts all at zero health are still collected.
						if (!(ratio < highestRatio))
						{
							if (ratio > highestRatio)
							{
								highestRatio = ratio;
								parts.Clear();
							}
							parts.Add(part);
						}
					}
				}
			}
		}

		// Game saving stays blocked for the whole wait. A duration of zero or less does nothing.
		// Needs a Game and a Sim.
		public async void SetTemporaryInvulnerability(Time duration)
		{
			if (duration <= Time.Zero)
			{
				return;
			}
			using (Game.BlockGameSaving())
			{
				using TempList<Ship> ships = TempList<Ship>.Alloc();
				SetInvulnerable(this);
				await Sim.UntilLogicalTimeElapsed(duration);
				// When the time is up, each ship marked during the wait, including ships that
				// split off, has its invulnerability cleared and its split handler removed.
				foreach (Ship ship in (List<Ship>)ships)
				{
					ship.IsInvulnerable = false;
					ship.StructureContiguity.ShipSplit -= new Action<Ship, Ship>(StructureContiguity_ShipSplit);
				}
				void SetInvulnerable(Ship ship)
				{
					ship.IsInvulnerable = true;
					ships.Add(ship);
					// Watching for splits lets a piece that breaks off a protected ship inherit
					// the protection, and its own splits as well.
					ship.StructureContiguity.ShipSplit += new Action<Ship, Ship>(StructureContiguity_ShipSplit);
				}
				void StructureContiguity_ShipSplit(Ship oldShip, Ship newShip)
				{
					SetInvulnerable(newShip);
				}
			}
		}

		public override string ToString()
		{
			return $"{{Ship: {base.Name} #{UniqueID}}}";
		}

		// Calls to this method are dropped from builds without the DEBUG symbol.
		[Conditional("DEBUG")]
		public void AssertOnShipThread()
		{
		}

		// The Det members read the physics body, while WorldCenter and WorldRotation read the
		// parts' center and the scene rotation.
		Vector2 ITarget.DetWorldCenter => Physics.WorldCenter;

		Vector2 ITarget.WorldCenter => WorldCenter;

		Direction ITarget.DetWorldRotation => Physics.Rotation;

		Direction ITarget.WorldRotation => base.WorldRotation;

		Vector2 ITarget.WorldVelocity
		{
			get
			{
				System.Numerics.Vector2 linearVelocity = Physics.Body.LinearVelocity;
				return (Vector2)linearVelocity;
			}
		}

		Angle ITarget.AngularVelocity => Physics.Body.AngularVelocity;

		Vector2 ITarget.WorldAcceleration => Thrusters.WorldLinearAcceleration;

		Angle ITarget.AngularAcceleration => Thrusters.AngularAcceleration;

		Vector2 ITarget.WorldCenterOfMass
		{
			get
			{
				System.Numerics.Vector2 worldCenter = Physics.Body.WorldCenter;
				return (Vector2)worldCenter;
			}
		}

		// Reports the body's damping only when the thrusters give zero thrust. Otherwise it
		// reports 0, and AngularDrag below does the same.
		float ITarget.LinearDrag
		{
			get
			{
				if (!Thrusters.HasZeroThrust)
				{
					return 0f;
				}
				return Physics.Body.LinearDamping;
			}
		}

		float ITarget.AngularDrag
		{
			get
			{
				if (!Thrusters.HasZeroThrust)
				{
					return 0f;
				}
				return Physics.Body.AngularDamping;
			}
		}

		Ship ITarget.Ship => this;

		// While the build toolbox is open and editing blueprints, the camera follows the blueprint
		// parts' center instead of the built parts.
		Vector2 IFocusTarget.WorldCenter
		{
			get
			{
				if (Game != null && Game.Gui.ShipGui.BuildToolbox.SelfActive && Game.Gui.ShipGui.BuildToolbox.IsEditingBlueprints)
				{
					return BlueprintParts.WorldCenter;
				}
				return WorldCenter;
			}
		}

		Vector2 IFocusTarget.WorldVelocity
		{
			get
			{
				Body body = Physics.Body;
				// A ship with no body reports zero velocity here, while ITarget.WorldVelocity
				// reads the body directly.
				System.Numerics.Vector2 velocity = body?.LinearVelocity ?? System.Numerics.Vector2.Zero;
				return (Vector2)velocity;
			}
		}

		// The scene is cast to SimRoot. The ship is out of the scene unless it is in that sim or
		// selected. After that, ships shown on the minimap stay in, and others stay in only while
		// in sight.
		bool IFocusTarget.ExistsInScene(SceneRoot scene)
		{
			if (!ExistsInSim((SimRoot)scene) && !IsSelected)
			{
				return false;
			}
			if (!ShouldShowInMinimap(Sim))
			{
				return IsWithinSightOfLocalPlayer;
			}
			return true;
		}

		// Both interfaces route to the same base event, so rotation listeners also hear plain
		// moves.
		event EventHandler<EventArgs> IFrameOfReference.WorldTransformChanged
		{
			add
			{
				base.WorldTransformChanged += value;
			}
			remove
			{
				base.WorldTransformChanged -= value;
			}
		}

		Direction IFrameOfReference.Rotation => base.Rotation;

		bool IFrameOfReference.AllowZoomAtCursor => false;

		IFrameOfReference IFrameOfReference.SelectionRectFrameOfReference => this;

		bool IFrameOfReference.ExistsInScene(SceneRoot scene)
		{
			return ((IFocusTarget)this).ExistsInScene(scene);
		}

		// Never cancelled while the view controller is focused on this ship or its parts.
		bool IFrameOfReference.ShouldCancel(BaseViewController viewController)
		{
			if (viewController.IsFocusedOnShipOrParts(this, true))
			{
				return false;
			}
			Vector2 worldCenter = Parts.WorldCenter;
			// Otherwise it is cancelled once the view leaves a circle around the parts' center.
			// The circle uses the parts' bounding radius while the ship is in sight, and only 0.1
			// when it is not.
			Circle circle = new Circle(in worldCenter, IsWithinSightOfLocalPlayer ? Parts.BoundingRadius : 0.1f);
			return !circle.Contains(viewController.Node.WorldLocation);
		}

		Vector2 IFrameOfReference.GetVelocityAtWorldPoint(Vector2 point)
		{
			System.Numerics.Vector2 linearVelocityFromWorldPoint = Physics.Body.GetLinearVelocityFromWorldPoint(point);
			return (Vector2)linearVelocityFromWorldPoint;
		}

		event EventHandler<EventArgs> IFrameOfRotation.WorldRotationChanged
		{
			add
			{
				base.WorldTransformChanged += value;
			}
			remove
			{
				base.WorldTransformChanged -= value;
			}
		}

		Direction IFrameOfRotation.WorldRotation => base.WorldRotation;

		// The ship's flight direction turned by ninety degrees.
		Direction IFrameOfRotation.FRZeroRotation => FlightDirection + (float)Angle.Ninety;

		bool IFrameOfRotation.ExistsInScene(SceneRoot scene)
		{
			return ((IFocusTarget)this).ExistsInScene(scene);
		}

		bool IFrameOfRotation.ShouldCancel(BaseViewController viewController)
		{
			return ((IFrameOfReference)this).ShouldCancel(viewController);
		}

		// The IFrameOfReference transform members below all hand the work to the base scene
		// object.
		Vector2 IFrameOfReference.TransformPointToWorld(Vector2 point)
		{
			return base.TransformPointToWorld(point);
		}

		Vector2 IFrameOfReference.TransformPointFromWorld(Vector2 point)
		{
			return base.TransformPointFromWorld(point);
		}

		Vector2 IFrameOfReference.TransformOffsetToWorld(Vector2 offset)
		{
			return base.TransformOffsetToWorld(offset);
		}

		Vector2 IFrameOfReference.TransformOffsetFromWorld(Vector2 offset)
		{
			return base.TransformOffsetFromWorld(offset);
		}

		T IFrameOfReference.TransformShapeToWorld<T>(T shape)
		{
			return base.TransformShapeToWorld(shape);
		}

		IShape IFrameOfReference.TransformShapeToWorld(IShape shape)
		{
			return base.TransformShapeToWorld(shape);
		}

		T IFrameOfReference.TransformShapeFromWorld<T>(T shape)
		{
			return base.TransformShapeFromWorld(shape);
		}

		IShape IFrameOfReference.TransformShapeFromWorld(IShape shape)
		{
			return base.TransformShapeFromWorld(shape);
		}

		float IFrameOfReference.TransformScaleToWorld(float scale)
		{
			return base.TransformScaleToWorld(scale);
		}

		float IFrameOfReference.TransformScaleFromWorld(float scale)
		{
			return base.TransformScaleFromWorld(scale);
		}

		// The clone takes the prototype's rules, name, roles, author, description and part
		// metadata, with a new owner and seed. The blueprints are copied by rules, location and
		// rotation. No location, rotation or damage is carried over.
		public static Ship CloneFromBlueprints(Ship prototype, int playerIndex, bool cloneAesthetics, bool blueprintsOnly, bool initializeToMax, ulong? randSeed = null)
		{
			if (prototype == null)
			{
				throw new ArgumentNullException("prototype");
			}
			Ship result = new Ship(prototype.Rules, prototype.Metadata.ShipName, playerIndex, randSeed);
			result.Roles.CopyRolesFrom(prototype.Roles);
			result.Metadata.Author = prototype.Metadata.Author;
			result.Metadata.Description = prototype.Metadata.Description;
			result.Metadata.CopyPartMetadataFrom(prototype.Metadata);
			// Without cloneAesthetics the clone keeps default roof colors and empty decal layers.
			if (cloneAesthetics)
			{
				result.Decals1.CopyDecalsFrom(prototype.Decals1);
				result.Decals2.CopyDecalsFrom(prototype.Decals2);
				result.Metadata.CopyAestheticsFrom(prototype.Metadata);
			}
			foreach (BlueprintPart blueprintPart in prototype.BlueprintParts)
			{
				result.BlueprintParts.CreateBlueprintPart(blueprintPart.Rules, blueprintPart.Location, blueprintPart.Rotation);
			}
			foreach (BlueprintDoor blueprintDoor in prototype.BlueprintDoors)
			{
				result.BlueprintDoors.CreateBlueprintDoor(blueprintDoor.Rules, blueprintDoor.Location);
			}
			result.Metadata.CullPartMetadata();
			if (!blueprintsOnly)
			{
				// Unless blueprintsOnly is set, the clone's built parts and crew are made to match
				// its blueprints.
				result.MatchPhysicalToBlueprints(adjustCrew: true);
			}
			if (initializeToMax)
			{
				result.InitializeToReady();
			}
			// Weapons are aimed at once, so a new ship does not start by turning toward its
			// targets.
			result.Weapons.InstantAimAtTargets();
			return result;
		}

		/// <summary>
		/// A copy of <paramref name="prototype"/> for <paramref name="playerIndex"/> as it stands:
		/// its plan, looks, and the parts and doors it has built, each part at the same health. Its
		/// crew is hired anew to fill the crew places.
		/// </summary>
		public static Ship CloneExactFrom(Ship prototype, int playerIndex, ulong? randSeed = null)
		{
			Ship result = CloneFromBlueprints(prototype, playerIndex, cloneAesthetics: true, blueprintsOnly: true, initializeToMax: false, randSeed);
			foreach (Part part in prototype.Parts)
			{
				// Parts are created directly instead of through MatchPhysicalToBlueprints, so each
				// keeps its health and its spawned-from-destroyed flag. Records of destroyed parts
				// and doors are not carried over.
				result.Parts.CreatePart(part.Rules, part.Location, part.Rotation, spawnedFromDestroyed: part.SpawnedFromDestroyed).Health = part.Health;
			}
			foreach (Door door in prototype.Doors)
			{
				result.Doors.CreateDoor(door.Rules, door.Location);
			}
			result.Crew.AdjustCrewPopulation();
			result.Weapons.InstantAimAtTargets();
			return result;
		}

		// Makes a ship with the same rules, name and owner, at the source's physics location and
		// rotation, with no parts or blueprints. Only the self-destruct flag is copied from its
		// state.
		public static Ship CloneEmptyFrom(Ship cloneFrom, ulong? randSeed = null)
		{
			Ship ship = new Ship(cloneFrom.Rules, cloneFrom.Metadata.ShipName, cloneFrom.Metadata.PlayerIndex, randSeed)
			{
				Location = cloneFrom.Physics.Location,
				Rotation = cloneFrom.Physics.Rotation
			};
			ship.IsSelfDestructing = cloneFrom.IsSelfDestructing;
			return ship;
		}

		public static OBNode LoadOBNode(TextureData data)
		{
			if (data == null)
			{
				throw new ArgumentNullException("data");
			}
			using TextureDataStream textureDataStream = new TextureDataStream(data);
			return LoadOBNode(textureDataStream);
		}

		// A stream with the header holds a gzip'd OBNode. Anything else is read as gzip'd object
		// text and converted. Both then go through the upgrader.
		public static OBNode LoadOBNode(Stream stream)
		{
			OBNode result;
			if (stream.CheckHeader(SAVE_FILE_HEADER))
			{
				using GZipStream gZipStream = new GZipStream(stream, CompressionMode.Decompress, leaveOpen: true);
				result = new OBNode(gZipStream);
			}
			else
			{
				using GZipStream gZipStream = new GZipStream(stream, CompressionMode.Decompress, leaveOpen: true);
				result = SavedShipUpgrader.ConvertFromObjectText(new OTFile(gZipStream));
			}
			SavedShipUpgrader.Upgrade(result);
			return result;
		}

		// Builds a ship from a design node. Blueprints are filled first, physical parts are built
		// to match unless blueprintsOnly is set, and decals come last.
		public static Ship Load(OBNode node, string shipName, int playerIndex = 0, bool blueprintsOnly = false, bool centerOnZero = false, bool initializeToMax = false, ulong? randSeed = null)
		{
			if (node == null)
			{
				throw new ArgumentNullException("node");
			}
			// An empty name falls back to the saved Name, sanitized, and then to the localized
			// default.
			if (string.IsNullOrEmpty(shipName))
			{
				if (node.ContainsChild("Name"))
				{
					shipName = TextUtils.SanitizeShipName(App.ObjectsBitsSerializer.ReadFromPath<string>(node, "Name"));
				}
				else
				{
					shipName = Strings.GetText("Misc/DefaultShipName");
				}
			}
			// A design with no rules ID loads under the first ship rules.
			ShipRules shipRules = (node.ContainsChild("ShipRulesID") ? GameApp.Rules.GetShipRules(App.ObjectsBitsSerializer.Read<ID<ShipRules>>(node["ShipRulesID"])) : GameApp.Rules.Ships[0]);
			// Built without a default role, so the saved roles are not joined by an extra one. A
			// default role is added only when none were read.
			Ship ship = new Ship(shipRules, shipName, playerIndex, randSeed, createDefaultRole: false);
			ship.Metadata.Author = App.ObjectsBitsSerializer.ReadOptionalFromPath(node, "Author", "");
			ship.Metadata.Description = App.ObjectsBitsSerializer.ReadOptionalFromPath(node, "Description", "");
			if (node.ContainsChild("Roles"))
			{
				ship.Roles.ReadFrom(App.ObjectsBitsSerializer.CreateGenericSerialReader(node["Roles"]));
			}
			if (ship.Roles.Count == 0)
			{
				ship.Roles.AddDefaultExistingShipRole();
			}
			if (node.ContainsChild("RoofBaseColor"))
			{
				ship.Metadata.RoofBaseColor = App.ObjectsBitsSerializer.Read<Color>(node["RoofBaseColor"]);
			}
			// Read on every load, with no ContainsChild check. The roof rules handle a missing
			// entry.
			ship.Metadata.RoofBaseTexture = shipRules.Roofs.ReadRoofTexture(App.ObjectsBitsSerializer.CreateGenericSerialReader(node), "RoofBaseTexture");
			if (node.ContainsChild("RoofDecalColor1"))
			{
				ship.Metadata.RoofDecalColor1 = App.ObjectsBitsSerializer.Read<Color>(node["RoofDecalColor1"]);
			}
			if (node.ContainsChild("RoofDecalColor2"))
			{
				ship.Metadata.RoofDecalColor2 = App.ObjectsBitsSerializer.Read<Color>(node["RoofDecalColor2"]);
			}
			if (node.ContainsChild("FlightDirection"))
			{
				// Loaded values are wrapped as fresh multiplayer values with nothing pending.
				ship.Metadata.FlightDirection = new MPValue<ShipFlightDirection>(App.ObjectsBitsSerializer.Read<ShipFlightDirection>(node["FlightDirection"]));
			}
			if (node.ContainsChild("BuildCenterlineX"))
			{
				ship.Metadata.BuildCenterlineX = App.ObjectsBitsSerializer.Read<Range<int>?>(node["BuildCenterlineX"]);
			}
			if (node.ContainsChild("BuildCenterlineY"))
			{
				ship.Metadata.BuildCenterlineY = App.ObjectsBitsSerializer.Read<Range<int>?>(node["BuildCenterlineY"]);
			}
			if (node.ContainsChild("PaintCenterlineX"))
			{
				ship.Metadata.PaintCenterlineX = App.ObjectsBitsSerializer.Read<Range<int>?>(node["PaintCenterlineX"]);
			}
			if (node.ContainsChild("PaintCenterlineY"))
			{
				ship.Metadata.PaintCenterlineY = App.ObjectsBitsSerializer.Read<Range<int>?>(node["PaintCenterlineY"]);
			}
			if (node.ContainsChild("DefaultAttackRadius"))
			{
				ship.Metadata.DefaultAttackRadius = new MPValue<float?>(App.ObjectsBitsSerializer.Read<float?>(node["DefaultAttackRadius"]));
			}
			if (node.ContainsChild("DefaultAttackRotation"))
			{
				ship.Metadata.DefaultAttackRotation = new MPValue<Direction?>(App.ObjectsBitsSerializer.Read<Direction?>(node["DefaultAttackRotation"]));
			}
			if (node.ContainsChild("FormationOrder"))
			{
				ship.Metadata.FormationOrder = App.ObjectsBitsSerializer.Read<int>(node["FormationOrder"]);
			}
			if (node.ContainsChild("PartUIToggleStates"))
			{
				Dictionary<(PartSaveData, ID<PartToggleGuiRules>), int> toggleStates = App.ObjectsBitsSerializer.Read<Dictionary<(PartSaveData, ID<PartToggleGuiRules>), int>>(node["PartUIToggleStates"]);
				foreach (var (toggleKey, state) in toggleStates)
				{
					var (partData, toggleID) = toggleKey;
					// When the lookup by saved ID returns rules with a different ID, the entry is
					// rewritten to the current ID. If the saved table already holds an entry under
					// that new key, the rewritten one is skipped so the existing entry wins. The
					// other tables below follow the same pattern.
					if (ship.Rules.PartsByID.TryGetValue(partData.ID, out var partRules) && partRules.ID != partData.ID)
					{
						partData.ID = partRules.ID;
						if (toggleStates.ContainsKey((partData, toggleID)))
						{
							continue;
						}
					}
					ship.Metadata.PartUIToggleStates.Add((partData, toggleID), state);
				}
			}
			if (node.ContainsChild("CrewSourceRoles"))
			{
				Dictionary<PartSaveData, int> crewSourceRoles = App.ObjectsBitsSerializer.Read<Dictionary<PartSaveData, int>>(node["CrewSourceRoles"]);
				foreach (var (savedPart, roleID) in crewSourceRoles)
				{
					// Entries whose role no longer exists are dropped before any ID is rewritten.
					if (ship.Roles.GetRoleByID(roleID) != null)
					{
						PartSaveData partData = savedPart;
						if (ship.Rules.PartsByID.TryGetValue(partData.ID, out var partRules) && partRules.ID != partData.ID)
						{
							partData.ID = partRules.ID;
							if (crewSourceRoles.ContainsKey(partData))
							{
								continue;
							}
						}
						ship.Metadata.CrewSourceRoles.Add(partData, roleID);
					}
				}
			}
			if (node.ContainsChild("CrewSourceTargets"))
			{
				Dictionary<PartSaveData, List<PartSaveData>> crewSourceTargets = App.ObjectsBitsSerializer.Read<Dictionary<PartSaveData, List<PartSaveData>>>(node["CrewSourceTargets"]);
				foreach (var (savedSource, savedTargets) in crewSourceTargets)
				{
					PartSaveData sourcePart = savedSource;
					if (ship.Rules.PartsByID.TryGetValue(sourcePart.ID, out var sourceRules) && sourceRules.ID != sourcePart.ID)
					{
						sourcePart.ID = sourceRules.ID;
						if (crewSourceTargets.ContainsKey(sourcePart))
						{
							continue;
						}
					}
					foreach (PartSaveData savedTarget in savedTargets)
					{
						PartSaveData targetPart = savedTarget;
						if (ship.Rules.PartsByID.TryGetValue(targetPart.ID, out var targetRules) && targetRules.ID != targetPart.ID)
						{
							targetPart.ID = targetRules.ID;
							// A target is skipped when the source's saved list already holds its
							// rewritten form, so a list never ends up with both forms.
							if (savedTargets.Contains(targetPart))
							{
								continue;
							}
						}
						ship.Metadata.CrewSourceTargets.Add(sourcePart, targetPart);
					}
				}
			}
			if (node.ContainsChild("AmmoSupplierTargets"))
			{
				Dictionary<PartSaveData, List<PartSaveData>> ammoSupplierTargets = App.ObjectsBitsSerializer.Read<Dictionary<PartSaveData, List<PartSaveData>>>(node["AmmoSupplierTargets"]);
				foreach (var (savedSupplier, savedTargets) in ammoSupplierTargets)
				{
					PartSaveData supplierPart = savedSupplier;
					if (ship.Rules.PartsByID.TryGetValue(supplierPart.ID, out var supplierRules) && supplierRules.ID != supplierPart.ID)
					{
						supplierPart.ID = supplierRules.ID;
						if (ammoSupplierTargets.ContainsKey(supplierPart))
						{
							continue;
						}
					}
					foreach (PartSaveData savedTarget in savedTargets)
					{
						PartSaveData targetPart = savedTarget;
						if (ship.Rules.PartsByID.TryGetValue(targetPart.ID, out var targetRules) && targetRules.ID != targetPart.ID)
						{
							targetPart.ID = targetRules.ID;
							if (savedTargets.Contains(targetPart))
							{
								continue;
							}
						}
						ship.Metadata.AmmoSupplierTargets.Add(supplierPart, targetPart);
					}
				}
			}
			if (node.ContainsChild("WeaponSelfTargets"))
			{
				ReversibleDictionary<(PartSaveData, ID<PartComponentRules>), PartSaveData> weaponSelfTargets = App.ObjectsBitsSerializer.Read<ReversibleDictionary<(PartSaveData, ID<PartComponentRules>), PartSaveData>>(node["WeaponSelfTargets"]);
				foreach (var (weaponKey, savedTarget) in weaponSelfTargets)
				{
					var (weaponPart, componentID) = weaponKey;
					if (ship.Rules.PartsByID.TryGetValue(weaponPart.ID, out var weaponRules) && weaponRules.ID != weaponPart.ID)
					{
						weaponPart.ID = weaponRules.ID;
						if (weaponSelfTargets.ContainsKey((weaponPart, componentID)))
						{
							continue;
						}
					}
					PartSaveData targetPart = savedTarget;
					// The target part is rewritten without a duplicate check.
					if (ship.Rules.PartsByID.TryGetValue(targetPart.ID, out var targetRules) && targetRules.ID != targetPart.ID)
					{
						targetPart.ID = targetRules.ID;
					}
					ship.Metadata.WeaponSelfTargets.Add((weaponPart, componentID), targetPart);
				}
			}
			if (node.ContainsChild("WeaponShipRelativeTargets"))
			{
				Dictionary<(PartSaveData, ID<PartComponentRules>), Vector2> relativeTargets = App.ObjectsBitsSerializer.Read<Dictionary<(PartSaveData, ID<PartComponentRules>), Vector2>>(node["WeaponShipRelativeTargets"]);
				foreach (var (weaponKey, target) in relativeTargets)
				{
					var (weaponPart, componentID) = weaponKey;
					if (ship.Rules.PartsByID.TryGetValue(weaponPart.ID, out var weaponRules) && weaponRules.ID != weaponPart.ID)
					{
						weaponPart.ID = weaponRules.ID;
						if (relativeTargets.ContainsKey((weaponPart, componentID)))
						{
							continue;
						}
					}
					ship.Metadata.WeaponShipRelativeTargets.Add((weaponPart, componentID), target);
				}
			}
			if (node.ContainsChild("WeaponDirectControlBindings"))
			{
				Dictionary<(PartSaveData, ID<PartComponentRules>), int?> directControlBindings = App.ObjectsBitsSerializer.Read<Dictionary<(PartSaveData, ID<PartComponentRules>), int?>>(node["WeaponDirectControlBindings"]);
				foreach (var (weaponKey, binding) in directControlBindings)
				{
					var (weaponPart, componentID) = weaponKey;
					if (ship.Rules.PartsByID.TryGetValue(weaponPart.ID, out var weaponRules) && weaponRules.ID != weaponPart.ID)
					{
						weaponPart.ID = weaponRules.ID;
						if (directControlBindings.ContainsKey((weaponPart, componentID)))
						{
							continue;
						}
					}
					ship.Metadata.WeaponDirectControlBindings.Add((weaponPart, componentID), binding);
				}
			}
			if (node.ContainsChild("PartControlGroups"))
			{
				Dictionary<int, HashSet<PartSaveData>> controlGroups = App.ObjectsBitsSerializer.Read<Dictionary<int, HashSet<PartSaveData>>>(node["PartControlGroups"]);
				foreach (var (group, groupParts) in controlGroups)
				{
					foreach (PartSaveData savedPart in groupParts)
					{
						PartSaveData partData = savedPart;
						if (ship.Rules.PartsByID.TryGetValue(partData.ID, out var partRules) && partRules.ID != partData.ID)
						{
							partData.ID = partRules.ID;
							// The duplicate check is against this group's saved set only.
							if (groupParts.Contains(partData))
							{
								continue;
							}
						}
						if (!ship.Metadata.PartControlGroups.TryGetValue(group, out var groupSet))
						{
							ship.Metadata.PartControlGroups.Add(group, groupSet = new HashSet<PartSaveData>());
						}
						groupSet.Add(partData);
					}
				}
			}
			// One offset is used for parts, doors and decals, so they stay aligned. It stays zero
			// unless centerOnZero is set and the design has parts.
			IntVector2 offset = IntVector2.Zero;
			if (node.ContainsChild("Parts"))
			{
				PartSaveData[] savedParts = App.ObjectsBitsSerializer.Read<PartSaveData[]>(node["Parts"]);
				if (centerOnZero)
				{
					offset = -PartSaveData.GetCenter(shipRules, savedParts);
				}
				// Sorting by location makes the load order independent of the order the parts were
				// saved in. Doors and decals are sorted the same way.
				Array.Sort(savedParts, (PartSaveData psd1, PartSaveData psd2) => psd1.Location.CompareTo(psd2.Location));
				ship.BlueprintParts.LoadSaveData(savedParts, offset);
				ship.Metadata.CullPartMetadata();
			}
			if (node.ContainsChild("Doors"))
			{
				DoorSaveData[] savedDoors = App.ObjectsBitsSerializer.Read<DoorSaveData[]>(node["Doors"]);
				Array.Sort(savedDoors, (DoorSaveData d1, DoorSaveData d2) => d1.Location.CompareTo(d2.Location));
				ship.BlueprintDoors.LoadSaveData(savedDoors, offset);
			}
			// Physical parts are matched after both blueprint sets are loaded and before decals
			// are applied.
			if (!blueprintsOnly)
			{
				ship.MatchPhysicalToBlueprints(adjustCrew: true);
			}
			if (node.ContainsChild("Decals1"))
			{
				Decal[] savedDecals1 = App.ObjectsBitsSerializer.Read<Decal[]>(node["Decals1"]);
				Array.Sort(savedDecals1, (Decal d1, Decal d2) => d1.Location.CompareTo(d2.Location));
				ship.Decals1.LoadSaveData(savedDecals1, offset);
			}
			if (node.ContainsChild("Decals2"))
			{
				Decal[] savedDecals2 = App.ObjectsBitsSerializer.Read<Decal[]>(node["Decals2"]);
				Array.Sort(savedDecals2, (Decal d1, Decal d2) => d1.Location.CompareTo(d2.Location));
				ship.Decals2.LoadSaveData(savedDecals2, offset);
			}
			if (initializeToMax)
			{
				ship.InitializeToReady();
			}
			ship.Weapons.InstantAimAtTargets();
			return ship;
		}

		public static Ship Load(Stream stream, string shipName, int playerIndex = 0, bool blueprintsOnly = false, bool centerOnZero = false, bool initializeToMax = false, ulong? randSeed = null)
		{
			if (stream == null)
			{
				throw new ArgumentNullException("stream");
			}
			// As with a file: a saved-ship stream has the header, anything else is a ship image
			// (the bytes of a .ship.png). CheckHeader consumes bytes, so the position goes back.
			long start = stream.Position;
			if (stream.CheckHeader(SAVE_FILE_HEADER))
			{
				stream.Position = start;
				OBNode node = LoadOBNode(stream);
				return Load(node, shipName, playerIndex, blueprintsOnly, centerOnZero, initializeToMax, randSeed);
			}
			// Any stream without the header is treated as image data.
			stream.Position = start;
			using TextureData data = TextureData.LoadFrom(stream);
			return Load(data, shipName, playerIndex, blueprintsOnly, centerOnZero, initializeToMax, randSeed);
		}

		public static Ship Load(TextureData data, string shipName, int playerIndex = 0, bool blueprintsOnly = false, bool centerOnZero = false, bool initializeToMax = false, ulong? randSeed = null)
		{
			if (data == null)
			{
				throw new ArgumentNullException("data");
			}
			OBNode node = LoadOBNode(data);
			return Load(node, shipName, playerIndex, blueprintsOnly, centerOnZero, initializeToMax, randSeed);
		}

		public static Ship Load(string filepath, int playerIndex = 0, bool blueprintsOnly = false, bool centerOnZero = false, bool initializeToMax = false, ulong? randSeed = null)
		{
			if (filepath == null)
			{
				throw new ArgumentNullException("filepath");
			}
			// Gives null for files not named .ship.png, and Load then falls back to the name saved
			// in the design.
			string nameFromFilename = GetNameFromFilename(filepath);
			using FileStream fileStream = File.OpenRead(filepath);
			if (fileStream.CheckHeader(SAVE_FILE_HEADER))
			{
				fileStream.Position = 0L;
				OBNode node = LoadOBNode(fileStream);
				return Load(node, nameFromFilename, playerIndex, blueprintsOnly, centerOnZero, initializeToMax, randSeed);
			}
			fileStream.Position = 0L;
			using TextureData data = TextureData.LoadFrom(fileStream);
			return Load(data, nameFromFilename, playerIndex, blueprintsOnly, centerOnZero, initializeToMax, randSeed);
		}

		// Any failure is logged and turns into a null ship, with an error dialog when asked.
		public static Ship TryLoad(string filepath, bool showErrorDialog, int playerIndex = 0, bool blueprintsOnly = false, bool centerOnZero = false, bool initializeToMax = false, ulong? randSeed = null)
		{
			try
			{
				return Load(filepath, playerIndex, blueprintsOnly, centerOnZero, initializeToMax, randSeed);
			}
			catch (Exception ex)
			{
				Logger.Log(ex.ToString());
				if (showErrorDialog)
				{
					OneButtonDialog.Show(Strings.FormatText("Misc/LoadShipError", StringTools.EscapeForXml(ex.Message)));
				}
				return null;
			}
		}

		public static Ship LoadFromBase64(string base64, string shipName, int playerIndex = 0, bool blueprintsOnly = false, bool centerOnZero = false, bool initializeToMax = false, ulong? randSeed = null)
		{
			if (base64 == null)
			{
				throw new ArgumentNullException("base64");
			}
			// The bytes are read straight into an OBNode, without a header check, gzip or the
			// upgrade step LoadOBNode applies.
			byte[] buffer = Convert.FromBase64String(base64);
			using MemoryStream stream = new MemoryStream(buffer);
			OBNode node = new OBNode(stream);
			return Load(node, shipName, playerIndex, blueprintsOnly, centerOnZero, initializeToMax, randSeed);
		}

		// Works out a design's cost and crew from the saved node without building a ship. Unknown
		// part or door IDs are skipped.
		public static void LoadMetrics(OBNode node, out ShipRules rules, Dictionary<ID<PartRules>, int> parts, Dictionary<ID<DoorRules>, int> doors, out int cost, out int crew, out string author, out string description)
		{
			if (node == null)
			{
				throw new ArgumentNullException("node");
			}
			rules = (node.ContainsChild("ShipRulesID") ? GameApp.Rules.GetShipRules(App.ObjectsBitsSerializer.Read<ID<ShipRules>>(node["ShipRulesID"])) : GameApp.Rules.Ships[0]);
			cost = 0;
			crew = 0;
			if (node.ContainsChild("Parts"))
			{
				PartSaveData[] savedParts = App.ObjectsBitsSerializer.Read<PartSaveData[]>(node["Parts"]);
				foreach (PartSaveData partSaveData in savedParts)
				{
					// Parts are looked up by their saved ID, with no remapping. Counts are keyed
					// by that saved ID and added to whatever the caller's dictionary already
					// holds.
					if (!rules.PartsByID.TryGetValue(partSaveData.ID, out var partRules))
					{
						continue;
					}
					cost += partRules.Cost;
					crew += partRules.CrewCapacity;
					if (parts != null)
					{
						parts.TryGetValue(partSaveData.ID, out var partCount);
						parts[partSaveData.ID] = partCount + 1;
					}
				}
			}
			if (node.ContainsChild("Doors"))
			{
				DoorSaveData[] savedDoors = App.ObjectsBitsSerializer.Read<DoorSaveData[]>(node["Doors"]);
				foreach (DoorSaveData doorSaveData in savedDoors)
				{
					// A door saved without an ID counts as the rules' default door.
					ID<DoorRules> doorID = doorSaveData.ID ?? rules.DefaultDoorID;
					if (!rules.DoorsByID.TryGetValue(doorID, out var doorRules))
					{
						continue;
					}
					cost += doorRules.Cost;
					if (doors != null)
					{
						doors.TryGetValue(doorID, out var doorCount);
						doors[doorID] = doorCount + 1;
					}
				}
			}
			// For example, two parts at 100 with 2 crew each, plus one door at 20, give 220, then
			// 4 crew at 50 bring the cost to 420.
			cost += crew * GameApp.Rules.Crew.CostPerCrew;
			author = App.ObjectsBitsSerializer.ReadOptionalFromPath(node, "Author", "");
			description = App.ObjectsBitsSerializer.ReadOptionalFromPath(node, "Description", "");
			// Descriptions longer than 1000 characters are cut to that length.
			description = description.Substring(0, Mathx.Min(1000, description.Length));
		}

		public static void LoadMetrics(TextureData data, out ShipRules rules, Dictionary<ID<PartRules>, int> parts, Dictionary<ID<DoorRules>, int> doors, out int cost, out int crew, out string author, out string description)
		{
			OBNode node = LoadOBNode(data);
			LoadMetrics(node, out rules, parts, doors, out cost, out crew, out author, out description);
		}

		public static void LoadMetrics(Stream stream, out ShipRules rules, Dictionary<ID<PartRules>, int> parts, Dictionary<ID<DoorRules>, int> doors, out int cost, out int crew, out string author, out string description)
		{
			OBNode node = LoadOBNode(stream);
			LoadMetrics(node, out rules, parts, doors, out cost, out crew, out author, out description);
		}

		// Treats the file as a ship image, not as a headered save.
		public static void LoadMetrics(string filepath, out ShipRules rules, Dictionary<ID<PartRules>, int> parts, Dictionary<ID<DoorRules>, int> doors, out int cost, out int crew, out string author, out string description)
		{
			using TextureData data = TextureData.LoadFrom(filepath);
			LoadMetrics(data, out rules, parts, doors, out cost, out crew, out author, out description);
		}

		// The suffix check ignores case. "My Ship.SHIP.png" gives the sanitized "My Ship", and any
		// other name gives null.
		public static string GetNameFromFilename(string filename)
		{
			filename = Path.GetFileName(filename);
			if (filename.EndsWith(".ship.png", StringComparison.OrdinalIgnoreCase))
			{
				return TextUtils.SanitizeShipName(filename.Substring(0, filename.Length - ".ship.png".Length));
			}
			return null;
		}

		#region Mirroring
		// A straight centreline is the range of X (or Y) it halves; a diagonal one the range of
		// X + Y (NE-SW) or X - Y (NW-SE). Cells and rects are mirrored whole.

		public static IntVector2 MirrorCellX(IntVector2 cell, Range<int> centerline) =>
			new IntVector2(centerline.Min + centerline.Max - cell.X - 1, cell.Y);

		// With centerline 0 to 10, MirrorCellY maps row 2 to 0 + 10 - 2 - 1 = 7, so the cell
		// spanning 2 to 3 lands on 7 to 8 around 5. MirrorCellX does the same for columns.
		public static IntVector2 MirrorCellY(IntVector2 cell, Range<int> centerline) =>
			new IntVector2(cell.X, centerline.Min + centerline.Max - cell.Y - 1);

		// k is the integer half of Min + Max, so 0 to 7 gives 3. With k = 5, cell (1, 2) goes to
		// (2, 3).
		public static IntVector2 MirrorCellNESW(IntVector2 cell, Range<int> centerline)
		{
			int k = (centerline.Min + centerline.Max) / 2;
			return new IntVector2(k - cell.Y - 1, k - cell.X - 1);
		}

		// With k = 2, cell (5, 1), where X - Y is 4, goes to (3, 3), where X - Y is 0, mirrored
		// around 2.
		public static IntVector2 MirrorCellNWSE(IntVector2 cell, Range<int> centerline)
		{
			int k = (centerline.Min + centerline.Max) / 2;
			return new IntVector2(cell.Y + k, cell.X - k);
		}

		// The new left edge is Min + Max minus the old right edge. With centerline 0 to 10, a rect
		// at X 2 with width 3 goes to X 5, covering 5 to 8.
		public static IntRect MirrorRectX(IntRect rect, Range<int> centerline) =>
			new IntRect(centerline.Min + centerline.Max - rect.Right, rect.Top, rect.Width, rect.Height);

		public static IntRect MirrorRectY(IntRect rect, Range<int> centerline) =>
			new IntRect(rect.Left, centerline.Min + centerline.Max - rect.Bottom, rect.Width, rect.Height);

		// Width and height swap, because the diagonal mirror swaps axes.
		public static IntRect MirrorRectNESW(IntRect rect, Range<int> centerline)
		{
			int k = (centerline.Min + centerline.Max) / 2;
			return new IntRect(k - rect.Bottom, k - rect.Right, rect.Height, rect.Width);
		}

		public static IntRect MirrorRectNWSE(IntRect rect, Range<int> centerline)
		{
			int k = (centerline.Min + centerline.Max) / 2;
			return new IntRect(rect.Top + k, rect.Left - k, rect.Height, rect.Width);
		}
		#endregion

		/// <summary>
		/// The bytes of a ship file, to be sent or loaded later.
		/// </summary>
		public static byte[] LoadBytes(string filepath) => File.ReadAllBytes(filepath);

		// Flooring puts negative positions in the cell below, so (-0.5, 1.2) gives (-1, 1).
		public static IntVector2 GetCellFromShipLoc(Vector2 loc)
		{
			return new IntVector2((int)Mathx.Floor(loc.X), (int)Mathx.Floor(loc.Y));
		}
	}
}
