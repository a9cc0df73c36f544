/*
 * Describes a serializable track rule, tagged "Layers", that holds nested track rules and turns
 * itself into a layered track when one is created.
 */
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.IO;

namespace Garvetix.Music;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "Layers")]
[TrackMultipleReferences]
class MusicLayersTrackRules : MusicTrackRules
{
    /// <summary>
    /// Each entry is itself a track rule, so it may be another derived variant.
    /// </summary>
    [Serialize, ParallelDeserialize]
    public MusicTrackRules[] Layers;

    [GenericConstructor]
    public MusicLayersTrackRules(GenericSerialReader reader, ProgressTracker pt) : base(reader, pt) { }

    public override MusicTrack CreateMusicTrack(MusicParameters parameters, int channelCount, int frequency)
    {
        // The track receives this rule object, including its Layers.
        return new MusicLayersTrack(this, parameters, channelCount, frequency);
    }

    public override string GetDefaultDebugName() => "Layers";
}
