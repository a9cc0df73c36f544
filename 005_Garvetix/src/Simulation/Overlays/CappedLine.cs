using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Serialization;
using Vector2 = Halfling.Geometry.Vector2;

namespace Garvetix.Simulation.Overlays
{
	[ReflectiveSerialization(Explicit = true)]
	class CappedLine : System.IDisposable
	{
		// While rendering (BeginRendering to EndRendering) the lines drawn are gathered here and
		// drawn in one batch a sprite.
		private GraphicsList<Quad>? _lineBatch;
		private GraphicsList<Quad>? _beginCapBatch;
		private GraphicsList<Quad>? _endCapBatch;
		private bool _isRendering;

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
		/// Draws the line from <paramref name="begin"/> to <paramref name="end"/> in white.
		/// </summary>
		public void Draw(Vector2 begin, Vector2 end) => Draw(begin, end, Color.White);

		/// <summary>
		/// Draws the line from <paramref name="begin"/> to <paramref name="end"/>: the stretched
		/// line sprite (its thickness and the caps' sizes times
		/// <paramref name="thicknessCapScale"/>, its texture running on by
		/// <paramref name="uOffset"/>, so a moving offset scrolls it) and the two cap sprites, each
		/// only when asked for, tinted by <paramref name="colorFactor"/>.
		/// </summary>
		public void Draw(Vector2 begin, Vector2 end, Color colorFactor, float thicknessCapScale = 1.0f, float uOffset = 0.0f,
			bool drawLine = true, bool drawBeginCap = true, bool drawEndCap = true) =>
			Draw(begin, end, colorFactor, 0.0f, thicknessCapScale, uOffset, drawLine, drawBeginCap, drawEndCap);

		/// <summary>
		/// <see cref="Draw(Vector2, Vector2, Color, float, float, bool, bool, bool)"/> at depth
		/// <paramref name="zDepth"/>.
		/// </summary>
		public void Draw(Vector2 begin, Vector2 end, Color colorFactor, float zDepth, float thicknessCapScale, float uOffset,
			bool drawLine, bool drawBeginCap, bool drawEndCap)
		{
			GetQuads(begin, end, colorFactor, zDepth, thicknessCapScale, uOffset, out var line, out var beginCap, out var endCap);

			if (_isRendering)
			{
				if (drawLine && LineSprite != null)
					(_lineBatch ??= new GraphicsList<Quad>(App.Graphics)).Add(in line);
				if (drawBeginCap && BeginCapSprite != null)
					(_beginCapBatch ??= new GraphicsList<Quad>(App.Graphics)).Add(in beginCap);
				if (drawEndCap && EndCapSprite != null)
					(_endCapBatch ??= new GraphicsList<Quad>(App.Graphics)).Add(in endCap);
				return;
			}

			if (drawLine && LineSprite != null)
			{
				App.Graphics.SetToMaterial(LineSprite);
				App.Graphics.SetFloat(ShaderConstantIDs.Length, begin.DistanceTo(end));
				App.Graphics.Draw(in line);
			}
			if (drawBeginCap && BeginCapSprite != null)
			{
				App.Graphics.SetToMaterial(BeginCapSprite);
				App.Graphics.Draw(in beginCap);
			}
			if (drawEndCap && EndCapSprite != null)
			{
				App.Graphics.SetToMaterial(EndCapSprite);
				App.Graphics.Draw(in endCap);
			}
		}

		/// <summary>
		/// Starts gathering the lines drawn, until <see cref="EndRendering"/> draws them all at
		/// once (a path of many segments, say).
		/// </summary>
		public void BeginRendering()
		{
			_isRendering = true;
			_lineBatch?.Clear();
			_beginCapBatch?.Clear();
			_endCapBatch?.Clear();
		}

		/// <summary>
		/// Draws the lines gathered since <see cref="BeginRendering"/>, each sprite's quads in one
		/// batch, and stops gathering.
		/// </summary>
		public void EndRendering()
		{
			_isRendering = false;
			DrawBatch(LineSprite, _lineBatch);
			DrawBatch(BeginCapSprite, _beginCapBatch);
			DrawBatch(EndCapSprite, _endCapBatch);

			static void DrawBatch(ISprite? sprite, GraphicsList<Quad>? batch)
			{
				if (sprite == null || batch == null || batch.Count == 0)
					return;
				App.Graphics.SetToMaterial(sprite);
				batch.Draw(App.Graphics);
				batch.Clear();
			}
		}

		/// <summary>
		/// A line of the same look with batches of its own, so that it can be rendered apart from
		/// this one.
		/// </summary>
		public CappedLine CreateCopy()
		{
			var copy = (CappedLine)MemberwiseClone();
			copy._lineBatch = null;
			copy._beginCapBatch = null;
			copy._endCapBatch = null;
			copy._isRendering = false;
			return copy;
		}

		/// <summary>
		/// Frees the batches' buffers.
		/// </summary>
		public void Dispose()
		{
			_lineBatch?.Dispose();
			_lineBatch = null;
			_beginCapBatch?.Dispose();
			_beginCapBatch = null;
			_endCapBatch?.Dispose();
			_endCapBatch = null;
		}

		/// <summary>
		/// Writes the quads of the line from <paramref name="loc1"/> to <paramref name="loc2"/>
		/// into slot <paramref name="index"/> of the lists of the line, begin cap and end cap
		/// quads (a list that is null, for a sprite the line lacks, is skipped), for a batch that
		/// draws many lines at once.
		/// </summary>
		public void SetQuads(GraphicsList<Quad>? lineQuads, GraphicsList<Quad>? beginCapQuads, GraphicsList<Quad>? endCapQuads,
			int index, Vector2 loc1, Vector2 loc2, Color colorFactor, float thicknessCapScale = 1.0f)
		{
			GetQuads(loc1, loc2, colorFactor, 0.0f, thicknessCapScale, 0.0f, out var line, out var beginCap, out var endCap);
			if (lineQuads != null)
				lineQuads[index] = line;
			if (beginCapQuads != null)
				beginCapQuads[index] = beginCap;
			if (endCapQuads != null)
				endCapQuads[index] = endCap;
		}

		/// <summary>
		/// The line quad runs from the begin point less the begin overhang to the end point plus
		/// the end overhang, its U coordinate growing by LineUPerLength a unit of length from
		/// <paramref name="uOffset"/> (the whole sprite once when that is 0). Each cap is a quad of
		/// its size turned with the line, reaching its overlap back over the line from its end
		/// point.
		/// </summary>
		private void GetQuads(Vector2 begin, Vector2 end, Color colorFactor, float zDepth, float scale, float uOffset,
			out Quad line, out Quad beginCap, out Quad endCap)
		{
			Vector2 dir = begin == end ? new Vector2(1, 0) : (end - begin).Normalize();
			Vector2 side = dir.Perp();

			Vert MakeVert(Vector2 point, Color color, float u, float v) => new Vert(new Vector3(point, zDepth), color, new Vector2(u, v));

			line = default;
			if (LineSprite != null)
			{
				var uv = LineSprite.UVRect;
				var color = LineSprite.VertexColor * colorFactor;
				Vector2 a = begin - dir * (LineBeginOverhang * scale);
				Vector2 b = end + dir * (LineEndOverhang * scale);
				Vector2 halfThick = side * (LineThickness * scale / 2.0f);
				float u0 = uv.Left, u1 = uv.Right;
				if (LineUPerLength != 0)
				{
					u0 = uOffset;
					u1 = uOffset + a.DistanceTo(b) / scale * LineUPerLength;
				}
				line = new Quad(
					MakeVert(a - halfThick, color, u0, uv.Top), MakeVert(b - halfThick, color, u1, uv.Top),
					MakeVert(a + halfThick, color, u0, uv.Bottom), MakeVert(b + halfThick, color, u1, uv.Bottom));
			}

			beginCap = default;
			if (BeginCapSprite != null)
				beginCap = GetCapQuad(BeginCapSprite, begin, -dir, BeginCapSize * scale, BeginCapOverlap * scale);

			endCap = default;
			if (EndCapSprite != null)
				endCap = GetCapQuad(EndCapSprite, end, dir, EndCapSize * scale, EndCapOverlap * scale);

			Quad GetCapQuad(ISprite sprite, Vector2 point, Vector2 outward, Vector2 size, float overlap)
			{
				var uv = sprite.UVRect;
				var color = sprite.VertexColor * colorFactor;
				Vector2 inner = point - outward * overlap;
				Vector2 outer = inner + outward * size.X;
				Vector2 halfWidth = side * (size.Y / 2.0f);
				return new Quad(
					MakeVert(inner - halfWidth, color, uv.Left, uv.Top), MakeVert(outer - halfWidth, color, uv.Right, uv.Top),
					MakeVert(inner + halfWidth, color, uv.Left, uv.Bottom), MakeVert(outer + halfWidth, color, uv.Right, uv.Bottom));
			}
		}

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
