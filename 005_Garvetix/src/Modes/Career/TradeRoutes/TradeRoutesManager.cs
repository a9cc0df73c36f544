/*
 * Runs civilian trade-ship traffic for a career simulation. It keeps a serialized list of the
 * trade ship IDs it spawned and tops that list up to a cap, which is derived from the number of
 * FTL gates and significant stations. InitSimRoot fills the cap at once with stasis ships placed
 * between random endpoint pairs. After that, FixedUpdate prunes vanished ships and, once a random
 * interval has elapsed, spawns one ship at a random gate: a stasis spawner if the gate is in
 * stasis, otherwise a physical ship built on a worker task. The GetDesiredTradeDeltas overloads
 * narrow from ships to resource and capacity dictionaries, and DoInstantResourceTrade applies the
 * deltas they return.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Garvetix.Crew;
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Ships.Special;
using Halfling;
using Halfling.Geometry;
using Halfling.Pooling;
using Halfling.Random;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Timing;
using Garvetix.Factions;
using Garvetix.Ships;
using Garvetix.Ships.Parts.Resources;
using Garvetix.Resources;
using Garvetix.Ships.AI;
using Garvetix.Simulation;
using Garvetix.Simulation.Stasis;
using Garvetix.Ships.Parts;

namespace Garvetix.Modes.Career.TradeRoutes
{
	[ReflectiveSerialization(Explicit = true)]
	class TradeRoutesManager : CareerSimComponent
	{
		/// <summary>
		/// Countdown to the next spawn; it only ticks while the list is below the cap.
		/// </summary>
		[Serialize(Optional = true)]
		Time _untilNextSpawn;

		/// <summary>
		/// IDs of ships this manager spawned; the list object itself is never replaced, only its
		/// contents.
		/// </summary>
		[Serialize(Optional = true, ReadContentOnly = true)]
		readonly List<ObjectID> _tradeShips = new();

		public TradeRoutesRules Rules { get; }

		public TradeRoutesManager(SimRoot sim, TradeRoutesRules rules)
			: base(sim)
		{
			Rules = rules;
			FixedUpdateBucket = -26;
			// The first spawn waits only the minimum interval, while later waits are drawn from
			// the whole range in FixedUpdate.
			_untilNextSpawn = Rules.TradeShipSpawnInterval.Min;
		}
			

		/// <summary>
		/// Hashes the count first, then each ID in list order, then the timer, so lists of
		/// different length or order hash differently.
		/// </summary>
		public void GetIntegrityHash(IntegrityHash iHash)
		{
			_tradeShips.Count.GetIntegrityHash(iHash);
			foreach (ObjectID id in _tradeShips)
			{
				id.GetIntegrityHash(iHash);
			}
			_untilNextSpawn.GetIntegrityHash(iHash);
		}

		public void InitSimRoot()
		{
			// Both gates and significant stations count as endpoints, matching what
			// GetMaxTradeShips counts.
			List<MetaShip> endpoints = new();
			foreach (MetaFtlGate gate in FtlGate.GetGates(Sim))
			{
				endpoints.Add(gate.MetaShip);
			}
			foreach (MetaSpaceStation station in SpaceStation.GetStations(Sim, significantOnly: true))
			{
				endpoints.Add(station.MetaShip);
			}

			// Each SpawnStasisTradeShip call adds one ID, so the loop ends. With fewer than two
			// endpoints the cap is 0 and the loop never runs, which also keeps PickEndpoints from
			// spinning on a single endpoint.
			int maxTradeShips = GetMaxTradeShips();
			while (_tradeShips.Count < maxTradeShips)
			{
				PickEndpoints(out MetaShip sourceEndpoint, out MetaShip sinkEndpoint);
				ID<TradeShipRules> tradeShipRules = PickRandomTradeShip();
				// The ship is placed on the segment between the endpoints, faces from source
				// toward sink, and is given the sink as its destination.
				Vector2 spawnLocation = PickValidTradeShipLocation(sourceEndpoint.DetWorldCenter, sinkEndpoint.DetWorldCenter, base.Rules.TradeShips[tradeShipRules]);
				Direction dir = sourceEndpoint.DetWorldCenter.DirectionTo(sinkEndpoint.DetWorldCenter);
				SpawnStasisTradeShip(tradeShipRules, spawnLocation, dir, sinkEndpoint);
			}

			void PickEndpoints(out MetaShip p1, out MetaShip p2)
			{
				// Rerolls p2 until it differs from p1.
				p1 = Rand.SelectElement(endpoints);
				do
				{
					p2 = Rand.SelectElement(endpoints);
				} while (p1 == p2);
			}

			Vector2 PickValidTradeShipLocation(Vector2 p1, Vector2 p2, TradeShipRules tsr)
			{
				// Pulls both ends inward so no ship spawns on top of an endpoint; for example,
				// endpoints 1000 apart with a minimum of 200 leave the middle 600 to sample from.
				p1 = p1.TranslateToward(p2, Rules.MinTradeShipSpawnDistFromEndpoints);
				p2 = p2.TranslateToward(p1, Rules.MinTradeShipSpawnDistFromEndpoints);
				Vector2 result;
				// Rejection sampling with no attempt limit: points are drawn until one is found
				// that the AI would not avoid for this ship's doodad tags and buffer.
				do
				{
					result = Rand.PointBetween(p1, p2);
				} while (Sim.ShouldAIAvoidLocation(result, tsr.AvoidableDoodadTags, tsr.AvoidableDoodadBuffer));
				return result;
			}
		}


		/// <param name="comingFrom">
		/// If set, that ship is never returned.
		/// </param>
		public MetaShip? PickNextTradeDestination(MetaShip? comingFrom)
		{
			using (TempList<MetaShip> endpoints = TempList<MetaShip>.Alloc())
			{
				foreach (var sim in SpaceStation.GetStations(Sim, significantOnly: true))
				{
					MetaShip ms = sim.MetaShip;
					// When comingFrom is null every endpoint is eligible; otherwise only that ship
					// is excluded.
					if (comingFrom == null || ms != comingFrom.Value)
						endpoints.Add(sim.MetaShip);
				}
				foreach (MetaFtlGate sim in FtlGate.GetGates(Sim))
				{
					MetaShip ms = sim.MetaShip;
					if (comingFrom == null || ms != comingFrom.Value)
						endpoints.Add(sim.MetaShip);
				}
				// Null when no endpoint other than comingFrom exists.
				return endpoints.Count > 0 ? Rand.SelectElement(endpoints) : (MetaShip?)null;
			}
		}

		/// <summary>
		/// Order matters: a gate is valid even if not significant, while a station must also be
		/// significant.
		/// </summary>
		public bool IsValidTradeDestination(MetaShip ship)
		{
			if (!ship.ExistsInSim(Sim))
				return false;
			if (MetaFtlGate.GetGate(ship) != null)
				return true;
			if (!ship.IsSignificant)
				return false;
			if (MetaSpaceStation.GetStation(ship, true) != null)
				return true;
			return false;
		}

		public void DoInstantResourceTrade(MetaShip sourceShip, MetaShip sinkShip)
		{
			// Signed amounts per resource; positive moves units from source to sink, negative from
			// sink to source.
			TempDictionary<ID<ResourceRules>, int> tradeDeltas = TempDictionary<ID<ResourceRules>, int>.Alloc();
			GetDesiredTradeDeltas(sourceShip, sinkShip, tradeDeltas);
			foreach (var tsr in Rules.StationResourceTradeDeltas)
			{
				int delta = tradeDeltas.GetCount(tsr.ResourceType);
				// A zero delta moves nothing.
				if(delta > 0)
				{
					int removed = sourceShip.RemoveResources(tsr.ResourceType, delta);
					int added = sinkShip.AddResources(tsr.ResourceType, delta);
				}
				else if(delta < 0)
				{
					int removed = sinkShip.RemoveResources(tsr.ResourceType, -delta);
					int added = sourceShip.AddResources(tsr.ResourceType, -delta);
				}
			}
		}

		public void DoInstantCrewTrade(MetaShip sourceShip, MetaShip sinkShip, float transferableCrewFraction)
		{
			// Keeps the non-transferable share of the source's capacity aboard. For example,
			// capacity 10 and fraction 0.3 retain ceil(7) = 7; with 9 crew, min(2, sink's free
			// room) move. If crew is below the retained count the result clamps to 0.
			int retainCrewCount = (int)Mathx.Ceiling(sourceShip.CrewCapacity * (1f - transferableCrewFraction));
			int oldCrewCount = sourceShip.CrewCount;
			int transferCrewCount = Mathx.Max(Mathx.Min(oldCrewCount - retainCrewCount, sinkShip.RemainingCrewCapacity), 0);
			using (TempQueue<CrewSoul> crewSouls = TempQueue<CrewSoul>.Alloc())
			{
				// Removed souls are queued and handed to the sink in that order.
				int removed = sourceShip.RemoveCrew(transferCrewCount, crewSouls);
				int added = sinkShip.AddCrew(crewSouls);
			}
		}

		/// <param name="tradeDeltas">
		/// Positive integers mean this many units must be added to the ship, negative integers mean this many units must be removed from it.
		/// </param>
		public void GetDesiredTradeDeltas(MetaShip sourceShip, MetaShip sinkShip, Dictionary<ID<ResourceRules>, int> tradeDeltas)
		{
			// Collects the source's trade resources and capacities, then defers to the overload
			// that does the same for the sink.
			using (TempDictionary<ID<ResourceRules>, int> sourceShipResources = TempDictionary<ID<ResourceRules>, int>.Alloc())
			using (TempDictionary<ID<ResourceRules>, int> sourceShipCapacities = TempDictionary<ID<ResourceRules>, int>.Alloc())
			{
				sourceShip.GetTotalTradeResources(Rules, sourceShipResources, sourceShipCapacities);
				GetDesiredTradeDeltas(sourceShipResources, sourceShipCapacities, sinkShip, tradeDeltas);
			}
		}

		/// <param name="tradeDeltas">
		/// Positive integers mean this many units must be added to the ship, negative integers mean this many units must be removed from it.
		/// </param>
		public void GetDesiredTradeDeltas(Dictionary<ID<ResourceRules>, int> sourceShipResources, Dictionary<ID<ResourceRules>, int> sourceShipCapacities, MetaShip sinkShip, Dictionary<ID<ResourceRules>, int> tradeDeltas)
		{
			using (TempDictionary<ID<ResourceRules>, int> sinkShipResources = TempDictionary<ID<ResourceRules>, int>.Alloc())
			using (TempDictionary<ID<ResourceRules>, int> sinkShipCapacities = TempDictionary<ID<ResourceRules>, int>.Alloc())
			{
				sinkShip.GetTotalTradeResources(Rules, sinkShipResources, sinkShipCapacities);
				GetDesiredTradeDeltas(sourceShipResources, sourceShipCapacities, sinkShipResources, sinkShipCapacities, tradeDeltas);
			}
		}

		/// <param name="sourceShipCapacities">Uses the default resource ID for untyped tiles.</param>
		/// <param name="sinkShipResources">Positive integers mean this many resources are in the ship.</param>
		/// <param name="tradeDeltas">
		/// Positive integers mean this many units must be added to the ship. Negative integers mean this many units must be removed from it.
		/// </param>
		public void GetDesiredTradeDeltas(
			Dictionary<ID<ResourceRules>, int> sourceShipResources, Dictionary<ID<ResourceRules>, int> sourceShipCapacities,
			Dictionary<ID<ResourceRules>, int> sinkShipResources, Dictionary<ID<ResourceRules>, int> sinkShipCapacities,
			Dictionary<ID<ResourceRules>, int> tradeDeltas)
		{
			if (sourceShipResources == null)
				throw new ArgumentNullException(nameof(sourceShipResources));
			if (sourceShipCapacities == null)
				throw new ArgumentNullException(nameof(sourceShipCapacities));
			if (sinkShipResources == null)
				throw new ArgumentNullException(nameof(sinkShipResources));
			if (sinkShipCapacities == null)
				throw new ArgumentNullException(nameof(sinkShipCapacities));
			if (tradeDeltas == null)
				throw new ArgumentNullException(nameof(tradeDeltas));

			// The default ID key holds each side's untyped tile count. These budgets are shared
			// across every resource in the loop, so earlier entries in StationResourceTradeDeltas
			// claim tiles first.
			int sourceShipUntypedTiles = sourceShipCapacities.GetCount(default);
			int sinkShipUntypedTiles = sinkShipCapacities.GetCount(default);

			foreach (var tsr in Rules.StationResourceTradeDeltas)
			{
				int sinkCapacity = sinkShipCapacities.GetCount(tsr.ResourceType);
				// Target sink amount is drawn by Rand.Int32 between capacity plus DesiredDelta.Min
				// and capacity plus DesiredDelta.Max, each floored at 0; for example, capacity 100
				// with a delta range of -30..-10 gives 70..90.
				int desiredSinkAmount = Rand.Int32(Mathx.Max(sinkCapacity + tsr.DesiredDelta.Min, 0), Mathx.Max(sinkCapacity + tsr.DesiredDelta.Max, 0));
				// Positive means the sink wants more from the source; negative means the sink
				// holds surplus that flows back to the source.
				int sinkShipAmountDifference = desiredSinkAmount - sinkShipResources.GetCount(tsr.ResourceType);
				if (sinkShipAmountDifference > 0)
				{
					// The source supplies, limited by the source's stock and by the sink's typed
					// room plus its untyped tiles.
					int removed = GetRemainingAmountToTrade(
						tsr.ResourceType,
						sinkShipAmountDifference,
						sourceShipResources.GetCount(tsr.ResourceType),
						sinkShipResources.GetCount(tsr.ResourceType), sinkCapacity, ref sinkShipUntypedTiles);
					// Dictionary.Add throws on an existing key, so a resource already present in
					// tradeDeltas raises an exception.
					if (removed != 0)
						tradeDeltas.Add(tsr.ResourceType, removed);
				}
				else if (sinkShipAmountDifference < 0)
				{
					// Roles swap: the sink supplies and the source receives, using the source's
					// capacity and untyped tiles. The result is negated to mark the direction.
					int removed = GetRemainingAmountToTrade(
						tsr.ResourceType,
						-sinkShipAmountDifference,
						sinkShipResources.GetCount(tsr.ResourceType),
						sourceShipResources.GetCount(tsr.ResourceType),
						sourceShipCapacities.GetCount(tsr.ResourceType), ref sourceShipUntypedTiles);
					if (removed != 0)
						tradeDeltas.Add(tsr.ResourceType, -removed);
				}
			}
		}

		/// <summary>
		/// Clamps the amount to the supplier's stock, then to the receiver's free typed room, and
		/// lets the overflow spill into untyped tiles one stack per tile. For example, amount 50
		/// with stock 40 gives 40; capacity 30 holding 25 leaves 5 free, so 35 overflows; stack 20
		/// needs 2 tiles, but with 1 tile left 20 more fit, giving a result of 25 and 0 tiles left.
		/// </summary>
		internal static int GetRemainingAmountToTrade(
			ID<ResourceRules> resourceType, int amount,
			int sourceResources, int sinkResources, int sinkCapacity, ref int sinkUntypedTiles)
		{
			amount = Mathx.Min(amount, sourceResources);

			int defaultStorageCapacity = Mathx.Max(sinkCapacity - sinkResources, 0);
			int requiredDefaultStorage = Mathx.Max(amount - defaultStorageCapacity, 0);
			amount -= requiredDefaultStorage;
			if (requiredDefaultStorage > 0)
			{
				int maxStackSize = resourceType.GetResourceRules().MaxStackSize;
				// Ceiling division, so a partial stack still takes a whole tile.
				int tilesRequired = (requiredDefaultStorage + maxStackSize - 1) / maxStackSize;
				int tilesToUse = Mathx.Min(tilesRequired, sinkUntypedTiles);
				int extraStorage = tilesToUse * maxStackSize;
				// Min keeps a partly used last tile from counting more than the overflow.
				amount += Mathx.Min(requiredDefaultStorage, extraStorage);
				// Tiles are consumed through the ref parameter, so the caller's budget shrinks for
				// later resources.
				sinkUntypedTiles -= tilesToUse;
			}

			return amount;
		}


		#region ======== private methods ========

		/// <summary>
		/// Counts the trade ships that have a trade in progress with the given station as destination.
		/// </summary>
		public int CountTradeShipsAtStation(ObjectID stationID)
		{
			int count = 0;
			foreach (ObjectID shipID in _tradeShips)
			{
				// IDs that do not resolve to a physical Ship with AI add nothing. Each matching
				// trade module on a ship adds one.
				if (Sim.Ships[shipID] is Ship ship && ship.AI is not null)
				{
					foreach (AITradeShipModule tradeRoutesModule in ship.AI.StrategyModules.OfType<AITradeShipModule>())
					{
						if (tradeRoutesModule.TradeInProgress && tradeRoutesModule.DestinationID == stationID)
						{
							count++;
						}
					}
				}
			}

			return count;
		}

		protected override void FixedUpdate(FixedUpdater fixedUpdater, SceneRoot root)
		{
			// Pruning runs before the cap check, so a slot freed this tick counts at once. IDs are
			// dropped when the ship no longer exists or its PlayerIndex is -3.
			_tradeShips.RemoveAll(delegate(ObjectID shipID)
			{
				MetaShip? ship = MetaShip.GetInSim(Sim, shipID);
				return ship == null || ship.Value.PlayerIndex == -3;
			});
			// At the cap the timer pauses, so when a slot frees up the leftover countdown resumes.
			if (_tradeShips.Count < GetMaxTradeShips())
			{
				_untilNextSpawn -= fixedUpdater.Interval;
				if (_untilNextSpawn <= (Time)0f)
				{
					SpawnTradeShip();
					// The interval is redrawn even if SpawnTradeShip returned early for lack of
					// gates.
					_untilNextSpawn = Rand.Time(Rules.TradeShipSpawnInterval);
				}
			}
		}


		/// <summary>
		/// Spawns at a random gate.
		/// </summary>
		void SpawnTradeShip()
		{
			ID<TradeShipRules> trSpawnID = PickRandomTradeShip();
			// Only gates serve as spawn points here; stations are not used.
			using (TempList<MetaFtlGate> gates = TempList<MetaFtlGate>.Alloc(FtlGate.GetGates(Sim)))
			{
				if (gates.Count == 0)
					return;
				MetaFtlGate gate = Rand.SelectElement(gates);
				StasisFtlGate? stasisGate = gate.StasisGate;
				if (stasisGate != null)
				{
					SpawnStasisTradeShip(trSpawnID, stasisGate);
				}
				else
				{
					SpawnPhysicalTradeShip(trSpawnID, gate.Gate);
				}
			}
		}


		void SpawnStasisTradeShip(ID<TradeShipRules> id, StasisFtlGate gate)
		{
			// Arrives facing opposite to the gate spawner's direction.
			Direction dir = gate.StasisSpawner.Direction + Angle.OneEighty;
			Vector2 loc = Sim.GetFtlJumpInLocation(Circle.Zero, gate, dir);
			// The destination excludes the arrival gate and may be null.
			MetaShip? dest = PickNextTradeDestination(gate.StasisSpawner);
			SpawnStasisTradeShip(id, loc, dir, dest);
		}

		void SpawnStasisTradeShip(ID<TradeShipRules> id, Vector2 loc, Direction dir, MetaShip? dest)
		{
			var tsr = base.Rules.TradeShips[id];
			var fr = GameApp.Rules.GetFactionRules(tsr.Faction);

			// The ship belongs to the faction's civilian player and gets its own seed drawn from
			// Rand.
			StasisTradeShip sts = new StasisTradeShip(Sim, id, loc, dir, fr.CivilianPlayerIndex, dest, rngSeed: Rand.UInt64());

			// Note: PopulateStasisTradeShipResources also populates the crew capacity, which is important for calculating the trade amount.
			using (TempFastRand rand = TempFastRand.Alloc(Rand.UInt64()))
			{ 
				// Resources and crew are filled before the spawner is registered, and its reserved
				// ID is then recorded for the cap.
				PopulateStasisTradeShipResources(sts, tsr, rand);

				Sim.Stasis.AddStasisSpawner(sts);

				_tradeShips.Add(sts.ReservedObjectID);
			}
		}

		/// <summary>
		/// The method is async void, so callers do not wait for it. The ship enters _tradeShips
		/// only after the delay, and until then the cap check in FixedUpdate does not count it.
		/// </summary>
		async void SpawnPhysicalTradeShip(ID<TradeShipRules> id, FtlGate gate)
		{
			TradeShipRules tsr = base.Rules.TradeShips[id];
			var fr = GameApp.Rules.GetFactionRules(tsr.Faction);
			// The seed is drawn on the calling thread before the worker starts, so Rand is only
			// used there.
			ulong shipSeed = Rand.UInt64();
			Task<Ship> shipGenTask = Task.Run(delegate
			{
				Ship ship = tsr.ShipFile.LoadFullShip(fr.CivilianPlayerIndex, randSeed: shipSeed);
				ship.AI = new ShipAI(GameApp.Rules.ShipAIs[tsr.AI]);
				return ship;
			});
			// Saving is blocked while the ship is pending; the finally block releases it even if
			// the wait throws. Game may be null.
			var gsu = Game?.BlockGameSaving();
			try
			{
				await Sim.UntilLogicalTimeElapsed(tsr.MultiThreadedSpawnDelay);
			}
			finally
			{
				gsu?.Dispose();
			}
			
			// Result blocks if generation has not finished by the end of the logical delay.
			Ship tradeShip = shipGenTask.Result;
			Direction dir = gate.Ship.DetRotation + gate.Ship.FlightDirection + Angle.OneEighty;
			// Subtracts the ship's own flight direction so that it flies along dir rather than
			// merely being rotated to dir.
			tradeShip.WorldRotation = dir - (Angle)tradeShip.FlightDirection;
			tradeShip.WorldCenter = Sim.GetFtlJumpInLocation(tradeShip, gate, dir);
			Sim.Ships.Add(tradeShip);

			using (TempFastRand rand = TempFastRand.Alloc(Rand.UInt64()))
			{
				PopulateTradeShipResources(tradeShip, tsr, rand);
				MetaShip? dest = PickNextTradeDestination(gate.Ship);
				if (tradeShip.AI is not null)
				{
					foreach (var tradeRoutesModule in tradeShip.AI.StrategyModules.OfType<AITradeShipModule>())
					{
						// Every trade module gets the same destination, or null if none was found.
						tradeRoutesModule.DestinationID = dest?.UniqueID;
					}
				}
				// Pairs the physical ship with a StasisTradeShip that shares its UniqueID and
				// attaches it as a StasisHandler component.
				var stasisShip = new StasisTradeShip(Sim, id, tradeShip.DetWorldCenter, tradeShip.DetWorldFlightDirection, tradeShip.Metadata.PlayerIndex, dest, rngSeed: 0);
				stasisShip.ReservedObjectID = tradeShip.UniqueID;
				tradeShip.AddSpecialComponent(new StasisShipSpawner.StasisHandler(stasisShip));
				_tradeShips.Add(tradeShip.UniqueID);
				tradeShip.Renderer.AnimateFtlJumpIn(dir, gate.Ship);
			}
		}

		/// <summary>
		/// Rolls one tile's (amount, type). A tile with a preferred type uses the first carried
		/// entry of that type. Otherwise the tile is empty with probability EmptyTileChance, or
		/// else gets a weighted pick from ResourcesCarried. No match, or a default type, yields an
		/// empty tile.
		/// </summary>
		private static (int, ID<ResourceRules>) GetTileSpawnResources(ID<ResourceRules>? resourceType, TradeShipRules tsr, Rand rand)
		{
			TradeShipResourceRules? o;
			if(resourceType != null)
			{
				var rt = resourceType.Value;
				o = tsr.ResourcesCarried.Select(wo => wo.Object).FirstOrDefault(o => o.ResourceType == rt);
			}
			else
			{
				if(rand.Single() < tsr.EmptyTileChance)
				{
					o = null;
				}
				else
				{
					o = tsr.ResourcesCarried.PickRandom(rand).Object;
				}
			}

			if(o == null || o.ResourceType == default)
			{
				return (0, default);
			}
			ResourceRules rr = o.ResourceType.GetResourceRules();
			// Quantities are fractions of a stack; Min 0.25 and Max 0.5 with stack 40 give 10..20.
			// Ceiling and floor keep the result inside that fraction range.
			int minTileResources = (int)Mathx.Ceiling(o.RandomQuantity.Min * rr.MaxStackSize);
			int maxTileResources = (int)Mathx.Floor(o.RandomQuantity.Max * rr.MaxStackSize);
			int resourceAmount = rand.Int32(minTileResources, maxTileResources);
			return (resourceAmount, o.ResourceType);
		}

		private static void PopulateTradeShipResources(Ship ship, TradeShipRules tsr, Rand rand)
		{
			// Every tile of every flex grid on the ship is overwritten.
			foreach(var rg in FlexResourceGrid.GetAllOnShip(ship))
			{
				foreach(var t in rg)
				{
					var tileSpawnResources = GetTileSpawnResources(t.PreferredResourceType.Confirmed, tsr, rand);
					int resourceAmount = tileSpawnResources.Item1;
					ID<ResourceRules> resourceType = tileSpawnResources.Item2;
					t.SetResources(resourceAmount, resourceType);
				}
			}
		}

		private static void PopulateStasisTradeShipResources (StasisTradeShip sts, TradeShipRules tsr, Rand rand)
		{
			// A fresh memory replaces any previous contents.
			sts.ResourcesMemory = new StoredResourcesMemory ();
			foreach (var rs in tsr.StorageCapacities.RegularStorages)
			{
				var l = rs.Item1;
				var c = rs.Item2;
				var res = rs.Item3;
				var count = rs.Item4;
				sts.ResourcesMemory.SetRegularStorage(l, c, res, count, count);
			}
			foreach (var tg in tsr.StorageCapacities.TypedResourceGridCells)
			{
				var l = tg.Item1;
				var res = tg.Item2;
				int maxCount = res.GetResourceRules().MaxStackSize;
				// Typed grid cells start full, at one whole stack each.
				sts.ResourcesMemory.SetTypedGridCell(l, res, maxCount);
			}
			foreach (var fg in tsr.StorageCapacities.FlexResourceGridCells)
			{
				var l = fg.Item1;
				var res = fg.Item2;
				// Flex cells use the same tile roll as physical ships.
				var (count, type) = GetTileSpawnResources(res, tsr, rand);
				sts.ResourcesMemory.SetFlexGridCell(l, type, count);
			}
			// Capacity is set before crew are added.
			sts.ResourcesMemory.CrewCapacity = sts.Rules.StorageCapacities.Crew;

			// The sequence is lazy and endless, so AddCrew consumes only the values it enumerates.
			IEnumerable<uint> GenerateRandomValues()
			{
				while (true)
				{
					yield return rand.UInt32();
				}
			}

			sts.ResourcesMemory.AddCrew(GenerateRandomValues());
		}

		ID<TradeShipRules> PickRandomTradeShip()
		{
			ID<FactionRules> faction = PickRandomFaction();
			int tier = Rand.Int32(SimMode.MapNodeData.TierRange ?? new Range<int>(1));

			FloatRouletteWheel<ID<TradeShipRules>> wheel = new();
			// Sorting by key gives the wheel a stable order regardless of dictionary enumeration,
			// so picks stay reproducible from the seed.
			foreach ((ID<TradeShipRules> tsrID, TradeShipRules tsr) in base.Rules.TradeShips.OrderBy(kvp => kvp.Key))
			{
				// Candidates need positive weight, the chosen faction, and a tier range that
				// includes the rolled tier.
				if(tsr.RandomWeight > 0 && tsr.Faction == faction && tier >= tsr.TierRange.Min && tier <= tsr.TierRange.Max)
				{
					wheel.Add(tsrID, tsr.RandomWeight);
				}
			}
			return wheel.PickRandom(Rand).Object;
		}

		ID<FactionRules> PickRandomFaction()
		{
			FloatRouletteWheel<ID<FactionRules>> wheel = new();
			foreach (var faction in GameApp.Rules.Factions)
			{
				// Factions are weighted by their strength on this map node; non-positive strength
				// excludes them.
				float strength = Sim.MapNode.GetFactionStrength(faction.ID);
				if (strength > 0)
				{
					wheel.Add(faction.ID, strength);
				}
			}
			return wheel.PickRandom(Rand).Object;
		}

		int GetMaxTradeShips()
		{
			// For example, 3 gates plus 2 significant stations give 5, and 0.5 per endpoint gives
			// ceil(2.5) = 3. Fewer than two endpoints return 0, since a route needs two distinct
			// ends.
			int endpointCount = FtlGate.GetGateCount(Sim) + SpaceStation.GetStationCount(Sim, true);
			if (endpointCount < 2)
				return 0;
			return (int)Mathx.Ceiling(endpointCount * Rules.MaxTradeShipsPerEndpoint);
		}

		#endregion
	}
}
