using System.Runtime.CompilerServices;

namespace Halfling;

/// <summary>
/// Short names for attribute arguments, imported with `using static Halfling.Sys`.
/// </summary>
public static class Sys
{
	/// <summary>
	/// [MethodImpl(Inline)] asks the JIT to inline the method.
	/// </summary>
	public const MethodImplOptions Inline = MethodImplOptions.AggressiveInlining;
}
