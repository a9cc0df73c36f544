/*
 * Describes one placed decal: an ID that selects a roof decal definition in ShipRules, a location,
 * a quarter-turn rotation from 0 to 3, and two flip flags. Equality and hashing cover all five
 * fields. The mirror methods return reflected copies, using GetRect so the footprint size comes
 * from the rules. FlipAndRotateUVs applies the flags to a quad's texture coordinates.
 */
using System;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Serialization;

namespace Garvetix.Ships.Paint;

[ReflectiveSerialization(Explicit = true)]
internal struct Decal : IEquatable<Decal>
{
    [Serialize]
    public string ID;

    [Serialize]
    public IntVector2 Location;

    [Serialize(Optional = true)]
    public int Rotation;

    [Serialize(Optional = true)]
    public bool FlipX;

    [Serialize(Optional = true)]
    public bool FlipY;

    public Decal(string id, IntVector2 loc, int rot, bool flipX, bool flipY)
    {
        ID = id;
        Location = loc;
        Rotation = rot;
        FlipX = flipX;
        FlipY = flipY;
    }

    /// <summary>
    /// Location is the top-left corner of the footprint. The size comes from the roof decal
    /// definition keyed by ID, which takes Rotation, so a quarter turn can change the size. A null
    /// shipRules throws ArgumentNullException.
    /// </summary>
    public readonly IntRect GetRect(ShipRules shipRules)
    {
        if (shipRules == null)
            throw new ArgumentNullException(nameof(shipRules));

        IntVector2 size = shipRules.Roofs.RoofDecals[ID].GetSize(Rotation);
        return new IntRect(in Location, in size);
    }

    /// <summary>
    /// IDs compare with string.Equals, so two null IDs count as equal. The other fields compare
    /// exactly, and they are the same fields that GetHashCode mixes.
    /// </summary>
    public readonly bool Equals(Decal other)
        => string.Equals(ID, other.ID)
            && Location.Equals(in other.Location)
            && Rotation == other.Rotation
            && FlipX == other.FlipX
            && FlipY == other.FlipY;

    public override readonly bool Equals(object? obj)
    {
        return obj is Decal other && Equals(other);
    }

    public override readonly int GetHashCode()
    {
        // A null ID hashes to 0, which matches Equals treating null IDs as equal. Each later field
        // is mixed in by multiplying by 397 and xoring.
        int hashCode = ID?.GetHashCode() ?? 0;
        hashCode = ((hashCode * 397) ^ Location.GetHashCode());
        hashCode = ((hashCode * 397) ^ Rotation);
        hashCode = ((hashCode * 397) ^ FlipX.GetHashCode());
        hashCode = ((hashCode * 397) ^ FlipY.GetHashCode());

        return hashCode;
    }

    public override readonly string ToString()
    {
        return $"ID: {ID}, Location: {Location}, Rotation: {Rotation}, FlipX: {FlipX}, FlipY: {FlipY}";
    }

    public readonly Decal MirrorX(ShipRules shipRules, Range<int> shipBounds)
    {
        if (shipRules == null)
            throw new ArgumentNullException(nameof(shipRules));

        Decal mirror = this;
        // Reflects the footprint inside the bounds. For example, Min 0, Max 10, X 2 and rotated
        // width 3 give 0 + 8 - 3 = 5, so the span 2..5 becomes 5..8.
        mirror.Location.X = shipBounds.Min + (shipBounds.Max - Location.X) - this.GetRect(shipRules).Width;
        // At rotation 0 or 2 the texture's horizontal axis lies along ship X, so FlipX toggles. At
        // 1 or 3 the axes are swapped, so FlipY toggles instead.
        if (Rotation == 0 || Rotation == 2)
            mirror.FlipX = !FlipX;
        else
            mirror.FlipY = !FlipY;

        return mirror;
    }

    public readonly Decal MirrorY(ShipRules shipRules, Range<int> shipBounds)
    {
        if (shipRules == null)
            throw new ArgumentNullException(nameof(shipRules));

        Decal mirror = this;
        // The same reflection as MirrorX, along Y using the rect height. The flip choice is the
        // transpose of MirrorX's.
        mirror.Location.Y = shipBounds.Min + (shipBounds.Max - Location.Y) - this.GetRect(shipRules).Height;
        if (Rotation == 0 || Rotation == 2)
            mirror.FlipY = !FlipY;
        else
            mirror.FlipX = !FlipX;

        return mirror;
    }

    /// <summary>
    /// The decal mirrored across the NE-SW diagonal <paramref name="centerline"/> (see
    /// <see cref="Ship.MirrorRectNESW"/>). A diagonal mirror is a vertical flip and a quarter
    /// turn, so the flip toggles FlipY and the rotation goes to 3 - Rotation; the size swaps with
    /// the rotation, as the mirrored rect's does.
    /// </summary>
    public readonly Decal MirrorNESW(ShipRules shipRules, Range<int> centerline)
    {
        if (shipRules == null)
            throw new ArgumentNullException(nameof(shipRules));

        Decal mirror = this;
        mirror.Location = Ship.MirrorRectNESW(GetRect(shipRules), centerline).TopLeft;
        // Adding 4 before % keeps the result in 0..3: 0→3, 1→2, 2→1, 3→0.
        mirror.Rotation = (7 - Rotation) % 4;
        mirror.FlipY = !FlipY;
        return mirror;
    }

    /// <summary>
    /// Like <see cref="MirrorNESW"/>, across the NW-SE diagonal (see
    /// <see cref="Ship.MirrorRectNWSE"/>): the rotation goes to 1 - Rotation.
    /// </summary>
    public readonly Decal MirrorNWSE(ShipRules shipRules, Range<int> centerline)
    {
        if (shipRules == null)
            throw new ArgumentNullException(nameof(shipRules));

        Decal mirror = this;
        mirror.Location = Ship.MirrorRectNWSE(GetRect(shipRules), centerline).TopLeft;
        // Rotation maps 0→1, 1→0, 2→3, 3→2.
        mirror.Rotation = (5 - Rotation) % 4;
        mirror.FlipY = !FlipY;
        return mirror;
    }

    /// <summary>
    /// Flips are applied first, and then the rotation permutes the already-flipped UVs. A flip
    /// followed by a quarter turn differs from the reverse order.
    /// </summary>
    public readonly void FlipAndRotateUVs(ref Quad quad)
    {
        // Both flips together swap diagonal corners, the same permutation as rotation 2. FlipX
        // alone swaps V1 with V2 and V3 with V4. FlipY alone swaps V1 with V3 and V2 with V4.
        if (FlipX && FlipY)
        {
            Util.Swap(ref quad.V1.TextureUV, ref quad.V4.TextureUV);
            Util.Swap(ref quad.V2.TextureUV, ref quad.V3.TextureUV);
        }
        else if (FlipX)
        {
            Util.Swap(ref quad.V1.TextureUV, ref quad.V2.TextureUV);
            Util.Swap(ref quad.V3.TextureUV, ref quad.V4.TextureUV);
        }
        else if (FlipY)
        {
            Util.Swap(ref quad.V1.TextureUV, ref quad.V3.TextureUV);
            Util.Swap(ref quad.V2.TextureUV, ref quad.V4.TextureUV);
        }

        switch (Rotation)
        {
            case 0:
                break;
            case 1:
            {
                // A four-way cycle: V1 takes V3's UV, V3 takes V4's, V4 takes V2's and V2 takes
                // V1's. Case 3 runs the same cycle backwards, so rotations 1 and 3 undo each
                // other.
                Vector2 temp = quad.V3.TextureUV;
                quad.V3.TextureUV = quad.V4.TextureUV;
                quad.V4.TextureUV = quad.V2.TextureUV;
                quad.V2.TextureUV = quad.V1.TextureUV;
                quad.V1.TextureUV = temp;
                break;
            }
            case 2:
            {
                Util.Swap(ref quad.V1.TextureUV, ref quad.V4.TextureUV);
                Util.Swap(ref quad.V2.TextureUV, ref quad.V3.TextureUV);
                break;
            }
            case 3:
            {
                Vector2 temp = quad.V1.TextureUV;
                quad.V1.TextureUV = quad.V2.TextureUV;
                quad.V2.TextureUV = quad.V4.TextureUV;
                quad.V4.TextureUV = quad.V3.TextureUV;
                quad.V3.TextureUV = temp;
                break;
            }
            // A rotation outside 0..3 throws, but only after the flips above have already changed
            // the quad.
            default:
                throw new InvalidOperationException("Invalid decal rotation.");
        }
    }

    /// <summary>
    /// Forwards to the typed Equals, so == compares all five fields.
    /// </summary>
    public static bool operator ==(Decal d1, Decal d2) => d1.Equals(d2);

    public static bool operator !=(Decal d1, Decal d2) => !(d1 == d2);
}
