using System;

namespace Halfling.Graphics;

/// <summary>
/// Whether drawing tests pixels against the depth buffer and whether it writes their depth.
/// The default value does neither.
/// </summary>
public readonly struct DepthBufferMode : IEquatable<DepthBufferMode>
{
	/// <summary>
	/// True skips pixels farther than the depth already there.
	/// </summary>
	public bool TestingEnabled { get; }
	/// <summary>
	/// True writes the depth of drawn pixels.
	/// </summary>
	public bool WritingEnabled { get; }

	public DepthBufferMode(bool testingEnabled, bool writingEnabled)
	{
		TestingEnabled = testingEnabled;
		WritingEnabled = writingEnabled;
	}

	/// <summary>
	/// Packs the mode into two bits: testing is bit 0, writing is bit 1.
	/// </summary>
	public static explicit operator byte(DepthBufferMode mode) => (byte)((mode.TestingEnabled ? 1 : 0) | (mode.WritingEnabled ? 2 : 0));

	public bool Equals(DepthBufferMode other) => TestingEnabled == other.TestingEnabled && WritingEnabled == other.WritingEnabled;
	public override bool Equals(object? obj) => obj is DepthBufferMode other && Equals(other);
	public override int GetHashCode() => (byte)this;

	public static bool operator ==(DepthBufferMode a, DepthBufferMode b) => a.Equals(b);
	public static bool operator !=(DepthBufferMode a, DepthBufferMode b) => !a.Equals(b);

	public override string ToString() => $"Testing: {TestingEnabled}, Writing: {WritingEnabled}";
}
