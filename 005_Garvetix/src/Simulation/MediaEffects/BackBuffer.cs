using System.Collections.Generic;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Timing;

namespace Garvetix.Simulation.MediaEffects;

/// <summary>
/// Copies of what has been drawn so far in a frame, for particle effects that bend or tint what
/// lies behind them. One copy is taken a render bucket and view (the main view or the miniview) a
/// frame; the effects of that bucket share it.
/// </summary>
internal static class BackBuffer
{
	private sealed class CaptureSlot
	{
		public RenderTarget? Target;
		public Time Time = Time.MinValue;
	}

	private static readonly Dictionary<(int bucket, bool miniview), CaptureSlot> s_captures = new();

	/// <summary>
	/// The copy of the back buffer for <paramref name="renderBucket"/> in this frame, taken at
	/// the first call for that bucket and view.
	/// </summary>
	public static Texture Capture(int renderBucket, bool isMiniview)
	{
		if (!s_captures.TryGetValue((renderBucket, isMiniview), out var capture))
			s_captures.Add((renderBucket, isMiniview), capture = new CaptureSlot());

		var now = App.Clock.Time;
		if (capture.Target == null || capture.Time != now)
		{
			App.Graphics.UpdateOrCreateFullViewportRenderTarget(ref capture.Target, 1.0f, false, 1);
			var sourceRect = App.Graphics.Viewport ?? new IntRect(IntVector2.Zero, App.Graphics.CurrentViewportSize);
			App.Graphics.CopyBackBufferTo(capture.Target!, sourceRect, IntVector2.Zero);
			capture.Time = now;
		}
		return capture.Target!;
	}
}
