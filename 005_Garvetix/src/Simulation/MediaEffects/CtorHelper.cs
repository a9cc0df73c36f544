using System;

namespace Garvetix.Simulation.MediaEffects;

/// <summary>
/// Argument checks of the media effects' constructors and factories.
/// </summary>
static class CtorHelper
{
	/// <summary>
	/// Throws <see cref="ArgumentNullException"/> naming <paramref name="paramName"/> when
	/// <paramref name="argument"/> is null.
	/// </summary>
	public static void EnsureArgumentNotNull(object? argument, string paramName)
	{
		if (argument == null)
			throw new ArgumentNullException(paramName);
	}
}
