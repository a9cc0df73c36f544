/*
 * Holds the tuning data for a local FTL jump command: a readiness icon, a colour, course-line
 * styling, three timing delays and a destination distance. Only the PortableHash fields take part
 * in the portable hash, namely the delays and the distance, so the visual settings stay out of it.
 */
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Timing;
using Garvetix.Ships.Special;
using Garvetix.Simulation.Overlays;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Ships.Commands {

    [ReflectiveSerialization(Explicit = true), ReflectivePortableHashing(Explicit = true)]
    class FtlLocalJumpCommandRules : BaseCommandRules {
        [Serialize]
        public ISprite FtlReadinessIcon;
        [Serialize, PortableHash]
        public Time PreJumpDelay;
        [Serialize, PortableHash]
        public Time ShipRemoveDelay;
        [Serialize, PortableHash]
        public Time ShipTransitDelay;
        [Serialize, PortableHash]
        public float DestinationDistance;
        [Serialize]
        public Color CommandColor;
        [Serialize]
        public CappedLine CourseLine;
        [Serialize]
        public float CourseLinePulseInterval;
        [Serialize]
        public Color CourseLinePulseColorFactor;
        [Serialize]
        public float CourseLineUOffsetSpeed;
    }
}
