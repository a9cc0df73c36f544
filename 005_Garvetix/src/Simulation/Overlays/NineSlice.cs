using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.Serialization;

namespace Garvetix.Simulation.Overlays
{
	[ReflectiveSerialization(Explicit = true)]
	class NineSlice
	{
		[Serialize(Optional = true)] public ISprite TopLeftSprite;
		[Serialize(Optional = true)] public ISprite TopSprite;
		[Serialize(Optional = true)] public ISprite TopRightSprite;
		[Serialize(Optional = true)] public ISprite LeftSprite;
		[Serialize(Optional = true)] public ISprite CenterSprite;
		[Serialize(Optional = true)] public ISprite RightSprite;
		[Serialize(Optional = true)] public ISprite BottomLeftSprite;
		[Serialize(Optional = true)] public ISprite BottomSprite;
		[Serialize(Optional = true)] public ISprite BottomRightSprite;
		[Serialize(Optional = true)] public Borders Borders;
		[Serialize(Optional = true)] public Borders Bleed;
		[Serialize(Optional = true)] public float EdgeCenterUPerWidth;
		[Serialize(Optional = true)] public float EdgeCenterVPerHeight;

		/// <summary>
		/// Bleed pushes the outer edge past rect and borders pull the inner edge back in; both
		/// scale with borderScale.
		/// </summary>
		public void Draw(Rect rect, Direction rot,
			Color colorFactor, float zDepth = 0.0f, float borderScale = 1.0f)
		{
			var bleed = Bleed * borderScale;
			var borders = Borders * borderScale;

			Rect bleedRect = bleed.ExtendRect(rect);

			Rect borderRect = borders.ShrinkRect(bleedRect);

			var center = rect.Center;

			void DrawCell(ISprite sprite, Rect cellRect, bool stretchX, bool stretchY)
			{
				var stretch = new Vector2(stretchX ? 1.0f : 0.0f, stretchY ? 1.0f : 0.0f);
				var cellCenter = cellRect.Center;
				// Cell centers are laid out unrotated and then rotated about the rect center, so
				// the whole frame turns as one.
				var cellLocation = (cellCenter - center).Transform(rot) + center;
				// A stretch of 1 on an axis doubles the scale factor and fills the cell along that
				// axis; corners keep their own size.
				sprite.Draw(Vector2.Zero, 0.0f, cellLocation, rot, zDepth, colorFactor, Vector2.One + stretch, false, false, stretch);
			}

			// Each cell is drawn only when its sprite is set, so any part of the frame can be left
			// out.
			if (TopLeftSprite != null)
			{
				Rect topLeftRect = Rect.FromEdges(bleedRect.Left, bleedRect.Top, borderRect.Left, borderRect.Top);
				DrawCell(TopLeftSprite, topLeftRect, false, false);
			}

			if (TopSprite != null)
			{
				Rect topRect = Rect.FromEdges(borderRect.Left, bleedRect.Top, borderRect.Right, borderRect.Top);
				DrawCell(TopSprite, topRect, true, false);
			}

			if (TopRightSprite != null)
			{
				Rect topRightRect = Rect.FromEdges(borderRect.Right, bleedRect.Top, bleedRect.Right, borderRect.Top);
				DrawCell(TopRightSprite, topRightRect, false, false);
			}

			if (LeftSprite != null)
			{
				Rect leftRect = Rect.FromEdges(bleedRect.Left, borderRect.Top, borderRect.Left, borderRect.Bottom);
				DrawCell(LeftSprite, leftRect, false, true);
			}

			if (CenterSprite != null)
			{
				// The center cell fills the space inside the borders and stretches both ways.
				DrawCell(CenterSprite, borderRect, true, true);
			}

			if (RightSprite != null)
			{
				Rect rightRect = Rect.FromEdges(borderRect.Right, borderRect.Top, bleedRect.Right, borderRect.Bottom);
				DrawCell(RightSprite, rightRect, false, true);
			}

			if (BottomLeftSprite != null)
			{
				Rect bottomLeftRect = Rect.FromEdges(bleedRect.Left, borderRect.Bottom, borderRect.Left, bleedRect.Bottom);
				DrawCell(BottomLeftSprite, bottomLeftRect, false, false);
			}

			if (BottomSprite != null)
			{
				Rect bottomRect = Rect.FromEdges(borderRect.Left, borderRect.Bottom, borderRect.Right, bleedRect.Bottom);
				DrawCell(BottomSprite, bottomRect, true, false);
			}

			if (BottomRightSprite != null)
			{
				Rect bottomRightRect = Rect.FromEdges(borderRect.Right, borderRect.Bottom, bleedRect.Right, bleedRect.Bottom);
				DrawCell(BottomRightSprite, bottomRightRect, false, false);
			}
		}
	}
}
