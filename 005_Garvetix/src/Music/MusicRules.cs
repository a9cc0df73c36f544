/*
 * Holds the serialized music settings: the root track description, buffer time, menu zoom, channel
 * count and frequency. The constructor reads these fields reflectively and then supplies default
 * scripts for the root track.
 */
using Halfling;
using Halfling.Audio;
using Halfling.ObjectText;
using Halfling.Performance;
using Halfling.Serialization;
using Halfling.Serialization.ObjectText;
using Halfling.Timing;
using Microsoft.Scripting;
using Microsoft.Scripting.Hosting;

namespace Garvetix.Music
{
	[ReflectiveSerialization(Explicit = true)]
	public class MusicRules
	{
		[Serialize]
		public MusicTrackRules RootTrack;

		[Serialize]
		public Time BufferTime;

		[Serialize]
		public float MenuZoom;

		[Serialize]
		public int ChannelCount;

		[Serialize]
		public int Frequency;


		public readonly string DeserializePath;

		[ObjectTextConstructor]
		public MusicRules(ObjectTextSerializer s, IOTNode node, ProgressTracker pt)
		{
			// Copy over the PathWithFile so MusicTracks can find things relative to themselves.
			DeserializePath = node.PathWithFile;

			// Set the parsing functions for .music files.
			SoundStream.SetFactoryForExtension("music", (string path) => new OggVorbisSoundStream(path));

			// A one-thread task queue is put into the serialization state so the objects being
			// read can reach it through SetCustomObject.
			var taskQueue = new ThreadedTaskQueue(1);
			using(var state = SerialState.BeginOperation(null))
			{
				state.SetCustomObject(taskQueue);
				s.ReflectiveRead(node, this, false, pt);
			}
			// The queue is disposed by posting a task to it, rather than by disposing it directly
			// here.
			taskQueue.Post((ThreadedTaskQueue tq) => tq.Dispose());

			// When no condition or volume is given, the root track is always active at full
			// volume.
			RootTrack.DynamicCondition ??= App.Scripts.CreateScriptFromString("True", SourceCodeKind.Expression);
			RootTrack.DynamicVolume    ??= App.Scripts.CreateScriptFromString("1",    SourceCodeKind.Expression);
		}
	}
}
