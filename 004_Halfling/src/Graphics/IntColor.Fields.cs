using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Halfling.Graphics
{
	// The fields of IntColor. The channels lie in memory as B, G, R, A, the layout of a 32-bit
	// BGRA pixel, so IntValue read on a little-endian machine is 0xAARRGGBB.
	public partial struct IntColor
	{
		/// <summary>
		/// Transparent black, all channels 0.
		/// </summary>
		public static readonly IntColor Zero;
		public static readonly IntColor Black;
		public static readonly IntColor Red;
		public static readonly IntColor Green;
		public static readonly IntColor Blue;
		public static readonly IntColor Yellow;
		public static readonly IntColor Orange;
		public static readonly IntColor Magenta;
		public static readonly IntColor Cyan;
		public static readonly IntColor White;
		public static readonly IntColor Gray;
		public static readonly IntColor TransparentWhite;

		/// <summary>
		/// The public named colors by name, for reading and writing colors as text.
		/// </summary>
		private static readonly Dictionary<string, IntColor> NamedColors;

		/// <summary>
		/// Negates each channel, wrapping as the other byte operators do.
		/// </summary>
		public static IntColor operator -(IntColor c) => new IntColor((byte)-c.R, (byte)-c.G, (byte)-c.B, (byte)-c.A);

		/// <summary>
		/// The channels are unsigned, so the absolute value is the color itself.
		/// </summary>
		public static IntColor Abs(IntColor c) => c;

		[FieldOffset(0)]
		public byte B;
		[FieldOffset(1)]
		public byte G;
		[FieldOffset(2)]
		public byte R;
		[FieldOffset(3)]
		public byte A;

		/// <summary>
		/// All four channels as one packed integer (A in the high byte, then R, G, B).
		/// </summary>
		[FieldOffset(0)]
		public int IntValue;
	}
}
