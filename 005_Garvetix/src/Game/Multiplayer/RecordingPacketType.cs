namespace Garvetix.Game.Multiplayer;

/// <summary>
/// The type byte that starts each record of a multiplayer recording. <see cref="BaseMPManager.LoadReplayedInputs"/>
/// reads the records back by this byte.
/// </summary>
internal enum RecordingPacketType : byte
{
	/// <summary>
	/// An input tick, followed by the index of the player whose inputs it holds.
	/// </summary>
	InputTick = 0,

	/// <summary>
	/// A local integrity hash that did not match the host's, followed by the bytes it was computed from.
	/// </summary>
	IntegrityHash = 1,
}
