using System;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Serialization;

namespace Garvetix.Game.Overlays
{
	/// <summary>
	/// A line with capped ends.
	/// </summary>
	[ReflectiveSerializable(Explicit = true)]
	class CappedLine
	{
		#region Fields

		[Serial]
		public ISprite Sprite;

		[Serial]
		public float Thickness;

		[Serial]
		public float CapBeginPixels;

		[Serial]
		public float CapEndPixels;

		#endregion

		#region Render Methods

		/// <summary>
		/// Draws the line with the specified color and thickness.
		/// </summary>
		/// <param name="begin">The coordinates of the beginning of the line.</param>
		/// <param name="end">The coordinates of the end of the line.</param>
		/// <param name="colorFactor">What to multiply the color in the texture by.</param>
		/// <param name="zDepth">The z-depth for the renderable.</param>
		/// <param name="thicknessScale">The factor to scale the thickness by.</param>
		public void Draw(Vector2D begin, Vector2D end, Color colorFactor, float zDepth = 0f, float thicknessScale = 1f)
		{
			// Actual size in pixels of the sprite.
			var pixels = Sprite.Texture.ActualSize;

			// Compute quad corners.
			var center = (begin + end) / 2f;

			// Thickness
			var thick = Thickness * thicknessScale;
			// Each cap reaches half the thickness past its endpoint, so the drawn line is length +
			// thickness long.
			var halfThick = thick / 2f;

			// Length.
			float length = (end - begin).Magnitude;

			// Rotation.
			Direction rot = begin.DirectionTo(end);

			// Form quad corners along x axis, and rotate.
			var bounds = Rect.CenteredOn(center, new Vector2D(length, thick));
			// The outer corners extend past the endpoints by halfThick, while pointL and pointR
			// sit on the endpoints themselves.
			float cornerL = bounds.Left - halfThick;
			float pointL = bounds.Left;
			float pointR = bounds.Right;
			float cornerR = bounds.Right + halfThick;
			float cornerT = bounds.Top;
			float cornerB = bounds.Bottom;

			// UVs.
			var uv = Sprite.UVRect;
			float tuvL = uv.Left;
			// The cap UVs use pixel widths from the texture, so a 16-pixel cap on a 64-pixel
			// texture takes the first 0.25 of the UV width. The UV rect is assumed to span the
			// whole texture width.
			float tuvClean = uv.Left + CapBeginPixels / pixels.X;
			float tuvR = uv.Right - CapEndPixels / pixels.X;
			float tuvCornerR = uv.Right;
			float tuvT = uv.Top;
			float tuvB = uv.Bottom;

			// Color.
			Color vertexColor = Sprite.VertexColor * colorFactor;

			// Make vertices.
			Vert tl = new Vert(new Vector3D(cornerL, cornerT, zDepth), vertexColor, new Vector2D(tuvL, tuvT));
			Vert tlClean = new Vert(new Vector3D(pointL, cornerT, zDepth), vertexColor, new Vector2D(tuvClean, tuvT));
			Vert trClean = new Vert(new Vector3D(pointR, cornerT, zDepth), vertexColor, new Vector2D(tuvR, tuvT));
			Vert tr = new Vert(new Vector3D(cornerR, cornerT, zDepth), vertexColor, new Vector2D(tuvCornerR, tuvT));
			Vert bl = new Vert(new Vector3D(cornerL, cornerB, zDepth), vertexColor, new Vector2D(tuvL, tuvB));
			Vert blClean = new Vert(new Vector3D(pointL, cornerB, zDepth), vertexColor, new Vector2D(tuvClean, tuvB));
			Vert brClean = new Vert(new Vector3D(pointR, cornerB, zDepth), vertexColor, new Vector2D(tuvR, tuvB));
			Vert br = new Vert(new Vector3D(cornerR, cornerB, zDepth), vertexColor, new Vector2D(tuvCornerR, tuvB));

			// Rotate the vertices.
			if (rot != Direction.Zero)
			{
				// Every vertex turns around the line's midpoint, so the quad built along the x
				// axis lines up with begin to end.
				float cos = (float)Math.Cos(rot), sin = (float)Math.Sin(rot);
				tl.Location = new Vector3D(((Vector2D)tl.Location).RotateAround(center, cos, sin), zDepth);
				tlClean.Location = new Vector3D(((Vector2D)tlClean.Location).RotateAround(center, cos, sin), zDepth);
				trClean.Location = new Vector3D(((Vector2D)trClean.Location).RotateAround(center, cos, sin), zDepth);
				tr.Location = new Vector3D(((Vector2D)tr.Location).RotateAround(center, cos, sin), zDepth);
				bl.Location = new Vector3D(((Vector2D)bl.Location).RotateAround(center, cos, sin), zDepth);
				blClean.Location = new Vector3D(((Vector2D)blClean.Location).RotateAround(center, cos, sin), zDepth);
				brClean.Location = new Vector3D(((Vector2D)brClean.Location).RotateAround(center, cos, sin), zDepth);
				br.Location = new Vector3D(((Vector2D)br.Location).RotateAround(center, cos, sin), zDepth);
			}

			// Set pipeline to required sprite.
			App.Graphics.SetToMaterial(Sprite);

			// Set line length uniform.
			App.Graphics.SetFloat(ShaderConstantIDs.Length, length);

			// Draw quads.
			Quad quad = new Quad(tl, tlClean, bl, blClean);
			// There are three quads: begin cap, stretched middle and end cap. Only the middle quad
			// stretches with the length.
			App.Graphics.Draw(ref quad);
			quad = new Quad(tlClean, trClean, blClean, brClean);
			App.Graphics.Draw(ref quad);
			quad = new Quad(trClean, tr, brClean, br);
			App.Graphics.Draw(ref quad);
		}

		/// <summary>
		/// Gets the minimum bounds required to render a line with the specified parameters.
		/// </summary>
		/// <param name="begin">The coordinates of the beginning of the line.</param>
		/// <param name="end">The coordinates of the end of the line.</param>
		/// <param name="thicknessScale">The factor to scale the thickness by.</param>
		public Rect GetRenderBounds(Vector2D begin, Vector2D end, float thicknessScale = 1f)
		{
			float thick = Thickness * thicknessScale;
			float halfThickness = thick / 2f;
			// This matches the drawn quad only at zero rotation, because the caps extend past the
			// endpoints along the line.
			return Rect.BoundPoints(begin, end).Inflate(halfThickness, halfThickness);
		}

		#endregion
	}
}
