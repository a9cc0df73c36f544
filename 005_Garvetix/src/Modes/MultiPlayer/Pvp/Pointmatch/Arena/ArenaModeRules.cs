using Halfling.Audio;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Timing;

namespace Garvetix.Modes.MultiPlayer.Pvp.Pointmatch.Arena
{
    /// <summary>
    /// Fields marked PortableHash go into a hash that peers compare, so all players must share the
    /// same rule values. Icon and sound affect only presentation and are left out of it.
    /// </summary>
    [ReflectiveSerialization(Explicit = true), ReflectivePortableHashing(Explicit = true)]
    internal class ArenaModeRules : PointmatchModeRules
    {
        /// <summary>
        /// The icon displayed for this mode.
        /// </summary>
        [Serialize]
        public ISprite Icon;

        /// <summary>
        /// Amount of cargo that is gained each "point."
        /// </summary>
        [Serialize, PortableHash]
        public float ValuePerPoint;

        /// <summary>
        /// Amount of time in which damage is kept track of
        /// in order to count towards the 'points' a player receives.
        /// </summary>
        [Serialize, PortableHash]
        public Time RollingDamageTime;

        /// <summary>
        /// Amount of time it takes a player to respawn (when respawning
        /// has not been disabled).
        /// </summary>
        [Serialize, PortableHash]
        public Time RespawnDelay;

        /// <summary>
        /// Amount of time before a player can respawn manually
        /// (before they're defeated).
        /// </summary>
        [Serialize, PortableHash]
        public Time ManualRespawnCooldown;

        /// <summary>
        /// The dethroned player's cargo and tradable items is reduced by this fraction
        /// every second.
        /// </summary>
        [Serialize, PortableHash]
        public float NotRespawningPenaltyFractionPerSecond;

        /// <summary>
        /// Once a player defeats another player, they cannot respawn for
        /// this amount of time, but the victim loses cargo and tradables
        /// per the configured values.
        /// </summary>
        [Serialize, PortableHash]
        public float NotRespawningPenaltyDelay;

        /// <summary>
        /// The duration of the warning when a player respawns.
        /// </summary>
        [Serialize, PortableHash]
        public Time RespawnSelfDestructDuration;

        /// <summary>
        /// Ships will not be spawned closer than this distance
        /// from the center.
        /// </summary>
        [Serialize, PortableHash]
        public float MinRespawnDistanceFromCenter;

        /// <summary>
        /// Ships will not be spawned closer than this distance
        /// to another ship.
        /// </summary>
        [Serialize, PortableHash]
        public float MinRespawnDistanceFromOthers;

        /// <summary>
        /// The angle by which players adjust their ship angle on each
        /// iteration as they are attempting to find a good respawn location.
        /// </summary>
        [Serialize, PortableHash]
        public Angle RespawnCheckAngleIncrement;

        /// <summary>
        /// The distance by which players increase their ship distance from
        /// the center on each iteration as they are attempting to find a good
        /// respawn location.
        /// </summary>
        [Serialize, PortableHash]
        public float RespawnCheckDistanceIncrement;

        /// <summary>
        /// Each junk piece randomly does this much damage to the ship
        /// it's on, each tick.
        /// </summary>
        [Serialize, PortableHash]
        public float JunkDamageFractionPerTick;

        /// <summary>
        /// Each junk piece has this chance of doing damage to its ship,
        /// each tick.
        /// </summary>
        [Serialize, PortableHash]
        public float JunkDamageChancePerTick;

        /// <summary>
        /// Sound to play when a player defeats another player.
        /// </summary>
        [Serialize]
        public ISoundEffect EnemyDefeatedSound;
    }
}
