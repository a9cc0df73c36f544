/*
 * Rules data for the ammo sprite component: which storage to watch, the ordered sprite list, the
 * render layer and how an ammo count maps to a sprite index. GetAtlasSpriteForAmmo turns ammo into
 * a fraction, scales it by the sprite count, rounds it with the chosen mode and clamps the top end
 * to the last sprite.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garvetix.Data;
using Garvetix.Ships.Rendering;
using Halfling;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Ships.Parts.Graphics;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "AmmoSprites")]
[ReflectivePortableHashing(Explicit = true)]
internal class PartAmmoSpritesRules : ChainablePartComponentRules {
    /// <summary>
    /// Round defaults to Up, the first member, when it is not serialized.
    /// </summary>
    public enum RoundMode {
        Up,
        Down,
        Nearest
    }

    [Serialize] public ID<PartComponentRules> AmmoStorage;
    [Serialize] public AtlasSprite[] AmmoLevels;
    [Serialize] public ID<ShipRenderLayerRules> Layer;
    [Serialize(Optional = true)] public int RangeLow;
    [Serialize(Optional = true)] public int RangeHigh;
    [Serialize(Optional=true)] public bool HasZeroAmmoSprite;
    [Serialize(Optional=true)] public RoundMode Round;

    public override PartComponent CreateComponent() => new PartAmmoSprites(this);

    public AtlasSprite? GetAtlasSpriteForAmmo( int ammo, int maxAmmo ) {
        if (AmmoLevels.Length == 0) return null;

        // Zero for both bounds means the full 0..maxAmmo range; for example, RangeLow 2, RangeHigh
        // 6 and ammo 4 give 0.5.
        var value = (RangeLow == 0 && RangeHigh == 0)
            ? (double)ammo / maxAmmo
            : (double)(ammo - RangeLow) / (RangeHigh - RangeLow);

        int spriteLevel;
        // Example with four sprites, ammo 3 of 10 and Nearest: with a zero sprite, 0.3*3 rounds to
        // index 1; without one, 0.3*4 rounds to 1 and becomes index 0, and empty ammo gives -1, so
        // there is no sprite.
        if (HasZeroAmmoSprite) {
            spriteLevel = (int)RoundValue( value * (AmmoLevels.Length-1) );
        }
        else {
            spriteLevel = (int)RoundValue( value * (AmmoLevels.Length) ) - 1;
        }

        if (spriteLevel < 0) return null;
        if (spriteLevel >= AmmoLevels.Length) return AmmoLevels.Last();
        return AmmoLevels[spriteLevel];
    }

    public override IEnumerable<AtlasSprite> GetAtlasSprites( ID<ShipRenderLayerRules> layerID ) {
        if (layerID == Layer) {
            foreach (var sprite in AmmoLevels) {
                yield return sprite;
            }
        }
    }

    double RoundValue(double value) {
        switch (Round) {
            case RoundMode.Up:
                return Mathx.Ceiling( value );
            case RoundMode.Down:
                return Mathx.Floor( value );
            case RoundMode.Nearest:
                return Mathx.Round( value );
            default:
                throw new Exception( "Unnknown rounding mode." );
        }
    }
}
