/*
 * Produces smooth one-dimensional noise from a seed: each integer lattice point gets a
 * pseudo-random value in [-1, 1], and GetValue blends neighbouring points with a faded weight
 * across several octaves. Every configuration property is optional in serialization and is read on
 * each call, so a change takes effect immediately. After the octaves are summed, the result is
 * shaped by an exponent, then scaled, shifted and clamped.
 */
using Halfling.Geometry;
using Halfling.Serialization;
using System;
using System.Runtime.CompilerServices;

namespace Halfling.Generation
{
	[ReflectiveSerializationAttribute(Explicit = true)]
	public class PerlinNoise1D
	{
		[Serialize(Optional = true)]
		public uint Seed { get; set; }
		[Serialize(Optional = true)]
		public float GridSize { get; set; }
		[Serialize(Optional = true)]
		public int Repeat { get; set; }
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

		public float GetValue(float x, uint extraSeed = 0)
		{
			float sum = 0;
			// A zero OutputScale would multiply the result away later anyway, so all of the octave
			// work is skipped.
			if (!OutputScale.Equals(0.0f))
			{
				x *= GridSize;
				int scale = 1;
				float amplitude = 1;
				uint seed = Seed ^ GetHash(extraSeed);
				for (int i = 0; i < Octaves; i++)
				{
					// Each octave doubles both the sample frequency and the repeat period, so
					// tiling still lines up; with Persistence 0.5 the amplitudes run 1, 0.5, 0.25.
					float result = GetOctaveValue(x * scale, Repeat * scale, seed);
					sum += result * amplitude;
					amplitude *= Persistence;
					scale *= 2;
				}
			}
			// The exponent acts on the magnitude and the sign is put back, so -0.25 with exponent
			// 0.5 becomes -0.5.
			sum = Mathx.Pow(Mathx.Abs(sum), OutputExponent) * Mathx.Sign(sum);
			sum *= OutputScale;
			sum += OutputShift;
			return Mathx.Clamp(sum, ClampOutput.Min, ClampOutput.Max);
		}


		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private static float GetOctaveValue(float x, int repeat, uint seed)
		{
			int x0 = (int)Mathx.Floor(x);
			int x1 = x0 + 1;
			// The fraction is taken before wrapping, so it stays the true offset within the cell.
			float u = Fade(x - x0);
			if (repeat > 0)
			{
				x0 = Mathx.Wrap(x0, repeat);
				x1 = Mathx.Wrap(x1, repeat);
			}

			return Lerp(GetGradientValue(x0, seed), GetGradientValue(x1, seed), u);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private static float GetGradientValue(int x, uint seed)
		{
			const uint largePrime = 397;
			uint hash = GetHash(seed * largePrime ^ (uint)x);
			// Maps the hash onto [-1, 1]: 0 gives -1 and uint.MaxValue gives 1.
			return hash / (float)uint.MaxValue * 2 - 1;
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
