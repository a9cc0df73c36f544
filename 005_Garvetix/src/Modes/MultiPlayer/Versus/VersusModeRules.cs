/*
 * Holds the data-driven settings of a versus mode: the map generator, allowed ship classes,
 * time-limit and victory choices, out-of-perimeter damage tuning, and the perimeter, colour, sound
 * and paint visuals. Only fields marked Serialize are read or written, and only those marked
 * PortableHash feed the portable hash.
 */
using Halfling;
using Halfling.Audio;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Garvetix.Generators.Galaxies;
using Garvetix.Ships;
using Garvetix.Ships.Parts.Weapons;

namespace Garvetix.Modes.MultiPlayer.Versus
{
    [ReflectiveSerialization(Explicit = true)]
    [ReflectivePortableHashing(Explicit = true)]
    internal abstract class VersusModeRules
    {
        [Serialize] public GalaxyGenerator MapGenerator;
        [Serialize, PortableHash] public string[] AllowedShipClasses;
        [Serialize, PortableHash] public TimeLimit[] TimeLimits;
        [Serialize, PortableHash] public VictoryCondition[] VictoryConditions;
        /// <summary>
        /// These are fractions of a part's MaxHealth dealt per fixed tick outside the perimeter,
        /// plus an extra amount per world unit of distance. The chance value is multiplied by the
        /// part count to get the expected hits per tick.
        /// </summary>
        [Serialize, PortableHash] public float PerimeterDamageFractionPerTick;
        [Serialize, PortableHash] public float PerimeterDamageFractionPerTickPerDistance;
        [Serialize, PortableHash] public float PerimeterDamageChancePerTick;

        [Serialize] public CircleRenderer PerimeterCircle;
        [Serialize] public CircleRenderer MinimapPerimeterCircle;
        [Serialize] public Color FullHealthColor;
        [Serialize] public Color ZeroHealthColor;
        [Serialize] public ISoundEffect GameEndSound;
        [Serialize] public PaintScheme[] PlayerColorSchemes;
        [Serialize] public PaintScheme LocalPlayerColorScheme;
        [Serialize] public PaintScheme FriendlyPlayerColorScheme;
        [Serialize] public PaintScheme EnemyPlayerColorScheme;
    }
}
