/*
 * Describes one kind of trade ship: its builtin ship, faction, tier range, AI, spawn weight and
 * timing values. The constructor reads these fields and fills a weighted roulette wheel of the
 * resources the ship carries. BeginLoadTradeMetrics must run before StorageCapacities is read. It
 * starts a background task that loads the full ship once and measures its resource storage.
 */
using System;
using Garvetix.Data;
using Garvetix.Factions;
using Garvetix.Game;
using Garvetix.Generators.Simulation;
using Garvetix.Ships;
using Garvetix.Simulation.Stasis;
using Halfling;
using Halfling.PortableHashing;
using Halfling.Random;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using System.Collections.Generic;
using System.Threading.Tasks;
using Garvetix.Ships.AI;

namespace Garvetix.Modes.Career.TradeRoutes
{
	[ReflectiveSerialization(Explicit = true)]
	[ReflectivePortableHashing(Explicit = true)]
	class TradeShipRules
	{
		[Serialize, PortableHash]
		public ID<BuiltinShipRules> ShipID;
		[Serialize, PortableHash]
		public ID<FactionRules> Faction;
		[Serialize, PortableHash]
		public Range<int> TierRange;
		[Serialize, PortableHash]
		public ID<ShipAIRules> AI;
		[Serialize, PortableHash]
		public float RandomWeight;
		[Serialize, PortableHash]
		public Time MultiThreadedSpawnDelay;
		[Serialize, PortableHash]
		public float StasisSpeed;
		[Serialize, PortableHash]
		public Time StasisTradeTime;

		[Serialize(Optional = true), PortableHash]
		public HashSet<ID<SimObjectSpawner>> AvoidableDoodadTags;
		[Serialize(Optional = true), PortableHash]
		public float AvoidableDoodadBuffer;
		[Serialize, PortableHash]
		public float EmptyTileChance;
		[Serialize, PortableHash]
		public float TransferableCrew;

		public ShipFile ShipFile
		{
			// The ship is looked up in the rules again on each access, so ShipID must be a key in
			// BuiltinShips.
			get { return GameApp.Rules.BuiltinShips[ShipID].File; }
		}

		private Task<ResourceStorageCapacities> _storageCapacities;
		public ResourceStorageCapacities StorageCapacities
		{
			// Result blocks until the load task finishes. If the task failed, its exception is
			// rethrown here, wrapped in an AggregateException.
			get => _storageCapacities?.Result ?? throw new InvalidOperationException("Attempting to retrieve trade ship storage capacities before beginning to load them.");
		}

		public readonly FloatRouletteWheel<TradeShipResourceRules>
			ResourcesCarried = new FloatRouletteWheel<TradeShipResourceRules>();

		[GenericConstructor]
		protected TradeShipRules(GenericSerialReader reader, ProgressTracker pt)
		{
			reader.ReflectiveRead(this, false, pt);

			// "ResourcesCarried" must be present in the data, because it is not read as optional.
			foreach(var r in reader.ReadFromPath<TradeShipResourceRules[]>("ResourcesCarried"))
				ResourcesCarried.Add(r, r.RandomWeight);
		}

		public void BeginLoadTradeMetrics()
		{
			// Only the first call starts a task. Later calls keep the task that already exists.
			_storageCapacities ??= Task.Run(() =>
			{
				// The loaded ship is disposed once the capacities have been built from it.
				using var ship = GameApp.Rules.BuiltinShips[ShipID].File.LoadFullShip();
				return new ResourceStorageCapacities(ship);
			});
		}
	}
}
