/*
 * Serializable rules for the flood buff provider: they decide which parts a flooded buff may
 * reach, and CreateComponent builds the runtime provider. Area queries delegate to BuffRegion
 * around the given part. The three-argument ShouldBuff lets a chain measure region reach from an
 * intermediate part, the proxy, while still applying the limit region and the criteria relative to
 * the original provider.
 */
namespace Garvetix.Ships.Parts.Buffs;

using System.Collections.Generic;

using Halfling.Geometry;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Sim;
using Halfling.PortableHashing;

using Garvetix.Rules;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "FloodFillBuffProvider")]
[ReflectivePortableHashing(Explicit = true)]
internal class PartFloodBuffProviderRules : BasePartBuffProviderRules
{
    [Serialize, PortableHash]
    public IBuffRegion BuffRegion;

    /// <summary>
    /// Not marked Serialize; the constructor fills it so that either a Criterias array or a single
    /// Criteria entry is accepted.
    /// </summary>
    [PortableHash]
    public RelativePartCriteria[] Criterias;

    [Serialize(Optional = true), PortableHash]
    public IBuffRegion FloodFillLimitRegion;
    
    /// <summary>
    /// Null means no limit on chain depth.
    /// </summary>
    [Serialize(Optional = true), PortableHash]
    public int? ChainLengthLimit;
    
    [Serialize(Optional = true), PortableHash]
    public bool BuffsSelf;

    [GenericConstructor]
    protected PartFloodBuffProviderRules(GenericSerialReader reader, ProgressTracker? pt)
        : base(reader, pt)
    {
        // When both keys are present Criterias wins; when neither is, Criterias stays null, which
        // ShouldBuff treats as accepting any receiver.
        if (reader.HasValueAt("Criterias"))
        {
            Criterias = reader.ReadFromPath<RelativePartCriteria[]>("Criterias");
        }
        else if (reader.HasValueAt("Criteria"))
        {
            Criterias = new RelativePartCriteria[] { reader.ReadFromPath<RelativePartCriteria>("Criteria"), };
        }
    }

    public override PartComponent CreateComponent()
    {
        return new PartFloodBuffProvider(this);
    }

    public override IntRect? GetApproximateArea(PartInfo provider)
    {
        return BuffRegion.GetApproximateArea(provider);
    }
    public override void GetExactArea(PartInfo provider, ICollection<IntVector2> cells)
    {
        BuffRegion.GetExactArea(provider, cells);
    }

    public override bool CanBuffCell(PartInfo provider, IntVector2 cell)
    {
        return BuffRegion.IsInRegion(provider, cell);
    }

    /// <summary>
    /// Without a chain, the provider is its own proxy.
    /// </summary>
    public override bool ShouldBuff(PartInfo provider, PartInfo receiver)
    {
        return ShouldBuff(provider, receiver, provider);
    }
    /// <summary>
    /// Checks run in order: self-buffing, reach from the proxy, the limit region measured from the
    /// provider, then the criteria, of which any one match suffices. An empty Criterias array
    /// rejects every receiver, unlike a null one.
    /// </summary>
    public bool ShouldBuff(PartInfo provider, PartInfo receiver, PartInfo proxy)
    {
        if (!BuffsSelf && provider == receiver)
        {
            return false;
        }
        if (!BuffRegion.IsInRegion(proxy, receiver.PhysicalRect))
        {
            return false;
        }

        if (FloodFillLimitRegion is not null && !FloodFillLimitRegion.IsInRegion(provider, receiver.PhysicalRect))
        {
            return false;
        }

        if (Criterias is null)
        {
            return true;
        }

        foreach (var criteria in Criterias)
        {
            if (criteria.IsMatch(provider, receiver))
            {
                return true;
            }
        }

        return false;
    }
}
