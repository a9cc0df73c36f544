/*
 * Holds the tunable values of Arena mode, reached through GameApp.Rules.ArenaMode. Every field is
 * serialized. Only the gameplay numbers carry [PortableHash]; Icon and EnemyDefeatedSound are
 * serialized but left out of the hash.
 */
using Halfling.Audio;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Serialization;
using Halfling.PortableHashing;
using Halfling.Timing;

namespace Garvetix.Modes.Pvp.Pointmatch.Arena
{
    [ReflectiveSerialization(Explicit = true)]
    [ReflectivePortableHashing(Explicit = true)]
    class ArenaModeRules : PointmatchModeRules
    {
        [Serialize]
        public ISprite Icon;
        [Serialize, PortableHash]
        public float ValuePerPoint;
        [Serialize, PortableHash]
        public Time RollingDamageTime;
        [Serialize, PortableHash]
        public Time RespawnDelay;
        [Serialize, PortableHash]
        public Time ManualRespawnCooldown;
        [Serialize, PortableHash]
        public float NotRespawningPenaltyFractionPerSecond;
        [Serialize, PortableHash]
        public float NotRespawningPenaltyDelay;
        [Serialize, PortableHash]
        public Time RespawnSelfDestructDuration;
        [Serialize, PortableHash]
        public float MinRespawnDistanceFromCenter;
        [Serialize, PortableHash]
        public float MinRespawnDistanceFromOthers;
        [Serialize, PortableHash]
        public Angle RespawnCheckAngleIncrement;
        [Serialize, PortableHash]
        public float RespawnCheckDistanceIncrement;
        [Serialize, PortableHash]
        public float JunkDamageFractionPerTick;
        [Serialize, PortableHash]
        public float JunkDamageChancePerTick;
        /// <summary>
        /// Played on the Interface audio group by AnimateEnemyDefeated, once per accepted
        /// animation.
        /// </summary>
        [Serialize]
        public ISoundEffect EnemyDefeatedSound;
    }
}
