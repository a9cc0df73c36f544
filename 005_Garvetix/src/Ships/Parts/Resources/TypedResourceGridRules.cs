/*
 * Serializable rules for a grid of resource tiles. They hold the grid rect, disabled cells, render
 * layer, sprite options, starting amounts, a readiness delay and FTL draining. MaxResources counts
 * the enabled cells times the resource's stack size. That total drives the cost reported for
 * stored resources when InitToMaxResources is null.
 */
using Garvetix.Data;
using Garvetix.Resources;
using Garvetix.Ships.Rendering;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;

namespace Garvetix.Ships.Parts.Resources;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "TypedResourceGrid")]
[ReflectivePortableHashing(Explicit = true)]
internal class TypedResourceGridRules : BaseResourceStorageRules
{
    [Serialize, PortableHash] public IntRect GridRect;
    [Serialize(Optional = true), PortableHash] public HashSet<IntVector2> DisableCells;
    [Serialize] public ID<ShipRenderLayerRules> Layer;
    [Serialize(Optional = true), PortableHash] public Borders SpriteInset;
    [Serialize(Optional = true)] public bool RandomSpriteRotation;
    [Serialize(Optional = true), PortableHash] public int StartingResources;
    [Serialize(Optional = true), PortableHash] public int? InitToMaxResources;
    [Serialize(Optional = true), PortableHash] public Time DelayBeforeReadyToUse;
    [Serialize(Optional = true), PortableHash] public bool DrainOnFtlJump;

    /// <summary>
    /// Example: a 3 by 2 rect has area 6. With one disabled cell and a MaxStackSize of 10, the
    /// maximum is (6 - 1) * 10 = 50. A null DisableCells counts as zero.
    /// </summary>
    public int MaxResources => (GridRect.Area - (DisableCells?.Count ?? 0)) * ResourceTypeRules.MaxStackSize;

    [GenericConstructor]
    protected TypedResourceGridRules(GenericSerialReader reader)
    {
        // Set before the reflective read, so it acts as a default that a value assigned by the
        // read replaces.
        IsDrainable = true;
        reader.ReflectiveRead(this);
    }

    public override PartComponent CreateComponent()
    {
        return new TypedResourceGrid(this);
    }

    public override IEnumerable<AtlasSprite> GetAtlasSprites(ID<ShipRenderLayerRules> layerID)
    {
        // Sprites are returned only for the configured layer. A null StackSprites becomes an empty
        // sequence.
        return layerID == Layer
            ? (IEnumerable<AtlasSprite>)ResourceType.GetResourceRules().StackSprites ?? Enumerable.Empty<AtlasSprite>()
            : Enumerable.Empty<AtlasSprite>();
    }
    
    public override void GetStoredResourcesCosts(out int unconditionalCost, out ConditionalResourceCost conditionalCost)
    {
        // Example: with InitToMaxResources 20 and a BuyPrice of 5, the cost is 100. When it is
        // null, MaxResources is used instead.
        unconditionalCost = (InitToMaxResources ?? MaxResources) * ResourceTypeRules.BuyPrice;
        conditionalCost = null;
    }
}
