/*
 * Holds serialized settings, all included in the portable hash, that pair a resource type with a
 * random weight and a quantity range.
 */
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Generators.Simulation;

internal class ResourceTypeLoadoutRules
{
    [Serialize]
    [PortableHash]
    public Garvetix.Data.ID<Garvetix.Resources.ResourceRules> ResourceType;

    [Serialize(Optional = true)]
    [PortableHash]
    public float RandomWeight = 1f;

    /// <summary>
    /// Optional in serialized data; when absent, it keeps this range cast from int.MaxValue.
    /// </summary>
    [Serialize(Optional = true)]
    [PortableHash]
    public Halfling.Range<int> Quantity = (Halfling.Range<int>)2147483647;
}
