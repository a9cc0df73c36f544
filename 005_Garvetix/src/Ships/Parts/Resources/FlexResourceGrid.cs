/*
 * Stores stackable resources in a fixed grid of tiles on a ship part, where each tile holds one
 * resource type up to that type's max stack size. Every quantity change goes through
 * ResourceTile.SetResources or ClearResources, which update the grid's per-type totals and, while
 * a ship is attached, the ship's stored and capacity totals. Tiles register as resource sources
 * and sinks with the ship only while the grid is operational. Part and ship lifecycle hooks fan
 * out to every tile through IResourceTileMembers, and static weak tables index grids by part and
 * by ship. Save state round-trips each tile's quantity, type and confirmed preferred type through
 * TileSerialState.
 */
using System.Collections;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using Garvetix.Crew;
using Garvetix.Data;
using Garvetix.Game.Multiplayer;
using Garvetix.Resources;
using Garvetix.Ships.Crew.Pathing;
using Garvetix.Ships.Rendering;
using Garvetix.Ships.Resources;
using Garvetix.Ships.Roles;
using Garvetix.Simulation;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Garvetix.Modes;
using Halfling.Gui.Components.Text;
using Halfling.Performance;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using GameGui = Garvetix.Game.Gui;

namespace Garvetix.Ships.Parts.Resources
{
	partial class FlexResourceGrid : BaseResourceConsumer, IEnumerable<FlexResourceGrid.ResourceTile>
	{
		public new FlexResourceGridRules Rules
		{
			// Unsafe.As performs no type check, so this relies on base.Rules being the
			// FlexResourceGridRules passed to the constructor.
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => Unsafe.As<FlexResourceGridRules>(base.Rules);
		}

		public override ID<ResourceRules> ResourceType => ResourceRules.Stackable;
		public override bool HasSaveState => true;

		public int GridWidth => _grid.Width;
		public int GridHeight => _grid.Height;

		public ResourceTile this[int x, int y] => _grid[x, y];
		public ResourceTile this[IntVector2 cell] => _grid[cell];

		/// <summary>
		/// Holds one tile per cell, sized from GridRect and filled once in the constructor; the
		/// array itself is never replaced.
		/// </summary>
		readonly Fast2DArray<ResourceTile> _grid;
		/// <summary>
		/// Holds per-type quantities summed over all tiles; entries that reach zero or below are
		/// removed, so a missing key means zero.
		/// </summary>
		readonly Dictionary<ID<ResourceRules>, int> _totals = new();

		/// <summary>
		/// These weak tables do not keep a Part or Ship alive, so a grid's registry entry goes away
		/// with its owner.
		/// </summary>
		static readonly ConditionalWeakTable<Part, List<FlexResourceGrid>> s_partFlexResourceGrids = new();
		static readonly ConditionalWeakTable<Ship, List<FlexResourceGrid>> s_shipFlexResourceGrids = new();

		public FlexResourceGrid(FlexResourceGridRules rules)
			: base(rules)
		{
			_grid = new(rules.GridRect.Width, rules.GridRect.Height);

			for(int y = 0; y < rules.GridRect.Height; ++y)
				for(int x = 0; x < rules.GridRect.Width; ++x)
					_grid[x, y] = new(this, new(x, y));
		}

		public override void ReadFrom(GenericSerialReader reader)
		{
			base.ReadFrom(reader);

			if(reader.HasValueAt("Grid"))
			{
				var serialState = reader.ReadFromPath<Fast2DArray<TileSerialState>>("Grid");
				// A saved grid may differ in size from the current rules, so only the overlapping
				// region is restored; for example, a saved 4x3 grid read into 3x5 rules restores
				// 3x3 tiles and leaves the rest as constructed.
				int width = Mathx.Min(serialState.Width, _grid.Width);
				int height = Mathx.Min(serialState.Height, _grid.Height);

				for(int y = 0; y < height; ++y)
					for(int x = 0; x < width; ++x)
						serialState[x, y].Apply(_grid[x, y]);
			}
		}

		public override void WriteTo(GenericSerialWriter writer)
		{
			base.WriteTo(writer);

			var serialState = new Fast2DArray<TileSerialState>(_grid.Width, _grid.Height);

			for(int y = 0; y < _grid.Height; ++y)
				for(int x = 0; x < _grid.Width; ++x)
					serialState[x, y] = new(_grid[x, y]);

			writer.WriteToPath("Grid", serialState);
		}

		public override void GetIntegrityHash(IntegrityHash iHash)
		{
			// Hashing the dimensions first lets two grids with the same tile values but different
			// shapes give different hashes.
			_grid.Width.GetIntegrityHash(iHash);
			_grid.Height.GetIntegrityHash(iHash);

			for(int y = 0; y < _grid.Height; ++y)
				for(int x = 0; x < _grid.Width; ++x)
				{
					var t = _grid[x, y];
					t.Resources.GetIntegrityHash(iHash);

					if(t.ResourceType is ID<ResourceRules> type)
						type.GetIntegrityHash(iHash);
					else
						0.GetIntegrityHash(iHash);
				}
		}

		public int GetTotalQuantity(ID<ResourceRules> resourceType)
		{
			_totals.TryGetValue(resourceType, out int quantity);
			return quantity;
		}

		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

		public IEnumerator<ResourceTile> GetEnumerator()
		{
			for(int y = 0; y < _grid.Height; ++y)
				for(int x = 0; x < _grid.Width; ++x)
					yield return _grid[x, y];
		}

		/// <summary>
		/// Does a linear row-major scan and returns the first tile whose ship-relative Rect
		/// contains the point; Rect is only set when the part attaches.
		/// </summary>
		public ResourceTile? GetTileUnderShipPoint(Vector2 shipPoint)
		{
			for(int y = 0; y < _grid.Height; ++y)
				for(int x = 0; x < _grid.Width; ++x)
				{
					var tile = _grid[x, y];

					if(tile.Rect.Contains(shipPoint))
						return tile;
				}

			return null;
		}

		public bool HasPreferredResourceType(ID<ResourceRules> resourceType)
		{
			for(int y = 0; y < _grid.Height; ++y)
				for(int x = 0; x < _grid.Width; ++x)
				{
					var tile = _grid[x, y];

					// Only the confirmed preference counts; a displayed-only choice does not.
					if(tile.PreferredResourceType.Confirmed == resourceType)
						return true;
				}

			return false;
		}

		/// <summary>
		/// Fills each tile that has a confirmed preferred type with a full stack of that type;
		/// tiles with no preference keep what they hold.
		/// </summary>
		public void InitializeToMax()
		{
			for(int y = 0; y < _grid.Height; ++y)
				for(int x = 0; x < _grid.Width; ++x)
				{
					var tile = _grid[x, y];

					if(tile.PreferredResourceType.Confirmed is ID<ResourceRules> resourceType)
					{
						var rules = resourceType.GetResourceRules();
						tile.SetResources(rules.MaxStackSize, resourceType);
					}
				}
		}

		public static IEnumerable<FlexResourceGrid> GetAllOnPart(Part part)
		{
			if(part is null)
				throw new ArgumentNullException(nameof(part));

			// Returns the registry's own list rather than a copy, so it reflects later adds and
			// removals.
			return s_partFlexResourceGrids.TryGetValue(part, out var grids)
				? grids
				: Enumerable.Empty<FlexResourceGrid>();
		}

		public static IEnumerable<FlexResourceGrid> GetAllOnShip(Ship ship)
		{
			if(ship is null)
				throw new ArgumentNullException(nameof(ship));

			return s_shipFlexResourceGrids.TryGetValue(ship, out var grids)
				? grids
				: Enumerable.Empty<FlexResourceGrid>();
		}

		protected sealed override void OnAddedToPart3(Part part)
		{
			var grids = s_partFlexResourceGrids.GetValue(part, _ => new());
			grids.Add(this);
			// The Destroying subscription lets each tile spill its stock as nuggets; it is undone
			// in OnRemovedFromPart3.
			part.Destroying += OnDestroying;
		}

		protected sealed override void OnRemovedFromPart3(Part part)
		{
			part.Destroying -= OnDestroying;

			// Throws if this grid was never added for the part, which keeps add and remove calls
			// paired.
			if(!s_partFlexResourceGrids.TryGetValue(part, out var grids) || !grids.Remove(this))
				throw new InvalidOperationException("Was not associated with part.");
		}

		protected sealed override void OnPartAttached2()
		{
			//Register with ship
			var grids = s_shipFlexResourceGrids.GetValue(Ship, _ => new());
			// Order matters: tiles first add their capacity and sprites, then the quantities
			// gathered in _totals are pushed to the ship. Quantity changes made while detached
			// only changed _totals, because UpdateTotalQuantity skips a null Ship.
			grids.Add(this);

			//Add totals
			for(int y = 0; y < _grid.Height; ++y)
				for(int x = 0; x < _grid.Width; ++x)
					((IResourceTileMembers)_grid[x, y]).OnPartAttached();

			foreach(var (type, quantity) in _totals)
				Ship.Resources.UpdateStoredResourceTotal(type, quantity);
		}

		protected sealed override void OnPartDetaching2()
		{
			//Remove totals
			foreach(var (type, quantity) in _totals)
				Ship.Resources.UpdateStoredResourceTotal(type, -quantity);

			for(int y = 0; y < _grid.Height; ++y)
				for(int x = 0; x < _grid.Width; ++x)
					((IResourceTileMembers)_grid[x, y]).OnPartDetaching();

			//Deregister with ship
			if(!s_shipFlexResourceGrids.TryGetValue(Ship, out var grids) || !grids.Remove(this))
				throw new InvalidOperationException("Was not associated with ship.");
		}

		protected sealed override void OnOperational()
		{
			for(int y = 0; y < _grid.Height; ++y)
				for(int x = 0; x < _grid.Width; ++x)
					((IResourceTileMembers)_grid[x, y]).OnOperational();
		}

		protected sealed override void OnNonOperational()
		{
			for(int y = 0; y < _grid.Height; ++y)
				for(int x = 0; x < _grid.Width; ++x)
					((IResourceTileMembers)_grid[x, y]).OnNonOperational();
		}

		void OnDestroying(object? sender, EventArgs e)
		{
			for(int y = 0; y < _grid.Height; ++y)
				for(int x = 0; x < _grid.Width; ++x)
					((IResourceTileMembers)_grid[x, y]).OnDestroying();
		}

		/// <summary>
		/// Adds delta to the local total and to the ship's total when attached. For example, a
		/// total of 5 with delta -5 gives 0, so the key is removed instead of storing zero.
		/// </summary>
		void UpdateTotalQuantity(ID<ResourceRules> resourceType, int delta)
		{
			_totals.TryGetValue(resourceType, out int result);
			result += delta;

			if(result > 0)
				_totals[resourceType] = result;
			else
				_totals.Remove(resourceType);

			Ship?.Resources.UpdateStoredResourceTotal(resourceType, delta);
		}

		public partial class ResourceTile : ISimpleResourceStorage, IResourceTileMembers, IResourceSource, IResourceSink, GameGui.IGameObjectToolTip
		{
			/// <summary>
			/// The number of quarter turns added to this tile's sprite angle, fixed when the tile
			/// is created.
			/// </summary>
			readonly int _rot;

			/// <summary>
			/// This is null while the part is detached, and UpdateSprite does nothing in that
			/// state.
			/// </summary>
			ManagedShipQuad? _quad;

			public event EventHandler<EventArgs>? ResourcesChanged;

			public FlexResourceGrid Grid { get; }

			public int Resources { get; private set; }
			/// <summary>
			/// SetResources and ClearResources always set Resources and ResourceType together,
			/// which keeps this attribute's promise that a non-empty tile has a type.
			/// </summary>
			[MemberNotNullWhen(true, nameof(ResourceType), nameof(ResourceTypeRules))]
			public bool HasResources => Resources > 0;

			ID<ResourceRules>? p_resourceType;
			public ID<ResourceRules>? ResourceType
			{
				get => p_resourceType;
				private set
				{
					// Each change is bracketed by removing and re-adding capacity, because the
					// stocked type is the first choice for the implicit capacity type.
					if(value != p_resourceType)
					{
						UpdateCapacityTotal(-1);
						p_resourceType = value;
						UpdateCapacityTotal(1);
					}
				}
			}

			public ResourceRules? ResourceTypeRules => ResourceType?.GetResourceRules();

			bool _isSourceRegistered;
			bool _isSinkRegistered;

			/// <summary>
			/// Holds the pending delivery as a type and quantity, tracked separately for displayed
			/// and confirmed values; the type only counts while the quantity is positive.
			/// </summary>
			MPValue<(ID<ResourceRules> Type, int Quantity)> _anticipatedDelivery;

			/// <summary>
			/// Set by a sticky delivery and cleared on emptying or on a confirmed preference
			/// change; it raises the sort priority of a stocked tile with no preference from 2 to
			/// 3.
			/// </summary>
			bool _sticky;

			MPValue<ID<ResourceRules>?> p_preferredResourceType;
			public MPValue<ID<ResourceRules>?> PreferredResourceType
			{
				get => p_preferredResourceType;
				set
				{
					// Displayed is always copied, but capacity totals and stickiness only react to
					// a change in the confirmed value.
					p_preferredResourceType.Displayed = value.Displayed;

					if(value.Confirmed != p_preferredResourceType.Confirmed)
					{
						UpdateCapacityTotal(-1);
						p_preferredResourceType.Confirmed = value.Confirmed;
						UpdateCapacityTotal(1);

						//Now we're definitely not sticky
						_sticky = false;
					}
				}
			}

			public IntVector2 GridCell { get; }
			public IntVector2 ShipCell { get; private set; }
			public Vector2 Center { get; private set; }
			public Rect Rect { get; private set; }

			public ResourceTile(FlexResourceGrid frg, IntVector2 gridCell)
			{
				Grid = frg;
				GridCell = gridCell;
				_rot = frg.Rules.RandomSpriteRotation ? App.Rand.Int32(0, 3) : 0;
			}

			/// <summary>
			/// A non-positive quantity clears the tile. A different type replaces any current stock
			/// by clearing it first, so the delta below then counts the whole new quantity.
			/// Quantities above the type's MaxStackSize are clamped, so 150 with a max of 100
			/// stores 100.
			/// </summary>
			public void SetResources(int quantity, ID<ResourceRules> type)
			{
				if(quantity <= 0)
				{
					ClearResources();
					return;
				}

				if(HasResources && type != ResourceType)
					ClearResources();

				var rules = type.GetResourceRules();
				quantity = Mathx.Clamp(quantity, 0, rules.MaxStackSize);

				if(quantity != Resources || type != ResourceType)
				{
					// The delta must be taken before Resources is overwritten; going from 30 to 50
					// of the same type adds 20.
					Grid.UpdateTotalQuantity(type, quantity - Resources);
					Resources = quantity;
					ResourceType = type;

					// A full stack stops being a sink but stays a source. Nothing is registered
					// while the grid is not operational, and OnOperational catches up later.
					if(Grid.IsOperational)
					{
						RegisterSource();

						if(Resources < rules.MaxStackSize)
							RegisterSink();
						else
						{
							UnregisterSink();
						}
					}

					UpdateSprite();
					ResourcesChanged?.Invoke(this, EventArgs.Empty);
				}
			}

			public void ClearResources()
			{
				if(HasResources)
				{
					// The source is dropped before the type is cleared, since an empty tile has
					// nothing to give.
					if(Grid.IsOperational)
						UnregisterSource();

					Grid.UpdateTotalQuantity(ResourceType.Value, -Resources);
					Resources = 0;
					ResourceType = null;
					_sticky = false;

					if(Grid.IsOperational)
					{
						//Install ourselves as a sink for whatever resource nuggets are needed
						RegisterSink();
					}

					UpdateSprite();
					ResourcesChanged?.Invoke(this, EventArgs.Empty);
				}
			}

			/// <summary>
			/// Gives the net pending change: deliveries expected in minus pickups expected out, for
			/// the chosen displayed or confirmed value.
			/// </summary>
			public int GetAnticipatedDelta(MPValueType valueType)
			{
				return Grid.Ship.Resources.GetAnticipatedDelivery(this, valueType)
					 - Grid.Ship.Resources.GetAnticipatedPickUp(this, valueType);
			}

			#region ISimpleResourceStorage
			ID<ResourceRules> ISimpleResourceStorage.ResourceType => ResourceType ?? ResourceRules.Stackable;
			int ISimpleResourceStorage.Resources
			{
				get => Resources;
				// When the tile is empty, the default type ID is passed, so only a zero or
				// negative value, which clears the tile, is handled without a real type.
				set => SetResources(value, ResourceType.GetValueOrDefault());
			}
			int ISimpleResourceStorage.MaxResources => ResourceTypeRules?.MaxStackSize ?? 0;
			bool ISimpleResourceStorage.IsDrainable => Grid.Rules.IsDrainable;

			/// <summary>
			/// Requires a type that is already set; on an empty tile, .Value on the null type
			/// throws.
			/// </summary>
			void ISimpleResourceStorage.AddResources(int amount) => SetResources(Resources + amount, ResourceType!.Value);
			#endregion

			#region IResourceTileMembers
			/// <summary>
			/// Places the tile in the ship (its cell, rect and center follow the part's place),
			/// adds its capacity to the ship's totals and shows its stack sprite, turned with the
			/// part and by the tile's random quarter turns.
			/// </summary>
			void IResourceTileMembers.OnPartAttached()
			{
				var part = Grid.Part;
				var ship = Grid.Ship;
				// The cell is offset by the grid's location in the part, then mapped through the
				// part's location and rotation.
				ShipCell = part.Rules.GetShipRelativeCell(Grid.Rules.GridRect.Location + GridCell, part.Location, part.Rotation);
				Rect = GetRect(Grid, GridCell);
				Center = Rect.Center;
				UpdateCapacityTotal(1);
				// The sprite angle is the part's direction plus _rot quarter turns (HalfPi each).
				_quad = new ManagedShipQuad(ship.Renderer.GetLayerQuads(Grid.Rules.Layer), null, false, Center, Vector2.Zero,
					part.Direction + _rot * Mathx.HalfPi, Color.White, ship.Rules.RenderLayers[Grid.Rules.Layer].Inflate, 1f, part.Sim?.Clock);
				UpdateSprite();
			}

			/// <summary>
			/// The tile's stock spills from its rect as nuggets when its part is destroyed.
			/// </summary>
			void IResourceTileMembers.OnDestroying()
			{
				var ship = Grid.Ship;
				// Nothing drops when the tile is empty or the ship has no simulation. Nuggets take
				// the body's velocity at the rect's world center, or zero when there is no physics
				// body.
				if(HasResources && ship?.Sim != null)
				{
					RotRect worldRect = ship.DetTransformShapeToWorld<Rect>(Rect);
					Vector2 velocity = (ship.Physics.Body?.GetLinearVelocityFromWorldPoint(worldRect.Center)).GetValueOrDefault();
					ship.Sim.Nuggets.DropNuggets(ResourceType.Value, Resources, worldRect, NuggetDropSource.Storage, Grid.Part.SalvageFraction,
						destroyed: true, ship.IsHumanPlayerShip, ship, velocity);
				}
			}

			void IResourceTileMembers.OnPartDetaching()
			{
				// This assumes OnPartAttached ran and created _quad.
				UpdateCapacityTotal(-1);
				_quad!.Sprite = null;
				_quad = null;
			}

			void IResourceTileMembers.OnOperational()
			{
				if(HasResources)
					RegisterSource();

				// An untyped tile, or one below a full stack, can take deliveries.
				if(ResourceTypeRules is not { } resourceTypeRules || Resources < resourceTypeRules.MaxStackSize)
					RegisterSink();
			}

			void IResourceTileMembers.OnNonOperational()
			{
				// Both helpers check their flags, so calling them when nothing is registered is
				// harmless.
				UnregisterSource();
				UnregisterSink();
			}
			#endregion

			/// <summary>
			/// Removes (sign -1) or adds (sign +1) this tile's share of the ship's capacity totals.
			/// Callers bracket every change to the inputs with -1 then +1. The implicit type is the
			/// stocked type, else a confirmed pending delivery type, else the confirmed preference.
			/// The explicit type is only the confirmed preference. A typed tile counts MaxStackSize
			/// under its type, and an untyped tile counts 1 under null. For example, an empty tile
			/// whose preference changes from A (max 50) to B (max 100) moves -50 under A and +100
			/// under B.
			/// </summary>
			void UpdateCapacityTotal(int sign)
			{
				if(Grid.Ship is null)
					return;

				var implicitType = ResourceType ?? GetRequestedDeliveryType(MPValueType.Confirmed) ?? PreferredResourceType.Confirmed;

				if(implicitType is ID<ResourceRules> implicitRType)
					Grid.Ship.Resources.UpdateImplicitCapacityTotal(implicitRType, implicitRType.GetResourceRules()!.MaxStackSize * sign);
				else
					Grid.Ship.Resources.UpdateImplicitCapacityTotal(null, sign);

				if(PreferredResourceType.Confirmed is ID<ResourceRules> type)
					Grid.Ship.Resources.UpdateExplicitCapacityTotal(type, type.GetResourceRules()!.MaxStackSize * sign);
				else
					Grid.Ship.Resources.UpdateExplicitCapacityTotal(null, sign);
			}

			#region IResourceSource
			ID<ResourceRules> IResourceSource.ResourceType => ResourceType.GetValueOrDefault();
			public bool SuppliesResources => Grid.IsOperational;
			int IResourceSource.SortPriority => GetSortPriority(false, MPValueType.Confirmed);
			SimRoot IResourceSource.Sim => Grid.Sim;
			Ship IResourceSource.Ship => Grid.Ship;
			Part IResourceSource.Part => Grid.Part;
			IntRect? IResourceSource.TileRect
			{
				get
				{
					var p = ShipCell;
					return new IntRect(p, IntVector2.One);
				}
			}

			IEnumerable<ContiguousPathSet> IResourceSource.ContiguousPathSets
			{
				get
				{
					if(Grid.Part.ContiguousPathSets is not null)
					{
						// Yields only the part's path sets whose bounds contain this tile's ship
						// cell.
						foreach(var (cps, bounds) in Grid.Part.ContiguousPathSets)
							if(bounds.Contains(ShipCell))
								yield return cps;
					}
				}
			}

			Destination IResourceSource.GetPickUpDestination() => GetDestination();

			int IResourceSource.GiveResources(CrewSoul crew, float dt, int maxToGive)
			{
				if(HasResources)
				{
					Grid.PlayOneShotMediaEffects(ResourceTypeRules.StackPickupMediaEffects);

					var type = ResourceType.Value;
					var rules = ResourceTypeRules;
					int crewHas = crew.CarriedResource.QuantityOfType(type);
					// The crew's load of this type is capped at MaxPerNugget. For example, with a
					// cap of 10, a crew carrying 4, a tile holding 20 and maxToGive 8, min(6,
					// min(20, 8)) moves 6 and leaves 14.
					int amountToMove = rules.MaxPerNugget - crewHas;
					amountToMove = Mathx.Min(amountToMove, Mathx.Min(Resources, maxToGive));

					SetResources(Resources - amountToMove, type);
					crew.CarriedResource = crew.CarriedResource.AddOrReplace(amountToMove, type);

					return amountToMove;
				}

				return 0;
			}

			int IResourceSource.SubtractResources(int amount)
			{
				// The amount is clamped to stock, so the return value is what was actually
				// removed.
				amount = Mathx.Min(Resources, amount);
				SetResources(Resources - amount, ResourceType.GetValueOrDefault());
				return amount;
			}

			bool IResourceSource.IsWithinSightOfTeam(int team) => Grid.Part.IsWithinSightOfTeam(team);
			bool IResourceSource.HasTargets(ID<ResourceRules> resourceType)
			{
				// A tile stocked with something other than its confirmed preference reports no
				// targets, so it is not treated as a supplier for them.
				if(PreferredResourceType.Confirmed is not null and var prefType && ResourceType is ID<ResourceRules> rrType && prefType != rrType)
					return false;

				return DoesSupplierHaveTarget(Grid.Part, resourceType);
			}

			bool IResourceSource.AllowExternalPickup => Grid.Rules.AllowExternalPickupAndDelivery;
			#endregion

			#region IResourceSink
			/// <summary>
			/// The sink type uses the same order as the implicit capacity type, with Stackable as
			/// the last fallback.
			/// </summary>
			ID<ResourceRules> IResourceSink.ResourceType => ResourceType ?? GetRequestedDeliveryType(MPValueType.Confirmed) ?? PreferredResourceType.Confirmed ?? ResourceRules.Stackable;
			Simulation.SimRoot IResourceSink.Sim => Grid.Sim;
			Ship IResourceSink.Ship => Grid.Ship;
			Part IResourceSink.Part => Grid.Part;
			IntRect? IResourceSink.TileRect
			{
				get
				{
					var p = ShipCell;
					return new IntRect(p, IntVector2.One);
				}
			}

			void IResourceSink.UpdateAnticipatedDelivery(ID<ResourceRules> resourceType, MPValue<int> delta)
			{
				// The pending delivery type feeds the implicit capacity type, so the update is
				// bracketed by removing and re-adding capacity.
				UpdateCapacityTotal(-1);
				Add(ref _anticipatedDelivery.Displayed, delta.Displayed, resourceType);
				Add(ref _anticipatedDelivery.Confirmed, delta.Confirmed, resourceType);
				UpdateCapacityTotal(1);
			}

			ID<ResourceRules> IResourceSink.GetResourceType(MPValueType valueType) => ResourceType ?? GetRequestedDeliveryType(valueType) ?? PreferredResourceType.GetValue(valueType).GetValueOrDefault();

			ID<ResourceRules>? IResourceSink.GetManualReceivableResourceType(MPValueType valueType) => ResourceType ?? GetRequestedDeliveryType(valueType).GetValueOrDefault();

			int IResourceSink.GetSortPriority(bool externalDelivery, MPValueType valueType) => GetSortPriority(externalDelivery, valueType);
			int IResourceSink.GetRemainingCapacity(ID<ResourceRules> resourceType, bool allowPreferredTypeMismatch)
			{
				// Returns 0 for an empty tile that prefers a different type unless a mismatch is
				// allowed, and 0 for a tile stocked with another type. Otherwise it returns
				// MaxStackSize minus the current stock.
				if(!allowPreferredTypeMismatch && ResourceType is null && PreferredResourceType.Confirmed is not null and var prefType && prefType != resourceType)
					return 0;

				if(ResourceType is not null and var rrType && resourceType != rrType)
					return 0;

				return resourceType.GetResourceRules()!.MaxStackSize - Resources;
			}

			Destination IResourceSink.GetDeliveryDestination(CrewSoul crew, Destination? pickupDest) => GetDestination();

			int? IResourceSink.GetBaseRolePriority(Role? role, ID<ResourceRules> resourceType)
			{
				// The role's priority for this type's key is used when there is one; otherwise the
				// type's default priority for flex grids is used.
				if(role is null || !role.Priorities.TryGetValue(Grid.Rules.PriorityKeys[resourceType], out int pri))
					pri = resourceType.GetResourceRules()!.FlexGridDefaultPriority;

				// A non-positive priority gives null. A non-operational grid keeps a positive
				// priority shifted down by 1000, so 5 becomes -995.
				if(pri > 0)
				{
					if(Grid.IsOperational)
						return pri;
					else
						return pri - 1_000;
				}

				return null;
			}

			int IResourceSink.ReceiveResources(ID<ResourceRules> resourceType, int amount, bool sticky, bool playSound)
			{
				// The transfer is capped by space left in the stack; for example, a max of 100
				// holding 90 with 25 offered takes 10 and returns 10.
				int available = resourceType.GetResourceRules()!.MaxStackSize - Resources;

				if(available > 0 && amount > 0)
				{
					//Accept up to what we can
					int transfer = Mathx.Min(available, amount);
					SetResources(Resources + transfer, resourceType);
					_sticky |= sticky;

					if(playSound && transfer > 0)
						Grid.PlayOneShotMediaEffects(ResourceTypeRules.StackReceiveMediaEffects);

					return transfer;
				}

				return 0;
			}

			bool IResourceSink.IsTargeted() => PreferredResourceType.Confirmed is ID<ResourceRules> type && Grid.HasTarget(type);
			bool IResourceSink.IsTargetedBy(IResourceSource source)
			{
				var supplier = source.Part;
				return supplier is not null && Grid.IsTargetingSupplier(supplier);
			}

			bool IResourceSink.IsReverseTargeting(IResourceSource source)
			{
				var supplier = source.Part;
				return supplier is not null && IsSupplierTargetingPart(Grid.Part, supplier);
			}

			IEnumerable<Part> IResourceSink.GetTargeters() => Grid.GetSupplierTargets();

			bool IResourceSink.AllowExternalDelivery => Grid.Rules.AllowExternalPickupAndDelivery;
			#endregion

			#region IGameObjectToolTip
			/// <summary>
			/// The plural name, when present, is used for any count other than one.
			/// </summary>
			ITextProvider GameGui.IGameObjectToolTip.ToolTipText => this.Resources != 1
				? ResourceTypeRules.PluralNameKey ?? ResourceTypeRules.NameKey
				: ResourceTypeRules.NameKey!;
			RotRect GameGui.IGameObjectToolTip.WorldRect => Grid.Ship.TransformShapeToWorld((RotRect)Rect);
			bool GameGui.IGameObjectToolTip.IsValid => Grid.Game is not null && ResourceType is not null;
			#endregion

			#region Helpers
			/// <summary>
			/// Registration flags make these helpers idempotent, so SetResources and OnOperational
			/// can both call them without registering twice.
			/// </summary>
			void RegisterSource()
			{
				if(!_isSourceRegistered)
				{
					Grid.Ship.Resources.RegisterSource(this);
					_isSourceRegistered = true;
				}
			}

			void UnregisterSource()
			{
				if(_isSourceRegistered)
				{
					Grid.Ship.Resources.UnregisterSource(this);
					_isSourceRegistered = false;
				}
			}

			void RegisterSink()
			{
				if(!_isSinkRegistered)
				{
					Grid.Ship.Resources.RegisterSink(this);
					_isSinkRegistered = true;
				}
			}

			void UnregisterSink()
			{
				if(_isSinkRegistered)
				{
					Grid.Ship.Resources.UnregisterSink(this);
					_isSinkRegistered = false;
				}
			}

			void UpdateSprite()
			{
				if(_quad is null)
					return;

				if(HasResources)
				{
					var rules = ResourceType.Value.GetResourceRules()!;
					var stackSprites = rules.StackSprites;

					if(stackSprites is not null and { Length: > 0 })
					{
						// Each sprite covers ResourcesPerStackSprite units, capped at the last
						// sprite; with 10 per sprite and 3 sprites, 1-10 gives index 0, 11-20
						// gives 1, and 21 or more gives 2.
						int index = Mathx.Min((Resources - 1) / rules.ResourcesPerStackSprite, stackSprites.Length - 1);
						_quad.Sprite = stackSprites[index];
					}
					else _quad.Sprite = null;
				}
				else _quad.Sprite = null;
			}

			/// <summary>
			/// Splits the inset-shrunk grid rect into equal cells and maps the cell to ship space.
			/// For example, with a width of 4, cell x=1 spans 0.25 to 0.5 of the usable width.
			/// </summary>
			static Rect GetRect(FlexResourceGrid frg, IntVector2 gridLoc)
			{
				float normLeft = Mathx.UnclampedInverseLerp(0f, frg.Rules.GridRect.Width, gridLoc.X);
				float normRight = Mathx.UnclampedInverseLerp(0f, frg.Rules.GridRect.Width, gridLoc.X + 1);
				float normTop = Mathx.UnclampedInverseLerp(0f, frg.Rules.GridRect.Height, gridLoc.Y);
				float normBottom = Mathx.UnclampedInverseLerp(0f, frg.Rules.GridRect.Height, gridLoc.Y + 1);
				var usableRect = frg.Rules.SpriteInset.ShrinkRect((Rect)frg.Rules.GridRect);

				float openLeft = Mathx.UnclampedLerp(usableRect.Left, usableRect.Right, normLeft);
				float openRight = Mathx.UnclampedLerp(usableRect.Left, usableRect.Right, normRight);
				float openTop = Mathx.UnclampedLerp(usableRect.Top, usableRect.Bottom, normTop);
				float openBottom = Mathx.UnclampedLerp(usableRect.Top, usableRect.Bottom, normBottom);

				var localRect = Rect.FromEdges(openLeft, openTop, openRight, openBottom);

				var part = frg.Part;
				return part.Rules.GetShipRelativeRect(localRect, part.Location, part.Rotation, part.FlipX);
			}

			Destination GetDestination() => new(Grid.Part, Center);

			/// <summary>
			/// A matching or empty preferred tile scores 3, and a tile stocked against its
			/// preference scores -20. A stocked tile with no preference scores 3 if sticky, else 2,
			/// and an empty tile with no preference scores 0. External delivery adds 10 when the
			/// rules allow it.
			/// </summary>
			int GetSortPriority(bool externalDelivery, MPValueType valueType)
			{
				int pri;

				if(PreferredResourceType.GetValue(valueType) is ID<ResourceRules> preferred)
				{
					if(ResourceType is not null and var type && type != preferred)
						pri = -20;
					else
						pri = 3;
				}
				else if(ResourceType is not null)
				{
					if(_sticky)
						pri = 3;
					else
						pri = 2;
				}
				else pri = 0;

				if(externalDelivery && Grid.Rules.AllowExternalPickupAndDelivery)
					pri += 10;

				return pri;
			}

			ID<ResourceRules>? GetRequestedDeliveryType(MPValueType valueType)
			{
				var info = _anticipatedDelivery.GetValue(valueType);
				// Returns null when no quantity is pending, so the stored type is ignored after
				// the pending amount runs out.
				return info.Quantity > 0 ? info.Type : null;
			}

			/// <summary>
			/// With a positive pending quantity, the delta is added and resourceType is ignored; at
			/// zero or below the type is reset. Otherwise it starts fresh: (default, 0) plus 3 of B
			/// gives (B, 3), and (A, 5) minus 5 gives (default, 0).
			/// </summary>
			static void Add(ref (ID<ResourceRules> Type, int Quantity) cur, int d, ID<ResourceRules> resourceType)
			{
				if(d == 0)
					return;

				if(cur.Quantity > 0)
				{
					cur.Quantity += d;

					if(cur.Quantity <= 0)
						cur.Type = default;
				}
				else
				{
					cur.Type = resourceType;
					cur.Quantity = d;
				}
			}
			#endregion
		}

		[ReflectiveSerialization(Explicit = true)]
		class TileSerialState
		{
			[Serialize]
			public int Resources;

			[Serialize]
			public ID<ResourceRules> ResourceType;

			[Serialize(Optional = true)]
			public ID<ResourceRules>? PreferredResourceType;

			public TileSerialState(ResourceTile tile)
			{
				Resources = tile.Resources;
				ResourceType = tile.ResourceType.GetValueOrDefault();
				PreferredResourceType = tile.PreferredResourceType.Confirmed;
			}

			[GenericConstructor]
			protected TileSerialState(GenericSerialReader reader)
			{
				reader.ReflectiveRead(this);

				// A saved type missing from the current rules empties the tile, and an unknown
				// preference is dropped, so Apply never sees unresolved types.
				if(!GameApp.Rules.TryGetResourceRules(ResourceType, out _))
				{
					Resources = 0;
					ResourceType = default;
				}

				if(PreferredResourceType is ID<ResourceRules> preferred && !GameApp.Rules.TryGetResourceRules(preferred, out _))
					PreferredResourceType = null;
			}

			public void Apply(ResourceTile tile)
			{
				// A quantity of zero clears the tile through SetResources. The preference is set
				// after the stock, and the new MPValue carries the saved type.
				tile.SetResources(Resources, ResourceType);
				tile.PreferredResourceType = new(PreferredResourceType);
			}
		}

		/// <summary>
		/// The grid calls these per-tile lifecycle hooks; explicit implementation keeps them off
		/// the tile's public surface.
		/// </summary>
		interface IResourceTileMembers
		{
			void OnPartAttached();
			void OnPartDetaching();
			void OnOperational();
			void OnNonOperational();
			void OnDestroying();
		}
	}
}
