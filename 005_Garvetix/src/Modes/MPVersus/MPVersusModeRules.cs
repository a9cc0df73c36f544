/*
 * Groups the tunable data for the versus mode: the choice lists offered to players, the perimeter
 * damage rates, and the renderers, colours, sound and paint schemes used to show a match. Every
 * field is serialized, but only the fields also marked PortableHash feed the portable hash. The
 * map generator and the visual and audio settings therefore stay out of the hash.
 */
using Garvetix.Game.Multiplayer;
using Garvetix.Generators;
using Garvetix.Generators.Galaxies;
using Garvetix.Localization;
using Garvetix.Ships;
using Garvetix.Simulation;
using Halfling.Audio;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Localization;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Timing;

#nullable enable
namespace Garvetix.Modes.MPVersus
{
    [ReflectiveSerialization(Explicit = true)]
    [ReflectivePortableHashing(Explicit = true)]
    internal class MPVersusModeRules
    {
        [Serialize] public GalaxyGenerator MapGenerator;
        [Serialize, PortableHash] public string[] AllowedShipClasses;
        [Serialize, PortableHash] public float DistBetweenTeamShips;
		[Serialize, PortableHash] public FleetDistance[] FleetDistances;
		[Serialize, PortableHash] public TimeLimit[] TimeLimits;
        [Serialize, PortableHash] public VictoryCondition[] VictoryConditions;
		[Serialize, PortableHash] public PerimeterDistance[] PerimeterDistances;
		/// <summary>
		/// The sim manager reads these two values on each fixed tick. A part whose centre lies
		/// outside the perimeter is hit with probability PerimeterDamageChancePerTick. The damage
		/// is the ceiling of this fraction times the part's max health, so 0.05 of 30 gives
		/// ceil(1.5) = 2.
		/// </summary>
		[Serialize, PortableHash] public float PerimeterDamageFractionPerTick;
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
