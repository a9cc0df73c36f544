using System;
using System.Security.Cryptography;

namespace Halfling.Random
{
	/// <summary>
	/// Unpredictable random values from the operating system, for seeds and identifiers.
	/// </summary>
	public static class CryptoRand
	{
		/// <summary>
		/// The shared generator; safe to use from any thread.
		/// </summary>
		public static Rand Instance { get; } = new CryptoSource();

		sealed class CryptoSource : Rand
		{
			public override ulong UInt64()
			{
				Span<byte> bytes = stackalloc byte[8];
				RandomNumberGenerator.Fill(bytes);
				return BitConverter.ToUInt64(bytes);
			}

			/// <summary>
			/// The operating system's source cannot be seeded.
			/// </summary>
			public override void Reseed(ulong seed) => throw new NotSupportedException("CryptoRand cannot be seeded.");
		}
	}
}
