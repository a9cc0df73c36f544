using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Scene2D;

namespace Garvetix.Ships.Special
{
partial class FtlGate
{
	/// <summary>
	/// Frames the gate on the way to the confirmed destination with the destination nine-slice,
	/// turned with the gate. The frame pulses: over each pulse interval it grows from the begin
	/// scale to the end scale of the gate's size, then starts again.
	/// </summary>
	private void OnDrawDestinationIndicator(object? sender, DrawEventArgs e)
	{
		if (!IsDestinationGate)
			return;

		var rules = GameApp.Rules.Game.GameGui.ObjectIndicators;
		float interval = rules.DestinationGateNineSlicePulseInterval;
		// A zero or negative interval shows the frame at the begin scale, without pulsing.
		float t = interval > 0 ? (float)App.Clock.Time % interval / interval : 0;
		float scale = Mathx.UnclampedLerp(rules.DestinationGateNineSlicePulseScaleBegin, rules.DestinationGateNineSlicePulseScaleEnd, t);

		Vector2 size = ((Rect)Ship.Parts.BoundingRect.GetValueOrDefault(IntRect.Zero)).Size;
		rules.DestinationGateNineSlice.Draw(Rect.CenteredOn(Ship.WorldCenter, size * scale), Ship.WorldRotation, Color.White, 0, 1);
	}
}
}
