/*
 * Crew job that builds the part described by a PartInfo, creating it on the first arrival that the
 * site's blockage test lets through. On assignment, each crew is given its own cell of a
 * construction grid, which is the part's physical rect scaled by the ship-scale factor. Crew walk
 * to the middle of that cell, and each arrival advances the part's construction tracker, then
 * sends them back to the same cell until progress reaches 1. DesiredCrew scales the remaining work
 * by the grid's cell count. The cell map is serialized together with the assigned crew.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Garvetix.Crew;
using Garvetix.Data;
using Garvetix.Resources;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Construction;
using Halfling;
using Halfling.Geometry;
using Halfling.Pooling;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;

namespace Garvetix.Ships.Crew.Jobs
{
    internal partial class ConstructPartJob : Job, IGenericSerializable, IGenericContentDeserializable
    {
        /// <summary>
        /// Component half of the priority key that GetBaseRolePriority looks up in a role's
        /// priorities.
        /// </summary>
        public static readonly ID<PartComponentRules> FakeComponentID =
            new ID<PartComponentRules>("ConstructPartJob");

        public PartInfo PartToConstruct { get; }
        /// <summary>
        /// The job holds no part reference; the target is looked up each time through
        /// Ship.Parts.GetExactPart(PartToConstruct).
        /// </summary>
        public override Part Part => null;

        public override int DesiredCrew
        {
            get
            {
                // Until the part exists, crew are requested only for a part that needs no resources
                // delivered (a delivery creates any other): their first visit places it.
                var part = Ship.Parts.GetExactPart(PartToConstruct);
                if (part != null)
                {
                    // A finished part, not yet taken off the queue, has no work left.
                    if (!part.IsUnderConstruction)
                        return 0;
                    var constructionTracker = PartConstructionTracker.GetConstructionTracker(part);
                    var workLeft = constructionTracker.MaxProgress - constructionTracker.Progress;

                    if (workLeft > 0f)
                    {
                        // Crew that are all at one cell have trouble pathfinding into it, so we'll
                        // better spread them out over the part's local-grid tiles (which is _at least_ 1 factor of the PartInfo size).
                        var factor = GetConstructionGridRect().Area;
                        // Example: workLeft 0.3 on a 2x1 part with factor 2 gives a 4x2 grid of 8
                        // cells, so ceil(2.4) = 3 crew.
                        return (int)Mathx.Ceiling(workLeft * factor);
                    }
                    else
                        return 0;
                }
                else
                    return PartToConstruct.Rules.ResourcesMinusUnderlying.Count == 0 ? GetConstructionGridRect().Area : 0;
            }
        }

        public override NonContiguousCrewSearchMode AllowNonContiguousCrewSearch => NonContiguousCrewSearchMode.EnabledWithoutAirlock;

        /// <summary>
        /// Each assigned crew's grid cell, added in OnCrewAssigned and removed in OnCrewUnassigned.
        /// GetDestination indexes it directly, so it needs an entry for the crew.
        /// </summary>
        private readonly Dictionary<CrewSoul, IntVector2> _crewConstructionDests = new();

        public ConstructPartJob(PartInfo partToConstruct)
        {
            PartToConstruct = partToConstruct;
        }

        public override bool IsValidFor(CrewSoul crew)
        {
            // Crew of another ship qualify only if the sim mode lets their home ship help this
            // one; crew with no home ship qualify only when this ship is also null.
            if (crew.HomeShip != Ship && (crew.HomeShip == null || !Sim.Mode.CanShipHelpWithConstruction(crew.HomeShip, Ship)))
                return false;

            if (crew.CarriedResource.Quantity > 0)
                return false;

            var crewHomeShip = crew.HomeShip;
            if (crewHomeShip != null)
            {
                if (crewHomeShip.Ftl.IsPreparingToJump)
                    return false;

                // The part's centre in world space is measured against the home ship's bounding
                // circle, so crew are not sent beyond the lose-home-ship warning distance.
                var constructionWorldLocation = Ship.DetTransformPointToWorld(PartToConstruct.LocalCenter);
                var homeShipCircle = crewHomeShip.DetWorldBoundingCircle;

                if (constructionWorldLocation.DistanceTo(homeShipCircle) > GameApp.Rules.Crew.LoseHomeShipWarningDistance)
                    // We can't get to that part! It's too far!
                    return false;
            }

            return true;
        }

        public override Destination GetDestination(CrewSoul crew)
        {
            var localDest = GetLocalConstructionDest(_crewConstructionDests[crew]);
            // Crew only need to get within their ConstructDistance of the cell's centre.
            return new(Ship, localDest, distance: crew.Rules.ConstructDistance);
        }

        public override bool GetSearchOrigin(out Destination? origin, out float distanceToOrigin, List<Ship> additionalSearchShips)
        {
            origin = new(Ship, PartToConstruct.Rect.ToRect().Center);
            distanceToOrigin = 0f;
            // Nearby ships whose crew may help are added to the caller's list of extra search
            // ships.
            GetNearbyConstructionHelperShips(Ship, additionalSearchShips);
            return true;
        }

        public override void OnCrewArrived(CrewSoul crew, Time dt, out Destination newDest)
        {
            // The crew's player index is pushed as the current action source for the part creation
            // and construction work; the using pops it on exit.
            using (Sim.PushCurrentActionSourcePlayer(crew.PlayerIndex))
            {
                var part = GetOrCreatePart();
                // Blocked site or finished part: an empty destination ends this visit.
                if (part == null)
                {
                    newDest = default;
                    return;
                }
                var constructionTracker = PartConstructionTracker.GetConstructionTracker(part);
                constructionTracker.DoConstruction(dt, crew.Form.DetWorldLocation, this);
                // Progress at or above 1 ends the work; otherwise the crew return to their own
                // cell.
                newDest = constructionTracker.Progress >= 1f ? new Destination() : GetDestination(crew);
                crew.SpaceCrew?.RenewConstructionBeams(part);
            }
        }

        /// <summary>
        /// Returns the part still under construction, creating it if absent. Returns null when the
        /// site is blocked or the existing part is finished.
        /// </summary>
        public Part GetOrCreatePart()
        {
            var ship = Ship;
            var part = ship.Parts.GetExactPart(PartToConstruct);
            if (part == null)
            {
                if (ShipUpdateInfo.TestBlockage(ship, PartToConstruct.Rect, false))
                    return null;

                // Every path after this call reaches EndBatchUpdate, so the removals and the
                // creation below are batched together.
                ship.ConstructionManager.BeginBatchUpdate();

                float damageAhead = 0f;
                int totalCostAhead = 0;
                using var underlyingResources = TempDictionary<ID<ResourceRules>, int>.Alloc();

                bool anyUnderlyings = false;
                foreach (var pos in PartToConstruct.PhysicalRect)
                {
                    var dirt = ship.Parts[pos];
                    if (dirt != null)
                    {
                        // Temporary per-tile construction parts are not lost: their expected
                        // resource drops are collected and fed into the new part below.
                        if (dirt.Rules.ID == PartToConstruct.Rules.TempConstructionPartPerTile)
                        {
                            anyUnderlyings = true;
                            foreach (var (res, _) in dirt.Rules.Resources)
                            {
                                var count = ship.Sim.Nuggets.GetExpectedResourceDrop(res, dirt, true, true);
                                underlyingResources.AddCount(res, count);
                            }
                        }
                        else
                        {
                            // Any other part in the way adds its damaged share of cost. Example: a
                            // cost-10 part at 0.3 damage adds 3 to damageAhead and 10 to
                            // totalCostAhead.
                            damageAhead += dirt.DamageFraction * dirt.Rules.Cost;
                            totalCostAhead += dirt.Rules.Cost;
                        }

                        // Both kinds of occupant are removed with the Eject action.
                        ship.Parts.RemovePart(dirt, PartsManager.CrewAction.Eject);
                    }
                }

                part = ship.Parts.CreatePart(PartToConstruct.Rules, PartToConstruct.Location, PartToConstruct.Rotation, PartToConstruct.FlipX, isHumanPlayerShip: ship.IsHumanPlayerShip, isUnderConstruction: true);

                if (totalCostAhead > 0)
                {
                    var undamagedFraction = 1f - (damageAhead / totalCostAhead);
                    // Starting health reflects both the undamaged share of the parts replaced and
                    // the share of cost that is underlying. Example: damageAhead 3 of 10 gives
                    // 0.7; Cost 20 with CostMinusUnderlying 15 gives 0.25; 0.175 of MaxHealth 100
                    // is ceil(17.5) = 18, and never below 1.
                    var constructionFraction = undamagedFraction * (1f - (float)part.Rules.CostMinusUnderlying / part.Rules.Cost);
                    part.Health = Mathx.Max((int)Mathx.Ceiling(constructionFraction * part.Rules.MaxHealth), 1);
                }

                if (underlyingResources.Count > 0)
                {
                    var newConstructionTracker = PartConstructionTracker.GetConstructionTracker(part);
                    foreach (var (res, count) in underlyingResources)
                    {
                        // ReceiveResources returns how much it accepted; the rest is dropped as
                        // nuggets inside the part's world rect, shrunk inward.
                        var r = newConstructionTracker.ReceiveResources(res, count, false, this);
                        var unreceivedAmount = count - r;
                        if (unreceivedAmount > 0)
                            ship.Sim.Nuggets.DropNuggets(res, unreceivedAmount, ship.DetTransformShapeToWorld<RotRect>(part.PhysicalRect).Inflate(-.25f, -.25f),
                                isForConstruction: ship.IsHumanPlayerShip);
                    }
                }

                // The underlying flag is also set when temporary construction tiles were consumed,
                // not only for an underlying part.
                ship.ConstructionManager.EndBatchUpdate(part.Rect, part.Rules.GetProhibitedCategoryCells(part.Location, part.Rotation), part.Rules.ProhibitedBy, part.Rules.IsUnderlying || anyUnderlyings);
            }

            // An existing part that is already finished yields null.
            return part.IsUnderConstruction ? part : null;
        }

        public override int? GetBaseRolePriority(Ships.Roles.Role role)
        {
            if (Ship == null)
                return default;

            int priority;
            if (Ship.Rules.AssociateConstructJobWithPart != null)
            {
                var priorityKey = new Ships.Roles.PriorityKey(Ship.Rules.AssociateConstructJobWithPart.Value, FakeComponentID);
                // The role's own priority under the ship's associated part wins; a null role, or a
                // role without that key, falls back to DefaultConstructPriority. A value of 0 or
                // below means no priority (null).
                if (role == null || !role.Priorities.TryGetValue(priorityKey, out priority))
                    priority = Ship.Rules.DefaultConstructPriority;
            }
            else
                priority = Ship.Rules.DefaultConstructPriority;

            return priority <= 0 ? null : priority;
        }

        public override string GetJobName(CrewSoul c) => Localization.Strings.FormatText("Jobs/ConstructFmt", StringTools.EscapeForXml(PartToConstruct.Rules.NameKey.Text));

        protected override void OnCrewAssigned(CrewSoul crew)
        {
            // A crew keeps its cell when assigned again; only the first assignment picks one.
            if (!_crewConstructionDests.ContainsKey(crew))
            {
                using var availDests = TempList<IntVector2>.Alloc();
                var rect = GetConstructionGridRect();
                for (int y = rect.Top; y < rect.Bottom; ++y)
                    for (int x = rect.Left; x < rect.Right; ++x)
                    {
                        var pos = new IntVector2(x, y);
                        if (!_crewConstructionDests.ContainsValue(pos))
                            availDests.Add(pos);
                    }

                // Picks at random among the cells that no other crew holds, using the ship's
                // random source. Example: a 4x2 grid with 3 cells taken leaves 5 candidates.
                var nextDestination = Ship.Rand.SelectElement(availDests);
                _crewConstructionDests.Add(crew, nextDestination);
            }
        }

        protected sealed override void OnCrewUnassigned(CrewSoul crew)
        {
            _crewConstructionDests.Remove(crew);
        }

        protected override int GetTypeIntegrityHash() => 3684152;

        void IGenericSerializable.WriteTo(GenericSerialWriter writer, ProgressTracker progressTracker, System.Reflection.MemberInfo member)
        {
            // The cells are written before the assigned crew, and read back in the same order.
            writer.WriteToPath("CrewConstructionDests", _crewConstructionDests);
            WriteAssignedCrew(writer);
        }

        void IGenericContentDeserializable.ReadContentFrom(GenericSerialReader reader, ProgressTracker progressTracker, System.Reflection.MemberInfo member)
        {
            // The cell map is optional on read; if it is missing, the map keeps whatever it
            // already holds.
            if (reader.HasValueAt("CrewConstructionDests"))
                reader.ReadContentFromPath("CrewConstructionDests", _crewConstructionDests);

            ReadAssignedCrew(reader);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private int GetConstructionGridFactor() => Mathx.Max((int)Mathx.Floor(PartToConstruct.Rules.ShipRules.ShipScale), 1);

        private IntRect GetConstructionGridRect()
        {
            var physRect = PartToConstruct.PhysicalRect;
            var factor = GetConstructionGridFactor();
            // Position and size are both multiplied. Example: a tile at X=3, width 2, with factor
            // 2 gives cells 6 through 9.
            physRect.X *= factor;
            physRect.Y *= factor;
            physRect.Width *= factor;
            physRect.Height *= factor;
            return physRect;
        }

        /// <summary>The middle of a construction grid spot, in ship coordinates.</summary>
        private Vector2 GetLocalConstructionDest(IntVector2 gridPos)
        {
            float factor = GetConstructionGridFactor();
            // Inverse of the grid scaling. Example: cell 7 with factor 2 gives 3.75, the middle of
            // a cell inside tile 3.
            return new Vector2((gridPos.X + 0.5f) / factor, (gridPos.Y + 0.5f) / factor);
        }

        protected override bool OverrideExclusiveAssignment() => true;
    }
}
