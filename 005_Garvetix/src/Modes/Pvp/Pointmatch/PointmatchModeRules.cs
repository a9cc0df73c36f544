/*
 * Holds the tunable values for point matches. The goal-point fields bound the setup screen's
 * number box and give its default; the invulnerability time is applied to respawned ships.
 */
using Halfling.Audio;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Timing;

namespace Garvetix.Modes.Pvp.Pointmatch
{
    [ReflectiveSerialization(Explicit = true)]
    [ReflectivePortableHashing(Explicit = true)]
    abstract class PointmatchModeRules : PvpModeRules
    {
        [Serialize]
        [PortableHash]
        public int MinGoalPoints;

        [Serialize]
        [PortableHash]
        public int MaxGoalPoints;

        [Serialize]
        [PortableHash]
        public int DefaultGoalPoints;

        /// <summary>
        /// Optional in serialization, so rule data that lacks it still loads.
        /// </summary>
        [Serialize(Optional = true)]
        [PortableHash]
        public Time ShipSpawnInvulnerabilityDuration;

        /// <summary>
        /// Serialized but not part of the portable hash, so the two sounds do not change the rules
        /// hash.
        /// </summary>
        [Serialize]
        public ISoundEffect PointsTickUpSound;

        [Serialize]
        public ISoundEffect PointsTickDownSound;
    }
}
