/*
 * Keeps every resource nugget of a simulation in several indexes at once and keeps them in step.
 * The indexes are a list with swap-removal positions, an ID map, a list of moving nuggets that is
 * stepped each tick, a circle tree of selection radii used for picking, one tree of deterministic
 * points per resource type used for searching and counting, and render batches keyed by 500-unit
 * grid cell and hiding state. AddNugget and RemoveNugget update all of them together. After that,
 * a nugget reports its own changes through the ISimNuggetManagerMembers callbacks, which move it
 * between batches and trees. The DropNuggets overloads turn a resource quantity into nuggets using
 * the mode's drop chance and the simulation's Rand, and GetExpectedResourceDrop predicts that
 * yield for parts and doors.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Garvetix.Data;
using Garvetix.Ships.Doors;
using Garvetix.Ships.Rendering;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Modes;
using Garvetix.Simulation;
using Garvetix.Ships;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Construction;
using Halfling;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Geometry.Containers2D;
using Halfling.Geometry.Containers;
using Halfling.Pooling;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using Halfling.Graphics;

namespace Garvetix.Resources
{
	/// <summary>
	/// Enumeration and integer indexing follow _nuggets order. Removal moves the last nugget into
	/// the freed slot, so a nugget's position can change whenever another nugget is removed.
	/// </summary>
	class SimNuggetManager : SimComponent, IReadOnlyCollection<Nugget>, Nugget.ISimNuggetManagerMembers
	{
		/// <summary>
		/// World side length of one render batch cell. GetBatchCell floors each coordinate divided
		/// by it, so (1200, -10) falls in cell (2, -1).
		/// </summary>
		private const float BATCH_CELL_SIZE = 500f;
		
		/// <summary>
		/// Both events are raised as the last step of AddNugget and RemoveNugget, after every index
		/// has been updated.
		/// </summary>
		public event EventHandler<Nugget> NuggetAdded, NuggetRemoved;
		
		/// <summary>
		/// Read from GameApp on every access rather than cached.
		/// </summary>
		public NuggetRules Rules => GameApp.Rules.Nuggets;
		
		/// <summary>
		/// Its Children list is kept index-for-index aligned with _nuggets; AddNugget appends to
		/// both and RemoveNugget moves entries in both in lockstep.
		/// </summary>
		private readonly SceneNode _nuggetsParent = new SceneNode("Nuggets Parent");
		private readonly List<Nugget> _nuggets = new List<Nugget>();
		/// <summary>
		/// Only non-static nuggets, which are the only ones Update and FixedUpdate step;
		/// ConvertToStatic and ConvertToDynamic keep this list current when a nugget's mode
		/// changes.
		/// </summary>
		private readonly List<Nugget> _dynamicNuggets = new List<Nugget>();
		/// <summary>
		/// Keyed by UniqueID; Dictionary.Add throws on a duplicate ID, so two nuggets with one ID
		/// cannot both be added.
		/// </summary>
		private readonly Dictionary<ObjectID, Nugget> _nuggetsByID = new Dictionary<ObjectID, Nugget>();
		
		/// <summary>
		/// Render batches, keyed by grid cell and by sight-hiding state.
		/// </summary>
		private readonly Dictionary<(IntVector2, int? hidden), NuggetRenderBatch> _batches = new();
		
		/// <summary>
		/// Each nugget is stored as a circle of its rules' SelectionRadius around its visual
		/// Location, so point and shape queries hit anything within that radius.
		/// </summary>
		private readonly GeoTree<Nugget, Circle> _visualNuggetTree = new GeoTree<Nugget, Circle> { BoundsInflate = 10 };
		/// <summary>
		/// GeoTree entries are removed and found by the key AddGetKey returned, so the key is
		/// remembered per nugget.
		/// </summary>
		private readonly Dictionary<Nugget, int> _visualNuggetTreeKeys = new Dictionary<Nugget, int>();
		
		/// <summary>
		/// One tree per resource type, holding DetWorldLocation points; a tree is created on the
		/// first nugget of its type and stays even after it empties.
		/// </summary>
		private readonly Dictionary<ID<ResourceRules>, GeoTree<Nugget, Vector2>> _detNuggetTreesByType = new Dictionary<ID<ResourceRules>, GeoTree<Nugget, Vector2>>();
		/// <summary>
		/// Keys into the per-type trees, used by RemoveNugget and OnDetLocationChanged.
		/// </summary>
		private readonly Dictionary<Nugget, int> _detNuggetTreeKeys = new Dictionary<Nugget, int>();
		
		public SimNuggetManager(SimRoot sim) : base(sim)
		{
			// Registers itself and the nugget scene parent with the simulation on construction, so
			// no separate setup call is needed.
			UpdateBucket = 4;
			FixedUpdateBucket = 12;
			sim.Components.Add(this);
			sim.Children.Add(_nuggetsParent);
		}
		
		public int Count => _nuggets.Count;
		
		
		/// <summary>
		/// An unknown ID yields null rather than throwing.
		/// </summary>
		public Nugget this[ObjectID id] => _nuggetsByID.TryGetValue(id, out Nugget n) ? n : null;
		public Nugget this[int i] => _nuggets[i];
		
		public void GetIntegrityHash(IntegrityHash iHash)
		{
			// Only the nugget count feeds the integrity hash.
			_nuggets.Count.GetIntegrityHash(iHash);
		}
		
		public void WriteTo(GenericSerialWriter writer)
		{
			if (writer == null) throw new ArgumentNullException(nameof(writer));
			
			// The whole list is written under the "Nuggets" path that ReadFrom looks for.
			writer.WriteToPath("Nuggets", _nuggets);
		}
		public void ReadFrom(GenericSerialReader reader)
		{
			if (reader == null) throw new ArgumentNullException(nameof(reader));
			
			// With no "Nuggets" value the manager is left unchanged. Read nuggets are appended to
			// any already present, and each goes through AddNugget so every index is rebuilt.
			if (reader.HasValueAt("Nuggets"))
			{
				List<Nugget> nuggets = reader.ReadFromPath<List<Nugget>>("Nuggets");
				foreach (Nugget nugget in nuggets) AddNugget(nugget);
			}
		}
		
		public void AddNugget(Nugget nugget)
		{
			if (nugget == null) throw new ArgumentNullException(nameof(nugget));
			// A nugget can belong to only one simulation; one still attached elsewhere must be
			// removed there first.
			if (nugget.Sim != null) throw new InvalidOperationException("The specified nugget is already in a game simulation.");
			
			((INuggetMembers) nugget).Index = _nuggets.Count;
			// Index is set to the list length just before both appends, so it equals the nugget's
			// position in _nuggets and in the scene parent's children.
			_nuggetsParent.Children.Add(nugget);
			_nuggets.Add(nugget);
			if (!nugget.IsStatic) _dynamicNuggets.Add(nugget);
			_nuggetsByID.Add(nugget.UniqueID, nugget);
			// The batch is chosen from the current Location and IsHiddenToSight; RemoveNugget and
			// the callbacks look the batch up again from the same two values, so they must stay in
			// step with it.
			AddToRenderBatch(nugget, GetBatchCell(nugget.Location), nugget.IsHiddenToSight);
				
			_visualNuggetTreeKeys.Add(nugget, _visualNuggetTree.AddGetKey(nugget, new Circle(nugget.Location, nugget.Rules.SelectionRadius)));
			
			// Creates the type's tree lazily on its first nugget.
			if (!_detNuggetTreesByType.TryGetValue(nugget.ResourceType, out GeoTree<Nugget, Vector2> tree))
			{
				_detNuggetTreesByType.Add(nugget.ResourceType, tree = new GeoTree<Nugget, Vector2>());
			}
			_detNuggetTreeKeys.Add(nugget, tree.AddGetKey(nugget, nugget.DetWorldLocation));
			
			// Runs after the nugget is in every index, so the nebula check sees a fully registered
			// nugget.
			Sim.Nebulas.RefreshNuggetHiddenInNebula(nugget); 
			
			NuggetAdded?.Invoke(this, nugget);
		}
		
		public void RemoveNugget(Nugget nugget)
		{
			if (nugget == null) throw new ArgumentNullException(nameof(nugget));
			// Nugget.Sim is compared with this manager's Sim, so a nugget from another simulation
			// is rejected.
			if (nugget.Sim != Sim) throw new InvalidOperationException("The specified nugget is not in the game simulation.");
			
			_ = _visualNuggetTreeKeys.Remove(nugget, out int visualKey);
			_ = _visualNuggetTree.Remove(visualKey);
			
			_ = _detNuggetTreeKeys.Remove(nugget, out int detKey);
			_ = _detNuggetTreesByType[nugget.ResourceType].Remove(detKey);
			
			// The batch key is recomputed from the current Location and hiding state;
			// RemoveFromRenderBatch indexes the dictionary directly, so a key that does not match
			// throws.
			RemoveFromRenderBatch(nugget, GetBatchCell(nugget.Location), nugget.IsHiddenToSight);
			
			_nuggetsByID.Remove(nugget.UniqueID);
			
			// Clever O(1) removal.
			int index = ((INuggetMembers) nugget).Index;
			// Example: with 5 nuggets, removing index 1 takes nugget 4 off the end of both lists
			// and writes it into slot 1 with Index 1; all other nuggets keep their positions.
			if (index < _nuggets.Count - 1)
			{
				// Removing from the middle, move the last item into the index where we're removing from.
				int lastIndex = _nuggets.Count - 1;
				Nugget lastNugget = _nuggets[lastIndex];
				// The last entry is removed from both lists before its slot is reused, so the
				// lists never differ in length.
				_nuggetsParent.Children.RemoveAt(lastIndex);
				_nuggets.RemoveAt(lastIndex);
				((INuggetMembers) lastNugget).Index = index;
				_nuggetsParent.Children[index] = lastNugget;
				_nuggets[index] = lastNugget;
			}
			else
			{
				// Removing from the end. (Or just all of them.)
				_nuggetsParent.Children.RemoveAt(index);
				// Also covers removing the only nugget, where index 0 is both first and last.
				_nuggets.RemoveAt(index);
			}
			// Other removals:
			((INuggetMembers) nugget).Index = -1;
			// List.Remove scans the dynamic list, so this step is linear in the number of moving
			// nuggets.
			if (!nugget.IsStatic) _dynamicNuggets.Remove(nugget);
			
			// Done, invoke event.
			NuggetRemoved?.Invoke(this, nugget);
		}
		public void Clear()
		{
			// The loop walks a temporary list built from this manager instead of _nuggets, because
			// each RemoveNugget shrinks and reorders _nuggets.
			using var nuggets = TempList<Nugget>.Alloc(this);
			for (int i = 0; i < nuggets.Count; i++)
				RemoveNugget(nuggets[i]);
		}
		
		
		/// <summary>
		/// Uses the List enumerator, so adding or removing a nugget while enumerating throws.
		/// </summary>
		public IEnumerator<Nugget> GetEnumerator() => _nuggets.GetEnumerator();
		IEnumerator IEnumerable.GetEnumerator() => _nuggets.GetEnumerator();
		
		
		/// <summary>
		/// Finds all nuggets under the given world point, and adds them to <b>found</b>.
		/// </summary>
		public void FindUnderPoint(Vector2 worldPoint, ICollection<Nugget> found, Predicate<Nugget> condition = null)
		{
			using var geos = TempList<Geo<Nugget, Circle>>.Alloc();
			// Searches the selection circles, so a nugget counts as under the point when the point
			// lies within its SelectionRadius of its visual Location; results are appended and
			// found is not cleared.
			_visualNuggetTree.FindContains(worldPoint, geos);
			for (int i = 0; i < geos.Count; i++)
			{
				Nugget nugget = geos[i].Object;
				if (condition is null || condition(nugget))
					found.Add(nugget);
			}
		}
		
		
		/// <summary>
		/// Finds all nuggets that intersect with the given world shape, and adds them to <b>found</b>.
		/// </summary>
		public void FindIntersectingWith<TShape>(
			TShape worldShape, ICollection<Nugget> found, Predicate<Nugget> condition = null
		)
			where TShape :
				I2DShape,
				IShapeMethods<Rect>,
				IShapeMethods<Circle>
		{
			if (found == null) throw new ArgumentNullException(nameof(found));
			
			using var geos = TempList<Geo<Nugget, Circle>>.Alloc();
			// Uses the visual circle tree, not the deterministic per-type trees, so results follow
			// what is drawn.
			_visualNuggetTree.FindIntersectsWith(worldShape, geos);
			for (int i = 0; i < geos.Count; i++)
			{
				Nugget nugget = geos[i].Object;
				if (condition is null || condition(nugget))
					found.Add(nugget);
			}
		}
		
		
		/// <summary>
		/// Finds all nuggets that intersect with the given world shape, and adds them to <b>found</b>.
		/// </summary>
		public void DetFindIntersectingWith<TSearch>(
			ID<ResourceRules> resourceType, TSearch worldShape, ICollection<Nugget> found, Predicate<Nugget> condition = null
		)
			where TSearch :
				I2DShape,
				IShapeMethods<Rect>,
				IShapeMethods<Vector2>
		{
			if (worldShape == null) throw new ArgumentNullException(nameof(worldShape));
			if (found == null) throw new ArgumentNullException(nameof(found));
			
			// A resource type that has never had a nugget has no tree, so nothing is added to
			// found.
			if (_detNuggetTreesByType.TryGetValue(resourceType, out GeoTree<Nugget, Vector2> tree))
			{
				using var geos = TempList<Geo<Nugget, Vector2>>.Alloc();
				tree.FindIntersectsWith(worldShape, geos);
				
				// The null check on condition is made once, outside the loop, instead of once for
				// each hit.
				if (condition is not null)
				{
					for (int i = 0; i < geos.Count; i++)
					{
						Nugget nugget = geos[i].Object;
						if (condition(nugget))
							found.Add(nugget);
					}
				}
				else
				{
					for (int i = 0; i < geos.Count; i++)
						found.Add(geos[i].Object);
				}
			}
		}
		
		
		/// <summary>
		/// Counts the number of nuggets that intersect with the given world shape.
		/// </summary>
		public int DetCountIntersectingWith<TSearch>(
			ID<ResourceRules> resourceType, TSearch worldShape, Func<Nugget, int> getNuggetCount = null
		)
			where TSearch :
				I2DShape,
				IShapeMethods<Rect>,
				IShapeMethods<Vector2>
		{
			if (worldShape == null) throw new ArgumentNullException(nameof(worldShape));
			
			// A type with no tree falls through and returns 0.
			if (_detNuggetTreesByType.TryGetValue(resourceType, out GeoTree<Nugget, Vector2> tree))
			{
				// By default each nugget adds its Quantity, so hits of 10, 10 and 5 give 25.
				// getNuggetCount replaces that per-nugget weight, for example with 1 to count
				// nuggets.
				if (getNuggetCount is not null)
					return tree.CountIntersectsWith(worldShape, uint.MaxValue, geo => getNuggetCount(geo.Object));
				
				else
					return tree.CountIntersectsWith(worldShape, uint.MaxValue, geo => geo.Object.Quantity);
			}
			
			return 0;
		}
		
		
		/// <summary>
		/// Drops exactly <paramref name="quantity"/> resources as nuggets of at most the type's
		/// MaxPerNugget each, at random places in <paramref name="worldRect"/>, flung out at the
		/// nugget rules' drop speeds on top of <paramref name="inheritVelocity"/>. A player's
		/// nuggets belong to the player. The random draws come from the simulation's Rand, in a
		/// fixed order, so every peer drops the same nuggets.
		/// </summary>
		private void DropNuggets(ID<ResourceRules> resourceType, int quantity, RotRect worldRect,
			Vector2 inheritVelocity, bool destroyed, bool isPlayer)
		{
			// A MaxPerNugget of zero or less is raised to 1 so the loop always makes progress.
			int maxPerNugget = Mathx.Max(resourceType.GetResourceRules().MaxPerNugget, 1);
			var rules = GameApp.Rules.Nuggets;
			var flags = isPlayer ? NuggetFlags.BelongsToPlayer : NuggetFlags.None;
			// Splits the quantity greedily: 25 with a maximum of 10 becomes nuggets of 10, 10 and
			// 5, and a quantity of zero or less drops nothing.
			while (quantity > 0)
			{
				int amount = Mathx.Min(quantity, maxPerNugget);
				quantity -= amount;

				// Picks a point in the unrotated rectangle and then rotates it about the
				// rectangle's location, giving a point inside the rotated rectangle.
				Vector2 loc = Sim.Rand.PointInside(worldRect.Rect).RotateAround(worldRect.Location, worldRect.Rotation);
				// A random direction scaled by a random speed drawn from DropLinearVelocity, added
				// to the inherited velocity.
				Vector2 velocity = inheritVelocity + Vector2.FromAngle((float)Sim.Rand.Direction()) * Sim.Rand.Single(rules.DropLinearVelocity);
				Angle spin = Sim.Rand.Angle(rules.DropAngularVelocity);
				AddNugget(new Nugget(resourceType, amount, loc, Sim.Rand.Direction(), flags, velocity, spin));
			}
		}

		/// <summary>
		/// Drops all <paramref name="quantity"/> resources, at rest, with no chance of losing any;
		/// nuggets kept for a player's construction belong to that player.
		/// </summary>
		public void DropNuggets(ID<ResourceRules> resourceType, int quantity, RotRect worldRect, bool isForConstruction) =>
			DropNuggets(resourceType, quantity, worldRect, Vector2.Zero, false, isForConstruction);

		/// <summary>
		/// Drops the given number of resources, having some chance of not dropping each, as resource nuggets in the game.
		/// </summary>
		/// <returns>The number of resources that were dropped as nuggets.</returns>
		public int DropNuggets(
			ID<ResourceRules> resourceType,
			int quantity,
			RotRect worldRect,
			NuggetDropSource dropSource,
			float salvageFraction,
			bool destroyed,
			bool isPlayer,
			Ship sourceShip,
			Vector2 inheritVelocity
		)
		{
			// A quantity of zero or less drops nothing and skips the mode's chance query.
			if (quantity <= 0) return 0;
			
			var resource = resourceType.GetResourceRules();
			
			float dropChance = Sim.Mode.GetNuggetDropChance(resource, dropSource, salvageFraction, isPlayer, sourceShip);
			// Example: with quantity 100, chance 0.5, full-health chance 0.8 and repair cost 20,
			// currentDrop is 50 and nextDrop is 80 - 20 = 60. Since 60 > 50, quantity becomes 80
			// and the chance becomes 0.8.
			if (dropSource == NuggetDropSource.Part && dropChance < 1f && salvageFraction > 0f && salvageFraction < 1f)
			{
				// This thing we are dropping nuggets from is being partially destroyed.
				// If repairing it and taking the full drop chance yields more than the current drop, do that instead.
				
				float currentDrop = quantity * dropChance;
				
				float nextChance = Sim.Mode.GetNuggetDropChance(resource, dropSource, 1f, isPlayer, sourceShip);
				
				int repairCost = Sim.Mode.GetRepairCost(resource, quantity, 1f - salvageFraction, isPlayer);
				
				float nextDrop = quantity * nextChance - repairCost;
				
				if (nextDrop > currentDrop)
				{
					quantity -= repairCost;
					dropChance = nextChance;
				}
			}
			// A chance of zero or less, possibly after the repair option above, drops nothing.
			if (dropChance <= 0f) return 0;
			
			if (dropChance < 1f)
			{
				// A player's surviving source gets a fixed rounded-up share, so 7 at 0.5 yields 4.
				// All other cases roll once per resource with Sim.Rand and keep a unit only when
				// the roll does not exceed the chance.
				if (isPlayer && !destroyed)
					quantity = (int) Mathx.Ceiling(quantity * dropChance);
				
				else for (int i = quantity; i > 0; i--)
				{
					if ((float) Sim.Rand.Single() > dropChance)
						quantity--;
				}
			}
			DropNuggets(resourceType, quantity, worldRect, inheritVelocity, destroyed, isPlayer);
			// Returns the quantity after any repair deduction and rolled losses, which equals what
			// was turned into nuggets.
			return quantity;
		}
		
		public int GetExpectedResourceDrop(ID<ResourceRules> resourceType, PartRules part, float salvageFraction, bool builtByPlayer, bool includeUnderlying, Ship sourceShip, bool implicitRepair = true)
		{
			if (part == null) throw new ArgumentNullException(nameof(part));
			
			// Only the part's own resources, excluding its underlying part, are counted here;
			// underlying parts are added separately below when requested.
			int quantity = part.ResourcesMinusUnderlying.GetValueOrDefault(resourceType);
			float chance = Sim.Mode.GetNuggetDropChance(resourceType.GetResourceRules(), NuggetDropSource.Part, salvageFraction, builtByPlayer, sourceShip);
			int count = (int) Mathx.Floor(quantity * chance);
			
			if (includeUnderlying)
			{
				if (part.UnderlyingPart != default)
				{
					// Let's retrieve the Underlying Part.
					PartRules underlyingPart = part.ShipRules.PartsByID[part.UnderlyingPart];
					// The underlying part is valued as healthier than the part itself. With
					// DestroyedPartHealthFraction 0.25 and salvage 0.6, the Lerp gives 0.25 + 0.75
					// × 0.6 = 0.7.
					float underlyingSalvageFraction = Mathx.Lerp(part.DestroyedPartHealthFraction, 1f, salvageFraction);
					// The recursive call passes implicitRepair as false, so the repair floor is
					// applied once, at the top level, over the full resource total.
					count += GetExpectedResourceDrop(resourceType, underlyingPart, underlyingSalvageFraction, builtByPlayer, includeUnderlying, sourceShip, false);
				}
				else if (part.UnderlyingPartPerTile != default)
				{
					PartRules underlyingPart = part.ShipRules.PartsByID[part.UnderlyingPartPerTile];
					float underlyingSalvageFraction = Mathx.Lerp(part.DestroyedPartHealthFraction, 1f, salvageFraction);
					int singleUnderlyingCount = GetExpectedResourceDrop(resourceType, underlyingPart, underlyingSalvageFraction, builtByPlayer, includeUnderlying, sourceShip, false);
					
					// This drops the underlying part once per tile of the part's physical size.
					IntVector2 componentTiles = part.GetPhysicalSize(default);
					// A part 2 by 3 tiles adds six copies of the single underlying yield.
					int tileCount = componentTiles.X * componentTiles.Y;
					count += singleUnderlyingCount * tileCount;
				}
			}
			
			// Mirrors the repair option in DropNuggets. With a full quantity of 50 at chance 0.8
			// and repair cost 12, the floor is 40 - 12 = 28, and the result is the larger of that
			// and the plain count.
			if (implicitRepair && salvageFraction < 1f && chance < 1f)
			{
				// When underlying parts are included, the floor uses the part's full resource
				// total so it compares like with like.
				int fullQuantity = includeUnderlying ? part.ResourcesByType.GetValueOrDefault(resourceType) : quantity;
				
				// Do not take the salvage fraction here - we want the full chance.
				float baseChance = Sim.Mode.GetNuggetDropChance(resourceType.GetResourceRules(), NuggetDropSource.Part, 1f, builtByPlayer, sourceShip);
				int repairCost = Sim.Mode.GetRepairCost(resourceType.GetResourceRules(), fullQuantity, 1f - salvageFraction, builtByPlayer);
				
				int minCount = (int) Mathx.Floor(fullQuantity * baseChance) - repairCost;
				count = Mathx.Max(count, minCount);
			}
			
			return count;
		}
		public int GetExpectedResourceDrop(ID<ResourceRules> resourceType, Part part, bool includeUnderlying, bool implicitRepair = true)
		{
			if (part == null) throw new ArgumentNullException(nameof(part));
			
			PartRules rules = part.Rules;
			// Health plus salvage damage over max health, clamped to 0..1; health 30 and salvage
			// damage 20 out of 100 give 0.5.
			float salvageFraction = Mathx.Clamp01((float) (part.Health + part.SalvageDamage) / part.Rules.MaxHealth);
			bool builtByPlayer = part.Flags.HasFlag(PartFlags.BuiltByPlayer);
			
			int quantity, count;
			
			// A part under construction yields exactly the resources stored in it so far, with no
			// drop chance and no repair floor; underlying parts are still added when requested.
			if (part.IsUnderConstruction)
			{
				PartConstructionTracker cons = PartConstructionTracker.GetConstructionTracker(part);
				
				count = cons.GetStoredResources(resourceType);
				quantity = 0;
				
				implicitRepair = false;
			}
			else
			{
				quantity = rules.ResourcesMinusUnderlying.GetValueOrDefault(resourceType);
				float chance = Sim.Mode.GetNuggetDropChance(resourceType.GetResourceRules(), NuggetDropSource.Part, salvageFraction, builtByPlayer, part.Ship);
				count = (int) Mathx.Floor(quantity * chance);
			}
			
			if (includeUnderlying)
			{
				if (rules.UnderlyingPart != default)
				{
					// Let's retrieve the Underlying Part.
					PartRules underlyingPart = rules.ShipRules.PartsByID[rules.UnderlyingPart];
					float underlyingSalvageFraction = Mathx.Lerp(rules.DestroyedPartHealthFraction, 1f, salvageFraction);
					count += GetExpectedResourceDrop(resourceType, underlyingPart, underlyingSalvageFraction, builtByPlayer, includeUnderlying, part.Ship, false);
				}
				else if (rules.UnderlyingPartPerTile != default)
				{
					PartRules underlyingPart = rules.ShipRules.PartsByID[rules.UnderlyingPartPerTile];
					float underlyingSalvageFraction = Mathx.Lerp(rules.DestroyedPartHealthFraction, 1f, salvageFraction);
					int singleUnderlyingCount = GetExpectedResourceDrop(resourceType, underlyingPart, underlyingSalvageFraction, builtByPlayer, includeUnderlying, part.Ship, false);
					
					// This drops the underlying part once per tile of the part's physical size.
					IntVector2 componentTiles = rules.GetPhysicalSize(default);
					int tileCount = componentTiles.X * componentTiles.Y;
					count += singleUnderlyingCount * tileCount;
				}
			}
			
			// Unlike the PartRules overload, this floor applies whenever salvageFraction is below
			// 1, without checking whether the chance is below 1.
			if (implicitRepair && salvageFraction < 1f)
			{
				int fullQuantity = includeUnderlying ? rules.ResourcesByType.GetValueOrDefault(resourceType) : quantity;
				
				// Do not take the salvage fraction here - we want the full chance.
				float chance = Sim.Mode.GetNuggetDropChance(resourceType.GetResourceRules(), NuggetDropSource.Part, 1f, builtByPlayer, part.Ship);
				int repairCost = Sim.Mode.GetRepairCost(resourceType.GetResourceRules(), fullQuantity, 1f - salvageFraction, builtByPlayer);
				
				int minCount = (int) Mathx.Floor(fullQuantity * chance) - repairCost;
				count = Mathx.Max(count, minCount);
			}
			
			return count;
		}
		public int GetExpectedResourceDrop(ID<ResourceRules> resourceType, Door door)
		{
			if (door == null) throw new ArgumentNullException(nameof(door));
			
			DoorRules rules = door.Rules;
			bool builtByPlayer = door.Flags.HasFlag(DoorFlags.BuiltByPlayer);
			
			// A door under construction returns its stored resources as-is.
			if (door.IsUnderConstruction)
			{
				DoorConstructionTracker cons = DoorConstructionTracker.GetConstructionTracker(door);
				return cons.GetStoredResources(resourceType);
			}
			else
			{
				// First throws InvalidOperationException when the door's rules list no entry for
				// this resource type.
				int quantity = rules.Resources.First(r => r.Resource == resourceType).Number;
				// Doors always use the full-health chance, with no salvage fraction or repair
				// floor.
				float chance = Sim.Mode.GetNuggetDropChance(resourceType.GetResourceRules(), NuggetDropSource.Part, 1f, builtByPlayer, door.Ship);
				return (int) Mathx.Floor(quantity * chance);
			}
		}
		
		#region ISimNuggetManagerMembers
		
		void Nugget.ISimNuggetManagerMembers.ConvertToStatic(Nugget nugget)
		{
			// The Remove result is discarded, so a nugget that is not in the dynamic list is
			// ignored.
			_ = _dynamicNuggets.Remove(nugget);
		}
		void Nugget.ISimNuggetManagerMembers.ConvertToDynamic(Nugget nugget)
		{
			_dynamicNuggets.Add(nugget);
		}
		
		void Nugget.ISimNuggetManagerMembers.OnQuantityChanged(Nugget nugget)
		{
			// Rebuilds the nugget's quad in place in its current batch, found from its current
			// location and hiding state.
			var batch = _batches[(GetBatchCell(nugget.Location), nugget.IsHiddenToSight)];
			nugget.InitializeQuad(Sim, out batch.GetQuad(nugget));
		}
		
		/// <summary>
		/// A nugget that moved into another batch cell, or into or out of hiding, changes batch;
		/// otherwise its quad in its batch is rebuilt at the new place.
		/// </summary>
		void Nugget.ISimNuggetManagerMembers.OnVisualLocationChanged(Nugget nugget, Vector2 oldLoc, Vector2 newLoc, int? oldHidden, int? newHidden)
		{
			var oldCell = GetBatchCell(oldLoc);
			var newCell = GetBatchCell(newLoc);
			// Example: moving from (490, 0) to (510, 0) crosses from cell (0, 0) to (1, 0), so the
			// nugget changes batch; moving from (10, 0) to (20, 0) only rewrites its quad.
			if (oldCell != newCell || oldHidden != newHidden)
			{
				RemoveFromRenderBatch(nugget, oldCell, oldHidden);
				AddToRenderBatch(nugget, newCell, newHidden);
			}
			else
			{
				nugget.InitializeQuad(Sim, out _batches[(newCell, newHidden)].GetQuad(nugget));
			}
		}
		
		void Nugget.ISimNuggetManagerMembers.OnDetLocationChanged(Nugget nugget)
		{
			// Moves the existing tree entry by key instead of removing and re-adding it.
			int key = _detNuggetTreeKeys[nugget];
			_detNuggetTreesByType[nugget.ResourceType].Move(key, nugget.DetWorldLocation);
		}
		
		#endregion
		
		protected override void Update(SceneRoot root)
		{
			// t comes from the fixed updater for interpolating between fixed steps, while dt is
			// the frame's clock delta.
			float t = Sim.FixedUpdater.TValue;
			float dt = (float) Sim.Clock.DeltaTime;
			for (int i = 0; i < _dynamicNuggets.Count; i++)
				((INuggetMembers) _dynamicNuggets[i]).UpdateDynamic(t, dt);
		}
		protected override void FixedUpdate(FixedUpdater fixedUpdater, SceneRoot root)
		{
			// Steps use the fixed interval, and each moving nugget's nebula hiding is refreshed
			// right after it moves.
			float dt = (float) Sim.FixedUpdater.Interval;
			for (int i = 0; i < _dynamicNuggets.Count; i++)
			{
				var n = _dynamicNuggets[i];
				((INuggetMembers) n).FixedUpdateDynamic(dt);
				Sim.Nebulas.RefreshNuggetHiddenInNebula(n);
			}
		}
		
		
		/// <summary>
		/// Index is the nugget's position in the manager list and BatchIndex its position in its
		/// render batch; both are set to -1 on removal.
		/// </summary>
		public interface INuggetMembers
		{
			int Index { get; set; }
			int BatchIndex { get; set; }
			void UpdateDynamic(float t, float dt);
			void FixedUpdateDynamic(float dt);
		}
		
		
		private void AddToRenderBatch(Nugget n, IntVector2 cell, int? hidden)
		{
			var key = (cell, hidden);
			
			if (!_batches.TryGetValue(key, out NuggetRenderBatch batch))
			{
				// Cell (2, -1) covers x from 1000 and y from -500, 500 units on a side; the
				// rectangle is then inflated by 2.
				var bounds = new Rect(cell.X * BATCH_CELL_SIZE, cell.Y * BATCH_CELL_SIZE, BATCH_CELL_SIZE, BATCH_CELL_SIZE).Inflate(2f);
				
				batch = new NuggetRenderBatch(Sim, bounds, hidden);
				// A new batch is registered as a sim component so it draws itself.
				Sim.Components.Add(batch);
				_batches.Add(key, batch);
			}
			batch.AddNugget(n);
		}
		private void RemoveFromRenderBatch(Nugget n, IntVector2 cell, int? hidden)
		{
			var key = (cell, hidden);
			var batch = _batches[key];
			
			batch.RemoveNugget(n);
			
			// An emptied batch is unregistered and disposed immediately; a later nugget in that
			// cell gets a fresh batch.
			if (batch.Count == 0)
			{
				_batches.Remove(key);
				Sim.Components.Remove(batch);
				batch.Dispose();
			}
		}
		
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private static IntVector2 GetBatchCell(Vector2 loc) => new IntVector2(
			(int) Mathx.Floor(loc.X / BATCH_CELL_SIZE),
			(int) Mathx.Floor(loc.Y / BATCH_CELL_SIZE)
		);
		
		/// <summary>
		/// Holds one cell's nuggets for one hiding state, with _quads kept index-for-index parallel
		/// to _nuggets and matching each nugget's BatchIndex.
		/// </summary>
		private class NuggetRenderBatch : SimComponent, IDisposable
		{
			private readonly Rect _bounds;
			private readonly int? _isHiddenToSight;
			private readonly List<Nugget> _nuggets = new List<Nugget>();
			private readonly GraphicsList<CrewQuadCombined> _quads = new GraphicsList<CrewQuadCombined>(App.Graphics);
			
			public int Count => _nuggets.Count;
			
			public NuggetRenderBatch(SimRoot sim, Rect bounds, int? isHiddenToSight) : base(sim)
			{
				_bounds = bounds;
				_isHiddenToSight = isHiddenToSight;
				RenderBucket = 3160;
				RenderLayer = 7;
			}
			public void Dispose()
			{
				_quads.Dispose();
			}
			
			public void AddNugget(Nugget n)
			{
				((INuggetMembers) n).BatchIndex = _nuggets.Count;
				_nuggets.Add(n);
				n.InitializeQuad(Sim, out _quads.RefAdd());
			}
			public void RemoveNugget(Nugget n)
			{
				int index = ((INuggetMembers) n).BatchIndex;
				int lastIndex = _nuggets.Count - 1;
				
				// Uses the same swap-with-last removal as the manager, on both lists together so
				// quads stay aligned with nuggets.
				if (index < lastIndex)
				{
					// Remove quickly - copy the nugget from the back of the list to the removed place so no items have to move.
					_nuggets[index] = _nuggets[lastIndex];
					_nuggets.RemoveAt(lastIndex);
					_quads[index] = _quads[lastIndex];
					_quads.RemoveAt(lastIndex);
					
					((INuggetMembers) _nuggets[index]).BatchIndex = index;
				}
				else
				{
					// This is the last item, no index swapping is needed.
					_nuggets.RemoveAt(lastIndex);
					_quads.RemoveAt(lastIndex);
				}
				((INuggetMembers) n).BatchIndex = -1;
			}
			
			/// <summary>
			/// Returns a reference into the quad list, so callers such as InitializeQuad write the
			/// quad in place.
			/// </summary>
			public ref CrewQuadCombined GetQuad(Nugget n, bool readOnly = false)
			{
				int index = ((INuggetMembers) n).BatchIndex;
				return ref _quads.GetRef(index, readOnly);
			}
			
			protected override void Draw(SceneViewport viewport, SceneCamera camera, SceneRoot root, RotRect viewRect)
			{
				// The batch is skipped entirely when no local player sight circle touches its cell
				// bounds under its hiding state.
				if (!Sim.Ships.LocalPlayerSightCirclesIntersectWith(_bounds, false, _isHiddenToSight))
					return;
				
				// In the case that normal or diffuse maps are rendered this tick, draw on that target.
				if (Sim.Rendering.NormalsTarget is not null || Sim.Rendering.DiffuseTarget is not null)
				{
					var prevTarget = App.Graphics.RenderTarget;
					
					if (Sim.Rendering.NormalsTarget is not null)
					{
						// The target's texture binding is cleared before rendering into it and
						// restored afterwards, so the texture is not bound for sampling while it
						// is also the render target.
						App.Graphics.SetTexture(ShaderConstantIDs.NormalsTarget, null);
						App.Graphics.RenderTarget = Sim.Rendering.NormalsTarget;
						Draw(GameApp.Rules.Crew.SpaceCrewNormalsAtlasMaterial);
					}
					if (Sim.Rendering.DiffuseTarget is not null)
					{						
						App.Graphics.SetTexture(ShaderConstantIDs.DiffuseTarget, null);
						App.Graphics.RenderTarget = Sim.Rendering.DiffuseTarget;
						Draw(GameApp.Rules.Crew.SpaceCrewDiffuseAtlasMaterial);
					}
					
					// The previous target is restored before the main pass, so the final Draw goes
					// to whatever target was active on entry.
					App.Graphics.RenderTarget = prevTarget;
					
					if (Sim.Rendering.NormalsTarget is not null)
						App.Graphics.SetTexture(ShaderConstantIDs.NormalsTarget, Sim.Rendering.NormalsTarget);
					if (Sim.Rendering.DiffuseTarget is not null)
						App.Graphics.SetTexture(ShaderConstantIDs.DiffuseTarget, Sim.Rendering.DiffuseTarget);
				}
				
				Draw(GameApp.Rules.Crew.SpaceCrewAtlasMaterial);
				
				
				// Sets the material and draws every quad in the batch in one call.
				void Draw(Material mat)
				{
					App.Graphics.SetToMaterial(mat);
					_quads.Draw(App.Graphics);
				}
			}
			
			/// <summary>
			/// The cell bounds, inflated when the batch was created, serve as the render bounds.
			/// </summary>
			protected override Rect? GetRenderBounds(SceneViewport viewport, SceneCamera camera, SceneRoot root, RotRect viewRect) => _bounds;
		}
	}
}
