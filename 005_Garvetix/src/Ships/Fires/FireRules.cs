/*
 * Fire settings loaded by explicit reflective serialization. Gameplay fields are also marked for
 * portable hashing, while the sprite, layer, particle and effect fields are serialized but left
 * out of the hash.
 */
using Garvetix.Data;
using Garvetix.Resources;
using Garvetix.Ships;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Rendering;
using Garvetix.Simulation.MediaEffects;

namespace Garvetix.Ships.Fires;

[Serialization.ReflectiveSerialization(Explicit = true)]
[PortableHashing.ReflectivePortableHashing(Explicit = true)]
internal class FireRules
{
    /// <summary>
    /// `FireManager` runs one spread, kill and damage pass each time this much fixed-update time
    /// has built up.
    /// </summary>
    [Serialization.Serialize]
    [PortableHash]
    public Time UpdateInterval;
    /// <summary>
    /// Compared against a fresh random value for each direction of each fire on every pass.
    /// </summary>
    [Serialization.Serialize]
    [PortableHash]
    public float SpreadChancePerUpdate;
    [Serialization.Serialize]
    [PortableHash]
    public float KillChancePerUpdate;
    /// <summary>
    /// Multiplied by the part's fire damage factor and rounded up.
    /// </summary>
    [Serialization.Serialize]
    [PortableHash]
    public int DamagePerUpdate;
    [Serialization.Serialize]
    [PortableHash]
    public int DefaultFireExtinguishPriority;
    [Serialization.Serialize(Optional = true)]
    [PortableHash]
    public ID<PartRules>? AssociateFireExtinguishJobWithPart;
    [Serialization.Serialize]
    [PortableHash]
    public ID<ResourceRules> FireExtinguishResource;
    /// <summary>
    /// When true, crew carrying a nonzero amount of `FireExtinguishResource` are skipped by the
    /// kill roll.
    /// </summary>
    [Serialization.Serialize]
    [PortableHash]
    public bool ImmuneWhenCarryingExtinguisher;
    /// <summary>
    /// A random duration is drawn from this range when a fire starts and converted to physics
    /// steps.
    /// </summary>
    [Serialization.Serialize]
    [PortableHash]
    public Range<Time> FireExtinguishTime;
    [Serialization.Serialize]
    [PortableHash]
    public int NearbyFireSearchIterations;
    [Serialization.Serialize(Optional = true)]
    [PortableHash]
    public ID<DamageType> DamageType = Garvetix.DamageType.Default;
    [Serialization.Serialize(Optional = true)]
    public AtlasSprite? FireSprite;
    [Serialization.Serialize(Optional = true)]
    public ID<ShipRenderLayerRules> FireSpriteLayer;
    [Serialization.Serialize(Optional = true)]
    public AtlasSprite? IndicatorSprite; //The sprite used to indicate fires.
    [Serialization.Serialize]
    public Vector2 ParticleCellSize = Vector2.One;
    /// <summary>
    /// Played continuously by `FireManager` while fires exist, shaped to the fire rectangles.
    /// </summary>
    [Serialization.Serialize]
    public MultiMediaEffectRules FireEffects;
    [Serialization.Serialize]
    public MultiMediaEffectRules ExtinguisherEffects;

    public IEnumerable<AtlasSprite> GetAtlasSprites(ID<ShipRenderLayerRules> layerID)
    {
        // Yields the sprite only when the requested layer matches `FireSpriteLayer`; otherwise the
        // sequence is empty.
        if (FireSprite != null && layerID == FireSpriteLayer)
        {
            yield return FireSprite;
        }
    }

    public IEnumerable<AtlasSprite> GetIndicatorSprites()
    {
        if (IndicatorSprite != null)
        {
            yield return IndicatorSprite;
        }
    }
}
