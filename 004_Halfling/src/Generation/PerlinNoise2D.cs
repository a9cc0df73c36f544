/*
 * Produces two-dimensional gradient noise: each integer lattice corner gets a gradient chosen from
 * GRADIENTS by a seeded byte hash, and a point's value is the faded bilinear blend of each corner
 * gradient's dot product with the offset from that corner. GetValue scales the point by GridSize,
 * sums octaves of doubling frequency with amplitudes weighted by Persistence, then applies the
 * exponent, scale, shift and clamp steps. RepeatX and RepeatY change one component of Repeat by
 * rebuilding the whole pair.
 */
using Halfling.Geometry;
using Halfling.Serialization;
using System.Runtime.CompilerServices;

namespace Halfling.Generation
{
	[ReflectiveSerializationAttribute(Explicit = true)]
	public partial class PerlinNoise2D
	{
		[Serialize(Optional = true)]
		public uint Seed { get; set; }
		[Serialize(Optional = true)]
		public Vector2 GridSize { get; set; }
		[Serialize(Optional = true)]
		public IntVector2 Repeat { get; set; }
		/// <summary>The X of <see cref="Repeat"/>.</summary>
		public int RepeatX { get => Repeat.X; set => Repeat = new IntVector2(value, Repeat.Y); }
		/// <summary>The Y of <see cref="Repeat"/>.</summary>
		public int RepeatY { get => Repeat.Y; set => Repeat = new IntVector2(Repeat.X, value); }
		[Serialize(Optional = true)]
		public int Octaves { get; set; }
		[Serialize(Optional = true)]
		public float Persistence { get; set; }
		[Serialize(Optional = true)]
		public float OutputExponent { get; set; }
		[Serialize(Optional = true)]
		public float OutputScale { get; set; }
		[Serialize(Optional = true)]
		public float OutputShift { get; set; }
		[Serialize(Optional = true)]
		public Range<float> ClampOutput { get; set; }

		public float GetValue(Vector2 point, uint extraSeed = default)
		{
			return GetValue(point.X, point.Y, extraSeed);
		}

		public float GetValue(float x, float y, uint extraSeed = 0)
		{
			float sum = 0;
			if (!OutputScale.Equals(0.0f))
			{
				x *= GridSize.X;
				y *= GridSize.Y;
				int scale = 1;
				float amplitude = 1;
				// extraSeed is mixed through GetHash before the XOR, so that consecutive extraSeed
				// values do not just flip the low bits of Seed.
				uint seed = Seed ^ GetHash(extraSeed);
				for (int i = 0; i < Octaves; i++)
				{
					// Repeat components grow with the frequency, so a tiling period given in
					// first-octave cells lines up at every octave; a zero repeat stays zero and
					// leaves that axis untiled.
					float result = GetOctaveValue(x * scale, y * scale, Repeat.X * scale, Repeat.Y * scale, seed);
					sum += result * amplitude;
					amplitude *= Persistence;
					scale *= 2;
				}
			}
			sum = Mathx.Pow(Mathx.Abs(sum), OutputExponent) * Mathx.Sign(sum);
			sum *= OutputScale;
			sum += OutputShift;
			return Mathx.Clamp(sum, ClampOutput.Min, ClampOutput.Max);
		}


		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private static float GetOctaveValue(float x, float y, int repeatX, int repeatY, uint seed)
		{
			// Floor rather than a cast keeps relX in [0, 1) for negative input: x = -0.5 gives x0
			// = -1 and relX = 0.5.
			int x0 = (int)Mathx.Floor(x);
			int y0 = (int)Mathx.Floor(y);
			int x1 = x0 + 1;
			int y1 = y0 + 1;

			float relX = x - x0;
			float relY = y - y0;

			float u = Fade(relX);
			float v = Fade(relY);

			if (repeatX > 0)
			{
				x0 = Mathx.Wrap(x0, repeatX);
				x1 = Mathx.Wrap(x1, repeatX);
			}
			if (repeatY > 0)
			{
				y0 = Mathx.Wrap(y0, repeatY);
				y1 = Mathx.Wrap(y1, repeatY);
			}

			int hash00 = GetByteHash(x0, y0, seed);
			int hash10 = GetByteHash(x1, y0, seed);
			int hash01 = GetByteHash(x0, y1, seed);
			int hash11 = GetByteHash(x1, y1, seed);

			float g00 = GetGradientVector(hash00, relX, relY);
			// Each offset is measured from its own corner, so the right-hand corners use relX - 1;
			// at x = 2.25 the offset is 0.25 from x0 = 2 and -0.75 from x1 = 3.
			float g10 = GetGradientVector(hash10, relX - 1, relY);
			float g01 = GetGradientVector(hash01, relX, relY - 1);
			float g11 = GetGradientVector(hash11, relX - 1, relY - 1);

			// Blends along x on the lower and upper rows, then along y between the two rows.
			return Lerp(Lerp(g00, g10, u),
				   Lerp(g01, g11, u),
				   v);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private static float GetGradientVector(int hash, float x, float y)
		{
			var g = GRADIENTS[hash & 0xFF];
			return g.X * x + g.Y * y;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private static uint GetHash(uint x)
		{
			x = ((x >> 16) ^ x) * 0x45d9f3b;
			x = ((x >> 16) ^ x) * 0x45d9f3b;
			x = (x >> 16) ^ x;
			return x;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private static byte GetByteHash(int x, int y, uint seed)
		{
			const uint largePrime = 397;
			uint hash = GetHash((seed * largePrime ^ (uint)x) * largePrime ^ (uint)y);
			// XORs all four bytes of the 32-bit hash together, so every bit of it affects which
			// gradient is chosen.
			return (byte)((hash & 0xFF) ^ ((hash & 0xFF00) >> 8) ^ ((hash & 0xFF0000) >> 16) ^ ((hash & 0xFF000000) >> 24));
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private static float Fade(float t)
		{
			// Fade function as defined by Ken Perlin.  This eases coordinate values
			// so that they will "ease" towards integral values.  This ends up smoothing
			// the final output.
			// 6t^5 - 15t^4 + 10t^3
			return t * t * t * (t * (t * 6 - 15) + 10);         // Evaluate polynomial. (Horner's method)
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private static float Lerp(float from, float to, float t)
		{
			return from + (to - from) * t;
		}
	}
}
