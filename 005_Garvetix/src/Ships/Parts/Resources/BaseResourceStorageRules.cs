/*
 * Abstract configuration shared by part components that store one resource type, read from data
 * files and folded into a portable hash. Every field is opt-in through the explicit serialization
 * and hashing attributes. All but ResourceType are optional with defaults, so a rule only needs to
 * set what differs. SupplyToggleButtonOffset and ReceiveResourceMediaEffects are serialized but
 * left out of the hash. Derived members turn the SuppliesResources flag into supplier and
 * crew-source capability answers that other part rules can query.
 */
using Halfling;
using Garvetix.Simulation.MediaEffects;
using Garvetix.Data;
using Garvetix.Resources;
using Garvetix.Ships.Buffs;
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Ships.Parts.Resources
{
    [ReflectiveSerialization(Explicit = true)]
    [ReflectivePortableHashing(Explicit = true)]
    abstract class BaseResourceStorageRules : PartComponentRules
    {
        /// <summary>
        /// Required on every storage rule and the only type this storage can ever report supplying
        /// through CanBeResourceSupplierForTypes.
        /// </summary>
        [Serialize] [PortableHash] public ID<ResourceRules> ResourceType;
        [Serialize(Optional = true)] [PortableHash] public bool IsDrainable = false;
        [Serialize(Optional = true)] [PortableHash] public bool SuppliesResources = false;
        [Serialize(Optional = true)] [PortableHash] public ID<PartComponentRules>? SuppliesResourcesToggle = null;
        [Serialize(Optional = true)] [PortableHash] public ID<PartComponentRules>? AllowManualReceiveToggle = null;
        [Serialize(Optional = true)] [PortableHash] public bool IsIntermediateStorage = false;
        /// <summary>
        /// Defaults to picking up at least one unit, while a null maximum leaves the upper bound
        /// unset.
        /// </summary>
        [Serialize(Optional = true)] [PortableHash] public int MinResourcesPickUp = 1;
        [Serialize(Optional = true)] [PortableHash] public int? MaxResourcesPickUp = null;
        [Serialize(Optional = true)] [PortableHash] public int ToggleOnResources = 1;
        [Serialize(Optional = true)] [PortableHash] public int? InitPickUp = null;
        [Serialize(Optional = true)] [PortableHash] public float? PickUpRate = null;
        [Serialize(Optional = true)] [PortableHash] public Vector2? PickUpLocation = null;
        [Serialize(Optional = true)] [PortableHash] public Vector2? DeliveryLocation = null;
        [Serialize(Optional = true)] [PortableHash] public Vector2? ExternalPickUpLocation = null;
        [Serialize(Optional = true)] [PortableHash] public Vector2? ExternalDeliveryLocation = null;
        [Serialize(Optional = true), PortableHash] public BuffableFloat ExpectedResourceGenerationRate;
        [Serialize(Optional = true)] [PortableHash] public ID<PartComponentRules>? ExpectedResourceGenerationToggle = null;
        [Serialize(Optional = true)] [PortableHash] public ID<PartComponentRules>[]? AnticipateMoreResourcesFrom = null;
        [Serialize(Optional = true)] [PortableHash] public int ToggleOffResources = 0;
        /// <summary>
        /// Defaults to the span from 0 to 1.
        /// </summary>
        [Serialize(Optional = true), PortableHash] public Range<float> ProvidedValueRange = new(0, 1);
        [Serialize(Optional = true)] [PortableHash] public float ProvidedValuePerResource = 0;
        /// <summary>
        /// Carries no PortableHash attribute, so its exact value never changes the hash. Only
        /// whether it is set is hashed, through HasSupplyToggle.
        /// </summary>
        [Serialize(Optional = true)] public Vector2? SupplyToggleButtonOffset = null;
        [Serialize(Optional = true)] [PortableHash] public Rect? UITileRect = null;
        [Serialize(Optional = true)] [PortableHash] public bool AllowExternalPickupAndDelivery = false;
        /// <summary>
        /// Also unhashed, so swapping media effects leaves the hash unchanged.
        /// </summary>
        [Serialize(Optional = true)] public MultiMediaEffectRules? ReceiveResourceMediaEffects = null;

        /// <summary>
        /// A supply toggle exists exactly when a button offset is configured. Because this is
        /// hashed, adding or removing the offset changes the hash, while moving it does not.
        /// </summary>
        [PortableHash] public bool HasSupplyToggle => SupplyToggleButtonOffset != null;

        public ResourceRules ResourceTypeRules => ResourceType.GetResourceRules();

        /// <summary>
        /// Only storages that supply resources can be targeted as a crew source.
        /// </summary>
        public override bool CanBeCrewSourceTarget => SuppliesResources;

        public override IEnumerable<ID<ResourceRules>> CanBeResourceSupplierForTypes
        {
            get
            {
                // Yields one item when SuppliesResources is set and otherwise an empty sequence.
                if (SuppliesResources)
                    yield return ResourceType;
            }
        }
    }
}
