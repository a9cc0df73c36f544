/*
 * Draws a sprite stretched over a rectangle so that its border bands keep a fixed size while only
 * the middle stretches. Draw converts the border and inflate pixel counts into world units from
 * the sprite's size and texture size. It grows the rectangle by the inflate amounts and builds a
 * four-by-four grid of vertices with matching UV coordinates. It optionally rotates that grid
 * about the rectangle's centre, then sets the sprite as the material and draws nine quads. The
 * inflate fields are marked optional for serialization, while the sprite and the four borders are
 * required.
 */
using System;
using System.Linq;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Serialization;

namespace Garvetix.Game.Overlays
{
	/// <summary>
	/// A nine-slice sprite.
	/// </summary>
	[ReflectiveSerializable(Explicit = true)]
	class NineSlice
	{
		#region Fields

		/// <summary>
		/// Supplies the texture, world size, UV rectangle and vertex colour; Draw reads it
		/// unconditionally, so it must be set first.
		/// </summary>
		[Serial]
		public ISprite Sprite;

		/// <summary>
		/// Border widths are counted in source texture pixels and drive both the vertex insets and
		/// the UV insets.
		/// </summary>
		[Serial]
		public float LeftBorderPixels;

		[Serial]
		public float RightBorderPixels;

		[Serial]
		public float TopBorderPixels;

		[Serial]
		public float BottomBorderPixels;

		/// <summary>
		/// Inflate amounts push the drawn rectangle outward beyond the one passed to Draw, scaled
		/// like the borders.
		/// </summary>
		[Serial(Optional = true)]
		public float InflateLeftPixels;

		[Serial(Optional = true)]
		public float InflateRightPixels;

		[Serial(Optional = true)]
		public float InflateTopPixels;

		[Serial(Optional = true)]
		public float InflateBottomPixels;

		#endregion

		#region Render Methods

		/// <summary>
		/// Draws a nine-slice at the specified rectangle and rotation.
		/// </summary>
		/// <param name="rect">The region to contain the result of drawing the ninesheet.</param>
		/// <param name="rot">The rotation to draw the result at.</param>
		/// <param name="colorFactor">What to multiply the color in the texture by.</param>
		/// <param name="zDepth">The z-depth for the renderable.</param>
		/// <param name="pixelScale">The scale of the texture from source pixels.</param>
		public void Draw(Rect rect, Direction rot, Color colorFactor, float zDepth = 0f, float pixelScale = 1f)
		{
			// Actual size in pixels of the sprite.
			var pixels = Sprite.Texture.ActualSize;

			// World size of a pixel
			float scaleX = Sprite.Size.X / (pixels.X * pixelScale);
			// World units per source pixel, so with Size.X 32 and texture width 64 this gives 0.5,
			// and a pixelScale of 2 halves it to 0.25, shrinking the borders on screen.
			float scaleY = Sprite.Size.Y / (pixels.Y * pixelScale);

			// Border.
			float lft = LeftBorderPixels * scaleX;
			// Converted border sizes, so LeftBorderPixels 8 at scaleX 0.5 becomes 4 world units.
			float rgt = RightBorderPixels * scaleX;
			float top = TopBorderPixels * scaleY;
			float bot = BottomBorderPixels * scaleY;

			// Inflate.
			rect.Left -= InflateLeftPixels * scaleX;
			// Edges move outward, and everything after this point, including the rotation centre,
			// uses the inflated rectangle.
			rect.Right += InflateRightPixels * scaleX;
			rect.Top -= InflateTopPixels * scaleY;
			rect.Bottom += InflateBottomPixels * scaleY;

			// Compute quad corners.
			float cornerL = rect.Left;
			// Inner columns are inset by the borders; nothing clamps them, so a rectangle narrower
			// than lft plus rgt puts pointL to the right of pointR.
			float pointL = rect.Left + lft;
			float pointR = rect.Right - rgt;
			float cornerR = rect.Right;
			float cornerT = rect.Top;
			// Inner rows are inset downward from Top and upward from Bottom, treating Top as the
			// smaller y.
			float pointT = rect.Top + top;
			float pointB = rect.Bottom - bot;
			float cornerB = rect.Bottom;

			// Compute uv coordinates
			var uv = Sprite.UVRect;
			float tuvL = uv.Left;
			// UV insets divide by the full texture size and ignore pixelScale, so the borders
			// always sample the same texels; 8 border pixels on a 64-pixel texture add 0.125.
			float tuvClean = uv.Left + LeftBorderPixels / pixels.X;
			float tuvR = uv.Right - RightBorderPixels / pixels.X;
			float tuvCornerR = uv.Right;
			float tuvT = uv.Top;
			float tuvPointT = uv.Top + TopBorderPixels / pixels.Y;
			float tuvPointB = uv.Bottom - BottomBorderPixels / pixels.Y;
			float tuvB = uv.Bottom;

			// Color.
			Color vertexColor = Sprite.VertexColor * colorFactor;

			// Make vertices.
			// Top row
			Vert tl = new Vert(new Vector3D(cornerL, cornerT, zDepth), vertexColor, new Vector2D(tuvL, tuvT));
			// Each vertex pairs a position column with its UV column (cornerL/tuvL,
			// pointL/tuvClean, pointR/tuvR, cornerR/tuvCornerR), and the rows pair the same way.
			Vert tlClean = new Vert(new Vector3D(pointL, cornerT, zDepth), vertexColor, new Vector2D(tuvClean, tuvT));
			Vert trClean = new Vert(new Vector3D(pointR, cornerT, zDepth), vertexColor, new Vector2D(tuvR, tuvT));
			Vert tr = new Vert(new Vector3D(cornerR, cornerT, zDepth), vertexColor, new Vector2D(tuvCornerR, tuvT));

			// Top-middle row
			Vert ltm = new Vert(new Vector3D(cornerL, pointT, zDepth), vertexColor, new Vector2D(tuvL, tuvPointT));
			// The second row sits at the lower edge of the top border band.
			Vert ltmClean = new Vert(new Vector3D(pointL, pointT, zDepth), vertexColor, new Vector2D(tuvClean, tuvPointT));
			Vert rtmClean = new Vert(new Vector3D(pointR, pointT, zDepth), vertexColor, new Vector2D(tuvR, tuvPointT));
			Vert rtm = new Vert(new Vector3D(cornerR, pointT, zDepth), vertexColor, new Vector2D(tuvCornerR, tuvPointT));

			// Bottom-middle row
			Vert lbm = new Vert(new Vector3D(cornerL, pointB, zDepth), vertexColor, new Vector2D(tuvL, tuvPointB));
			// The third row sits at the upper edge of the bottom border band.
			Vert lbmClean = new Vert(new Vector3D(pointL, pointB, zDepth), vertexColor, new Vector2D(tuvClean, tuvPointB));
			Vert rbmClean = new Vert(new Vector3D(pointR, pointB, zDepth), vertexColor, new Vector2D(tuvR, tuvPointB));
			Vert rbm = new Vert(new Vector3D(cornerR, pointB, zDepth), vertexColor, new Vector2D(tuvCornerR, tuvPointB));

			// Bottom row
			Vert bl = new Vert(new Vector3D(cornerL, cornerB, zDepth), vertexColor, new Vector2D(tuvL, tuvB));
			Vert blClean = new Vert(new Vector3D(pointL, cornerB, zDepth), vertexColor, new Vector2D(tuvClean, tuvB));
			Vert brClean = new Vert(new Vector3D(pointR, cornerB, zDepth), vertexColor, new Vector2D(tuvR, tuvB));
			Vert br = new Vert(new Vector3D(cornerR, cornerB, zDepth), vertexColor, new Vector2D(tuvCornerR, tuvB));

			// Rotate.
			if (rot != Direction.Zero)
			{
				// Cosine and sine are computed once and shared by all sixteen vertices.
				Vector2D center = rect.Center;
				float cos = (float)Math.Cos(rot), sin = (float)Math.Sin(rot);
				// Rotation works in 2D, so each location is cast down, rotated, and rebuilt with
				// the same zDepth.
				tl.Location = new Vector3D(((Vector2D)tl.Location).RotateAround(center, cos, sin), zDepth);
				tlClean.Location = new Vector3D(((Vector2D)tlClean.Location).RotateAround(center, cos, sin), zDepth);
				trClean.Location = new Vector3D(((Vector2D)trClean.Location).RotateAround(center, cos, sin), zDepth);
				tr.Location = new Vector3D(((Vector2D)tr.Location).RotateAround(center, cos, sin), zDepth);
				ltm.Location = new Vector3D(((Vector2D)ltm.Location).RotateAround(center, cos, sin), zDepth);
				ltmClean.Location = new Vector3D(((Vector2D)ltmClean.Location).RotateAround(center, cos, sin), zDepth);
				rtmClean.Location = new Vector3D(((Vector2D)rtmClean.Location).RotateAround(center, cos, sin), zDepth);
				rtm.Location = new Vector3D(((Vector2D)rtm.Location).RotateAround(center, cos, sin), zDepth);
				lbm.Location = new Vector3D(((Vector2D)lbm.Location).RotateAround(center, cos, sin), zDepth);
				lbmClean.Location = new Vector3D(((Vector2D)lbmClean.Location).RotateAround(center, cos, sin), zDepth);
				rbmClean.Location = new Vector3D(((Vector2D)rbmClean.Location).RotateAround(center, cos, sin), zDepth);
				rbm.Location = new Vector3D(((Vector2D)rbm.Location).RotateAround(center, cos, sin), zDepth);
				bl.Location = new Vector3D(((Vector2D)bl.Location).RotateAround(center, cos, sin), zDepth);
				blClean.Location = new Vector3D(((Vector2D)blClean.Location).RotateAround(center, cos, sin), zDepth);
				brClean.Location = new Vector3D(((Vector2D)brClean.Location).RotateAround(center, cos, sin), zDepth);
				br.Location = new Vector3D(((Vector2D)br.Location).RotateAround(center, cos, sin), zDepth);
			}

			// Set pipeline to required sprite.
			App.Graphics.SetToMaterial(Sprite);

			// Draw quads.
			// Top row
			Quad quad = new Quad(tl, tlClean, ltm, ltmClean);
			// Each quad takes its corners as top-left, top-right, bottom-left, bottom-right from
			// the shared grid, so adjacent quads meet without gaps.
			App.Graphics.Draw(ref quad);
			quad = new Quad(tlClean, trClean, ltmClean, rtmClean);
			App.Graphics.Draw(ref quad);
			quad = new Quad(trClean, tr, rtmClean, rtm);
			App.Graphics.Draw(ref quad);

			// Middle row
			quad = new Quad(ltm, ltmClean, lbm, lbmClean);
			App.Graphics.Draw(ref quad);
			// Only this centre quad stretches on both axes; the edge quads stretch along one axis,
			// and the corners keep their converted border size.
			quad = new Quad(ltmClean, rtmClean, lbmClean, rbmClean);
			App.Graphics.Draw(ref quad);
			quad = new Quad(rtmClean, rtm, rbmClean, rbm);
			App.Graphics.Draw(ref quad);

			// Bottom row
			quad = new Quad(lbm, lbmClean, bl, blClean);
			App.Graphics.Draw(ref quad);
			quad = new Quad(lbmClean, rbmClean, blClean, brClean);
			App.Graphics.Draw(ref quad);
			quad = new Quad(rbmClean, rbm, brClean, br);
			App.Graphics.Draw(ref quad);
		}
		
		#endregion
	}
}
