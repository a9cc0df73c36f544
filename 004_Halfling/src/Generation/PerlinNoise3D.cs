/*
 * Produces three-dimensional gradient noise: each point's cell has eight corners, and each
 * corner's gradient from GRADIENTS is picked by a seeded byte hash of its integer coordinates. The
 * eight dot products with the point's offsets from those corners are blended trilinearly using
 * faded weights. GetValue scales the point by GridSize on each axis and sums octaves that double
 * frequency and repeat period while Persistence scales amplitude. It then raises the magnitude to
 * OutputExponent while keeping the sign, scales, shifts and clamps to ClampOutput. All
 * configuration lives in optional serialized properties read on each call.
 */
using Halfling.Geometry;
using Halfling.Serialization;
using System.Runtime.CompilerServices;

namespace Halfling.Generation
{
	[ReflectiveSerializationAttribute(Explicit = true)]
	public partial class PerlinNoise3D
	{
		[Serialize(Optional = true)]
		public uint Seed { get; set; }
		[Serialize(Optional = true)]
		public Vector3 GridSize { get; set; }
		[Serialize(Optional = true)]
		public IntVector3 Repeat { get; set; }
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

		public float GetValue(Vector3 point, uint extraSeed = default)
		{
			return GetValue(point.X, point.Y, point.Z, extraSeed);
		}

		public float GetValue(float x, float y, float z, uint extraSeed = 0)
		{
			float sum = 0;
			// When OutputScale is zero, all octave work is skipped, because the result is
			// multiplied by OutputScale later anyway.
			if (!OutputScale.Equals(0.0f))
			{
				x *= GridSize.X;
				y *= GridSize.Y;
				z *= GridSize.Z;
				int scale = 1;
				float amplitude = 1;
				uint seed = Seed ^ GetHash(extraSeed);
				// With Octaves at or below zero no layer is added and sum stays 0.
				for (int i = 0; i < Octaves; i++)
				{
					float result = GetOctaveValue(x * scale, y * scale, z * scale,
						Repeat.X * scale, Repeat.Y * scale, Repeat.Z * scale, seed);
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
		private static float GetOctaveValue(float x, float y, float z, int repeatX, int repeatY, int repeatZ, uint seed)
		{
			// Floor keeps each rel value within [0, 1) even for negative coordinates.
			int x0 = (int)Mathx.Floor(x);
			int y0 = (int)Mathx.Floor(y);
			int z0 = (int)Mathx.Floor(z);
			int x1 = x0 + 1;
			int y1 = y0 + 1;
			int z1 = z0 + 1;

			float relX = x - x0;
			float relY = y - y0;
			float relZ = z - z0;

			float fadeX = Fade(relX);
			float fadeY = Fade(relY);
			float fadeZ = Fade(relZ);

			// Wrapping happens after the rel values and fades are taken, so it changes only which
			// corners are hashed, not the position inside the cell.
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
			if (repeatZ > 0)
			{
				z0 = Mathx.Wrap(z0, repeatZ);
				z1 = Mathx.Wrap(z1, repeatZ);
			}

			// Corner numbers follow bits: bit 0 selects x1, bit 1 selects y1 and bit 2 selects z1,
			// so hash5 is corner (x1, y0, z1).
			int hash0 = GetByteHash(x0, y0, z0, seed);
			int hash1 = GetByteHash(x1, y0, z0, seed);
			int hash2 = GetByteHash(x0, y1, z0, seed);
			int hash3 = GetByteHash(x1, y1, z0, seed);
			int hash4 = GetByteHash(x0, y0, z1, seed);
			int hash5 = GetByteHash(x1, y0, z1, seed);
			int hash6 = GetByteHash(x0, y1, z1, seed);
			int hash7 = GetByteHash(x1, y1, z1, seed);

			float gradVector0 = GetGradientVector(hash0, relX, relY, relZ);
			// Offsets are measured from each corner, hence the minus one on every axis where that
			// corner uses the upper coordinate.
			float gradVector1 = GetGradientVector(hash1, relX - 1, relY, relZ);
			float gradVector2 = GetGradientVector(hash2, relX, relY - 1, relZ);
			float gradVector3 = GetGradientVector(hash3, relX - 1, relY - 1, relZ);
			float gradVector4 = GetGradientVector(hash4, relX, relY, relZ - 1);
			float gradVector5 = GetGradientVector(hash5, relX - 1, relY, relZ - 1);
			float gradVector6 = GetGradientVector(hash6, relX, relY - 1, relZ - 1);
			float gradVector7 = GetGradientVector(hash7, relX - 1, relY - 1, relZ - 1);

			// The inner Lerps blend along x, the middle ones blend along y on the z0 and z1 faces,
			// and the outer one blends the two faces along z.
			return Lerp(
					Lerp(Lerp(gradVector0, gradVector1, fadeX),
					   Lerp(gradVector2, gradVector3, fadeX),
					   fadeY),
					Lerp(Lerp(gradVector4, gradVector5, fadeX),
					   Lerp(gradVector6, gradVector7, fadeX),
					   fadeY),
				   fadeZ);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private static float GetGradientVector(int hash, float x, float y, float z)
		{
			var g = GRADIENTS[hash & 0xff];
			return g.X * x + g.Y * y + g.Z * z;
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
		private static byte GetByteHash(int x, int y, int z, uint seed)
		{
			const uint largePrime = 397;
			// Multiplying by 397 between the XORs gives x, y and z different weights in the input,
			// so the coordinates are not interchangeable.
			uint hash = GetHash((((seed * largePrime ^ (uint)x) * largePrime ^ (uint)y) * largePrime ^ (uint)z));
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
