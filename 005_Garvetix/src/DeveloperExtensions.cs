/*
 * Extension methods let debug shapes be drawn in world coordinates. Each one checks its arguments,
 * then forwards the shape, colour and duration to the matching DeveloperTools method, together
 * with a callback that returns the simulation viewport's world-to-viewport transform. The lambda
 * captures sim rather than the transform, so every invocation reads whatever transform the
 * viewport holds at that moment.
 */
using System;
using Halfling.Developer;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Timing;
using Garvetix.Simulation;

namespace Garvetix
{
	internal static class DeveloperExtensions
	{
		/// <summary>
		/// Both null checks run before the lambda is built, so a null sim fails here with
		/// ArgumentNullException instead of later, when the callback is invoked.
		/// </summary>
		public static void DrawRect(this DeveloperTools dev, Halfling.Geometry.Rect rect, Color color, SimRoot sim, Time duration = default(Time))
		{
			if (dev == null)
			{
				throw new ArgumentNullException("dev");
			}
			if (sim == null)
			{
				throw new ArgumentNullException("sim");
			}
			dev.DrawRect(rect, color, () => sim.Viewport.WorldToViewportTransform, duration);
		}

		public static void DrawFilledRect(this DeveloperTools dev, Halfling.Geometry.Rect rect, Color color, SimRoot sim, Time duration = default(Time))
		{
			if (dev == null)
			{
				throw new ArgumentNullException("dev");
			}
			if (sim == null)
			{
				throw new ArgumentNullException("sim");
			}
			dev.DrawFilledRect(rect, color, () => sim.Viewport.WorldToViewportTransform, duration);
		}

		/// <summary>
		/// Takes a Segment instead of a Rect; otherwise it does the same checks and forwarding.
		/// </summary>
		public static void DrawLine(this DeveloperTools dev, Segment segment, Color color, SimRoot sim, Time duration = default(Time))
		{
			if (dev == null)
			{
				throw new ArgumentNullException("dev");
			}
			if (sim == null)
			{
				throw new ArgumentNullException("sim");
			}
			dev.DrawLine(segment, color, () => sim.Viewport.WorldToViewportTransform, duration);
		}

		/// <summary>
		/// The circle methods pass sides through unchanged, defaulting to 32.
		/// </summary>
		public static void DrawCircle(this DeveloperTools dev, Circle circle, Color color, SimRoot sim, Time duration = default(Time), int sides = 32)
		{
			if (dev == null)
			{
				throw new ArgumentNullException("dev");
			}
			if (sim == null)
			{
				throw new ArgumentNullException("sim");
			}
			dev.DrawCircle(circle, color, () => sim.Viewport.WorldToViewportTransform, duration, sides);
		}

		public static void DrawFilledCircle(this DeveloperTools dev, Circle circle, Color color, SimRoot sim, Time duration = default(Time), int sides = 32)
		{
			if (dev == null)
			{
				throw new ArgumentNullException("dev");
			}
			if (sim == null)
			{
				throw new ArgumentNullException("sim");
			}
			dev.DrawFilledCircle(circle, color, () => sim.Viewport.WorldToViewportTransform, duration, sides);
		}
	}
}
