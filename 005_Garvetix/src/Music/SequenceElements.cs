/*
 * Defines two track rule types that the serializer registers under the names "Sequence" and
 * "Silence". After deserialization, each acts as a factory that builds its matching runtime track
 * from the loaded fields.
 */
using Halfling;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using System.Numerics;

namespace Garvetix.Music
{
	[ReflectiveSerialization(Explicit = true), SerialDerivedType(TypeName = "Sequence"), TrackMultipleReferences]
	class MusicSequenceTrackRules:MusicTrackRules
	{
		[Serialize, ParallelDeserialize]
		public MusicTrackRules[] Tracks;

		/// <summary>
		/// The body is empty, so apart from Tracks, any state comes from the base constructor
		/// reading the same reader.
		/// </summary>
		[GenericConstructor]
		public MusicSequenceTrackRules(GenericSerialReader reader,ProgressTracker pt):base(reader,pt)
		{

		}
		public override MusicTrack CreateMusicTrack(MusicParameters parameters,int channelCount,int frequency)
		{
			// The rules object, parameters and output format all go to the track it builds.
			return new MusicSequenceTrack(this, parameters, channelCount, frequency);
		}
		public override string GetDefaultDebugName()
		{
			return "Sequence";
		}
	}
	[ReflectiveSerialization(Explicit = true), SerialDerivedType(TypeName = "Silence"), TrackMultipleReferences]
	class MusicSilenceTrackRules:MusicTrackRules
	{
		[Serialize]
		public Halfling.Timing.Time Length;
		[GenericConstructor]
		public MusicSilenceTrackRules(GenericSerialReader reader, ProgressTracker pt):base(reader,pt)
		{

		}
		public override MusicTrack CreateMusicTrack(MusicParameters parameters, int channelCount, int frequency)
		{
			// The parameters are not passed on, so this track depends only on these rules and the
			// output format.
			return new MusicSilenceTrack(this, channelCount, frequency);
		}
		public override string GetDefaultDebugName()
		{
			return "Silence";
		}

	}


}
