/*
 * Declares the data shapes of the Domination rule set: mode-wide settings, the map styles a lobby
 * can choose, the capture point types and the one spawn point type. Fields marked PortableHash
 * feed the portable hash as well as serialization, while the sprites, renderers, sounds, name
 * keys, offsets and transition times are serialized only. The classes link by index: a style's
 * count arrays are read by position in CapturePointTypes, and DominationInit.MapStyleIndex picks
 * an entry of MapStyles.
 */
using Garvetix.Localization;
using Halfling.Audio;
using Halfling.Graphics;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Timing;

namespace Garvetix.Modes.MultiPlayer.Pvp.Domination
{
    [ReflectiveSerialization(Explicit = true)]
    [ReflectivePortableHashing(Explicit = true)]
    internal class DominationModeRules : PvpModeRules
    {
        [Serialize]
        public ISprite Icon;
        [Serialize, PortableHash]
        public Time IncomeInterval;
        [Serialize, PortableHash]
        public float SpawnSeparationRadiusFactor;
        [Serialize, PortableHash]
        public float JunkDamageFractionPerTick;
        [Serialize, PortableHash]
        public float JunkDamageChancePerTick;
        /// <summary>
        /// Passed unchanged into every DominationInit the config screen builds.
        /// </summary>
        [Serialize, PortableHash]
        public float PerimeterDistance;
        /// <summary>
        /// The config drop list offers each entry, and the chosen entry's Teams sets the lobby team
        /// count.
        /// </summary>
        [Serialize, PortableHash]
        public DominationMapRules[] MapStyles;
        /// <summary>
        /// Map generation reads this by each entry's position in a style's CapturePointTypeCounts,
        /// so those arrays must not be longer than this one.
        /// </summary>
        [Serialize, PortableHash]
        public CapturePointRules[] CapturePointTypes;
        [Serialize, PortableHash]
        public SpawnPointRules SpawnPointType;
    }

    [ReflectiveSerialization(Explicit = true)]
    [ReflectivePortableHashing(Explicit = true)]
    internal class DominationMapRules
    {
        [Serialize]
        public KeyString NameKey;
        [Serialize]
        public KeyString DescriptionKey;
        /// <summary>
        /// Generation takes counts modulo this value and mirrors maps only when it is 2, so it must
        /// not be zero.
        /// </summary>
        [Serialize, PortableHash]
        public int Teams;
        /// <summary>
        /// Rounded during generation to a multiple of Teams or one more, and the extra point is
        /// placed alone with no team.
        /// </summary>
        [Serialize, PortableHash]
        public int[] CapturePointTypeCounts;
        /// <summary>
        /// Indexed like CapturePointTypeCounts: how many sets of each type start owned, one point
        /// per team in each set; further sets start neutral.
        /// </summary>
        [Serialize, PortableHash]
        public int[] StartingCapturePointTypeCountsPerTeam;
    }

    [ReflectiveSerialization(Explicit = true)]
    [ReflectivePortableHashing(Explicit = true)]
    internal class CapturePointRules
    {
        /// <summary>
        /// Radius of the placement circle that the spacing checks use.
        /// </summary>
        [Serialize, PortableHash]
        public float Radius;
        [Serialize, PortableHash]
        public Time TimeToCapture;
        [Serialize, PortableHash]
        public Time TimeToUncapture;
        [Serialize, PortableHash]
        public float IncomeRate;
        [Serialize, PortableHash]
        public float CaptureBonus;
        /// <summary>
        /// Serves as the gap a new point of this type keeps from everything, and as a set point's
        /// minimum distance from the map center; points placed later keep this plus Radius from it.
        /// </summary>
        [Serialize, PortableHash]
        public float MinDistanceBuffer;
        /// <summary>
        /// Feeds the map radius, whose disc area is this value times the count of points of this
        /// type, summed over all capture types, plus the spawn AreaExpand times the team count.
        /// </summary>
        [Serialize, PortableHash]
        public float AreaExpand;
        [Serialize]
        public CircleRenderer Circle;
        [Serialize]
        public CircleRenderer ProgressCircle;
        [Serialize]
        public float CircleRadiusOffset;
        [Serialize]
        public float TextYOffset;
        [Serialize]
        public float MinimapThicknessScale;
        [Serialize]
        public Time ProgressCircleTransitionDuration;
        [Serialize]
        public Time ColorTransitionDuration;
        [Serialize]
        public Color TransitionColorMultiply;
        [Serialize]
        public ISprite NeutralIcon;
        [Serialize]
        public ISprite OwnedIcon;
        [Serialize]
        public ISoundEffect AlertSound;
        [Serialize]
        public ISoundEffect ActivateSound;
        [Serialize]
        public ISoundEffect DeactivateSound;
    }

    [ReflectiveSerialization(Explicit = true)]
    [ReflectivePortableHashing(Explicit = true)]
    internal class SpawnPointRules
    {
        [Serialize, PortableHash]
        public float Radius;
        [Serialize, PortableHash]
        public float SightRadius;
        [Serialize, PortableHash]
        public float EnemyDamageFractionPerTick;
        [Serialize, PortableHash]
        public float EnemyDamageChancePerTick;
        /// <summary>
        /// Later capture points keep Radius plus this from each spawn; spawns themselves are placed
        /// on the rim without spacing checks.
        /// </summary>
        [Serialize, PortableHash]
        public float MinDistanceBuffer;
        /// <summary>
        /// Counted once per team in the map area.
        /// </summary>
        [Serialize, PortableHash]
        public float AreaExpand;
        [Serialize]      
        public CircleRenderer Circle;
        [Serialize]
        public float CircleRadiusOffset;
        [Serialize]
        public float MinimapThicknessScale;
    }
}
