/*
 * Randomly converts parts of chosen types into other types, with a chance that depends on how far
 * each part sits from the ship's center. Generate builds a From-to-To lookup from Conversions and
 * collects the matching parts. For each of those parts that passes a random roll, it yields an
 * AddPart command that places the target type at the same location, rotation and flip.
 */
using Garvetix.Data;
using Garvetix.Ships;
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Parts;
using Halfling;
using Halfling.Developer.Editing;
using Halfling.Geometry;
using Halfling.Pooling;
using Halfling.PortableHashing;
using Halfling.Random;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Garvetix.Generators.Ships.Stages;

internal class ConvertTypeStage : GeneratorStage
{
    [Editable]
    [PortableHash]
    [Serialize(Optional = true)]
    public PartConversion[] Conversions;

    /// <summary>
    /// ChanceAtCenter and ChanceAtEdge are blended by distance from the center, and the result is
    /// raised to ChanceExponent.
    /// </summary>
    [Editable]
    [PortableHash]
    [Serialize(Optional = true)]
    public float ChanceAtCenter = 1;

    [Editable]
    [PortableHash]
    [Serialize(Optional = true)]
    public float ChanceAtEdge = 1;

    [Editable]
    [PortableHash]
    [Serialize(Optional = true)]
    public float ChanceExponent = 1;

    public ConvertTypeStage()
    {
        Conversions = Array.Empty<PartConversion>();
    }

    [GenericConstructor]
    protected ConvertTypeStage(GenericSerialReader reader)
        : base(reader)
    {
        // Missing conversions in serialized data become an empty array, so Generate then yields
        // nothing.
        if (Conversions is null)
            Conversions = Array.Empty<PartConversion>();
    }

    public override IEnumerable<GeneratorCommand> Generate(Ship currentShip, Rand rand)
    {
        using var conversionMap = TempDictionary<ID<PartRules>, ID<PartRules>>.Alloc();
        foreach (var conversion in Conversions)
            conversionMap.Add(conversion.From, conversion.To);

        // Don't enumerate each part twice for a .Count() below
        var blueprintParts = new List<BlueprintPart>(currentShip.BlueprintParts.Where(p => conversionMap.ContainsKey(p.Rules.ID)));

        var shipRadius = currentShip.BlueprintParts.BoundingRadius;
        var shipCenter = currentShip.BlueprintParts.LocalCenter;

        for (var i = 0; i < blueprintParts.Count; i++)
        {
            var part = blueprintParts[i];
            var distance = part.LocalCenter.DistanceTo(shipCenter);
            // Progress is 0 at the center and 1 at the bounding radius; for example, center 1,
            // edge 0, exponent 2 and a part at half the radius give 0.5 squared, a chance of 0.25.
            var progress = Mathx.InverseLerp(0, shipRadius, distance);
            var chance = Mathx.Pow(Mathx.Lerp(ChanceAtCenter, ChanceAtEdge, progress), ChanceExponent);
            // The chance > 0 test stops a zero chance from converting a part when the roll comes
            // out exactly 0.
            if (chance > 0 && rand.Single() <= chance)
            {
                var newType = conversionMap[part.Rules.ID];
                yield return AddPart(currentShip.Rules.PartsByID[newType], part.Location, part.Rotation, part.FlipX, false, true, false);
            }
        }
    }

    /// <summary>
    /// One mapping from a source part ID to the ID that parts of that type are converted into.
    /// </summary>
    public record struct PartConversion(ID<PartRules> From, ID<PartRules> To);
}
