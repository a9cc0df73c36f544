/*
 * Holds a ship outside the live simulation as serializable spawner data and rebuilds it on demand.
 * Preload queues a ship build on the game's single-thread task queue, and Spawn uses that result
 * or builds the ship synchronously, places it, registers it with the sim and attaches a
 * StasisHandler. When the ship later enters stasis, the nested StasisHandler copies its position,
 * tags and allegiance back into this spawner. It then keeps the live ship object, a gzip snapshot
 * of it, or only its resources and crew, and hands the spawner back to sim.Stasis. AI stasis
 * modules are built from the AI rules, iterated from last to first at each transition and during
 * stasis updates, and saved under per-type indexed paths.
 */
using Garvetix.Ships;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Halfling;
using Halfling.Gui.Components.Text;
using Halfling.Scene2D;
using Halfling.Geometry;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Serialization.Base;
using Halfling.ObjectBits;
using Halfling.Serialization.ObjectBits;
using System.IO.Compression;
using Halfling.Performance;
using Halfling.Timing;
using Garvetix.Generators.Simulation;
using Garvetix.Ships.Special;
using Halfling.Events;
using Garvetix.Game.Multiplayer;
using Garvetix.Ships.AI;
using Garvetix.Data;
using Garvetix.Game;

namespace Garvetix.Simulation.Stasis
{
	[ReflectiveSerialization(Explicit = true)]
	[SerialBaseType]
	internal class StasisShipSpawner : StasisSpawner, IDisposable, ITextProvider
	{
		[Serialize]
		public ID<BuiltinShipRules> ShipID { get; private set; }

		/// <summary>
		/// Non-null means IsPreloaded. It holds either the queued build from Preload or a completed
		/// task wrapping the live ship kept by StasisHandler, so the next Spawn reuses that exact
		/// object.
		/// </summary>
		private Task<Ship> _asyncSpawnTask;
		/// <summary>
		/// A pending or finished gzip snapshot. The background snapshot task yields null if the
		/// ship is already back in a sim when it runs.
		/// </summary>
		private Task<byte[]> _asyncShipDataTask;
		public ShipFile ShipFile { get { return GameApp.Rules.BuiltinShips[ShipID].File; } }
		/// <summary>
		/// Reading blocks on the snapshot task until background serialization finishes. Assigning
		/// an array wraps it in a completed task, and assigning null drops the task.
		/// </summary>
		[Serialize(Optional = true)]
		public byte[] ShipData { get { return _asyncShipDataTask?.Result; } private set { _asyncShipDataTask = value != null ? Task.FromResult(value) : null; } }
		[Serialize(Optional = true)]
		public StoredResourcesMemory ResourcesMemory { get; set; }
		private List<AIStasisModule> _stasisModules;
		[Serialize(Optional = true)]
		public ID<ShipAIRules>? AI
		{
			get => p_ai;
			// Modules are created with the AIParameters value present at assignment time; changing
			// AIParameters later does not rebuild them.
			set
			{
				if (value != p_ai)
				{
					// Clearing keeps the list instance, so setting AI to null leaves an empty list
					// and EnableStasisUpdating returns false.
					_stasisModules?.Clear();
					p_ai = value;
					if (p_ai is ID<ShipAIRules> ai)
					{
						var rules = GameApp.Rules.ShipAIs[ai];
						if (rules.StasisModules.Count > 0)
						{
							_stasisModules ??= new List<AIStasisModule>(rules.StasisModules.Count);
							for (int i = 0; i < rules.StasisModules.Count; i++)
							{
								var module = rules.StasisModules[i].CreateModule(AIParameters);
								_stasisModules.Add(module);
							}
						}
					}
				}
			}
		}
		[Serialize(Optional = true, OverrideSerializer = typeof(Halfling.Serialization.DefaultSerializers.NullableSerializer), OverrideDeserializer = typeof(Halfling.Serialization.DefaultSerializers.NullableSerializer))]
		public AIParameters AIParameters { get; set; }
		[Serialize(Optional = true)]
		public SpawnedShipFeatures Features { get; private init; }
		[Serialize(Optional = true)]
		public ulong RandSeed { get; set; }
		[Serialize(Optional = true)]
		public bool RememberPhysicalState { get; set; }
		[Serialize(Optional = true)]
		public bool RememberResourcesAndCrew { get; set; }

		private SceneNode _node;
		[Serialize(Optional = true)]
		public string OverrideName
		{
			get => p_overrideName;
			set
			{
				if (value != p_overrideName)
				{
					// Captures the effective name before the change. For example, going from null
					// to "X" reports the blueprint ship name as the old value and "X" as the new
					// one.
					string oldName = ObjectName;
					p_overrideName = value;
					e_textChanged?.Invoke(this, new ValueChangedEventArgs<string>(oldName, ObjectName));
				}
			}
		}
		[Serialize(Optional = true)]
		public int Fame { get; set; }
		[Serialize(Optional = true)]
		public int MaxFame { get; set; }
		[Serialize(Optional = true)]
		public Range<float>? RandomHealthRange { get; set; }
		[Serialize(Optional = true)]
		public List<ResourceTypeLoadoutRules> ResourceLoadout { get; set; }
		[Serialize(Optional = true)]
		public List<string> Labels { get; set; }
		[Serialize(Optional = true)]
		public bool InitToMax { get; set; } = true;
		[Serialize(Optional = true)]
		public bool SpawnCrew { get; set; } = true;

		/// <summary>
		/// Any of the landmark, station or operational-station flags gives -1; plain ships give 0.
		/// </summary>
		public override int SpawnSortOrder { get { return (Features & SpawnedShipFeatures.Landmark) != 0 || (Features & SpawnedShipFeatures.Station) != 0 || (Features & SpawnedShipFeatures.OperationalStation) != 0 ? -1 : 0; } }
		/// <summary>
		/// Falls back to the blueprint's ship name when no override is set.
		/// </summary>
		public override string ObjectName { get { return OverrideName ?? ShipFile.ShipName; } }
		event EventHandler<ValueChangedEventArgs<string>> ITextProvider.TextChanged
		{
			add
			{
				e_textChanged += value;
			}
			remove
			{
				e_textChanged -= value;
			}
		}
		string ITextProvider.Text
		{
			get
			{
				return ObjectName;
			}
		}
		[Serialize(Optional = true, Alias = "PlayerIndex")]
		public override int ObjectAllegiance { get; set; } = -1;
		public override int? ObjectTier { get { return GameApp.Rules.BuiltinShips[ShipID].Tier; } }
		public override int ObjectFame { get { return Fame; } }
		public override int ObjectMaxFame { get { return MaxFame; } }
		public sealed override bool SupportsPreloading { get { return true; } }
		public sealed override bool IsPreloaded { get { return _asyncSpawnTask != null; } }
		/// <summary>
		/// A lifted comparison with a null list yields false, so this is true only when at least
		/// one module exists.
		/// </summary>
		public override bool EnableStasisUpdating { get { return _stasisModules?.Count > 0; } }
		public override SceneNode Node { get { return _node; } }
		public override bool UsePreciseSpawnRange { get { return true; } }
		public HashSet<ID<SimObjectSpawner>> Tags { get; set; }

		private EventHandler<ValueChangedEventArgs<string>> e_textChanged;
		private ID<ShipAIRules>? p_ai;
		private string p_overrideName;

		/// <summary>
		/// Features must be assigned before CreateComponents, which chooses components from those
		/// flags. The copied tag set keeps the caller's set unshared.
		/// </summary>
		public StasisShipSpawner(SimRoot sim, ID<BuiltinShipRules> shipID, Vector2 loc, SpawnedShipFeatures features, ulong randSeed, HashSet<ID<SimObjectSpawner>> spawnTags = null)
		: base(loc)
		{
			if (sim is null)
			{
				throw new ArgumentNullException(nameof(sim));
			}

			ShipID = shipID;
			Features = features;
			RandSeed = randSeed;
			Tags = spawnTags != null ? new HashSet<ID<SimObjectSpawner>>(spawnTags) : default;
			CreateComponents(sim);
		}
		/// <summary>
		/// Components are recreated from Features, then each one's saved state is read from a path
		/// named after its type. Modules present at this point (filled when AI was assigned) are
		/// read from the same indexed paths that WriteTo produces.
		/// </summary>
		[GenericConstructor]
		protected StasisShipSpawner(GenericSerialReader reader)
		: base(reader)
		{
			var sim = SerialState.CurrentOperation.GetCustomObject<SimRoot>();
			CreateComponents(sim);
			if (Node != null)
			{
				foreach (var sceneComponent in Node.Components)
				{
					var type = sceneComponent.GetType().Name;
					if (reader.HasValueAt(type))
					{
						reader.ReadContentFromPath(type, sceneComponent, default, default, default);
					}
				}
			}
			if (_stasisModules != null)
			{
				Dictionary<Type, int> dict = new Dictionary<Type, int>();
				foreach (var module in _stasisModules)
				{
					var type = module.GetType();
					dict.TryGetValue(type, out var nextID);
					// A per-type counter disambiguates repeated module types. For example, modules
					// [A, A, B] map to A_0, A_1, B_0, so the order must match WriteTo.
					var path = $"{type.Name}_{nextID}";
					if (reader.HasValueAt(path))
					{
						module.ReadFrom(reader.GetReaderAtPath(path));
					}
					dict[type] = nextID + 1;
				}
			}
		}
		/// <summary>
		/// Builds at most one stasis scene component. The station flags take precedence through the
		/// early return, so a spawner flagged as both station and landmark gets only the station.
		/// Node stays null when neither applies, and every Node check elsewhere then skips.
		/// </summary>
		private void CreateComponents(SimRoot sim)
		{
			void _AddComponent(SceneComponent sc)
			{
				// The node is created lazily on the first component, taking the spawner's current
				// location and direction.
				if (_node is null)
				{
					_node = new SceneNode("unnamed node")
					{
						Location = Location,
						Rotation = Direction
					};
				}
				_node.Components.Add(sc);
			}
			bool hasFtl = (Features & SpawnedShipFeatures.FtlPoint) != 0;
			if ((Features & SpawnedShipFeatures.Station) != 0 || (Features & SpawnedShipFeatures.OperationalStation) != 0)
			{
				var shipRules = GameApp.Rules.BuiltinShips[ShipID];
				var landmark = new Garvetix.Ships.Special.StasisSpaceStation(this, this, shipRules.StasisLandmarkIcons, hasFtl)
				{
					IsDiscovered = (Features & SpawnedShipFeatures.HideUntilDiscovered) == 0,
					IsOperating = (Features & SpawnedShipFeatures.OperationalStation) != 0,
				};
				_AddComponent(landmark);
				return;
			}
			if ((Features & SpawnedShipFeatures.Landmark) != 0)
			{
				var shipRules = GameApp.Rules.BuiltinShips[ShipID];
				var landmark = new Garvetix.Ships.Special.StasisLandmark(this, this, shipRules.StasisLandmarkIcons, hasFtl)
				{
					IsDiscovered = (Features & SpawnedShipFeatures.HideUntilDiscovered) == 0,
				};
				_AddComponent(landmark);
			}
		}
		public override void GetIntegrityHash(Garvetix.Game.Multiplayer.IntegrityHash iHash)
		{
			base.GetIntegrityHash(iHash);
			ShipID.GetIntegrityHash(iHash);
			// A null AI hashes as the default ID, and a null AIParameters hashes as 0, so both
			// cases still contribute a value.
			AI.GetValueOrDefault().GetIntegrityHash(iHash);
			if (AIParameters != null)
				AIParameters.GetIntegrityHash(iHash);
			else
				0.GetIntegrityHash(iHash);
			((int)Features).GetIntegrityHash(iHash);
			ObjectAllegiance.GetIntegrityHash(iHash);
			InitToMax.GetIntegrityHash(iHash);
			SpawnCrew.GetIntegrityHash(iHash);
			Fame.GetIntegrityHash(iHash);
			MaxFame.GetIntegrityHash(iHash);
		}
		public void Dispose()
		{
			// CancelPreload awaits the task field, so it is only called when a preload exists.
			if (_asyncSpawnTask != null)
			{
				CancelPreload();
			}
		}
		public sealed override void Preload(SimRoot sim)
		{
			// LoadSpawnShip reads the spawner's properties when the queued work runs, not at the
			// time of this call.
			_asyncSpawnTask = sim.Game.SingleThreadTaskQueue.Run(_ => LoadSpawnShip());
		}
		public async override void CancelPreload()
		{
			// Clearing the field first makes IsPreloaded false immediately, before the awaits
			// finish. The `using` disposes the loaded ship once the task completes.
			var task = _asyncSpawnTask;
			_asyncSpawnTask = null;
			using var res = await task;
			// The background serialization reads the ship, so it has to finish before disposal.
			if (_asyncShipDataTask != null)
				await Task.WhenAny(_asyncShipDataTask);
		}
		public override void Spawn(SimRoot sim)
		{
			if (sim == null)
				throw new ArgumentNullException(nameof(sim));
			// Evaluated before the stored data is cleared: the ship counts as fresh only when
			// neither a snapshot nor resource memory existed. Reading ShipData also waits for any
			// pending snapshot.
			bool isFresh = ShipData is null && ResourcesMemory is null;
			var ship = _asyncSpawnTask?.Result ?? LoadSpawnShip();
			// Stored data is consumed here, so the next stasis entry decides anew what to keep.
			_asyncSpawnTask = null;
			ShipData = null;
			ResourcesMemory = null;
			// Shares the ship's monitor with the snapshot task, which checks ship.Sim inside the
			// same lock.
			lock (ship)
			{
				// Direction stores the flight direction, so the ship's own flight offset is
				// subtracted. For example, Direction 1.0 with FlightDirection 0.5 gives rotation
				// 0.5, and OnEnteringStasis saves DetWorldFlightDirection back.
				ship.WorldRotation = Direction - (float)ship.FlightDirection;
				ship.WorldCenter = ShipSpawner.GetSpawnLocation(sim, Location, ship.WorldBoundingRadius, sim.Rand);
				ship.Tags = Tags != null ? new HashSet<ID<SimObjectSpawner>>(Tags) : default;
				ship.Metadata.PlayerIndex = ObjectAllegiance;
				sim.Ships.Add(ship);
				// The first spawn reserves the ship's ID, and later blueprint rebuilds pass it to
				// LoadFullShip as reservedObjID.
				if (ReservedObjectID == default)
				{
					ReservedObjectID = ship.UniqueID;
				}
				sim.Mode.OnShipSpawned(ship, isFresh);
				if (_stasisModules != null)
				{
					// The flag only accumulates through the OR: once any module returns true,
					// every module visited after it receives true.
					bool stopLocal = false;
					for (int i = _stasisModules.Count - 1; i >= 0; i--)
					{
						stopLocal = _stasisModules[i].OnLeavingStasis(ship, this, stopLocal) || stopLocal;
					}
				}
				// A reused ship object had its handler removed on entering stasis, so it gets a
				// new one here.
				if (ship.SpecialStasisHandler == null)
				{
					ship.AddSpecialComponent(new StasisHandler(this));
				}
				if (Node != null)
				{
					foreach (var specialComponent in ship.SpecialComponents)
					{
						specialComponent.CopyFromStasisComponents(Node.Components);
					}
				}
				// Fame info is applied only in career mode and only when positive.
				if (Fame > 0)
				{
					if (sim.Mode is Modes.Career.CareerSimModeManager career)
					{
						career.SetShipFameInfo(ship, Fame, MaxFame);
					}
				}
				OnShipSpawned(ship);
			}
		}
		public TModule GetStasisModule<TModule>()
		 where TModule : AIStasisModule
		{
			return _stasisModules?.OfType<TModule>().FirstOrDefault();
		}
		/// <summary>
		/// Runs modules last to first and stops at the first one that returns true.
		/// </summary>
		public override void StasisUpdate(SimRoot sim, Time interval)
		{
			for (int i = _stasisModules.Count - 1; i >= 0; i--)
			{
				if (_stasisModules[i].StasisUpdate(sim, this, AIParameters, interval))
					break;
			}
		}
		public override void WriteTo(GenericSerialWriter writer)
		{
			base.WriteTo(writer);
			if (Node != null)
			{
				foreach (var sceneComponent in Node.Components)
				{
					// Components are keyed by type name alone, matching the reader's lookup.
					writer.WriteToPath(sceneComponent.GetType().Name, sceneComponent);
				}
			}
			if (_stasisModules != null)
			{
				Dictionary<Type, int> dict = new Dictionary<Type, int>();
				foreach (var module in _stasisModules)
				{
					var type = module.GetType();
					dict.TryGetValue(type, out var nextID);
					var path = $"{type.Name}_{nextID}";
					module.WriteTo(writer.GetWriterAtPath(path));
					dict[type] = nextID + 1;
				}
			}
		}



		/// <summary>
		/// Tries the gzip ObjectBits snapshot first. On any exception it logs and falls back to
		/// building from the blueprint, and labels are added in either case.
		/// </summary>
		private Ship LoadSpawnShip()
		{
			Ship ship = null;
			var shipData = ShipData;
			if (shipData != null)
			{
				try
				{
					using (var source = new MemoryStream(shipData))
					using (var decompressed = source.DecompressGzip())
					{
						var node = new OBNode(decompressed);
						ship = App.ObjectBitsSerializer.Read<Garvetix.Ships.Ship>(node);
					}
				}
				catch (Exception ex)
				{
					Halfling.Logging.Logger.LogError(ex.ToString());
				}
			}
			if (ship is null)
			{
				// Crew is initialized only when SpawnCrew is set and no resource memory exists.
				ship = ShipFile.LoadFullShip(ObjectAllegiance, initializeCrew: SpawnCrew && ResourcesMemory is null, randSeed: RandSeed, reservedObjID: ReservedObjectID);
				if (OverrideName != null)
				{
					ship.Metadata.PlainShipName = OverrideName;
				}
				ship.AddFeatures(Features);
				ship.SetRandomHealth(RandomHealthRange, RandSeed);
				if (InitToMax)
				{
					ship.InitializeToMax(physical: true, resources: false);
				}
				// Resource memory takes precedence, so the loadout is ignored whenever memory
				// exists.
				if (ResourcesMemory != null)
				{
					ResourcesMemory.RestoreResources(ship);
				}
				else if (ResourceLoadout != null)
				{
					ship.AddResourceLoadout(ResourceLoadout, RandSeed);
				}
				// The resource top-up runs when InitToMax is set or a loadout exists, regardless
				// of which branch above ran.
				if (InitToMax || ResourceLoadout != null)
				{
					ship.InitializeToMax(physical: false, resources: true);
				}
				if (AI is ID<ShipAIRules> ai)
				{
					ship.AI = new ShipAI(GameApp.Rules.ShipAIs[ai], AIParameters);
				}
			}
			if (Labels != null)
			{
				foreach (var label in Labels)
				{
					ship.AddLabel(label);
				}
			}
			return ship;
		}
		protected virtual void OnShipSpawned(Ship ship)
		{ }
		protected virtual void OnShipDespawning(Ship ship)
		{ }
		/// <summary>
		/// Reports whether the ship differs from what a fresh spawn could produce: physical
		/// blueprint mismatch, part health outside the random range (or any needed repair when no
		/// range exists), or crew that differs from the SpawnCrew expectation.
		/// </summary>
		protected virtual bool IsShipAltered(Ship ship)
		{
			if (!ship.PhysicalMatchesBlueprints)
				return true;
			if (RandomHealthRange is Range<float> healthRange)
			{
				foreach (var part in ship.Parts)
				{
					// The casts truncate, and the bounds are clamped to [1, MaxHealth]. For
					// example, MaxHealth 200 with range 0.5–0.8 accepts 100–160, so a part at 170
					// marks the ship altered.
					var min = Mathx.Max((int)(part.Rules.MaxHealth * healthRange.Min), 1);
					var max = Mathx.Min((int)(part.Rules.MaxHealth * healthRange.Max), part.Rules.MaxHealth);
					if (part.Health < min || part.Health > max)
						return true;
				}
			}
			else if (ship.NeedsPhysicalRepairs)
			{
				return true;
			}
			if (SpawnCrew)
			{
				if (ship.Crew.Assigned.Count < ship.Crew.TotalCrewCapacity)
				{
					return true;
				}
			}
			else
			{
				if (ship.Crew.Assigned.Count > 0)
				{
					return true;
				}
			}
			return false;
		}



		/// <summary>
		/// Attached to a live ship and linked to its spawner; it moves the ship's state back into
		/// the spawner when the ship enters stasis.
		/// </summary>
		[ReflectiveSerialization(Explicit = true)]
		[SerialDerivedType(TypeName = "ShipStasis")]
		public class StasisHandler
		: SpecialShipComponent, ISpecialStasisHandler
		{
			[Serialize]
			public StasisShipSpawner OriginalSpawner { get; private set; }
			public StasisHandler(StasisShipSpawner spawner)
			{
				if (spawner is null)
					throw new ArgumentNullException(nameof(spawner));
				OriginalSpawner = spawner;
			}
			[GenericConstructor]
			protected StasisHandler(GenericSerialReader reader)
			{
				reader.ReflectiveRead(this);
			}
			/// <summary>
			/// The steps run in this order: copy state into the spawner, keep the ship object if it
			/// is unaltered or physical state is remembered, copy components, run modules last to
			/// first, fire the despawn hook, detach this handler, and remove the ship without
			/// disposing it so a kept object stays usable. Only then does it snapshot an altered
			/// ship, or else record resources and crew.
			/// </summary>
			bool ISpecialStasisHandler.OnEnteringStasis()
			{
				var ship = Ship;
				var sim = Sim;
				// update spawner
				{
					OriginalSpawner.Location = ship.DetWorldCenter;
					OriginalSpawner.Direction = ship.DetWorldFlightDirection;
					OriginalSpawner.Tags = ship.Tags != null ? new HashSet<ID<SimObjectSpawner>>(ship.Tags) : default;
					OriginalSpawner.ObjectAllegiance = ship.Metadata.PlayerIndex;
					var isAltered = OriginalSpawner.IsShipAltered(ship);
					if (!isAltered || OriginalSpawner.RememberPhysicalState)
					{
						OriginalSpawner._asyncSpawnTask = Task.FromResult(ship);
					}
					if (OriginalSpawner.Node != null)
					{
						foreach (var specialComponent in ship.SpecialComponents)
						{
							specialComponent.CopyToStasisComponents(OriginalSpawner.Node.Components);
						}
					}
					if (OriginalSpawner._stasisModules != null)
					{
						bool stopLocal = false;
						for (int i = OriginalSpawner._stasisModules.Count - 1; i >= 0; i--)
						{
							stopLocal = OriginalSpawner._stasisModules[i].OnEnteringStasis(ship, OriginalSpawner, sim, stopLocal) || stopLocal;
						}
					}
					OriginalSpawner.OnShipDespawning(ship);
					ship.DoPreStasisActions();
					ship.RemoveSpecialComponent(this);
					sim.Ships.Remove(ship, dispose: false, handleLostShip: false);
					if (isAltered && OriginalSpawner.RememberPhysicalState)
					{
						// Runs off-thread after removal. Returning null when ship.Sim is set skips
						// serializing a ship that was already spawned again.
						OriginalSpawner._asyncShipDataTask = Task.Run(() =>
						{
							lock (ship)
							{
								if (ship.Sim != null)
								{
									return null;
								}
								var node = new OBNode();
								App.ObjectBitsSerializer.Write(node, ship);
								byte[] res;
								using (var ms = new MemoryStream())
								{
									using (var dest = new GZipStream(ms, CompressionLevel.Fastest))
									{
										node.WriteTo(dest);
									}
									res = ms.ToArray();
								}
								return res;
							}
						});
					}
					else if (OriginalSpawner.RememberResourcesAndCrew)
					{
						OriginalSpawner.ResourcesMemory = new StoredResourcesMemory(ship, true);
					}
				}
				sim.Stasis.AddStasisSpawner(OriginalSpawner);
				return false;
			}
			protected override void OnComponentActivated()
			{
				// Registering as the ship's stasis handler lets Spawn detect an existing handler
				// and avoid adding a second one.
				Ship.SpecialStasisHandler = this;
				Ship.Metadata.PlayerIndexChanged += OnShipAllegianceChanged;
			}
			protected override void OnComponentDeactivated()
			{
				Ship.SpecialStasisHandler = null;
				Ship.Metadata.PlayerIndexChanged -= OnShipAllegianceChanged;
			}
			private void OnShipAllegianceChanged(object sender, EventArgs e)
			{
				// Junk or human-player ships drop this handler, which also unsubscribes through
				// OnComponentDeactivated.
				if (Ship.IsJunk || Ship.IsHumanPlayerShip)
				{
					Ship.RemoveSpecialComponent(this);
				}
			}
		}
	}
}
