/*
 * Keeps a ship's external wall quads in step with its parts. Part added, removed and
 * health-changed events only record the part in a pending set and ask the renderer for a geometry
 * refresh. The refresh then recomputes the situation code for each cell the part occupies and each
 * adjacent cell, and clears the set. ShouldNotHaveWall decides whether a shared face needs a wall
 * by checking both sides, and CalculateHealth accumulates normalized part health over cells.
 */
using Garvetix.Ships.Rendering;
using Garvetix.Ships.Parts;
using Halfling.Geometry;
using System.Linq;
using System.Collections.Generic;

namespace Garvetix.Ships.Parts
{
    sealed partial class ExternalWallsManager
        : ShipComponent, IGeometryRefreshable
    {
        public ExternalWallRules Rules
        {
            get { return Ship.Rules.ExternalWalls; }
        }

        public ExternalWallRules RoofRules
        {
            get { return Ship.Rules.ExternalRoofWalls; }
        }

        readonly Dictionary<IntVector2, ManagedShipQuad> _walls = new Dictionary<IntVector2, ManagedShipQuad>();
        readonly Dictionary<IntVector2, ManagedShipQuad> _roofWalls = new Dictionary<IntVector2, ManagedShipQuad>();

        /// <summary>
        /// A set, so a part changed several times before the next refresh is updated only once.
        /// </summary>
        readonly HashSet<Part> _updatedParts = new HashSet<Part>();

        public ExternalWallsManager(Ship ship)
        {
            ship.Parts.PartAdded += OnPartAdded;
            ship.Parts.PartRemoved += OnPartRemoved;
        }

        void IGeometryRefreshable.RefreshGeometry(Ship callingShip)
        {
            foreach (var part in this._updatedParts)
            {
                UpdateCells(part);
            }
            // Cleared after the loop rather than inside it, since a HashSet cannot be modified
            // while it is being enumerated.
            this._updatedParts.Clear();
        }

        void OnPartAdded(Part part)
        {
            this._updatedParts.Add(part);
            Ship.Renderer.RegisterGeometryRefresh(this);
            part.HealthChanged += OnPartHealthChanged;
        }

        void OnPartRemoved(Part part)
        {
            // A removed part is still queued, so the cells it covered and their neighbours get
            // recomputed on the next refresh.
            this._updatedParts.Add(part);
            Ship.Renderer.RegisterGeometryRefresh(this);
            part.HealthChanged -= OnPartHealthChanged;
        }

        void OnPartHealthChanged(Part part,
                                 int  oldHealth,
                                 int  newHealth)
        {
            this._updatedParts.Add(part);
            Ship.Renderer.RegisterGeometryRefresh(this);
        }

        void UpdateCells(Part part)
        {
            foreach (var pos in part.GetCells(PartRectType.Physical))
            {
                UpdateCell(pos);
            }

            // Neighbouring cells are refreshed too, because whether a shared face has a wall
            // depends on both sides.
            foreach (var adjCell in part.GetAdjacentCells(PartRectType.Physical, AdjacencyFlags.All))
            {
                UpdateCell(adjCell);
            }
        }

        void UpdateCell(IntVector2 cell)
        {
            var                       sitCode      = CalculateSitCode(cell);

            UpdateCell(cell, sitCode);
        }

        bool ShouldNotHaveWall(AdjacencyFlags ourWalls,
                               IntVector2 ourCell, IntVector2 theirCell,
                               AdjacencyFlags ourWallToCheck)
        {
            ourWalls &= ourWallToCheck;

            AdjacencyFlags theirWalls;
            // Across a virtual internal cell, the other side counts as walled on every face.
            if (Ship.Parts.HasVirtualInternalCell(ourCell, theirCell))
            {
                theirWalls = AdjacencyFlags.All;
            }
            else
            {
                var theirPart = Ship.Parts[theirCell, PartRectType.Normal];
                theirWalls = theirPart?.Rules.GetExternalWalls(theirCell, theirPart.Location, theirPart.Rotation)
                           ?? AdjacencyFlags.None;
            }

            // A half turn of the checked direction gives the facing side of their cell, e.g. our
            // right face meets their left face.
            theirWalls &= ourWallToCheck.Rotate(2);

            // There is no wall when either side lacks one on the shared face; an empty neighbour
            // cell gives None, so the result is true.
            var noWall = ourWalls == AdjacencyFlags.None
                      || theirWalls == AdjacencyFlags.None;

            return noWall;
        }

        struct CalculateHealthState
        {
            public ExternalWallsManager This;

            public float totalNormalizedHealth;
            public int   cellCount;
        }

        void CalculateHealth(IntVector2 partCell, ref CalculateHealthState state)
        {
            var part = Ship.Parts[partCell, PartRectType.Normal];

            if (part != null)
            {
                // Adds health over max health for each occupied cell, e.g. 30 of 60 adds 0.5;
                // empty cells add nothing and are not counted.
                state.totalNormalizedHealth += (float)part.Health / part.Rules.MaxHealth;
                state.cellCount++;
            }
        }
    }
}
