using System;

namespace Halfling.Graphics;

/// <summary>
/// The color channels drawing writes to (see <see cref="GraphicsManager.ChannelWriteMask"/>).
/// </summary>
[Flags]
public enum ChannelMask : byte
{
	None = 0,
	Red = 1,
	Green = 2,
	Blue = 4,
	Alpha = 8,
	All = Red | Green | Blue | Alpha,
}
