using System.Linq;
using Halfling;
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
		/// How many of the nine cells have a sprite: the quads one box takes.
		/// </summary>
		public int SpriteCount => GetSprites().Count(sprite => sprite != null);

		/// <summary>
		/// The material every cell's sprite draws with, when they all share one (sprites of one
		/// atlas texture, shader and blending); null when they differ or there are none. Only
		/// such a nine-slice can be drawn in a single batch.
		/// </summary>
		public IMaterial SingleMaterial
		{
			get
			{
				ISprite first = null;
				foreach (var sprite in GetSprites())
				{
					if (sprite == null)
						continue;
					if (first == null)
						first = sprite;
					else if (sprite.Texture != first.Texture || sprite.Shader != first.Shader || sprite.TargetBlendMode != first.TargetBlendMode)
						return null;
				}
				return first;
			}
		}

		private ISprite[] GetSprites() => new[]
		{
			TopLeftSprite, TopSprite, TopRightSprite,
			LeftSprite, CenterSprite, RightSprite,
			BottomLeftSprite, BottomSprite, BottomRightSprite,
		};

		/// <summary>
		/// Writes the quads of a box over <paramref name="rect"/>, turned <paramref name="rot"/>
		/// about its center, into <paramref name="quads"/> from <paramref name="start"/> on, one
		/// for each cell with a sprite (<see cref="SpriteCount"/>), in the order top left to bottom
		/// right, laid out as <see cref="Draw(Rect, Direction, Color, float, float)"/> lays them
		/// out.
		/// </summary>
		public void SetQuads(GraphicsList<Quad> quads, int start, Rect rect, Direction rot, Color colorFactor)
		{
			Rect bleedRect = Bleed.ExtendRect(rect);
			Rect borderRect = Borders.ShrinkRect(bleedRect);
			var center = rect.Center;
			int i = start;

			void SetCell(ISprite sprite, Rect cellRect)
			{
				if (sprite == null)
					return;
				var uv = sprite.UVRect;
				var color = sprite.VertexColor * colorFactor;
				Vector3 Corner(float x, float y) => new Vector3((new Vector2(x, y) - center).Transform(rot) + center, 0);
				quads[i++] = new Quad(
					new Vert(Corner(cellRect.Left, cellRect.Top), color, new Vector2(uv.Left, uv.Top)),
					new Vert(Corner(cellRect.Right, cellRect.Top), color, new Vector2(uv.Right, uv.Top)),
					new Vert(Corner(cellRect.Left, cellRect.Bottom), color, new Vector2(uv.Left, uv.Bottom)),
					new Vert(Corner(cellRect.Right, cellRect.Bottom), color, new Vector2(uv.Right, uv.Bottom)));
			}

			SetCell(TopLeftSprite, Rect.FromEdges(bleedRect.Left, bleedRect.Top, borderRect.Left, borderRect.Top));
			SetCell(TopSprite, Rect.FromEdges(borderRect.Left, bleedRect.Top, borderRect.Right, borderRect.Top));
			SetCell(TopRightSprite, Rect.FromEdges(borderRect.Right, bleedRect.Top, bleedRect.Right, borderRect.Top));
			SetCell(LeftSprite, Rect.FromEdges(bleedRect.Left, borderRect.Top, borderRect.Left, borderRect.Bottom));
			SetCell(CenterSprite, borderRect);
			SetCell(RightSprite, Rect.FromEdges(borderRect.Right, borderRect.Top, bleedRect.Right, borderRect.Bottom));
			SetCell(BottomLeftSprite, Rect.FromEdges(bleedRect.Left, borderRect.Bottom, borderRect.Left, bleedRect.Bottom));
			SetCell(BottomSprite, Rect.FromEdges(borderRect.Left, borderRect.Bottom, borderRect.Right, bleedRect.Bottom));
			SetCell(BottomRightSprite, Rect.FromEdges(borderRect.Right, borderRect.Bottom, bleedRect.Right, bleedRect.Bottom));
		}

		/// <summary>
		/// Bleed pushes the outer edge past rect and borders pull the inner edge back in; both
		/// scale with borderScale.
		/// </summary>
		public void Draw(Rect rect, Direction rot) => Draw(rect, rot, Color.White);

		/// <summary>
		/// Draws a box over a turned rectangle; the borders and bleed scale with
		/// <paramref name="borderScale"/>.
		/// </summary>
		public void Draw(RotRect rect, Color colorFactor, float borderScale)
			=> Draw(Rect.CenteredOn(rect.Center, rect.Size), rect.Rotation, colorFactor, 0.0f, borderScale);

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
				// The cell's corners are laid out unrotated and then rotated about the rect
				// center, so the whole frame turns as one; each cell fills its rect, so the edges
				// and the center stretch between the corners while the corners keep their size.
				var uv = sprite.UVRect;
				var color = sprite.VertexColor * colorFactor;
				Vector3 Corner(float x, float y) => new Vector3((new Vector2(x, y) - center).Transform(rot) + center, zDepth);
				var quad = new Quad(
					new Vert(Corner(cellRect.Left, cellRect.Top), color, new Vector2(uv.Left, uv.Top)),
					new Vert(Corner(cellRect.Right, cellRect.Top), color, new Vector2(uv.Right, uv.Top)),
					new Vert(Corner(cellRect.Left, cellRect.Bottom), color, new Vector2(uv.Left, uv.Bottom)),
					new Vert(Corner(cellRect.Right, cellRect.Bottom), color, new Vector2(uv.Right, uv.Bottom)));
				// Cells may use different materials, so each is drawn on its own.
				App.Graphics.SetToMaterial(sprite);
				App.Graphics.Draw(in quad);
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
