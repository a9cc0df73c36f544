/*
 * Maintains the walking-cost grids that crew pathfinding runs on for one ship, and keeps them in
 * step with the ship's layout. Part, door and fire events recompute or clear per-cell,
 * per-direction step costs in two grids: a base grid and a grid that also weighs crew traffic.
 * Registered crew paths are indexed by the cells they cross, so any layout change can release the
 * paths through the affected cells. Thread-local A* pathfinders read these grids for path finding
 * and nearest-crew or nearest-part searches. The grids and pathfinders do not exist until the
 * first passable part is added, and they are rebuilt whenever the covered area has to grow.
 */
using Garvetix.Crew;
using Garvetix.Ships.Doors;
using Garvetix.Ships.Parts;
using Halfling;
using Halfling.Geometry;
using Halfling.Logging;
using Halfling.Pathfinding;
using Halfling.Performance;
using Halfling.Pooling;
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;


namespace Garvetix.Ships.Crew.Pathing
{
    partial class PathManager : ShipComponent, IDisposable
    {
        /// <summary>
        /// Padding, in cells, added past a rect's edge whenever the grid bounds are created or
        /// grown, so nearby additions usually fit without another reallocation.
        /// </summary>
        private const int EXTEND_EDGE_BY = 5;
        /// <summary>
        /// One pathfinder per thread, created lazily on first use of Value; stays null until the
        /// first passable part arrives, and the search methods check for that null.
        /// </summary>
        private ThreadLocal<AStarGridPathfinder> _pathfinders;
        /// <summary>
        /// Ship-cell rectangle covered by the three grids; a ship cell (x, y) sits at array index
        /// (x - _bounds.X, y - _bounds.Y).
        /// </summary>
        private IntRect _bounds;
        /// <summary>
        /// Indexed [direction slot, x, y]: the cost of stepping out of that cell in that direction
        /// without traffic, with positive infinity meaning the step is impossible.
        /// </summary>
        private Fast3DArray<float> _baseCosts;
        /// <summary>
        /// Same layout as _baseCosts, but each step cost also includes the slowdown from traffic;
        /// UpdateCellTraffic adjusts it incrementally.
        /// </summary>
        private Fast3DArray<float> _trafficCosts;
        /// <summary>
        /// Traffic amount per cell and slot; the value in slot d slows movement through the cell in
        /// the direction opposite to d.
        /// </summary>
        private Fast3DArray<float> _traffic;
        public CrewRules Rules => GameApp.Rules.Crew;
        /// <summary>
        /// Reports true while no pathfinder exists yet; otherwise it asks the calling thread's
        /// pathfinder, which creates one for that thread if needed.
        /// </summary>
        public bool DidReachMaxIterations => _pathfinders == null || _pathfinders.Value.DidReachMaxIterations;
        /// <summary>
        /// Every currently registered path; membership decides whether Register or Release does any
        /// work.
        /// </summary>
        private readonly HashSet<CrewPath> _paths = new();
        /// <summary>
        /// Reverse index from cell to the registered paths crossing it; a cell's pooled list is
        /// removed and disposed once it becomes empty.
        /// </summary>
        private readonly Dictionary<IntVector2, TempList<CrewPath>> _pathsByCell = new();

        /// <summary>
        /// Only subscribes to layout events; the grids are built lazily by the first part-added
        /// event that calls UpdateCosts.
        /// </summary>
        public PathManager(Ship ship)
        {
            ship.Parts.PartAdded += OnPartAdded;
            ship.Parts.PartRemoving += OnPartRemoving;
            ship.Doors.DoorAdded += OnDoorModified;
            ship.Doors.DoorRemoved += OnDoorModified;
            ship.Fires.FireAdded += OnFireAdded;
            ship.Fires.FireRemoved += OnFireRemoved;
        }

        /// <summary>
        /// Disposes only the per-thread pathfinders, and does nothing when none were ever created.
        /// </summary>
        public void Dispose()
        {
            _pathfinders?.Dispose();
        }

        /// <summary>
        /// Turns both cells into 1x1 rects and delegates to the rect-to-rect overload.
        /// </summary>
        public CrewPath FindPath(IntVector2 start, IntVector2 end, bool useTraffic = false)
        {
            IntRect startRect = new(start.X, start.Y, 1, 1);
            IntRect endRect = new(end.X, end.Y, 1, 1);
            return FindPath(startRect, endRect, useTraffic);
        }

        /// <summary>
        /// Paths to a part, and afterwards stores the destination's specific point (possibly null)
        /// on the resulting path as its final point.
        /// </summary>
        public CrewPath FindPath(IntVector2 start, Destination end, bool useTraffic)
        {
            CrewPath path;
            // With an exact point, the goal is that point's cell only when the part demands
            // Manhattan pathing inside it; otherwise reaching any cell of the part's physical rect
            // is enough.
            if (end.SpecificPoint is Vector2 exactEnd)
            {
                IntVector2 endCell = Ship.GetCellFromShipLoc(exactEnd);
                if (end.Part.Rules.ForceManhattenPathInPart)
                    path = FindPath(start, endCell, useTraffic);
                else
                    path = FindPath(start, end.Part.PhysicalRect, useTraffic);
            }
            else
                path = FindPath(start, end.Part.PhysicalRect, useTraffic);

            // No route was found, so there is no path to stamp with a final point.
            if (path == null)
                return null;

            ((ICrewPathMembers)path).SetFinalPoint(end.SpecificPoint);

            return path;
        }

        /// <summary>
        /// Wraps the end cell as a 1x1 rect and delegates to the rect-to-rect overload.
        /// </summary>
        public CrewPath FindPath(IntRect start, IntVector2 end, bool useTraffic)
        {
            IntRect endRect = new(end.X, end.Y, 1, 1);
            return FindPath(start, endRect, useTraffic);
        }

        /// <summary>
        /// Wraps the start cell as a 1x1 rect and delegates to the rect-to-rect overload.
        /// </summary>
        public CrewPath FindPath(IntVector2 start, IntRect end, bool useTraffic)
        {
            IntRect startRect = new(start.X, start.Y, 1, 1);
            return FindPath(startRect, end, useTraffic);
        }

        /// <summary>
        /// Registers a path so later layout changes through its cells can release it; registering
        /// the same path again does nothing and adds no extra traffic.
        /// </summary>
        public void RegisterPath(CrewPath path)
        {
            if (path == null)
                throw new ArgumentNullException(nameof(path));

            if (_paths.Add(path))
            {
                // Indexes the path under every cell it visits, allocating a pooled list the first
                // time a cell gets a path.
                foreach (IntVector2 cell in ((ICrewPathMembers)path).GetGridPathList())
                {
                    if (!_pathsByCell.TryGetValue(cell, out TempList<CrewPath> cellPaths))
                        _pathsByCell.Add(cell, cellPaths = TempList<CrewPath>.Alloc());

                    cellPaths.Add(path);
                }

                // Traffic is added only once per registration, and ReleasePath subtracts the same
                // total.
                AddPathTraffic(path, Rules.TotalPathTrafficIncrease);
            }
        }

        /// <summary>
        /// Undoes RegisterPath and returns true, or returns false with no effect when the path is
        /// not registered.
        /// </summary>
        public bool ReleasePath(CrewPath path)
        {
            if (path == null)
                throw new ArgumentNullException(nameof(path));

            if (_paths.Remove(path))
            {
                // Detaches the crew member before anything else is undone.
                path.Crew = null;

                AddPathTraffic(path, -Rules.TotalPathTrafficIncrease);

                // Removes the path from each cell's list; a list left empty is dropped from the
                // index and disposed, so the dictionary keeps no empty entries.
                foreach (IntVector2 cell in ((ICrewPathMembers)path).GetGridPathList())
                {
                    TempList<CrewPath> cellPaths = _pathsByCell[cell];
                    bool wasRemoved = cellPaths.Remove(path);

                    if (cellPaths.Count == 0)
                    {
                        _pathsByCell.Remove(cell);
                        cellPaths.Dispose();
                    }
                }

                ((ICrewPathMembers)path).OnReleased();

                return true;
            }

            return false;
        }

        /// <summary>
        /// Lazily yields crew members in the order the pathfinder reaches their cells, each paired
        /// with the path distance to that cell. Nothing is yielded before any passable part exists.
        /// </summary>
        public IEnumerable<(ShipCrew Crewman, float Distance)> SearchCrewFrom(IntRect searchOrigin, bool useTraffic, int maxSearchIterations = int.MaxValue)
        {
            if (_pathfinders == null)
                yield break;

            // The thread's pathfinder is re-pointed at whichever cost grid was chosen, so two
            // searches enumerated in turn on one thread share this one instance.
            AStarGridPathfinder pathfinder = _pathfinders.Value;
            pathfinder.Reset(useTraffic ? _trafficCosts : _baseCosts);

            // maxSearchIterations caps how far the shortest-path expansion runs; a cell holding
            // several crew yields each of them with the same distance.
            foreach ((IntVector2 cellLoc, float dist) in pathfinder.FindAllShortestPaths(searchOrigin, null, maxSearchIterations, true))
            {
                IEnumerable<ShipCrew> crew = Ship.Crew.GetCrewAt(cellLoc);
                foreach (ShipCrew man in crew)
                    yield return (man, dist);
            }
        }

        /// <summary>
        /// Yields each distinct part once, at the first cell where the search reaches it, together
        /// with that distance and cell.
        /// </summary>
        public IEnumerable<(Part Part, float Distance, IntVector2 Cell)> SearchPartsFrom(IntRect searchOrigin, bool useTraffic, int maxSearchIterations = int.MaxValue)
        {
            if (_pathfinders == null)
                yield break;

            // The pooled set lives for the whole enumeration and is disposed when the caller
            // finishes or disposes the enumerator.
            using (TempHashSet<Part> foundParts = TempHashSet<Part>.Alloc())
            {
                AStarGridPathfinder pathfinder = _pathfinders.Value;
                pathfinder.Reset(useTraffic ? _trafficCosts : _baseCosts);

                foreach ((IntVector2 cellLoc, float dist) in pathfinder.FindAllShortestPaths(searchOrigin, null, maxSearchIterations, true))
                {
                    Part part = Ship.Parts[cellLoc, PartRectType.Physical];
                    if (foundParts.Add(part))
                        yield return (part, dist, cellLoc);
                }
            }
        }

        /// <summary>
        /// Wraps the single origin cell as a 1x1 rect and delegates to the rect overload.
        /// </summary>
        public IEnumerable<(Part, float, IntVector2)> SearchPartsFrom(IntVector2 searchOrigin, bool useTraffic, int maxSearchIterations = int.MaxValue)
        {
            return SearchPartsFrom(new IntRect(in searchOrigin, in IntVector2.One), useTraffic, maxSearchIterations);
        }

        /// <summary>
        /// Wraps the single origin cell as a 1x1 rect and delegates to the rect overload.
        /// </summary>
        public IEnumerable<(IntVector2 CellLoc, int BreadthExpansions)> BreadthFirstPassabilitySearch(IntVector2 searchOrigin, int maxBreadthExpansions, Predicate<IntVector2> allowCell = null, PartRules overrideOriginType = null)
        {
            return BreadthFirstPassabilitySearch(new IntRect(in searchOrigin, in IntVector2.One), maxBreadthExpansions, allowCell, overrideOriginType);
        }

        /// <summary>
        /// Yields cells level by level, paired with their breadth level: origin cells at 0, their
        /// passable neighbours at 1, and so on, through level maxBreadthExpansions. For example, a
        /// 1x1 origin with max 1 yields the origin at 0, then its reachable neighbours at 1, and
        /// then stops.
        /// </summary>
        public IEnumerable<(IntVector2 CellLoc, int BreadthExpansions)> BreadthFirstPassabilitySearch(IntRect searchOrigin, int maxBreadthExpansions, Predicate<IntVector2> allowCell = null, PartRules overrideOriginType = null)
        {
            HashSet<IntVector2> visited = new();
            Queue<IntVector2> searchSet = new();
            Queue<IntVector2> nextSearchSet = new();
            // Origin cells are yielded at level 0 without being checked by allowCell.
            foreach (IntVector2 cell in searchOrigin)
            {
                searchSet.Enqueue(cell);
                visited.Add(cell);
            }
            // The bound is inclusive, so a maxBreadthExpansions of 0 still yields the origin
            // cells; the loop ends early once a level finds nothing new.
            for (int i = 0; i <= maxBreadthExpansions && searchSet.Count > 0; i++)
            {
                while (searchSet.Count > 0)
                {
                    IntVector2 cell = searchSet.Dequeue();
                    yield return (cell, i);
                    // Origin cells take their neighbours from the override rules when given; every
                    // other cell uses the base cost grid.
                    foreach (IntVector2 adjacentCell in GetAdjacentPassableCells(cell, searchOrigin.Contains(in cell) ? overrideOriginType : null))
                    {
                        if (visited.Contains(adjacentCell))
                            continue;

                        // A rejected cell is not marked visited, so allowCell may be asked about
                        // it again when it is reached from another neighbour.
                        if (allowCell == null || allowCell(adjacentCell))
                        {
                            visited.Add(adjacentCell);
                            nextSearchSet.Enqueue(adjacentCell);
                        }
                    }
                }
                // The drained queue becomes the next level's empty buffer, and the filled one
                // becomes the current level.
                Util.Swap(ref searchSet, ref nextSearchSet);
            }
        }

        /// <summary>
        /// A cell is passable when a physical part covers it and that part's crew speed factor is
        /// not zero.
        /// </summary>
        public bool IsPassable(IntVector2 cell)
        {
            Part part = Ship.Parts[cell, PartRectType.Physical];
            return part != null && part.Rules.CrewSpeedFactor.IsNonZero;
        }

        /// <summary>
        /// Logs the grid offsets and sizes, then one character per grid cell. Heavy box-drawing
        /// glyphs mark passable cells and light ones mark impassable cells, the glyph shape encodes
        /// which of the four base-cost slots are finite, and X or x means no slot is.
        /// </summary>
        public void LogPassabilityState()
        {
            Logger.Log($"XOffset: {-_bounds.X}");
            Logger.Log($"YOffset: {-_bounds.Y}");
            // Dimension 0 of the arrays holds the four direction slots, so Height is the x extent
            // and Depth is the y extent.
            Logger.Log($"Array width: {_baseCosts.Height}");
            Logger.Log($"Array height: {_baseCosts.Depth}");
            StringBuilder sb = new();
            for (int writeY = 0; writeY < _baseCosts.Depth; writeY++)
            {
                for (int writeX = 0; writeX < _baseCosts.Height; writeX++)
                {
                    const int LEFT_FLAG = 1 << 0;
                    const int RIGHT_FLAG = 1 << 1;
                    const int UP_FLAG = 1 << 2;
                    const int DOWN_FLAG = 1 << 3;
                    const int NOT_PASSABLE_FLAG = 1 << 4;
                    int flags = 0;
                    // Each finite slot sets its own bit, so a cell's flags combine up to four
                    // direction bits with the impassable bit.
                    if (!float.IsPositiveInfinity(_baseCosts[0, writeX, writeY]))
                        flags |= LEFT_FLAG;
                    if (!float.IsPositiveInfinity(_baseCosts[1, writeX, writeY]))
                        flags |= RIGHT_FLAG;
                    if (!float.IsPositiveInfinity(_baseCosts[2, writeX, writeY]))
                        flags |= UP_FLAG;
                    if (!float.IsPositiveInfinity(_baseCosts[3, writeX, writeY]))
                        flags |= DOWN_FLAG;

                    // Converts the array index back to ship coordinates for the part lookup.
                    Part part = Ship.Parts[writeX + _bounds.X, writeY + _bounds.Y, PartRectType.Physical];
                    if (part == null || part.Rules.CrewSpeedFactor.IsZero)
                        flags |= NOT_PASSABLE_FLAG;

                    switch (flags)
                    {
                        case 0:
                            sb.Append('X');
                            break;
                        case LEFT_FLAG:
                            sb.Append('╹');
                            break;
                        case RIGHT_FLAG:
                            sb.Append('╸');
                            break;
                        case LEFT_FLAG | RIGHT_FLAG:
                            sb.Append('┛');
                            break;
                        case UP_FLAG:
                            sb.Append('╺');
                            break;
                        case UP_FLAG | LEFT_FLAG:
                            sb.Append('┗');
                            break;
                        case UP_FLAG | RIGHT_FLAG:
                            sb.Append('━');
                            break;
                        case UP_FLAG | LEFT_FLAG | RIGHT_FLAG:
                            sb.Append('┻');
                            break;
                        case DOWN_FLAG:
                            sb.Append('╻');
                            break;
                        case DOWN_FLAG | LEFT_FLAG:
                            sb.Append('┃');
                            break;
                        case DOWN_FLAG | RIGHT_FLAG:
                            sb.Append('┓');
                            break;
                        case DOWN_FLAG | LEFT_FLAG | RIGHT_FLAG:
                            sb.Append('┫');
                            break;
                        case DOWN_FLAG | UP_FLAG:
                            sb.Append('┏');
                            break;
                        case DOWN_FLAG | UP_FLAG | LEFT_FLAG:
                            sb.Append('┣');
                            break;
                        case DOWN_FLAG | UP_FLAG | RIGHT_FLAG:
                            sb.Append('┳');
                            break;
                        case DOWN_FLAG | UP_FLAG | LEFT_FLAG | RIGHT_FLAG:
                            sb.Append('╋');
                            break;

                        case NOT_PASSABLE_FLAG:
                            sb.Append('x');
                            break;
                        case NOT_PASSABLE_FLAG | LEFT_FLAG:
                            sb.Append('╵');
                            break;
                        case NOT_PASSABLE_FLAG | RIGHT_FLAG:
                            sb.Append('╴');
                            break;
                        case NOT_PASSABLE_FLAG | LEFT_FLAG | RIGHT_FLAG:
                            sb.Append('┘');
                            break;
                        case NOT_PASSABLE_FLAG | UP_FLAG:
                            sb.Append('╶');
                            break;
                        case NOT_PASSABLE_FLAG | UP_FLAG | LEFT_FLAG:
                            sb.Append('└');
                            break;
                        case NOT_PASSABLE_FLAG | UP_FLAG | RIGHT_FLAG:
                            sb.Append('─');
                            break;
                        case NOT_PASSABLE_FLAG | UP_FLAG | LEFT_FLAG | RIGHT_FLAG:
                            sb.Append('┴');
                            break;
                        case NOT_PASSABLE_FLAG | DOWN_FLAG:
                            sb.Append('╷');
                            break;
                        case NOT_PASSABLE_FLAG | DOWN_FLAG | LEFT_FLAG:
                            sb.Append('│');
                            break;
                        case NOT_PASSABLE_FLAG | DOWN_FLAG | RIGHT_FLAG:
                            sb.Append('┐');
                            break;
                        case NOT_PASSABLE_FLAG | DOWN_FLAG | LEFT_FLAG | RIGHT_FLAG:
                            sb.Append('┤'); break;
                        case NOT_PASSABLE_FLAG | DOWN_FLAG | UP_FLAG:
                            sb.Append('┌');
                            break;
                        case NOT_PASSABLE_FLAG | DOWN_FLAG | UP_FLAG | LEFT_FLAG:
                            sb.Append('├');
                            break;
                        case NOT_PASSABLE_FLAG | DOWN_FLAG | UP_FLAG | RIGHT_FLAG:
                            sb.Append('┬');
                            break;
                        case NOT_PASSABLE_FLAG | DOWN_FLAG | UP_FLAG | LEFT_FLAG | RIGHT_FLAG:
                            sb.Append('┼'); break;

                        default:
                            sb.Append('?');
                            break;
                    }
                }
                sb.AppendLine();
            }
            Logger.Log(sb.ToString());
        }

        /// <summary>
        /// Parts that crew cannot walk through, those with a zero speed factor, leave the grids
        /// untouched.
        /// </summary>
        private void OnPartAdded(Part part)
        {
            if (part.Rules.CrewSpeedFactor.IsNonZero)
                UpdateCosts(part, part.PhysicalRect);
        }

        /// <summary>
        /// Uses the same condition as OnPartAdded, so only rects that UpdateCosts once wrote, and
        /// that therefore lie inside the bounds, are cleared.
        /// </summary>
        private void OnPartRemoving(Part part)
        {
            if (part.Rules.CrewSpeedFactor.IsNonZero)
            {
                // Paths crossing the part are released before its cells and inward edges are set
                // to infinity.
                RemovePaths(part.PhysicalRect);
                RemoveCosts(part.PhysicalRect);
            }
        }

        /// <summary>
        /// Recomputes the two cells on either side of a door after it is added or removed; if
        /// either side has no part, nothing changes.
        /// </summary>
        private void OnDoorModified(Door door)
        {
            Part part1 = Ship.Parts[door.Location.Cell, PartRectType.Normal];
            Part part2 = Ship.Parts[door.Location.OppositeCell, PartRectType.Normal];
            if (part1 == null || part2 == null)
                return;

            IntRect rect1 = new IntRect(door.Location.Cell, IntVector2.One);
            IntRect rect2 = new IntRect(door.Location.OppositeCell, IntVector2.One);
            // Paths through either cell are released first, then each cell's costs and the edges
            // into it from its neighbours are rebuilt.
            RemovePaths(rect1);
            RemovePaths(rect2);
            UpdateCosts(part1, rect1);
            UpdateCosts(part2, rect2);
        }

        /// <summary>
        /// Fire changes a cell's speed, so paths through the burning cell are released and its
        /// costs are recomputed.
        /// </summary>
        private void OnFireAdded(IntVector2 loc)
        {
            IntRect rect = new IntRect(loc, IntVector2.One);
            RemovePaths(rect);
            UpdateCosts(Ship.Parts[loc, PartRectType.Normal], rect);
        }

        /// <summary>
        /// Recomputes the cell's costs only when a part is still there; registered paths through
        /// the cell are kept.
        /// </summary>
        private void OnFireRemoved(IntVector2 loc)
        {
            Part part = Ship.Parts[loc, PartRectType.Normal];
            if (part != null)
            {
                IntRect rect = new IntRect(loc, IntVector2.One);
                UpdateCosts(Ship.Parts[loc, PartRectType.Normal], rect);
            }
        }

        /// <summary>
        /// Makes sure rect lies inside the grid bounds, creating or reallocating the three grids as
        /// needed.
        /// </summary>
        private void EnlargeToFit(IntRect rect)
        {
            if (_pathfinders == null || _baseCosts == null)
            {
                // First use: the bounds are rect padded by EXTEND_EDGE_BY on all four sides.
                _bounds = IntRect.FromEdges(rect.Left - EXTEND_EDGE_BY, rect.Top - EXTEND_EDGE_BY, rect.Right + EXTEND_EDGE_BY, rect.Bottom + EXTEND_EDGE_BY);
                _baseCosts = new Fast3DArray<float>(4, _bounds.Width, _bounds.Height);
                _trafficCosts = new Fast3DArray<float>(4, _bounds.Width, _bounds.Height);
                _traffic = new Fast3DArray<float>(4, _bounds.Width, _bounds.Height);
                // The second argument tells ThreadLocal to track every thread's value, so Dispose
                // can reach them all.
                _pathfinders = new ThreadLocal<AStarGridPathfinder>(CreatePathfinder, true);
                return;
            }

            IntRect oldBounds = _bounds;
            // Growth only happens when rect sticks out of the current bounds.
            if (!_bounds.Contains(in rect))
            {
                _bounds = ExtendRect(_bounds, rect);

                // Shift that moves old indices into the new arrays. For example, if the old X is
                // -5 and the new X is -13, old column 0 lands at column 8.
                int toNewRectOffsetX = oldBounds.X - _bounds.X;
                int toNewRectOffsetY = oldBounds.Y - _bounds.Y;
                Fast3DArray<float> newBaseCosts = new Fast3DArray<float>(4, _bounds.Width, _bounds.Height);
                Fast3DArray<float> newTrafficCosts = new Fast3DArray<float>(4, _bounds.Width, _bounds.Height);
                Fast3DArray<float> newTraffic = new Fast3DArray<float>(4, _bounds.Width, _bounds.Height);
                for (int fromY = 0; fromY < oldBounds.Height; fromY++)
                {
                    int toY = fromY + toNewRectOffsetY;
                    for (int fromX = 0; fromX < oldBounds.Width; fromX++)
                    {
                        int toX = fromX + toNewRectOffsetX;

                        newBaseCosts[0, toX, toY] = _baseCosts[0, fromX, fromY];
                        newBaseCosts[1, toX, toY] = _baseCosts[1, fromX, fromY];
                        newBaseCosts[2, toX, toY] = _baseCosts[2, fromX, fromY];
                        newBaseCosts[3, toX, toY] = _baseCosts[3, fromX, fromY];

                        newTrafficCosts[0, toX, toY] = _trafficCosts[0, fromX, fromY];
                        newTrafficCosts[1, toX, toY] = _trafficCosts[1, fromX, fromY];
                        newTrafficCosts[2, toX, toY] = _trafficCosts[2, fromX, fromY];
                        newTrafficCosts[3, toX, toY] = _trafficCosts[3, fromX, fromY];

                        newTraffic[0, toX, toY] = _traffic[0, fromX, fromY];
                        newTraffic[1, toX, toY] = _traffic[1, fromX, fromY];
                        newTraffic[2, toX, toY] = _traffic[2, fromX, fromY];
                        newTraffic[3, toX, toY] = _traffic[3, fromX, fromY];
                    }
                }

                _baseCosts = newBaseCosts;
                _trafficCosts = newTrafficCosts;
                _traffic = newTraffic;

                // Pathfinders take the cost array and offsets when they are created, so they must
                // be rebuilt to see the new arrays.
                _pathfinders.Dispose();
                _pathfinders = new ThreadLocal<AStarGridPathfinder>(CreatePathfinder, true);
            }
        }

        /// <summary>
        /// Moves only the sides that newRect crosses, to newRect's edge plus padding. For example,
        /// with current Left 0 and Right 20, and new Left -3 and Right 10, Left becomes -8 and
        /// Right stays 20.
        /// </summary>
        private static IntRect ExtendRect(IntRect curRect, IntRect newRect)
        {
            if (newRect.Left < curRect.Left)
                curRect.Left = newRect.Left - EXTEND_EDGE_BY;
            if (newRect.Top < curRect.Top)
                curRect.Top = newRect.Top - EXTEND_EDGE_BY;
            if (newRect.Right > curRect.Right)
                curRect.Right = newRect.Right + EXTEND_EDGE_BY;
            if (newRect.Bottom > curRect.Bottom)
                curRect.Bottom = newRect.Bottom + EXTEND_EDGE_BY;
            return curRect;
        }

        /// <summary>
        /// Builds a pathfinder over the current base grid, with offsets that map ship cells to
        /// array indices. Because a step costs the mean of two 1/speed terms, the cheapest possible
        /// step costs 1 / FastestCrewSpeedFactor, which is the value given as StraightCost.
        /// </summary>
        private AStarGridPathfinder CreatePathfinder()
        {
            return new AStarGridPathfinder(_baseCosts)
            {
                XOffset = -_bounds.X,
                YOffset = -_bounds.Y,
                CrossFactor = 0f,
                StraightCost = 1 / Ship.Rules.FastestCrewSpeedFactor,
                EnableCaching = false
            };
        }

        /// <summary>
        /// Recomputes all four outgoing step costs for every cell in rect, in both grids. It then
        /// rewrites the edges that lead into rect from the ring of cells around it, so both
        /// directions of each boundary edge agree.
        /// </summary>
        private void UpdateCosts(Part part, IntRect rect)
        {
            // Inflating by one keeps the surrounding ring inside the arrays, because the boundary
            // loops below write one cell beyond rect.
            EnlargeToFit(rect.Inflate(1, 1));
            for (int y = rect.Top; y < rect.Bottom; y++)
            {
                int relativeY = y - _bounds.Y;
                for (int x = rect.Left; x < rect.Right; x++)
                {
                    int relativeX = x - _bounds.X;

                    _baseCosts[(int)TravelDirection.Up, relativeX, relativeY] = GetTravelCost(part, x, y, TravelDirection.Up, false);
                    _baseCosts[(int)TravelDirection.Left, relativeX, relativeY] = GetTravelCost(part, x, y, TravelDirection.Left, false);
                    _baseCosts[(int)TravelDirection.Right, relativeX, relativeY] = GetTravelCost(part, x, y, TravelDirection.Right, false);
                    _baseCosts[(int)TravelDirection.Down, relativeX, relativeY] = GetTravelCost(part, x, y, TravelDirection.Down, false);

                    _trafficCosts[(int)TravelDirection.Up, relativeX, relativeY] = GetTravelCost(part, x, y, TravelDirection.Up, true);
                    _trafficCosts[(int)TravelDirection.Left, relativeX, relativeY] = GetTravelCost(part, x, y, TravelDirection.Left, true);
                    _trafficCosts[(int)TravelDirection.Right, relativeX, relativeY] = GetTravelCost(part, x, y, TravelDirection.Right, true);
                    _trafficCosts[(int)TravelDirection.Down, relativeX, relativeY] = GetTravelCost(part, x, y, TravelDirection.Down, true);
                }
            }

            // For the row above rect, the Down slot is the step into rect's top row; for the row
            // below, the Up slot is the step into its bottom row.
            int top = rect.Top;
            int bottom = rect.Bottom - 1;
            int topRelativeY = top - 1 - _bounds.Y;
            int bottomRelativeY = bottom + 1 - _bounds.Y;
            for (int x = rect.Left; x < rect.Right; x++)
            {
                int relativeX = x - _bounds.X;

                _baseCosts[(int)TravelDirection.Down, relativeX, topRelativeY] = GetReverseTravelCost(part, x, top, TravelDirection.Up, false);
                _baseCosts[(int)TravelDirection.Up, relativeX, bottomRelativeY] = GetReverseTravelCost(part, x, bottom, TravelDirection.Down, false);

                _trafficCosts[(int)TravelDirection.Down, relativeX, topRelativeY] = GetReverseTravelCost(part, x, top, TravelDirection.Up, true);
                _trafficCosts[(int)TravelDirection.Up, relativeX, bottomRelativeY] = GetReverseTravelCost(part, x, bottom, TravelDirection.Down, true);
            }

            // The same is done for the column left of rect (its Right slot) and the column right
            // of rect (its Left slot).
            int left = rect.Left;
            int right = rect.Right - 1;
            int leftRelativeX = left - 1 - _bounds.X;
            int rightRelativeX = right + 1 - _bounds.X;
            for (int y = rect.Top; y < rect.Bottom; y++)
            {
                int relativeY = y - _bounds.Y;

                _baseCosts[(int)TravelDirection.Right, leftRelativeX, relativeY] = GetReverseTravelCost(part, left, y, TravelDirection.Left, false);
                _baseCosts[(int)TravelDirection.Left, rightRelativeX, relativeY] = GetReverseTravelCost(part, right, y, TravelDirection.Right, false);

                _trafficCosts[(int)TravelDirection.Right, leftRelativeX, relativeY] = GetReverseTravelCost(part, left, y, TravelDirection.Left, true);
                _trafficCosts[(int)TravelDirection.Left, rightRelativeX, relativeY] = GetReverseTravelCost(part, right, y, TravelDirection.Right, true);
            }
        }

        /// <summary>
        /// Convenience overload that packs the coordinates into an IntVector2.
        /// </summary>
        private float GetTravelCost(Part fromPart, int fromX, int fromY, TravelDirection dir, bool withTraffic)
        {
            return GetTravelCost(fromPart, new IntVector2(fromX, fromY), dir, withTraffic);
        }

        /// <summary>
        /// Cost of stepping from fromCell one cell in dir, or infinity when the source blocks the
        /// exit, no part covers the target, the target blocks entry, or the source part is walled
        /// against the target. Otherwise it is the mean of each cell's 1/speed; for example, speeds
        /// 1 and 0.5 give (1 + 2) * 0.5 = 1.5.
        /// </summary>
        private float GetTravelCost(Part fromPart, IntVector2 fromCell, TravelDirection dir, bool withTraffic)
        {
            const float NOT_PASSABLE = float.PositiveInfinity;

            if (fromPart.IsTravelBlocked(fromCell, dir))
                return NOT_PASSABLE;

            IntVector2 toCell = fromCell.AtDirection(dir);
            Part toPart = Ship.Parts[toCell, PartRectType.Physical];

            if (toPart != null && !toPart.IsTravelBlocked(toCell, dir.Opposite()) && !fromPart.IsWalledAgainst(toPart, toCell))
            {
                // Both cells read traffic from slot dir.Opposite(), the slot that
                // UpdateCellTraffic changes for travel in dir.
                float trafficCost1 = withTraffic ? _traffic[(int)dir.Opposite(), fromCell.X - _bounds.X, fromCell.Y - _bounds.Y] : 0f;
                float timeCost1 = 1 / fromPart.GetCrewSpeedFactor(trafficCost1, dir, Ship.Fires.HasFireAt(fromCell));

                float trafficCost2 = withTraffic ? _traffic[(int)dir.Opposite(), toCell.X - _bounds.X, toCell.Y - _bounds.Y] : 0f;
                float timeCost2 = 1 / toPart.GetCrewSpeedFactor(trafficCost2, dir, Ship.Fires.HasFireAt(toCell));
                // A zero speed factor makes its 1/speed term infinite, so the whole step becomes
                // impassable.
                return (timeCost1 + timeCost2) * 0.5f;
            }

            return NOT_PASSABLE;
        }

        /// <summary>
        /// Convenience overload that packs the coordinates into an IntVector2.
        /// </summary>
        private float GetReverseTravelCost(Part toPart, int toX, int toY, TravelDirection oppositeDir, bool withTraffic)
        {
            return GetReverseTravelCost(toPart, new IntVector2(toX, toY), oppositeDir, withTraffic);
        }

        /// <summary>
        /// Mirror of GetTravelCost seen from the destination: fromCell is the neighbour of toCell
        /// in oppositeDir, and the step runs in oppositeDir.Opposite(). UpdateCosts uses it to
        /// refresh edges that enter a changed rect.
        /// </summary>
        private float GetReverseTravelCost(Part toPart, IntVector2 toCell, TravelDirection oppositeDir, bool withTraffic)
        {
            const float NOT_PASSABLE = float.PositiveInfinity;

            if (toPart.IsTravelBlocked(toCell, oppositeDir))
                return NOT_PASSABLE;

            IntVector2 fromCell = toCell.AtDirection(oppositeDir);
            Part fromPart = Ship.Parts[fromCell, PartRectType.Physical];

            if (fromPart != null && !fromPart.IsTravelBlocked(fromCell, oppositeDir.Opposite()) && !toPart.IsWalledAgainst(fromPart, fromCell))
            {
                // Slot oppositeDir is the opposite of the travel direction, which matches the slot
                // GetTravelCost reads.
                float trafficCost1 = withTraffic ? _traffic[(int)oppositeDir, fromCell.X - _bounds.X, fromCell.Y - _bounds.Y] : 0f;
                float timeCost1 = 1 / fromPart.GetCrewSpeedFactor(trafficCost1, oppositeDir.Opposite(), Ship.Fires.HasFireAt(fromCell));

                float trafficCost2 = withTraffic ? _traffic[(int)oppositeDir, toCell.X - _bounds.X, toCell.Y - _bounds.Y] : 0f;
                float timeCost2 = 1 / toPart.GetCrewSpeedFactor(trafficCost2, oppositeDir.Opposite(), Ship.Fires.HasFireAt(toCell));
                return (timeCost1 + timeCost2) * 0.5f;
            }

            return NOT_PASSABLE;
        }

        /// <summary>
        /// One cell's share of a step's traffic-weighted cost, 0.5 / speed, or infinity when no
        /// part covers the cell. UpdateCellTraffic uses it to find how much a traffic change moves
        /// that share.
        /// </summary>
        private float GetHalfTravelCost(IntVector2 fromCell, TravelDirection dir)
        {
            const float NOT_TOUCHABLE = float.PositiveInfinity;

            Part fromPart = Ship.Parts[fromCell, PartRectType.Physical];
            if (fromPart == null)
                return NOT_TOUCHABLE;

            int fromCellX = fromCell.X - _bounds.X;
            int fromCellY = fromCell.Y - _bounds.Y;
            // Traffic for travel in dir is kept in the opposite slot.
            float trafficCost = _traffic[(int)dir.Opposite(), fromCellX, fromCellY];
            return 0.5f / fromPart.GetCrewSpeedFactor(trafficCost, dir, Ship.Fires.HasFireAt(fromCell));
        }

        /// <summary>
        /// Sets every outgoing slot inside rect, and the inward slot of each ring cell, to
        /// impassable in both grids. It does not enlarge the grids, so rect and its ring must
        /// already lie within the bounds.
        /// </summary>
        private void RemoveCosts(IntRect rect)
        {
            const float NOT_PASSABLE = float.PositiveInfinity;
            for (int y = rect.Top; y < rect.Bottom; y++)
            {
                int relativeY = y - _bounds.Y;
                for (int x = rect.Left; x < rect.Right; x++)
                {
                    int relativeX = x - _bounds.X;
                    _baseCosts[(int)TravelDirection.Up, relativeX, relativeY] = NOT_PASSABLE;
                    _baseCosts[(int)TravelDirection.Left, relativeX, relativeY] = NOT_PASSABLE;
                    _baseCosts[(int)TravelDirection.Right, relativeX, relativeY] = NOT_PASSABLE;
                    _baseCosts[(int)TravelDirection.Down, relativeX, relativeY] = NOT_PASSABLE;
                    _trafficCosts[(int)TravelDirection.Up, relativeX, relativeY] = NOT_PASSABLE;
                    _trafficCosts[(int)TravelDirection.Left, relativeX, relativeY] = NOT_PASSABLE;
                    _trafficCosts[(int)TravelDirection.Right, relativeX, relativeY] = NOT_PASSABLE;
                    _trafficCosts[(int)TravelDirection.Down, relativeX, relativeY] = NOT_PASSABLE;
                }
            }

            // Ring rows and columns that sit just outside rect.
            int top = rect.Top - 1;
            int bottom = rect.Bottom;
            int topRelativeY = top - _bounds.Y;
            int bottomRelativeY = bottom - _bounds.Y;
            for (int x = rect.Left; x < rect.Right; x++)
            {
                int relativeX = x - _bounds.X;

                _baseCosts[(int)TravelDirection.Down, relativeX, topRelativeY] = NOT_PASSABLE;
                _baseCosts[(int)TravelDirection.Up, relativeX, bottomRelativeY] = NOT_PASSABLE;

                _trafficCosts[(int)TravelDirection.Down, relativeX, topRelativeY] = NOT_PASSABLE;
                _trafficCosts[(int)TravelDirection.Up, relativeX, bottomRelativeY] = NOT_PASSABLE;
            }

            int left = rect.Left - 1;
            int right = rect.Right;
            int leftRelativeX = left - _bounds.X;
            int rightRelativeX = right - _bounds.X;
            for (int y = rect.Top; y < rect.Bottom; y++)
            {
                int relativeY = y - _bounds.Y;

                _baseCosts[(int)TravelDirection.Right, leftRelativeX, relativeY] = NOT_PASSABLE;
                _baseCosts[(int)TravelDirection.Left, rightRelativeX, relativeY] = NOT_PASSABLE;

                _trafficCosts[(int)TravelDirection.Right, leftRelativeX, relativeY] = NOT_PASSABLE;
                _trafficCosts[(int)TravelDirection.Left, rightRelativeX, relativeY] = NOT_PASSABLE;
            }
        }

        /// <summary>
        /// Releases every registered path that crosses any cell of rect.
        /// </summary>
        private void RemovePaths(IntRect rect)
        {
            using (TempList<CrewPath> temp = TempList<CrewPath>.Alloc())
            {
                foreach (IntVector2 cell in rect)
                {
                    if (_pathsByCell.TryGetValue(cell, out TempList<CrewPath> pathsInCell))
                    {
                        // The cell's list is copied first because ReleasePath removes entries from
                        // it and may dispose it, which would break iterating it directly.
                        temp.AddRange(pathsInCell);
                        foreach (CrewPath path in temp)
                            ReleasePath(path);

                        temp.Clear();
                    }
                }
            }
        }

        /// <summary>
        /// Adds trafficDelta to a cell's traffic slot for dir, which slows travel in the opposite
        /// direction. Since a step cost is the sum of two cells' half-costs, only the change in
        /// this cell's half is added to the two traffic edges it belongs to: leaving the cell in
        /// oppositeDir, and entering it from its neighbour in dir. For example, a speed drop from 1
        /// to 0.5 changes the half-cost from 0.5 to 1 and adds 0.5 to both edges.
        /// </summary>
        private void UpdateCellTraffic(IntVector2 cell, TravelDirection dir, float trafficDelta)
        {
            int relativeCellX = cell.X - _bounds.X;
            int relativeCellY = cell.Y - _bounds.Y;
            TravelDirection oppositeDir = dir.Opposite();

            // The half-cost is sampled before and after the change so that only the difference is
            // applied.
            float oldCost = GetHalfTravelCost(cell, oppositeDir);
            _traffic[(int)dir, relativeCellX, relativeCellY] += trafficDelta;
            float newCost = GetHalfTravelCost(cell, oppositeDir);

            float costDelta = newCost - oldCost;
            // When both half-costs are infinite their difference is NaN; it is replaced with
            // positive infinity so the edges read as impassable rather than NaN.
            if (float.IsNaN(costDelta))
                costDelta = float.PositiveInfinity;

            _trafficCosts[(int)oppositeDir, relativeCellX, relativeCellY] += costDelta;

            // The neighbour in dir, whose oppositeDir step leads into this cell.
            IntVector2 oppCell = cell.AtDirection(dir);
            int relativeOppCellX = oppCell.X - _bounds.X;
            int relativeOppCellY = oppCell.Y - _bounds.Y;
            _trafficCosts[(int)oppositeDir, relativeOppCellX, relativeOppCellY] += costDelta;
        }

        /// <summary>
        /// Yields the up to four orthogonal neighbours reachable from cell, in left, right, up,
        /// down order when override rules are given, and in up, left, right, down order otherwise.
        /// </summary>
        private IEnumerable<IntVector2> GetAdjacentPassableCells(IntVector2 cell, PartRules overrideCellType = null)
        {
            // Ignores the grids and asks each neighbouring part whether it is walled against the
            // override rules at cell, as if cell held a part of that type.
            if (overrideCellType != null)
            {
                // Slow search
                IntVector2 left = new IntVector2(cell.X - 1, cell.Y),
                           right = new IntVector2(cell.X + 1, cell.Y),
                           up = new IntVector2(cell.X, cell.Y - 1),
                           down = new IntVector2(cell.X, cell.Y + 1);
                Part leftPart = Ship.Parts[left, PartRectType.Physical],
                     rightPart = Ship.Parts[right, PartRectType.Physical],
                     upPart = Ship.Parts[up, PartRectType.Physical],
                     downPart = Ship.Parts[down, PartRectType.Physical];

                if (leftPart != null && !leftPart.IsWalledAgainst(overrideCellType, cell))
                    yield return left;
                if (rightPart != null && !rightPart.IsWalledAgainst(overrideCellType, cell))
                    yield return right;
                if (upPart != null && !upPart.IsWalledAgainst(overrideCellType, cell))
                    yield return up;
                if (downPart != null && !downPart.IsWalledAgainst(overrideCellType, cell))
                    yield return down;
            }
            else
            {
                // Fast look up search
                int cellX = cell.X - _bounds.X;
                int cellY = cell.Y - _bounds.Y;
                // Any finite base-cost slot means the matching neighbour can be entered; up is Y -
                // 1 and down is Y + 1.
                float upCost = _baseCosts[(int)TravelDirection.Up, cellX, cellY],
                      leftCost = _baseCosts[(int)TravelDirection.Left, cellX, cellY],
                      rightCost = _baseCosts[(int)TravelDirection.Right, cellX, cellY],
                      downCost = _baseCosts[(int)TravelDirection.Down, cellX, cellY];

                if (!float.IsPositiveInfinity(upCost))
                    yield return new IntVector2(cell.X, cell.Y - 1);
                if (!float.IsPositiveInfinity(leftCost))
                    yield return new IntVector2(cell.X - 1, cell.Y);
                if (!float.IsPositiveInfinity(rightCost))
                    yield return new IntVector2(cell.X + 1, cell.Y);
                if (!float.IsPositiveInfinity(downCost))
                    yield return new IntVector2(cell.X, cell.Y + 1);
            }
        }

        /// <summary>
        /// Members of CrewPath that only path management uses, reached by an explicit cast.
        /// </summary>
        public interface ICrewPathMembers
        {
            /// <summary>
            /// Cells the path crosses, used to index the path and to add or remove its traffic.
            /// </summary>
            List<IntVector2> GetGridPathList();
            void SetLength(float length);
            /// <summary>
            /// Receives the destination's exact point, or null when there is none.
            /// </summary>
            void SetFinalPoint(Vector2? finalPoint);
            /// <summary>
            /// Called after the path is removed from the registry and all of its cell indexes.
            /// </summary>
            void OnReleased();
        }
    }
}
