using System;

namespace Halfling.Random
{
	/// <summary>
	/// A fast, seedable generator (xoroshiro128+). The state is two 64-bit words; a seed is spread
	/// into them with SplitMix64, so nearby seeds give unrelated sequences. Deterministic: the same
	/// seed gives the same sequence on every machine.
	/// </summary>
	public class FastRand : Rand
	{
		ulong _s0;
		ulong _s1;

		public FastRand(ulong seed)
		{
			this.Reseed(seed);
		}

		/// <summary>
		/// Seeded from an unpredictable source.
		/// </summary>
		public FastRand()
			: this(CryptoRand.Instance.UInt64())
		{
		}

		public override void Reseed(ulong seed)
		{
			this._s0 = SplitMix64(ref seed);
			this._s1 = SplitMix64(ref seed);
			// The all-zero state would only ever give zeros.
			if (this._s0 == 0 && this._s1 == 0)
				this._s1 = 1;
		}

		static ulong SplitMix64(ref ulong x)
		{
			var z = x += 0x9E3779B97F4A7C15UL;
			z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
			z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
			return z ^ (z >> 31);
		}

		public override ulong UInt64()
		{
			var s0 = this._s0;
			var s1 = this._s1;
			var result = s0 + s1;
			s1 ^= s0;
			this._s0 = ((s0 << 24) | (s0 >> 40)) ^ s1 ^ (s1 << 16);
			this._s1 = (s1 << 37) | (s1 >> 27);
			return result;
		}

		/// <summary>
		/// Puts the generator in a state read with GetState, so it continues that sequence.
		/// </summary>
		public void SetState(ulong s0, ulong s1)
		{
			this._s0 = s0;
			this._s1 = s1;
			if (this._s0 == 0 && this._s1 == 0)
				this._s1 = 1;
		}

		/// <summary>
		/// The two state words, e.g. to hash or to check two generators are in step.
		/// </summary>
		public void GetState(out ulong s0, out ulong s1)
		{
			s0 = this._s0;
			s1 = this._s1;
		}
	}
}
