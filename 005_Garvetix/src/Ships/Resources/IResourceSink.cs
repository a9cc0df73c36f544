/*
 * Describes something that takes in resources of one type. Its default members fit a sink backed
 * by a ship part, while leaving Ship and Part null. Implementers must supply the sort priority,
 * remaining capacity, delivery destination, role priority and ReceiveResources. Every other member
 * has a default the delivery code can query: for example, CheckPriority weighs this sink against a
 * source, and CreateJob pairs the two in a ResourceTransferJob. The position members throw
 * NotSupportedException when the part or ship they need is null.
 */
using Garvetix.Crew;
using Garvetix.Data;
using Garvetix.Game.Multiplayer;
using Garvetix.Resources;
using Garvetix.Ships.Crew;
using Garvetix.Ships.Crew.Jobs;
using Garvetix.Ships.Crew.Pathing;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Roles;
using Garvetix.Simulation;
using Halfling.Geometry;
using Halfling.IO;

namespace Garvetix.Ships.Resources;

internal interface IResourceSink
{
    #region Resources

    ID<ResourceRules> ResourceType { get; }

    ResourceRules? ResourceTypeRules => ResourceType.GetResourceRules();

    #endregion Resources

    #region Delivery

    public int ResupplyThreshold => 1;

    #endregion Delivery

    #region Ship

    public Ship? Ship => null;

    public Part? Part => null;

    public SimRoot? Sim { get; }

    /// <summary>
    /// Defaults to the ship of the sink's part, or null when there is no part.
    /// </summary>
    public Ship? InternalDeliveryShip => Part?.Ship;

    #endregion Ship

    #region Details

    string? Name => Part?.Rules.NameKey.Text;

    IntRect? TileRect => Part?.PhysicalRect;

    /// <summary>
    /// Throws when there is no part, so a partless sink must override this and anything built on
    /// it, such as WorldCenter and GetVisualLocationOnShip.
    /// </summary>
    Vector2 Center => (Part ?? throw new NotSupportedException()).LocalCenter;

    Vector2 WorldCenter => (Ship ?? throw new NotSupportedException()).TransformPointToWorld(Center);

    #endregion Details

    #region Etcetera

    bool AllowMultipleReceivedTypes => false;

    bool IncludeInShipDeltas => true;

    bool AllowExternalDelivery => false;

    bool AllowNonContiguousCrewSearch => false;

    /// <summary>
    /// True only when the sink is a part and at least one targeting part has no path to it. With
    /// the default empty GetTargeters this is always false.
    /// </summary>
    bool AllowNonContiguousSourceSearch => Part is { } part
                                           && GetTargeters().Any(p => !p.HasPathTo(part));

    bool OverrideExclusiveCrewAssignment => false;

    bool IsConstructionSink => false;

    /// <summary>
    /// Throws NotSupportedException unless an implementer overrides it.
    /// </summary>
    bool AllowPartialConstruction => throw new NotSupportedException();

    bool CanReceive => true;

    bool RequireMainThreadDelivery => false;

    Vector2? OverrideExternalDeliveryLocation => null;

    #endregion Etcetera

    #region Methods

    #region Resources

    ID<ResourceRules> GetResourceType(MPValueType valueType)
    {
        return ResourceType;
    }

    ID<ResourceRules>? GetManualReceivableResourceType(MPValueType valueType)
    {
        return ResourceType;
    }

    #endregion Resources

    #region Delivery

    void UpdateAnticipatedDelivery(ID<ResourceRules> resourceType, MPValue<int> delta) { }

    /// <summary>
    /// A source that already targets this sink always wins. Otherwise the sink loses if anything
    /// targets it, if the source already has targets for this sink's type, or if the sink is
    /// reverse-targeting the source. Only after those checks does a strictly higher sort priority
    /// win, so equal priorities return false.
    /// </summary>
    bool CheckPriority(IResourceSource source, bool externalDelivery, MPValueType valueType)
    {
        if (IsTargetedBy(source))
        {
            return true;
        }

        if (IsTargeted() || source.HasTargets(ResourceType) || IsReverseTargeting(source))
        {
            return false;
        }

        return GetSortPriority(externalDelivery, valueType) > source.SortPriority;
    }

    bool IsTargeted()
    {
        return false;
    }

    bool IsTargetedBy(IResourceSource source)
    {
        return false;
    }

    bool IsReverseTargeting(IResourceSource source)
    {
        return false;
    }

    IEnumerable<Part> GetTargeters()
    {
        return Enumerable.Empty<Part>();
    }

    /// <summary>
    /// The job carries the source's resource type, not this sink's ResourceType.
    /// </summary>
    ResourceTransferJob CreateJob(IResourceSource source, MPValue<int> resourcesRequested, float dist)
    {
        return new(source, this, source.ResourceType, resourcesRequested, dist);
    }

    #endregion Delivery

    #endregion Methods

    #region Position

    /// <summary>
    /// On the sink's own ship, returns the local center directly. For any other ship, converts
    /// WorldCenter into that ship's frame, which needs the sink's Ship and Part to be set.
    /// </summary>
    Vector2 GetVisualLocationOnShip(Ship ship, IResourceSource? fromSource = null)
    {
        return ship == Ship ? Center : ship.TransformPointFromWorld(WorldCenter);
    }

    #endregion Position

    #region Overrides

    int GetSortPriority(bool externalDelivery, MPValueType valueType);

    int GetRemainingCapacity(ID<ResourceRules> resourceType, bool allowPreferredTypeMismatch = false);

    Destination GetDeliveryDestination(CrewSoul? crew = null, Destination? pickupDest = null);

    int? GetBaseRolePriority(Role role, ID<ResourceRules> resourceType);

    /// <returns> how much of the resourceType is actually added to ShipResources after accounting for canisters etc.</returns>
    int ReceiveResources(ID<ResourceRules> resourceType, int amount, bool sticky = false, bool playSound = true);

    #endregion Overrides
}
