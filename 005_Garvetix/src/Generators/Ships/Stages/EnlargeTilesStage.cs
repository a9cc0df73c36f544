/*
 * Ship generator stage that takes each replaceable tile in turn and tries every larger part at
 * that tile's location with a random rotation and flip. It yields an AddPart command whenever the
 * whole area the part would cover holds replaceable parts. Both constructors default
 * ReplaceableParts to the first part in the ship rules and LargerParts to none; the serialized
 * constructor does so only for fields missing from the data.
 */
using Garvetix.Data;
using Garvetix.Ships;
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Parts;
using Halfling;
using Halfling.Developer.Editing;
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Random;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

#pragma warning disable CS0169

namespace Garvetix.Generators.Ships.Stages
{
    /// <summary>
    /// Replaces areas covered entirely by replaceable tiles with larger parts.
    /// </summary>
    internal class EnlargeTilesStage : GeneratorStage
    {
        public EnlargeTilesStage()
        {
            ReplaceableParts = new[] { Generator.ShipRules.Parts[0].ID };
            LargerParts = Array.Empty<ID<PartRules>>();
        }

        [GenericConstructor]
        protected EnlargeTilesStage(GenericSerialReader reader)
            : base(reader)
        {
            if (ReplaceableParts == null)
                ReplaceableParts = new[] { Generator.ShipRules.Parts[0].ID };
            if (LargerParts == null)
                LargerParts = Array.Empty<ID<PartRules>>();
        }

        public override IEnumerable<GeneratorCommand> Generate(Ship currentShip, Rand rand)
        {
            // The candidate list is copied up front, so it stays fixed while the iterator runs.
            var targetBlueprintParts = new List<BlueprintPart>(currentShip.BlueprintParts
                .Where(p => MatchesAnyID(p, ReplaceableParts)));
            if (RandomizeReplaceOrder)
                rand.RandomizeOrder(targetBlueprintParts);

            for (int i = 0; i < targetBlueprintParts.Count; i++)
            {
                var curPart = targetBlueprintParts[i];
                // Tiles taken off the ship after the list was made no longer belong to currentShip
                // and are skipped.
                if (curPart.Ship != currentShip)
                    continue;

                foreach (var largerPart in LargerParts
                    .Select(id => currentShip.Rules.PartsByID[id]))
                {
                    // Rotation and flip are drawn for every candidate, whether it is placed or
                    // not, so the random sequence depends on the order of the list and of the
                    // parts.
                    int rot = largerPart.IsRotateable ? rand.Int32(0, 3) : 0;
                    bool flip = largerPart.IsFlippable ? rand.Boolean() : false;
                    if (IsRectReplaceable(new(curPart.Location, largerPart.GetSize(rot))))
                    {
                        yield return AddPart(largerPart, curPart.Location, rot, flip, false, true, true);
                    }
                }
            }

            // Checks each cell of the rect from Top and Left up to, but not including, Bottom and
            // Right. A 2 by 2 part at (3,4) tests (3,4), (4,4), (3,5) and (4,5), and any empty or
            // non-replaceable cell fails the check.
            bool IsRectReplaceable(IntRect rect)
            {
                for (int y = rect.Top; y < rect.Bottom; y++)
                {
                    for (int x = rect.Left; x < rect.Right; x++)
                    {
                        var part = currentShip.BlueprintParts[x, y, PartRectType.Normal];
                        if (part == null || !MatchesAnyID(part, ReplaceableParts))
                            return false;
                    }
                }
                return true;
            }
        }

        [Serialize(Optional = true), PortableHash, Editable]
        public ID<PartRules>[] ReplaceableParts;

        [Serialize(Optional = true), PortableHash, Editable]
        public ID<PartRules>[] LargerParts;

        [Serialize(Optional = true), PortableHash, Editable]
        public bool RandomizeReplaceOrder;
    }
}
