using System;

namespace Garvetix.Ships.Parts
{
	/// <summary>
	/// Each value is its own bit so a part can combine states; new values must stay powers of two.
	/// </summary>
	[Flags]
	internal enum PartFlags
	{
		None = 0x0,
		SpawnedFromDestroyed = 0x1,
		Salvaged = 0x2,
		SelfDestructing = 0x4,
		BuiltByPlayer = 0x8,
		SpawnUnderlying = 0x10,
		UnderConstruction = 0x20,
		NoComponents = 0x40,
		DontKill = 0x80,
		/// <summary>
		/// Any hit destroys the part, whatever its health.
		/// </summary>
		BreaksWhenHit = 0x100
	}
}
