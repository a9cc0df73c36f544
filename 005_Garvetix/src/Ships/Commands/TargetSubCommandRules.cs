/*
 * Serializable settings for a target sub-command: the sound, nine-slices, capped line, reticle
 * sprite and shrink timing for the target nine-slice.
 */
using Halfling.Graphics;
using Halfling.Serialization;
using Halfling.Timing;
using Garvetix.Game;
using Garvetix.Simulation.Overlays;

namespace Garvetix.Ships.Commands
{
    [ReflectiveSerializable(Explicit = true)]
    class TargetSubCommandRules
    {
        /// <summary>
        /// The only field marked optional, so serialized data may leave the issue sound out.
        /// </summary>
        [Serial(Optional = true)]
        public Halfling.Audio.ISoundEffect IssueSound;
        [Serial]
        public NineSlice TentativeTargetNineSlice;
        [Serial]
        public CappedLine TargetLine;
        [Serial]
        public NineSlice TargetNineSlice;
        [Serial]
        public Time TargetNineSliceShrinkDuration;
        [Serial]
        public float TargetNineSliceShrinkFromInflate;
        [Serial]
        public ISprite ReticleSprite;
    }



}
