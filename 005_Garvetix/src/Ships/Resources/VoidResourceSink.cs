using Garvetix.Crew;
using Garvetix.Data;
using Garvetix.Game.Multiplayer;
using Garvetix.Resources;
using Garvetix.Ships.Roles;
using Garvetix.Simulation;

namespace Garvetix.Ships.Resources;

/// <summary>
/// Stands in for the sink of a saved transfer job whose sink no longer exists: it takes nothing,
/// has no room, no place to deliver to and no priority, so the job only ends.
/// </summary>
internal class VoidResourceSink : IResourceSink
{
    public ID<ResourceRules> ResourceType { get; }

    public SimRoot? Sim => null;

    public VoidResourceSink(ID<ResourceRules> resourceType)
    {
        ResourceType = resourceType;
    }

    public int GetSortPriority(bool externalDelivery, MPValueType valueType) => int.MinValue;

    public int GetRemainingCapacity(ID<ResourceRules> resourceType, bool allowPreferredTypeMismatch) => 0;

    public Destination GetDeliveryDestination(CrewSoul? crew, Destination? pickupDest) => default;

    public int? GetBaseRolePriority(Role role, ID<ResourceRules> resourceType) => null;

    public int ReceiveResources(ID<ResourceRules> resourceType, int amount, bool sticky, bool playSound = true) => 0;
}
