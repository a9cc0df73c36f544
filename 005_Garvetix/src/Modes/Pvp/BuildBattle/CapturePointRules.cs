/*
 * Capture point settings. The radius, capture and uncapture times, income rate, placement buffer
 * and area expansion are serialized and portable-hashed. The circles, text placement and fade
 * range, minimap thickness, transition timing and color, and sounds are only serialized.
 */
using Halfling;
using Halfling.Audio;
using Garvetix.Ships.Parts;
using Halfling.Graphics;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Timing;
using System;

namespace Garvetix.Modes.Pvp.BuildBattle
{
    [ReflectiveSerialization(Explicit = true)]
    [ReflectivePortableHashing(Explicit = true)]
    class CapturePointRules
    {
        [Serialize]
        [PortableHash]
        public float Radius;

        [Serialize]
        [PortableHash]
        public Time TimeToCapture;

        [Serialize]
        [PortableHash]
        public Time TimeToUncapture;

        [Serialize]
        [PortableHash]
        public float IncomeRate;

        [Serialize]
        [PortableHash]
        public float MinDistanceBuffer;

        [Serialize]
        [PortableHash]
        public float AreaExpand;

        /// <summary>
        /// From here on, fields have no [PortableHash], so editing them does not alter the hashed
        /// rules.
        /// </summary>
        [Serialize]
        public CircleRenderer Circle;

        [Serialize]
        public CircleRenderer ProgressCircle;

        [Serialize]
        public float TextYOffset;

        /// <summary>
        /// A float range that is read in from data, like the other presentation values below.
        /// </summary>
        [Serialize]
        public Range<float> TextFadeZoomRange;
        
        [Serialize]
        public float MinimapThicknessScale;

        [Serialize]
        public Time ProgressCircleTransitionDuration;

        [Serialize]
        public Time ColorTransitionDuration;

        [Serialize]
        public Color TransitionColorMultiply;

        [Serialize]
        public ISoundEffect AlertSound;

        [Serialize]
        public ISoundEffect ActivateSound;

        [Serialize]
        public ISoundEffect DeactivateSound;
    }
}
