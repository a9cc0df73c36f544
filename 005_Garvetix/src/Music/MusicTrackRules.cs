/*
 * Holds the serialized settings from which a concrete MusicTrack is built, and MusicTrack reads
 * these fields on every render. The constructor fills the fields marked Serialize from the reader.
 * It then runs each configured script once on a background task against a shared scope and
 * discards the result.
 */
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using Microsoft.Scripting.Hosting;
using System.Threading.Tasks;

namespace Garvetix.Music;

[SerialBaseType(Explicit = true, ValueFieldName = "")]
[ReflectiveSerialization(Explicit = true)]
[TrackMultipleReferences]
public abstract class MusicTrackRules {
	/// <summary>
	/// Scope taken from a default MusicParameters and used only by the constructor's background
	/// script runs.
	/// </summary>
	protected static readonly ScriptScope s_dummyScope = new MusicParameters().ScriptScope;

	[Serialize(Optional = true)] public string DebugName;
	/// <summary>
	/// Number of extra plays after the first; a negative value loops without end.
	/// </summary>
	[Serialize(Optional = true)] public int Loop;
	[Serialize(Optional = true)] public (float Value, float Volume)[] TimeVolumes;
	[Serialize(Optional = true)] public (float Value, float Volume)[] ZoomVolumes;
	[Serialize(Optional = true)] public CompiledCode DynamicCondition;
	[Serialize(Optional = true)] public CompiledCode DynamicVolume;
	/// <summary>
	/// Volume change per second. Input named ZoomVolumeVelocity is accepted as an alias for either
	/// field.
	/// </summary>
	[Serialize(Optional = true, AlternateAliases = new[] { "ZoomVolumeVelocity" })] public float ZoomVolumeVelocityUp = 1;
	[Serialize(Optional = true, AlternateAliases = new[] { "ZoomVolumeVelocity" })] public float ZoomVolumeVelocityDown = 1;
	[Serialize(Optional = true, AlternateAliases = new[] { "DynamicVolumeVelocity" })] public float DynamicVolumeVelocityUp = 1;
	[Serialize(Optional = true, AlternateAliases = new[] { "DynamicVolumeVelocity" })] public float DynamicVolumeVelocityDown = 1;
	[Serialize(Optional = true)] public Time? FadeOutAfter;
	/// <summary>
	/// Must be set whenever a fade-out is triggered, or MusicTrack throws.
	/// </summary>
	[Serialize(Optional = true)] public Time? FadeOutDuration;
	/// <summary>
	/// Zero by default, meaning output stops right at the end of the fade.
	/// </summary>
	[Serialize(Optional = true)] public Time SilenceAfterFadeOut;
	[Serialize(Optional = true)] public CompiledCode FadeOutCondition;
	[Serialize(Optional = true)] public bool FadeOutOnSimPop;
	public abstract MusicTrack CreateMusicTrack(MusicParameters parameters, int channelCount, int frequency);
	public abstract string GetDefaultDebugName();

	protected MusicTrackRules(GenericSerialReader reader, ProgressTracker pt) {
		reader.ReflectiveRead(this, progressTracker: pt);
		if(DynamicCondition != null)
			Task.Run(() => DynamicCondition.Execute<bool>(s_dummyScope));
		if(DynamicVolume != null)
			Task.Run(() => DynamicVolume.Execute<float>(s_dummyScope));
		if(FadeOutCondition != null)
			Task.Run(() => FadeOutCondition.Execute<float>(s_dummyScope));
	}
}
