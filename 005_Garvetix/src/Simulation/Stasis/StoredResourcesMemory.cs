using System;
using System.Collections.Generic;
using System.Linq;
using Garvetix.Crew;
using Garvetix.Data;
using Garvetix.Resources;
using Garvetix.Ships;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Resources;
using Halfling;
using Halfling.Geometry;
using Halfling.Pooling;
using Halfling.Serialization;

namespace Garvetix.Simulation.Stasis
{
	/// <summary>
	/// Represents the state of all stasis-capable, "stored" resources on a ship as well as its crew.
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	internal class StoredResourcesMemory
	{
		// Mapping of (1) the location of a resource-storing part on a ship and (2) the ID of the PartComponent type that
		// stores resources into their "stored" resource type
		[Serialize(Optional = true)]
		private SortedDictionary<(IntVector2 Location, ID<PartComponentRules> ComponentID),
			(ID<ResourceRules> ResourceType, int ResourceAmount, int Capacity)> _storedRegularResources;

		/// <summary>
		/// Maps the ship cells of typed resource grid tiles to the resource type there, plus a count.
		/// </summary>
		[Serialize(Optional = true)]
		private SortedDictionary<IntVector2, (ID<ResourceRules> ResourceType, int Resources)>
			_storedTypedGridResources;

		[Serialize(Optional = true)]
		private SortedDictionary<IntVector2, (ID<ResourceRules>? ResourceType, int Resources)>
			_storedFlexGridResources;

		// Appearance seeds of the stored crew
		[Serialize(Optional = true)]
		private List<uint> _crewSeeds;

		/// <summary>
		/// Gets the number of crew that are currently stored.
		/// </summary>
		public int CrewCount { get { return _crewSeeds?.Count ?? 0; } }

		/// <summary>
		/// Gets or sets the maximum number of crew that are allowed to be stored.
		/// </summary>
		public int CrewCapacity { get; set; }

		/// <summary>
		/// Constructor for deserialization.
		/// </summary>
		public StoredResourcesMemory()
		{
		}

		/// <summary>
		/// Creates a new instance and saves <paramref name="ship"/>'s state to it.
		/// </summary>
		/// <param name="ship">Ship to copy the state from.</param>
		/// <param name="onlyStackable">If <see langword="true"/>, stockpiles for non-stackable resources won't be saved.</param>
		public StoredResourcesMemory(Ship ship, bool onlyStackable)
		{
			// Each collection stays null until something is saved into it, so a ship without that
			// kind of storage leaves the field null and every reader checks for null first.
			if (ship == null)
				throw new ArgumentNullException("ship");

			// Save regular resources
			foreach (var stackpile in BaseResourceStorage.GetAllSuppliersOnShip(ship).OfType<ResourceStorage>())
			{
				// With onlyStackable set, stockpiles of non-stackable resources are skipped and
				// never come back on restore.
				if (!onlyStackable || stackpile.ResourceTypeRules.IsStackable)
				{
					if (_storedRegularResources == null)
						_storedRegularResources = new SortedDictionary<(IntVector2 Location, ID<PartComponentRules> ComponentID), (ID<ResourceRules> ResourceType, int ResourceAmount, int Capacity)>();
					var key = (stackpile.Part.Location, stackpile.Rules.ID);
					// Add throws if two stockpiles share the same part location and component ID,
					// so each pair must be unique on the ship.
					_storedRegularResources.Add(key, (stackpile.ResourceType, stackpile.Resources, stackpile.MaxResources));
				}
			}

			// Save typed grid resources
			foreach (var grid in TypedResourceGrid.GetAllOnShip(ship))
			{
				if (_storedTypedGridResources == null)
					_storedTypedGridResources = new SortedDictionary<IntVector2, (ID<ResourceRules> ResourceType, int Resources)>();
				foreach (var tile in grid)
				{
					// Add throws if two typed grids report the same ship cell.
					_storedTypedGridResources.Add(tile.ShipCell, (grid.ResourceType, tile.Resources));
				}
			}

			// Save flex grid resources
			foreach (var grid in FlexResourceGrid.GetAllOnShip(ship))
			{
				if (_storedFlexGridResources == null)
					_storedFlexGridResources = new SortedDictionary<IntVector2, (ID<ResourceRules>? ResourceType, int Resources)>();
				foreach (var tile in grid)
				{
					_storedFlexGridResources.Add(tile.ShipCell, (tile.ResourceType, tile.Resources));
				}
			}

			// Save crew seeds
			if (ship.Crew.Assigned.Count > 0)
			{
				// The list is only created when crew are assigned, so a crewless ship keeps
				// _crewSeeds null and CrewCount reads 0.
				_crewSeeds = new List<uint>();
				foreach (var crew in ship.Crew.Assigned)
				{
					_crewSeeds.Add(crew.AppearanceSeed);
				}
			}

			// Capacity is taken from the ship at save time and is what later limits AddCrew.
			CrewCapacity = ship.Crew.TotalCrewCapacity;
		}

		/// <summary>
		/// Restores the saved resources to <paramref name="ship"/>.
		/// </summary>
		/// <param name="ship">Ship to restore the resources to.</param>
		public void RestoreResources(Ship ship)
		{
			if (ship == null)
				throw new ArgumentNullException("ship");

			// Restore regular resources
			if (_storedRegularResources != null)
			{
				foreach (var sup in BaseResourceStorage.GetAllSuppliersOnShip(ship))
				{
					// Typed grids also show up as suppliers, but they are skipped here because the
					// typed-grid pass below restores them tile by tile.
					if (!(sup is TypedResourceGrid))
					{
						var key = (sup.Part.Location, sup.Rules.ID);
						if (_storedRegularResources.TryGetValue(key, out var tuple))
							sup.Resources = tuple.ResourceAmount;
					}
				}
			}

			// Restore typed grid resources
			if (_storedTypedGridResources != null)
			{
				foreach (TypedResourceGrid grid in TypedResourceGrid.GetAllOnShip(ship))
				{
					foreach (var tileRef in grid)
					{
						if (_storedTypedGridResources.TryGetValue(tileRef.ShipCell, out var tuple))
						{
							// A saved amount is only written back when the grid at that cell still
							// holds the same resource type, so a cell whose grid changed type
							// keeps its current contents.
							if (grid.ResourceType == tuple.ResourceType)
								tileRef.Resources = tuple.Resources;
						}
					}
				}
			}

			// Restore flex grid resources
			if (_storedFlexGridResources != null)
			{
				foreach(var grid in FlexResourceGrid.GetAllOnShip(ship))
				{
					foreach(var tileRef in grid)
					{
						if(_storedFlexGridResources.TryGetValue(tileRef.ShipCell, out var tuple))
						{
							// A null saved type becomes the default ID, which is how an empty flex
							// cell is written back.
							tileRef.SetResources(tuple.Resources, tuple.ResourceType.GetValueOrDefault());
						}
					}
				}
			}

			// Restore crew
			if (_crewSeeds != null)
			{
				// Only as many crew as the ship has free room for are created; with 3 free slots
				// and 5 seeds, the first 3 seeds are used. The seed list itself is not shortened.
				int remainingCapacity = ship.Crew.RemainingCrewCapacity;
				using (TempQueue<CrewSoul> souls = TempQueue<CrewSoul>.Alloc())
				{
					for (int i = 0; i < remainingCapacity && i < _crewSeeds.Count; ++i)
					{
						souls.Enqueue(new CrewSoul(null, _crewSeeds[i], 0, -1));
					}
					ship.Crew.CreateCrewsAtRandomParts(souls.Count, souls);
				}
			}
		}

		/// <summary>
		/// Sets the amount of regular resources stored by part <paramref name="part"/>, component <paramref name="componentID"/>.
		/// </summary>
		/// <param name="part">Part to set the resources for.</param>
		/// <param name="componentID">ID of the resource storing <see cref="PartComponentRules"/> type.</param>
		/// <param name="resourceType">Type of resource in storage.</param>
		/// <param name="amount">Amount of resources in storage.</param>
		/// <param name="capacity">Maximum capacity of the resource store.</param>
		public void SetRegularStorage(IntVector2 part, ID<PartComponentRules> componentID, ID<ResourceRules> resourceType, int amount, int capacity)
		{
			if (_storedRegularResources == null)
				_storedRegularResources = new SortedDictionary<(IntVector2 Location, ID<PartComponentRules> ComponentID), (ID<ResourceRules> ResourceType, int ResourceAmount, int Capacity)>();
			_storedRegularResources[(part, componentID)] = (resourceType, amount, capacity);
		}

		/// <summary>
		/// Sets the type and amount of resource in a stored typed grid cell.
		/// </summary>
		/// <param name="cell">Ship cell of the tile.</param>
		/// <param name="resourceType">Resource type.</param>
		/// <param name="amount">Amount of resources.</param>
		public void SetTypedGridCell(IntVector2 cell, ID<ResourceRules> resourceType, int amount)
		{
			if (_storedTypedGridResources == null)
				_storedTypedGridResources = new SortedDictionary<IntVector2, (ID<ResourceRules> ResourceType, int Resources)>();
			_storedTypedGridResources[cell] = (resourceType, amount);
		}

		/// <summary>
		/// Sets the type and amount of resource in a stored flex grid cell.
		/// </summary>
		/// <param name="cell">Ship cell of the tile.</param>
		/// <param name="resourceType">Resource type.</param>
		/// <param name="amount">Amount of resources.</param>
		public void SetFlexGridCell(IntVector2 cell, ID<ResourceRules> resourceType, int amount)
		{
			if (_storedFlexGridResources == null)
				_storedFlexGridResources = new SortedDictionary<IntVector2, (ID<ResourceRules>? ResourceType, int Resources)>();
			// The default ID is stored as null so that an empty flex cell always looks the same;
			// AddResources' second pass and GetTotalResources both test HasValue.
			_storedFlexGridResources[cell] = (resourceType == default(ID<ResourceRules>) ? null : resourceType, amount);
		}

		/// <summary>
		/// Adds resources of a specific type to this memory. Takes free space into account, but does not spill onto other ships.
		/// </summary>
		/// <param name="resourceType">Resource type to add.</param>
		/// <param name="amount">Amount to add.</param>
		/// <returns>Amount of resources added.</returns>
		public int AddResources(ID<ResourceRules> resourceType, int amount)
		{
			if (amount < 0)
				throw new ArgumentOutOfRangeException("amount");
			if (amount == 0)
				return 0;

			int origAmount = amount;

			// Add to regular resource containers first
			if (_storedRegularResources != null)
			{
				// The keys are copied first so the dictionary can be written to while the loop
				// walks them.
				using (var keys = TempList<(IntVector2 Location, ID<PartComponentRules> ComponentID)>.Alloc(_storedRegularResources.Keys))
				{
					foreach (var key in keys)
					{
						var (type, res, cap) = _storedRegularResources[key];
						if (type == resourceType && res < cap)
						{
							// Found a store to add to
							int add = Mathx.Min(cap - res, amount);
							int newRes = res + add;
							_storedRegularResources[key] = (type, newRes, cap);
							amount -= add;
							// Once everything fits, the full requested amount is reported as
							// added.
							if (amount <= 0)
								return origAmount;
						}
					}
				}
			}

			// Then fill typed grid cells
			int typedGridMaxTileResource = resourceType.GetResourceRules().MaxStackSize;
			if (_storedTypedGridResources != null)
			{
				using (var keys = TempList<IntVector2>.Alloc(_storedTypedGridResources.Keys))
				{
					foreach (var key in keys)
					{
						var (type, res) = _storedTypedGridResources[key];
						if (type == resourceType && res < typedGridMaxTileResource)
						{
							// Found a store to add to
							int add = Mathx.Min(typedGridMaxTileResource - res, amount);
							int newRes = res + add;
							_storedTypedGridResources[key] = (resourceType, newRes);
							amount -= add;
							if (amount <= 0)
								return origAmount;
						}
					}
				}
			}

			// Same for flex grid cells
			if (_storedFlexGridResources != null)
			{
				using (var keys = TempList<IntVector2>.Alloc(_storedFlexGridResources.Keys))
				{
					// -- First pass, only add if correct resource type is present
					foreach (var key in keys)
					{
						var (type, res) = _storedFlexGridResources[key];
						// Flex cells that already hold this resource are topped up first, so
						// partly filled cells fill before empty ones are claimed.
						if (type == resourceType && res < typedGridMaxTileResource)
						{
							// Found a store to add to
							int add = Mathx.Min(typedGridMaxTileResource - res, amount);
							int newRes = res + add;
							_storedFlexGridResources[key] = (resourceType, newRes);
							amount -= add;
							if (amount <= 0)
								return origAmount;
						}
					}
					// -- Second pass, if none of the correct resource type have room, fill in an empty flex cell
					foreach (var key in keys)
					{
						var (type, res) = _storedFlexGridResources[key];
						// An empty flex cell is claimed for this resource and filled up to one
						// stack. With a MaxStackSize of 10 and 25 still to add, each empty cell
						// gets 10 until less than a stack is left.
						if (!type.HasValue)
						{
							int add = Mathx.Min(typedGridMaxTileResource, amount);
							_storedFlexGridResources[key] = (resourceType, add);
							amount -= add;
							if (amount <= 0)
								return origAmount;
						}
					}
				}
			}

			// Whatever did not fit is not added, so the return value can be less than the
			// requested amount, down to 0 when no store has room.
			return origAmount - amount;
		}

		/// <summary>
		/// Removes resources of a specific type from this memory.
		/// </summary>
		/// <param name="resourceType">Resource type to remove.</param>
		/// <param name="amount">Amount to remove.</param>
		/// <returns>Amount of resources removed.</returns>
		public int RemoveResources(ID<ResourceRules> resourceType, int amount)
		{
			if (amount < 0)
				throw new ArgumentOutOfRangeException("amount");
			if (amount == 0)
				return 0;

			int origAmount = amount;

			// Remove first from flex grid cells, then typed grids, then regular containers
			if (_storedFlexGridResources != null)
			{
				using (var keys = TempList<IntVector2>.Alloc(_storedFlexGridResources.Keys))
				{
					foreach (var key in keys)
					{
						var (type, res) = _storedFlexGridResources[key];
						if (type == resourceType)
						{
							int remove = Mathx.Min(res, amount);
							int newRes = res - remove;
							// A flex cell drained to zero goes back to having no type, so
							// AddResources can claim it for any resource.
							_storedFlexGridResources[key] = (newRes <= 0 ? null : type, newRes);
							amount -= remove;
							if (amount <= 0)
								return origAmount;
						}
					}
				}
			}

			if (_storedTypedGridResources != null)
			{
				using (var keys = TempList<IntVector2>.Alloc(_storedTypedGridResources.Keys))
				{
					foreach (var key in keys)
					{
						var (type, res) = _storedTypedGridResources[key];
						// Cells and containers that are already empty are skipped, which keeps the
						// remove amount positive.
						if (type == resourceType && res > 0)
						{
							int remove = Mathx.Min(res, amount);
							int newRes = res - remove;
							_storedTypedGridResources[key] = (type, newRes);
							amount -= remove;
							if (amount <= 0)
								return origAmount;
						}
					}
				}
			}

			if (_storedRegularResources != null)
			{
				using (var keys = TempList<(IntVector2 Location, ID<PartComponentRules> ComponentID)>.Alloc(_storedRegularResources.Keys))
				{
					foreach (var key in keys)
					{
						var (type, res, cap) = _storedRegularResources[key];
						if (type == resourceType && res > 0)
						{
							int remove = Mathx.Min(res, amount);
							int newRes = res - remove;
							_storedRegularResources[key] = (type, newRes, cap);
							amount -= remove;
							if (amount <= 0)
								return origAmount;
						}
					}
				}
			}

			// When less was stored than requested, only what was found is reported as removed.
			return origAmount - amount;
		}

		/// <summary>
		/// Gets the total resources contained in this memory.
		/// </summary>
		/// <param name="resources">Total amount of resources by resource type. Must be non-<see langword="null"/>, the method will simply add resources to the given dictionary.</param>
		/// <param name="capacities">Total capacities of containers by resource type. Must be non-<see langword="null"/>, the method will simply add resources to the given dictionary.</param>
		public void GetTotalResources(Dictionary<ID<ResourceRules>, int> resources, Dictionary<ID<ResourceRules>, int> capacities)
		{
			if (resources == null)
				throw new ArgumentNullException("resources");
			if (capacities == null)
				throw new ArgumentNullException("capacities");

			if (_storedRegularResources != null)
			{
				foreach(var (type, res, cap) in _storedRegularResources.Values)
				{
					resources.AddCount(type, res);
					capacities.AddCount(type, cap);
				}
			}

			if (_storedTypedGridResources != null)
			{
				foreach (var (type, res) in _storedTypedGridResources.Values)
				{
					// Each typed tile adds one full stack of its resource to the capacity, whether
					// or not it holds anything.
					int maxPer = type.GetResourceRules().MaxStackSize;
					resources.AddCount(type, res);
					capacities.AddCount(type, maxPer);
				}
			}

			if (_storedFlexGridResources != null)
			{
				foreach (var (type, res) in _storedFlexGridResources.Values)
				{
					if (type.HasValue)
					{
						var resType = type.GetValueOrDefault();
						int maxPer = resType.GetResourceRules().MaxStackSize;
						resources.AddCount(resType, res);
						capacities.AddCount(resType, maxPer);
					}
					else
					{
						capacities.AddCount(default(ID<ResourceRules>), 1); // We don't increase any resources, just add a placeholder for the capacity here
					}
				}
			}
		}

		/// <summary>
		/// Adds crew to this memory. Takes free space into account, but does not spill onto other ships.
		/// </summary>
		/// <param name="crewSeeds">Seeds of crew to add.</param>
		/// <returns>Amount of crew added.</returns>
		public int AddCrew(IEnumerable<uint> crewSeeds)
		{
			if (crewSeeds == null)
				throw new ArgumentNullException("crewSeeds");
			// A memory already at or over capacity accepts no crew and leaves the enumeration
			// unread.
			if (CrewCount >= CrewCapacity)
				return 0;

			int crewAdded = 0;
			foreach(var seed in crewSeeds)
			{
				if (_crewSeeds == null)
					_crewSeeds = new List<uint>();
				_crewSeeds.Add(seed);
				++crewAdded;
				// The count is checked after each add, so at most CrewCapacity - CrewCount seeds
				// are taken. If that room is 2, a list of 5 seeds adds 2.
				if (CrewCount >= CrewCapacity)
					break;
			}

			return crewAdded;
		}

		/// <summary>
		/// Removes crew from this memory.
		/// </summary>
		/// <param name="amount">Amount of crew to remove.</param>
		/// <param name="soulCache">If != null, souls for the removed crew are enqueued into this queue.</param>
		/// <returns>Amount of crew removed.</returns>
		public int RemoveCrew(int amount, Queue<CrewSoul> soulCache = null)
		{
			if (_crewSeeds == null)
				return 0;

			// Crew are taken from the end of the list. With 5 seeds and amount 2, startRemove is 3
			// and seeds 3 and 4 are removed. A negative amount makes RemoveRange throw.
			amount = Mathx.Min(amount, _crewSeeds.Count);
			int startRemove = _crewSeeds.Count - amount;
			if(soulCache != null)
			{
				// Souls are queued before the seeds are removed, because the loop reads the very
				// entries that RemoveRange deletes.
				for (int i = startRemove; i < _crewSeeds.Count; ++i)
				{
					soulCache.Enqueue(new CrewSoul(null, _crewSeeds[i], 0, -1));
				}
			}
			_crewSeeds.RemoveRange(startRemove, amount);
			return amount;
		}
	}
}
