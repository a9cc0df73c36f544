using System.Runtime.CompilerServices;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;

namespace Garvetix.Simulation.Overlays
{
	/// <summary>
	/// Draws a circle renderer of the rules (shared by every user) at a given place and size
	/// without leaving the size changed, as the overlays draw their selection circles. A circle
	/// drawn over part of an arc uses a copy of the renderer kept for it, since a new arc rebuilds
	/// the renderer's quads: the copy is rebuilt only when its arc changes.
	/// </summary>
	static class CircleRendererCache
	{
		private static readonly ConditionalWeakTable<CircleRenderer, CircleRenderer> s_arcCopies = new ConditionalWeakTable<CircleRenderer, CircleRenderer>();

		/// <summary>
		/// Draws <paramref name="renderer"/> with its inner edge on <paramref name="circle"/>.
		/// </summary>
		public static void Draw(CircleRenderer renderer, Circle circle, float thicknessScale, Color? color, Arc? arc)
		{
			Draw(renderer, circle.Center, circle.Radius, thicknessScale, color, arc);
		}

		/// <summary>
		/// Draws <paramref name="renderer"/> around <paramref name="center"/> with inner radius
		/// <paramref name="radius"/>, its thickness times <paramref name="thicknessScale"/> (the
		/// camera's scale keeps it the same width on screen), tinted by <paramref name="color"/>
		/// (white when null), over <paramref name="arc"/> (the renderer's own arc when null).
		/// </summary>
		public static void Draw(CircleRenderer renderer, Vector2 center, float radius, float thicknessScale, Color? color, Arc? arc)
		{
			if (renderer == null)
				return;

			if (arc.HasValue && arc.Value != renderer.Arc)
			{
				// The copy is made from the rules' renderer when first needed and differs from it
				// only in the arc.
				var copy = s_arcCopies.GetValue(renderer, r => new CircleRenderer(r));
				copy.Arc = arc.Value;
				renderer = copy;
			}

			float oldRadius = renderer.InnerRadius;
			float oldThickness = renderer.Thickness;
			renderer.InnerRadius = radius;
			renderer.Thickness = oldThickness * thicknessScale;
			renderer.Draw(App.Graphics, center, color ?? Color.White);
			renderer.InnerRadius = oldRadius;
			renderer.Thickness = oldThickness;
		}
	}
}
