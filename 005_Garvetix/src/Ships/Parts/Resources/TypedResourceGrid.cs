/*
 * Stores one resource type as a two-dimensional grid of stack tiles on a ship part, where each
 * tile is its own pickup source and delivery sink for crew and holds between zero and one stack's
 * worth. Every tile change passes through the tile's Resources setter, which clamps the value,
 * updates the grid's running total and the ship's stored total, adjusts source registration and
 * redraws the stack sprite. Grid-level adds fill the least-filled tile first, and removals take
 * from the fullest tile first. Attaching the part places the tiles, records the grid in a per-ship
 * table and pushes its totals to the ship; detaching undoes each step. Saves hold per-tile counts,
 * and loading restores them through the same clamping setter.
 */
using Garvetix.Crew;
using Garvetix.Data;
using Garvetix.Game.Gui;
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
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using Halfling.Performance;

#nullable enable
namespace Garvetix.Ships.Parts.Resources;

[SuppressMessage(category: "Performance", checkId: "CA1812:AvoidUninstantiatedInternalClasses", Justification = "Created by serializer")]
internal partial class TypedResourceGrid : BaseResourceStorage, IEnumerable<TypedResourceGrid.ResourceTile>
{
    public partial class ResourceTile : IResourceSource, IResourceSink, IResourceTileMembers, IGameObjectToolTip
    {
        /// <summary>
        /// Number of random quarter turns added to the sprite's angle; it is fixed when the tile is
        /// built.
        /// </summary>
        private readonly int _rot;
        private readonly bool _isDisabled;
        private ManagedShipQuad? _quad;
        private bool _isRegistered;
        /// <summary>
        /// Backing count; it is changed only through Resources so the grid and ship totals stay in
        /// step with it.
        /// </summary>
        private int p_resources;

        public TypedResourceGrid Grid { get; }
        public event EventHandler<EventArgs>? ResourcesChanged;

        public int Resources
        {
            get => p_resources;
            // Clamps to 0..MaxResources and acts only on a real change, so the grid total, ship
            // total, registration, sprite and events are touched once per change. Example with a
            // stack size of 10: holding 7, setting 15 gives 10, a delta of +3 to both totals.
            set
            {
                value = value.Clamp(0, MaxResources);
                if (value != p_resources)
                {
                    var delta = value - p_resources;
                    Grid._total += delta;
                    Grid.Ship?.Resources.UpdateStoredResourceTotal(Grid.ResourceType, delta);
                    p_resources = value;
                    // Runs after p_resources is updated, so the generation tile choice and the
                    // source test both see the new count; a tile stays a source while it has stock
                    // or is the generating tile.
                    if (Grid.SourcesRegistered())
                    {
                        Grid.UpdateGenerationTile();
                        if (value > 0 || ((IResourceSource)this).IsGeneratingResources)
                            ((IResourceTileMembers)this).RegisterSource();
                        else
                            ((IResourceTileMembers)this).UnregisterSource();
                    }
                    UpdateSprite();
                    Grid.OnResourcesChanged();
                    ResourcesChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }
        public bool HasResources => Resources > 0;
        /// <summary>
        /// A disabled cell has zero capacity, so adds skip it and the setter clamps it to zero.
        /// </summary>
        public int MaxResources => _isDisabled ? 0 : Grid.ResourceTypeRules.MaxStackSize;

        public IntVector2 GridCell { get; }
        public IntVector2 ShipCell { get; private set; }
        public Vector2 Center { get; private set; }
        public Rect Rect { get; private set; }

        public ResourceTile(TypedResourceGrid trg, IntVector2 gridCell,
                            bool isDisabled)
        {
            Grid = trg;
            GridCell = gridCell;
            // The angle is App.Rand.Int32(0, 3) times a half pi; with RandomSpriteRotation off the
            // sprite follows only the part direction.
            _rot = trg.Rules.RandomSpriteRotation ? App.Rand.Int32(0, 3) : 0;
            _isDisabled = isDisabled;
        }

        /// <summary>
        /// Net pending change for this tile: anticipated deliveries minus anticipated pickups for
        /// the given value type. It needs Grid.Ship to be set.
        /// </summary>
        public int GetAnticipatedDelta(MPValueType valueType)
            => Grid.Ship!.Resources.GetAnticipatedDelivery(this, valueType) - Grid.Ship.Resources.GetAnticipatedPickUp(this, valueType);

        /// <summary>
        /// Places the tile in the ship (its cell, rect and center follow the part's place) and
        /// shows its stack sprite, turned with the part and by the tile's random quarter turns.
        /// </summary>
        void IResourceTileMembers.OnPartAttached()
        {
            var part = Grid.Part;
            var ship = Grid.Ship;
            // GridRect.Location shifts the tile's grid cell into part-local cells before it is
            // turned into a ship cell with the part's location and rotation.
            ShipCell = part.Rules.GetShipRelativeCell(Grid.Rules.GridRect.Location + GridCell, part.Location, part.Rotation);
            Rect = GetRect(Grid, GridCell);
            Center = Rect.Center;
            // The quad is drawn on the grid's layer, using that layer's inflate value, at the part
            // direction plus the tile's own quarter turns.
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
            if (HasResources && ship?.Sim != null)
            {
                // Velocity is sampled at the tile's world center, so dropped nuggets keep the
                // ship's motion at that point; with no physics body it is zero.
                RotRect worldRect = ship.DetTransformShapeToWorld<Rect>(Rect);
                Vector2 velocity = (ship.Physics.Body?.GetLinearVelocityFromWorldPoint(worldRect.Center)).GetValueOrDefault();
                ship.Sim.Nuggets.DropNuggets(Grid.ResourceType, Resources, worldRect, NuggetDropSource.Storage, Grid.Part.SalvageFraction,
                    destroyed: true, ship.IsHumanPlayerShip, ship, velocity);
            }
        }

        /// <summary>
        /// Requires an earlier OnPartAttached, since the quad is dereferenced; once it is cleared,
        /// UpdateSprite returns without drawing.
        /// </summary>
        void IResourceTileMembers.OnPartDetaching()
        {
            _quad!.Sprite = null;
            _quad = null;
        }

        /// <summary>
        /// The _isRegistered flag makes this idempotent, so the setter, RegisterSourcesImpl and
        /// UpdateGenerationTile can all call it without registering the tile twice.
        /// </summary>
        void IResourceTileMembers.RegisterSource()
        {
            if (!_isRegistered)
            {
                Grid.Ship!.Resources.RegisterSource(this);
                _isRegistered = true;
            }
        }

        void IResourceTileMembers.UnregisterSource()
        {
            if (_isRegistered)
            {
                Grid.Ship!.Resources.UnregisterSource(this);
                _isRegistered = false;
            }
        }

        ID<ResourceRules> IResourceSource.ResourceType => Grid.ResourceType;
        int IResourceSource.SortPriority => ((IResourceSource)Grid).SortPriority;
        int IResourceSource.MaxPickUp => ((IResourceSource)Grid).MaxPickUp;
        float? IResourceSource.PickUpRate => ((IResourceSource)Grid).PickUpRate;
        bool IResourceSource.SuppliesResources => ((IResourceSource)Grid).SuppliesResources;

        /// <summary>
        /// Only the grid's current generation tile reports generation, so it is credited to a
        /// single tile and not to every tile of the grid.
        /// </summary>
        bool IResourceSource.IsGeneratingResources
            => ReferenceEquals(Grid._expectedGenerationTile, this) && ((IResourceSource)Grid).IsGeneratingResources;

        float IResourceSource.ExpectedResourceGenerationRate
            => ReferenceEquals(Grid._expectedGenerationTile, this) ? ((IResourceSource)Grid).ExpectedResourceGenerationRate : 0;

        SimRoot IResourceSource.Sim => Grid.Sim;
        Ship IResourceSource.Ship => Grid.Ship;
        Part IResourceSource.Part => Grid.Part;
        IntRect? IResourceSource.TileRect => new IntRect(ShipCell, IntVector2.One);

        /// <summary>
        /// Yields each path set of the part whose rect holds this tile's ship cell; it yields
        /// nothing when the part has no path sets.
        /// </summary>
        IEnumerable<ContiguousPathSet> IResourceSource.ContiguousPathSets
        {
            get
            {
                var cpsInfos = Grid.Part.ContiguousPathSets;
                if (cpsInfos != null)
                {
                    foreach ((var cps, var rect) in cpsInfos)
                    {
                        if (rect.Contains(ShipCell))
                        {
                            yield return cps;
                        }
                    }
                }
            }
        }

        Destination IResourceSource.GetPickUpDestination()
            => new(Grid.Part, location: Center);

        /// <summary>
        /// The grid decides how many to hand over; the tile's count then falls by that amount
        /// through the clamping setter.
        /// </summary>
        int IResourceSource.GiveResources(CrewSoul crew, float dt, int maxToGive)
        {
            Grid.PlayOneShotMediaEffects(Grid.ResourceTypeRules.StackPickupMediaEffects);
            var count = Grid.GiveResources(this, crew, dt, maxToGive);
            Resources -= count;
            return count;
        }

        int IResourceSource.SubtractResources(int amount)
        {
            // Caps the request at the current stock. Example: holding 4, a request of 10 returns 4
            // and leaves the tile empty.
            amount = Mathx.Min(Resources, amount);
            Resources -= amount;
            return amount;
        }

        bool IResourceSource.IsWithinSightOfTeam(int team)
            => Grid.Part.IsWithinSightOfTeam(team);

        /// <summary>
        /// The check is made on the grid for the grid's own resource type.
        /// </summary>
        bool IResourceSource.HasTargets(ID<ResourceRules> resourceType)
            => ((IResourceSource)Grid).HasTargets(Grid.ResourceType);

        bool IResourceSource.AllowExternalPickup => Grid.Rules.AllowExternalPickupAndDelivery;

        ID<ResourceRules> IResourceSink.ResourceType => Grid.ResourceType;
        /// <summary>
        /// Without a consumer the threshold is 1.
        /// </summary>
        int IResourceSink.ResupplyThreshold => Grid.Consumer?.Rules.ResupplyThreshold ?? 1;

        SimRoot IResourceSink.Sim => Grid.Sim;
        Ship IResourceSink.Ship => Grid.Ship;
        Part IResourceSink.Part => Grid.Part;
        IntRect? IResourceSink.TileRect => new IntRect(ShipCell, IntVector2.One);

        /// <summary>
        /// Other resource types get zero capacity; for the grid's type it is the free space left in
        /// this one stack.
        /// </summary>
        int IResourceSink.GetRemainingCapacity(ID<ResourceRules> resourceType, bool allowPreferredTypeMismatch)
            => (Grid.ResourceType == resourceType) ? MaxResources - Resources : 0;

        Destination IResourceSink.GetDeliveryDestination(CrewSoul crew, Destination? pickupDest)
            => new(Grid.Part, location: Center);

        int? IResourceSink.GetBaseRolePriority(Role role, ID<ResourceRules> resourceType)
            => ((IResourceSink)Grid).GetBaseRolePriority(role, resourceType);

        int IResourceSink.GetSortPriority(bool externalDelivery, MPValueType valueType)
            => ((IResourceSink)Grid).GetSortPriority(externalDelivery, valueType);

        int IResourceSink.ReceiveResources(ID<ResourceRules> resourceType, int amount, bool sticky,
                                    bool playSound)
        {
            // Free space in this stack. Example: max 10, holding 7, offered 5 gives count 3 and
            // returns 3, and the caller keeps the other 2.
            var padding = MaxResources - Resources;
            if (padding > 0 && amount > 0)
            {
                int count = Mathx.Min(padding, amount);
                Resources += count;
                if (playSound && count > 0)
                {
                    Grid.PlayOneShotMediaEffects(Grid.ResourceTypeRules.StackReceiveMediaEffects);
                    Grid.PlayOneShotMediaEffects(Grid.Rules.ReceiveResourceMediaEffects);
                }
                return count;
            }
            return 0;
        }

        bool IResourceSink.IsTargeted() => ((IResourceSink)Grid).IsTargeted();
        bool IResourceSink.IsTargetedBy(IResourceSource source) => ((IResourceSink)Grid).IsTargetedBy(source);
        bool IResourceSink.IsReverseTargeting(IResourceSource source) => ((IResourceSink)Grid).IsReverseTargeting(source);

        IEnumerable<Part> IResourceSink.GetTargeters()
            => Grid.Consumer?.GetSupplierTargets() ?? Enumerable.Empty<Part>();

        bool IResourceSink.AllowExternalDelivery => Grid.Rules.AllowExternalPickupAndDelivery;
        bool IResourceSink.OverrideExclusiveCrewAssignment => Grid.Consumer?.Rules.OverrideExclusiveCrewAssignment ?? false;

        /// <summary>
        /// Exactly one unit uses the singular name, and any other count uses the plural, or the
        /// singular when no plural key is set.
        /// </summary>
        ITextProvider IGameObjectToolTip.ToolTipText
            => Resources == 1 ? Grid.ResourceTypeRules.NameKey : Grid.ResourceTypeRules.PluralNameKey ?? Grid.ResourceTypeRules.NameKey;
        RotRect IGameObjectToolTip.WorldRect => Grid.Ship.TransformShapeToWorld<RotRect>(Rect);
        bool IGameObjectToolTip.IsValid => Grid.Game is not null;

        /// <summary>
        /// Picks a stack sprite by count, or clears the sprite when the tile is empty or the type
        /// has no stack sprites.
        /// </summary>
        private void UpdateSprite()
        {
            if (_quad is null) return;
            if (HasResources)
            {
                var trt = Grid.ResourceTypeRules;
                var stackSprites = trt.StackSprites;
                if (stackSprites != null && stackSprites.Length > 0)
                {
                    // Every ResourcesPerStackSprite units advance one sprite, capped at the last
                    // one. Example with 5 per sprite and 4 sprites: 12 gives (11)/5 = 2, and 30
                    // gives 29/5 = 5, capped to 3.
                    int sprInd = Mathx.Min((Resources - 1) / trt.ResourcesPerStackSprite,
                                        stackSprites.Length - 1);
                    _quad.Sprite = stackSprites[sprInd];
                    return;
                }
            }
            _quad.Sprite = null;
        }

        /// <summary>
        /// Maps a grid cell to its ship-relative rect by splitting the inset grid rect evenly into
        /// cells.
        /// </summary>
        private static Rect GetRect(TypedResourceGrid trg, IntVector2 gridLoc)
        {
            // u and v are the cell's edges as fractions of the grid size. Example: width 4 and x =
            // 1 give u0 = 0.25 and u1 = 0.5.
            float u0 = Mathx.UnclampedInverseLerp(0, trg.Rules.GridRect.Width,
                                                  gridLoc.X);
            float u1 = Mathx.UnclampedInverseLerp(0, trg.Rules.GridRect.Width,
                                                  gridLoc.X + 1);

            float v0 = Mathx.UnclampedInverseLerp(0, trg.Rules.GridRect.Height,
                                                  gridLoc.Y);
            float v1 = Mathx.UnclampedInverseLerp(0, trg.Rules.GridRect.Height,
                                                  gridLoc.Y + 1);

            // The fractions are laid across the inset rect, not the raw grid rect. Example: inset
            // left 0.1 and right 3.9 with u0 = 0.25 and u1 = 0.5 give left 1.05 and right 2.0.
            var insetGridRect = trg.Rules.SpriteInset.ShrinkRect(trg.Rules.GridRect);
            float left = Mathx.UnclampedLerp(insetGridRect.Left, insetGridRect.Right, u0);
            float right = Mathx.UnclampedLerp(insetGridRect.Left, insetGridRect.Right, u1);
            float top = Mathx.UnclampedLerp(insetGridRect.Top, insetGridRect.Bottom, v0);
            float bottom = Mathx.UnclampedLerp(insetGridRect.Top, insetGridRect.Bottom, v1);
            var itrRect = Rect.FromEdges(left, top, right, bottom);

            var part = trg.Part;
            // Turns the part-local rect into ship space using the part's location, rotation and
            // horizontal flip.
            return part.Rules.GetShipRelativeRect(itrRect, part.Location,
                                                  part.Rotation, part.FlipX);
        }
    }

    /// <summary>
    /// The grid drives these lifecycle and registration hooks on its tiles through explicit casts;
    /// being private, the interface keeps them out of the tiles' public surface.
    /// </summary>
    private interface IResourceTileMembers
    {
        void OnPartAttached();
        void OnPartDetaching();
        void RegisterSource();
        void UnregisterSource();
        void OnDestroying();
    }

    public override event EventHandler<EventArgs> MaxResourcesChanged
    {
        // we don't really plan on changing these for typed resource grids
        add { }
        remove { }
    }

    public new TypedResourceGridRules Rules
    {
        // Unsafe.As makes no runtime type check, so base.Rules must hold a TypedResourceGridRules
        // object.
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => Unsafe.As<TypedResourceGridRules>(base.Rules);
    }

    /// <summary>
    /// Holds one tile per grid cell; it is built once in the constructor and never resized.
    /// </summary>
    private readonly Fast2DArray<ResourceTile> _grid;
    /// <summary>
    /// A running sum kept up to date by the tiles' setter deltas and not by rescanning the tiles.
    /// </summary>
    private int _total;
    /// <summary>
    /// The tile that reports generation, set by UpdateGenerationTile and cleared on unregistration.
    /// </summary>
    private ResourceTile? _expectedGenerationTile;

    public override int Resources
    {
        get => _total;
        // Setting routes the difference through AddResources. Example: a total of 12 set to 5
        // calls AddResources(-7).
        set => AddResources(value - _total);
    }

    public override int AnticipatedResources
    {
        get
        {
            // The base amount plus each tile's confirmed anticipated delta; it needs the ship to
            // be set.
            int anticipatedTotal = base.AnticipatedResources;
            for (int y = 0; y < _grid.Height; ++y)
                for (int x = 0; x < _grid.Width; ++x)
                    anticipatedTotal += _grid[x, y].GetAnticipatedDelta(MPValueType.Confirmed);
            return anticipatedTotal;
        }
    }

    /// <summary>
    /// The sum of tile capacities, computed once in the constructor, where disabled cells add zero.
    /// </summary>
    public override int MaxResources { get; }

    public override bool HasSaveState => true;

    public override int ResourcesReadyToUse
    {
        get
        {
            // Reports nothing until DelayBeforeReadyToUse has passed since the last add that
            // placed any resources.
            if (Sim!.LogicalTime < _readyDelayedSince + Rules.DelayBeforeReadyToUse)
                return 0;

            return Resources;
        }
    }

    public int GridWidth => _grid.Width;
    public int GridHeight => _grid.Height;
    public ResourceTile this[int x, int y] => _grid[x, y];
    public ResourceTile this[IntVector2 cell] => _grid[cell];

    /// <summary>
    /// Set by AddResources whenever at least one unit is placed.
    /// </summary>
    private Time _readyDelayedSince = Time.MinValue;

    public TypedResourceGrid(TypedResourceGridRules rules)
        : base(rules)
    {
        _grid = new(rules.GridRect.Width, rules.GridRect.Height);

        for (int y = 0; y < rules.GridRect.Height; ++y)
        {
            for (int x = 0; x < rules.GridRect.Width; ++x)
            {
                var cell = new IntVector2(x, y);
                // Cells in DisableCells still get a tile, but with zero capacity.
                var tile = new ResourceTile(this, cell,
                                            rules.DisableCells?.Contains(cell) ?? false);
                _grid[x, y] = tile;
                MaxResources += tile.MaxResources;
            }
        }
    }

    public override void ReadFrom(GenericSerialReader reader)
    {
        base.ReadFrom(reader);
        if (reader.HasValueAt("GridResources"))
        {
            // Copies only the overlap of the saved and current grid sizes. Example: a saved 5x3
            // into a 4x4 grid copies 4x3, and the other tiles keep their counts.
            var gridRes = reader.ReadFromPath<Fast2DArray<int>>("GridResources");
            int width = Mathx.Min(gridRes.Width, _grid.Width);
            int height = Mathx.Min(gridRes.Height, _grid.Height);
            for (int y = 0; y < height; ++y)
            {
                for (int x = 0; x < width; ++x)
                {
                    int res = gridRes[x, y];
                    // Each loaded value goes through the tile setter, so it is clamped to the
                    // tile's capacity and the totals follow.
                    _grid[x, y].Resources = res;
                }
            }
        }
    }

    /// <summary>
    /// Writes per-tile counts under the same "GridResources" path that ReadFrom reads.
    /// </summary>
    public override void WriteTo(GenericSerialWriter writer)
    {
        base.WriteTo(writer);
        var gridRes = new Fast2DArray<int>(_grid.Width, _grid.Height);
        for (int y = 0; y < _grid.Height; ++y)
            for (int x = 0; x < _grid.Width; ++x)
                gridRes[x, y] = _grid[x, y].Resources;
        writer.WriteToPath("GridResources", gridRes);
    }

    public override void GetIntegrityHash(IntegrityHash iHash)
    {
        // Hashes the dimensions and then the counts in row-major order, so two grids match only
        // with the same shape and the same layout.
        _grid.Width.GetIntegrityHash(iHash);
        _grid.Height.GetIntegrityHash(iHash);
        for (int y = 0; y < _grid.Height; ++y)
            for (int x = 0; x < _grid.Width; ++x)
                _grid[x, y].Resources.GetIntegrityHash(iHash);
    }

    /// <summary>
    /// Positive amounts fill the least-filled tile with room, one tile at a time; negative amounts
    /// drain the fullest tile first. Any part that does not fit or is not available is dropped.
    /// </summary>
    public override void AddResources(int amount)
    {
        int start = amount;
        if (amount > 0)
        {
            // Example: three tiles of capacity 10 holding 3, 7 and 10, plus 12: the first goes to
            // 10 (5 left), the second goes to 10 (2 left), then no tile has room and the loop
            // stops with 2 unplaced.
            do
            {
                var tile = GetBestAddTile();
                if (tile == null)
                    break;

                int padding = tile.MaxResources - tile.Resources;
                int count = Mathx.Min(amount, padding);
                tile.Resources += count;
                amount -= count;
            } while (amount > 0);

            // The readiness delay restarts only when something was actually placed.
            if (amount < start)
                _readyDelayedSince = Sim?.LogicalTime ?? Time.MinValue;
        }
        else if (amount < 0)
        {
            // Example: tiles holding 4 and 9, minus 6: the tile with 9 drops to 3 and the loop
            // ends.
            do
            {
                var tile = GetBestRemoveTile();
                if (tile == null)
                    break;

                int count = Mathx.Min(-amount, tile.Resources);
                tile.Resources -= count;
                amount += count;
            } while (amount < 0);
        }
    }

    /// <summary>
    /// Raises the total to InitToMaxResources, or to capacity when that is unset, but never lowers
    /// a larger current total.
    /// </summary>
    public void InitializeToMax() => Resources = Mathx.Max(Rules.InitToMaxResources ?? MaxResources, Resources);

    IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();

    /// <summary>
    /// Yields the tiles in row-major order: each row of x values, rows in increasing y.
    /// </summary>
    public new IEnumerator<ResourceTile> GetEnumerator()
    {
        for (int y = 0; y < _grid.Height; ++y)
            for (int x = 0; x < _grid.Width; ++x)
                yield return _grid[x, y];
    }

    /// <summary>
    /// Scans linearly and returns the first tile whose ship-relative rect holds the point, or null.
    /// </summary>
    public ResourceTile? GetTileUnderShipPoint(Vector2 shipPoint)
    {
        for (int y = 0; y < _grid.Height; ++y)
            for (int x = 0; x < _grid.Width; ++x)
            {
                var tile = _grid[x, y];
                if (tile.Rect.Contains(shipPoint))
                    return tile;
            }
        return null;
    }

    /// <summary>
    /// Lists each ship's attached grids; the weak table does not keep the ship alive. Entries are
    /// added on attach and removed on detach.
    /// </summary>
    private static readonly ConditionalWeakTable<Ship, List<TypedResourceGrid>>
        s_shipTypedResourceGrids = new();

    /// <summary>
    /// Throws on a null ship and returns an empty sequence for a ship with no grids.
    /// </summary>
    public static IEnumerable<TypedResourceGrid> GetAllOnShip(Ship ship)
    {
        if (ship is null)
            throw new ArgumentNullException(nameof(ship));

        if (s_shipTypedResourceGrids.TryGetValue(ship, out var list))
            return list;

        return Enumerable.Empty<TypedResourceGrid>();
    }

    private ResourceTile? GetBestAddTile()
    {
        ResourceTile? best = null;
        int bestRes = int.MaxValue;
        for (int y = 0; y < _grid.Height; ++y)
            for (int x = 0; x < _grid.Width; ++x)
            {
                var tile = _grid[x, y];
                // The strict comparisons keep the first tile in row-major order on ties; full and
                // disabled tiles never qualify, so the method returns null when nothing has room.
                if (tile.Resources < bestRes && tile.Resources < tile.MaxResources)
                {
                    best = tile;
                    bestRes = tile.Resources;
                }
            }
        return best;
    }

    /// <summary>
    /// Mirrors GetBestAddTile: it picks the fullest non-empty tile, the first on ties, or null when
    /// all are empty.
    /// </summary>
    private ResourceTile? GetBestRemoveTile()
    {
        ResourceTile? best = null;
        int bestRes = int.MinValue;
        for (int y = 0; y < _grid.Height; ++y)
            for (int x = 0; x < _grid.Width; ++x)
            {
                var tile = _grid[x, y];
                if (tile.Resources > bestRes && tile.HasResources)
                {
                    best = tile;
                    bestRes = tile.Resources;
                }
            }
        return best;
    }

    protected sealed override void OnPartAttached2()
    {
        // The grid is added to the ship's list before the tiles attach, and detaching removes it
        // last.
        var list = s_shipTypedResourceGrids.GetValue(Ship, _ => new());
        list.Add(this);
        for (int y = 0; y < _grid.Height; ++y)
            for (int x = 0; x < _grid.Width; ++x)
                ((IResourceTileMembers)_grid[x, y]).OnPartAttached();
        // The whole stored amount and capacity are pushed to the ship here, and the same amounts
        // are taken off again on detach.
        Ship.Resources.UpdateStoredResourceTotal(ResourceType, Resources);
        Ship.Resources.UpdateExplicitCapacityTotal(ResourceType, MaxResources);
        Ship.Resources.UpdateImplicitCapacityTotal(ResourceType, MaxResources);
        // Only grids flagged DrainOnFtlJump subscribe, and detaching unsubscribes under the same
        // flag.
        if (Rules.DrainOnFtlJump)
            Ship.BeforeFtlJump += OnBeforeFtlJump;
    }

    protected sealed override void OnPartDetaching2()
    {
        if (Rules.DrainOnFtlJump)
            Ship.BeforeFtlJump -= OnBeforeFtlJump;
        Ship.Resources.UpdateStoredResourceTotal(ResourceType, -Resources);
        Ship.Resources.UpdateExplicitCapacityTotal(ResourceType, -MaxResources);
        Ship.Resources.UpdateImplicitCapacityTotal(ResourceType, -MaxResources);

        for (int y = 0; y < _grid.Height; ++y)
            for (int x = 0; x < _grid.Width; ++x)
                ((IResourceTileMembers)_grid[x, y]).OnPartDetaching();
        // Detaching a grid that was never recorded for this ship throws.
        if (!s_shipTypedResourceGrids.TryGetValue(Ship, out var list) ||
            !list.Remove(this))
            throw new InvalidOperationException("Was not associated with ship.");
    }

    /// <summary>
    /// Subscribes to the part's Destroying event so the tiles can spill their stock;
    /// OnRemovedFromPart2 unsubscribes.
    /// </summary>
    protected sealed override void OnAddedToPart2(Part part)
    {
        part.Destroying += OnDestroying;
    }

    protected sealed override void OnRemovedFromPart2(Part part)
    {
        part.Destroying -= OnDestroying;
    }

    protected override void RegisterSourcesImpl()
    {
        // The generation tile is chosen first, so the loop's IsGeneratingResources test sees it;
        // the chosen tile is registered inside UpdateGenerationTile.
        UpdateGenerationTile();
        for (int y = 0; y < _grid.Height; ++y)
        {
            for (int x = 0; x < _grid.Width; ++x)
            {
                var tile = _grid[x, y];
                // Empty tiles that are not generating stay unregistered.
                if (tile.HasResources || ((IResourceSource)tile).IsGeneratingResources)
                    ((IResourceTileMembers)tile).RegisterSource();
            }
        }
    }

    protected override void UnregisterSourcesImpl()
    {
        for (int y = 0; y < _grid.Height; ++y)
        {
            for (int x = 0; x < _grid.Width; ++x)
            {
                ((IResourceTileMembers)_grid[x, y]).UnregisterSource();
            }
        }
        // Cleared so the next registration picks a fresh generation tile.
        _expectedGenerationTile = null;
    }

    private void UpdateGenerationTile()
    {
        // While the grid generates, the least-filled tile with room is named as the place where
        // new resources are expected; otherwise no tile is named.
        var newGenTile = ((IResourceSource)this).IsGeneratingResources ? GetBestAddTile() : null;
        if (!ReferenceEquals(newGenTile, _expectedGenerationTile))
        {
            // The old generation tile is unregistered only when empty, since a tile with stock
            // must stay a pickup source.
            if (_expectedGenerationTile != null && _expectedGenerationTile.Resources == 0)
                ((IResourceTileMembers)_expectedGenerationTile).UnregisterSource();
            _expectedGenerationTile = newGenTile;
            ((IResourceTileMembers?)_expectedGenerationTile)?.RegisterSource();
        }
    }

    /// <summary>
    /// Setting zero routes through AddResources with the negated total, which empties every tile.
    /// </summary>
    void OnBeforeFtlJump(Object? sender, EventArgs e)
    {
        Resources = 0;
    }

    /// <summary>
    /// Forwards the destruction to each tile, and each tile that holds resources drops them as
    /// nuggets.
    /// </summary>
    void OnDestroying(Object? sender, EventArgs e)
    {
        for (int y = 0; y < _grid.Height; ++y)
        {
            for (int x = 0; x < _grid.Width; ++x)
            {
                ((IResourceTileMembers)_grid[x, y]).OnDestroying();
            }
        }
    }

    /// <summary>
    /// Sums the tiles directly, giving a value to compare with the running _total.
    /// </summary>
    private int GetTotalResources()
    {
        int total = 0;
        for (int y = 0; y < _grid.Height; ++y)
            for (int x = 0; x < _grid.Width; ++x)
                total += _grid[x, y].Resources;
        return total;
    }

    /// <summary>
    /// Calls to this method are removed from builds without the DEBUG symbol.
    /// </summary>
    [Conditional("DEBUG")]
    private void ValidateTotal()
    {
        int realTotal = GetTotalResources();
    }
}
