/*
 * Describes something crew can take resources of one type from, with defaults fitting a source
 * backed by a ship part. The validity checks combine Sim, SuppliesResources, the stock on hand and
 * whether the source is generating resources; the maximum pick-up comes from the type's rules.
 * IsSinkReachable decides whether crew can carry resources from the pick-up destination to a
 * sink's delivery destination. When both ends share a ship it checks paths and, optionally,
 * airlocks; otherwise it checks distance and airlocks. The path-set events forward subscriptions
 * to the part.
 */
using Garvetix.Crew;
using Garvetix.Data;
using Garvetix.Resources;
using Garvetix.Ships.Crew.Pathing;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Crew;
using Garvetix.Simulation;
using Halfling;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Logging;
using System.Diagnostics.CodeAnalysis;

namespace Garvetix.Ships.Resources;

internal interface IResourceSource
{
    #region Resources

    ID<ResourceRules> ResourceType { get; }

    ResourceRules? ResourceTypeRules => ResourceType.GetResourceRules();

    int Resources { get; }

    /// <summary>
    /// MemberNotNullWhen tells the nullable analysis that ResourceTypeRules is non-null whenever
    /// this is true. The default body itself only tests Resources &gt; 0.
    /// </summary>
    [MemberNotNullWhen(true, nameof(ResourceTypeRules))]
    bool HasResources => Resources > 0;

    #endregion Resources

    #region Pick-up

    int MinPickUp => 1;

    /// <summary>
    /// Falls back to 0 when the type has no rules.
    /// </summary>
    int MaxPickUp => ResourceTypeRules?.MaxPerNugget ?? 0;

    float? PickUpRate => null;

    bool SuppliesResources => true;

    bool IsGeneratingResources => false;

    /// <summary>
    /// A source with no stock still counts if it is generating resources. It never counts when Sim
    /// is null or when it does not supply resources.
    /// </summary>
    bool IsValidResourceSource => Sim is not null
                                  && SuppliesResources
                                  && (HasResources || IsGeneratingResources);

    /// <summary>
    /// Unlike IsValidResourceSource, ignores SuppliesResources and generation, and requires actual
    /// stock.
    /// </summary>
    bool IsValidManualResourceSource => Sim is not null
                                        && HasResources;

    float ExpectedResourceGenerationRate => 0.0f;

    int GiveResources(CrewSoul crew, float dt, int maxToGive = int.MaxValue);

    int SubtractResources(int amount);

    #endregion Pick-up

    #region Targetting

    int SortPriority { get; }

    Destination GetPickUpDestination();

    /// <summary>
    /// Where the search for crew to fetch from this source starts: by default the source's part
    /// itself. Throws unless the source is a part; partless sources must override this.
    /// </summary>
    Destination GetCrewSearchOrigin() => new Destination(Part ?? throw new NotSupportedException());

    bool IsWithinSightOfTeam(int team);

    #endregion Targetting

    #region Details

    public Ship? Ship => null;

    public Part? Part => null;

    public SimRoot? Sim { get; }

    IntRect? TileRect => Part?.PhysicalRect;

    Vector2 Center => (Part ?? throw new NotSupportedException()).LocalCenter;

    Vector2 WorldCenter => (Ship ?? throw new NotSupportedException()).TransformPointToWorld(Center);

    #endregion Details

    #region Etcetera

    bool IncludeInShipDeltas => true;

    bool AllowExternalPickup => false;

    Vector2? OverrideExternalPickupLocation => null;

    /// <param name="allowAirlockTraversal">Check airlocks if the two parts aren't on the same pathset.</param>
    bool IsSinkReachable(IResourceSink sink, bool allowDifferentShips = false, bool allowAirlockTraversal = false)
    {
        var source = GetPickUpDestination();
        // The sink's destination is requested with the pick-up destination passed in as context.
        var destination = sink.GetDeliveryDestination(null, source);

        var sourcePart = source.Part;
        var destPart = destination.Part;

        var sourceShip = sourcePart?.Ship;
        // Same-ship case. sourcePart and destPart are both non-null here, because their ships
        // matched a non-null ship.
        if (sourceShip is not null && sourceShip == destPart?.Ship)
        {
            // Chooses the HasPathTo overload according to which ends name a specific ship cell. A
            // known cell is used; otherwise the whole part is.
            if (source.ShipCell is { } shipCell)
            {
                if (destination.ShipCell is { } destinationShipCell)
                {
                    if (sourcePart.HasPathTo(shipCell, destPart, destinationShipCell, allowAirlockTraversal))
                    {
                        return true;
                    }
                }
                else if (sourcePart.HasPathTo(shipCell, destPart, allowAirlockTraversal))
                {
                    return true;
                }
            }
            else if (destination.ShipCell is { } destinationShipCell)
            {
                if (sourcePart.HasPathTo(destPart, destinationShipCell, allowAirlockTraversal))
                {
                    return true;
                }
            }
            else if (sourcePart.HasPathTo(destPart, allowAirlockTraversal))
            {
                return true;
            }

            // When there is no direct path, airlock traversal is accepted only if each end that is
            // on a ship, and does not allow external pickup or delivery, is contiguous with an
            // airlock. The check uses that end's cell when one is known. If both ends pass, the
            // sink counts as reachable.
            if (allowAirlockTraversal)
            {
                if (Ship is not null && !AllowExternalPickup)
                {
                    if (source.ShipCell is { } cell)
                    {
                        if (!Airlock.HasContiguousWith(Part, cell))
                        {
                            return false;
                        }
                    }
                    else if (!Airlock.HasContiguousWith(Part))
                    {
                        return false;
                    }
                }

                if (sink.Ship is not null && !sink.AllowExternalDelivery)
                {
                    if (destination.ShipCell is { } cell)
                    {
                        if (!Airlock.HasContiguousWith(sink.Part, cell))
                        {
                            return false;
                        }
                    }
                    else if (!Airlock.HasContiguousWith(sink.Part))
                    {
                        return false;
                    }
                }

                return true;
            }

            // No path was found and airlock traversal is not allowed.
            return false;
        }

        // Reached when the source part has no ship or the two ends are on different ships.
        if (allowDifferentShips)
        {
            // The two ends must be closer than this distance. It is measured between two ship
            // bounding circles, between a ship's circle and a space point, or between two space
            // points.
            var maxDist = GameApp.Rules.Crew.LoseHomeShipWarningDistance;

            if (Ship is not null && sink.Ship is not null)
            {
                if (Ship.DetWorldBoundingCircle.DistanceTo(sink.Ship.DetWorldBoundingCircle) >= maxDist)
                {
                    return false;
                }
            }
            else if (Ship is not null)
            {
                // Assumes the delivery destination has a space point whenever the sink has no
                // ship.
                if (Ship.DetWorldBoundingCircle.DistanceTo(destination.SpacePoint!.Value) >= maxDist)
                {
                    return false;
                }
            }
            else if (sink.Ship is not null)
            {
                if (sink.Ship.DetWorldBoundingCircle.DistanceTo(source.SpacePoint!.Value) >= maxDist)
                {
                    return false;
                }
            }
            else
            {
                // Compares squared values. For example, with maxDist 100 and points offset by (60,
                // 80), 3600 + 6400 = 10000 is not below 10000, so the sink is unreachable.
                if (destination.SpacePoint!.Value.DistanceSquaredTo(source.SpacePoint!.Value) >= maxDist.Squared())
                {
                    return false;
                }
            }

            // Each end that is a part must also be contiguous with an airlock, unless it allows
            // external pickup or delivery.
            if (Part is not null && !AllowExternalPickup)
            {
                if (source.ShipCell is { } cell)
                {
                    if (!Airlock.HasContiguousWith(Part, cell))
                    {
                        return false;
                    }
                }
                else if (!Airlock.HasContiguousWith(Part))
                {
                    return false;
                }
            }

            if (sink.Part is not null && !sink.AllowExternalDelivery)
            {
                if (destination.ShipCell is { } cell)
                {
                    if (!Airlock.HasContiguousWith(sink.Part, cell))
                    {
                        return false;
                    }
                }
                else if (!Airlock.HasContiguousWith(sink.Part))
                {
                    return false;
                }
            }

            return true;
        }

        // The ends are on different ships and allowDifferentShips is false.
        return false;
    }

    #endregion Etcetera

    #region Delivery

    bool HasTargets(ID<ResourceRules> resourceType)
    {
        return false;
    }

    #endregion Delivery

    #region Position

    Vector2 GetVisualLocationOnShip(Ship ship)
    {
        return ship == Ship ? Center : ship.TransformPointFromWorld(WorldCenter);
    }

    #endregion Position

    #region Event-related (do not override!)

    /// <summary>
    /// Subscribing and unsubscribing both forward to the part. With no part the handler is not
    /// attached anywhere, so a partless source never raises either event.
    /// </summary>
    public event Action<ContiguousPathSet, IntRect>? AddedToContiguousPathSet
    {
        add
        {
            if (Part is not null)
            {
                Part.AddedToContiguousPathSet += value;
            }
        }
        remove
        {
            if (Part is not null)
            {
                Part.AddedToContiguousPathSet -= value;
            }
        }
    }

    public event Action<ContiguousPathSet, IntRect>? RemovedFromContiguousPathSet
    {
        add
        {
            if (Part is not null)
            {
                Part.RemovedFromContiguousPathSet += value;
            }
        }
        remove
        {
            if (Part is not null)
            {
                Part.RemovedFromContiguousPathSet -= value;
            }
        }
    }

    /// <summary>
    /// Takes the first element of each path-set tuple on the part. Returns null when there is no
    /// part or the part has no path sets.
    /// </summary>
    IEnumerable<ContiguousPathSet>? ContiguousPathSets => Part?.ContiguousPathSets?.Select(cps => cps.Item1);

    #endregion Event-related (do not override!)
}
