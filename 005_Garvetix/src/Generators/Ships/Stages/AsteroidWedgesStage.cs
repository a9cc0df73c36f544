/*
 * Places wedge parts along the ship's outline by swapping out parts that are already there.
 * Generate gathers cells that hold a Normal part with fewer than four side neighbours, shuffles
 * them with the given Rand, and tries each cell in that order. For each cell, the first
 * combination of WedgeParts entry, rotation and flip that passes the checks wins. A combination
 * passes when its footprint covers only ReplaceableParts and its contiguity agrees with the
 * neighbouring cells. One AddPart command is yielded per winning cell, and cells with no fit yield
 * nothing.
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
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace Garvetix.Generators.Ships.Stages;

internal class AsteroidWedgesStage : GeneratorStage
{
    /// <summary>
    /// Candidate wedge part IDs, tried in array order for every cell, so earlier entries take
    /// precedence over later ones.
    /// </summary>
    [Editable]
    [PortableHash]
    [Serialize(Optional = true)]
    public ID<PartRules>[] WedgeParts;

    /// <summary>
    /// Parts that a wedge may cover: every cell of the wedge's rectangle must already hold one of
    /// these, so wedges never grow into empty cells.
    /// </summary>
    [Editable]
    [PortableHash]
    [Serialize(Optional = true)]
    public ID<PartRules>[] ReplaceableParts;

    public AsteroidWedgesStage()
    {
        WedgeParts = new[] { Generator.ShipRules.Parts[0].ID };
        ReplaceableParts = new[] { Generator.ShipRules.Parts[0].ID };
    }

    [GenericConstructor]
    protected AsteroidWedgesStage(GenericSerialReader reader)
        : base(reader)
    {
        // Both lists are optional in serialized data, so a missing one falls back to the first
        // part in the ship rules, just as the default constructor does.
        if (WedgeParts is null)
            WedgeParts = new[] { Generator.ShipRules.Parts[0].ID };

        if (ReplaceableParts is null)
            ReplaceableParts = new[] { Generator.ShipRules.Parts[0].ID };
    }

    public override IEnumerable<GeneratorCommand> Generate(Ship currentShip, Rand rand)
    {
        using (var cells = TempList<IntVector2>.Alloc())
        {
            GetPerimeterCells(currentShip, cells);
            // Shuffling makes the choice of perimeter cells that get wedges follow the random
            // sequence rather than the rectangle scan order.
            rand.RandomizeOrder(cells);
            foreach (IntVector2 cell in cells)
            {
                if (TryAddWedge(currentShip, cell, out var cmd))
                    yield return cmd;
            }
        }
    }

    private static void GetPerimeterCells(Ship ship, List<IntVector2> cells)
    {
        // Requires the ship to have at least one blueprint part, since the bounding rect is
        // dereferenced without a null check.
        var shipPartsRect = ship.BlueprintParts.BoundingRect!.Value;

        foreach (var cell in shipPartsRect)
        {
            // A cell with all four sides occupied by Normal parts is interior and is skipped;
            // fewer than four neighbours marks it as part of the outline.
            if (ship.BlueprintParts.HasPartAt(cell, PartRectType.Normal) &&
                ship.BlueprintParts.CountPartsAdjacentTo(cell, PartRectType.Normal, AdjacencyFlags.Sides) < 4)
            {
                cells.Add(cell);
            }
        }
    }

    private bool TryAddWedge(Ship ship, IntVector2 cell, [MaybeNullWhen(false)] out GeneratorCommand cmd)
    {
        foreach (var part in WedgeParts.Select(id => ship.Rules.PartsByID[id]))
        {
            if (part.IsRotateable)
            {
                // Attempts for one part run rotation 0 unflipped, rotation 0 flipped, rotation 1
                // unflipped, and so on, and the first success is kept.
                for (var rot = 0; rot < 4; rot++)
                {
                    if (TryAddWedge(ship, part, cell, rot, false, out cmd))
                        return true;

                    if (part.IsFlippable)
                    {
                        if (TryAddWedge(ship, part, cell, rot, true, out cmd))
                            return true;
                    }
                }
            }
            else
            {
                if (TryAddWedge(ship, part, cell, 0, false, out cmd))
                    return true;

                if (part.IsFlippable)
                {
                    if (TryAddWedge(ship, part, cell, 0, true, out cmd))
                        return true;
                }
            }
        }

        // No part, rotation or flip fit this cell, so it is left as it is.
        cmd = null;
        return false;
    }

    private bool TryAddWedge(Ship ship, PartRules part, IntVector2 loc, int rot, bool flipX, [MaybeNullWhen(false)] out GeneratorCommand cmd)
    {
        cmd = null;

        IntRect rect = part.GetRect(loc, rot);
        foreach (var cell in rect)
        {
            var existing = ship.BlueprintParts[cell];
            if (existing is null || !MatchesAnyID(existing, ReplaceableParts))
                return false;
        }

        // The part's contiguity flags are rotated and flipped to the placed orientation so they
        // can be compared with the neighbouring cells.
        var allowedContiguity = part.AllowedContiguity.RotateFlip(rot, flipX);

        // Make sure the wedge has not created gaps
        foreach (var (cell, flags) in rect.GetAdjacentCellsWithAdjacency(allowedContiguity))
        {
            if (!HasContiguousPart(cell, flags))
                return false;
        }

        // Make sure the wedge doesn't touch parts it isn't supposed to touch
        var notAllowed = (AdjacencyFlags)((byte)~(byte)allowedContiguity & 0b_10101010);
        foreach (var (cell, flags) in rect.GetAdjacentCellsWithAdjacency(notAllowed))
        {
            if (HasContiguousPart(cell, flags))
                return false;
        }

        cmd = AddPart(part, loc, rot, flipX, false, true, true);
        return true;

        // A neighbour counts as joined when its own contiguity, rotated two extra steps so that it
        // points back toward the wedge, shares a flag with the direction being checked.
        bool HasContiguousPart(IntVector2 cell, AdjacencyFlags contiguousWith)
        {
            var existing = ship.BlueprintParts[cell];
            return
                existing is not null &&
                (existing.Rules.AllowedContiguity.RotateFlip(Mathx.Wrap(existing.Rotation + 2, 4), existing.FlipX) & contiguousWith) != 0;
        }
    }
}
