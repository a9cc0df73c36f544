using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Serialization;
using Vector2 = Halfling.Geometry.Vector2;

namespace Garvetix.Simulation.Overlays
{
	[ReflectiveSerialization(Explicit = true)]
	class CappedLine
	{
		[Serialize(Optional = true)] public ISprite LineSprite;
		[Serialize(Optional = true)] public float LineThickness;
		[Serialize(Optional = true)] public float LineBeginOverhang;
		[Serialize(Optional = true)] public float LineEndOverhang;
		[Serialize(Optional = true)] public float LineUPerLength;

		[Serialize(Optional = true)] public ISprite BeginCapSprite;
		[Serialize(Optional = true)] public Vector2 BeginCapSize;
		[Serialize(Optional = true)] public float BeginCapOverlap;

		[Serialize(Optional = true)] public ISprite EndCapSprite;
		[Serialize(Optional = true)] public Vector2 EndCapSize;
		[Serialize(Optional = true)] public float EndCapOverlap;

		/// <summary>
		/// Pads the box around both end points by half the largest of line thickness and cap sizes,
		/// so caps wider than the line are not clipped.
		/// </summary>
		public Rect GetRenderBounds(Vector2 begin, Vector2 end, float thicknessCapScale = 1.0f)
		{
			var radius = LineThickness;

			radius = Mathx.Max(radius, Mathx.Max(BeginCapSize.X, BeginCapSize.Y));
			radius = Mathx.Max(radius, Mathx.Max(EndCapSize.X, EndCapSize.Y));

			// Multiply by thicknessCapScale to allow line thicknesses to be adjusted later, dynamically.
			radius *= thicknessCapScale / 2.0f;

			return Rect.BoundPoints(ref begin, ref end).Inflate(radius);
		}
	}
}
