/*
 * Pairs a toggle GUI ID with a mode number, serialized and hashed, with value equality over both
 * fields.
 */
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Ships.Parts.Logic;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using JetBrains.Annotations;
using System;

namespace Garvetix.Ships.Parts.UI;

[ReflectiveSerialization(Explicit = true)]
[ReflectivePortableHashing(Explicit = true)]
struct UIToggleModePair : IEquatable<UIToggleModePair>
{
	[Serialize]
	[PortableHash]
	public ID<PartToggleGuiRules> ToggleID;

	[Serialize]
	[PortableHash]
	public int Mode;

	public UIToggleModePair(ID<PartToggleGuiRules> toggleID, int mode)
	{
		ToggleID = toggleID;
		Mode = mode;
	}

	public readonly bool Equals(UIToggleModePair other) => ToggleID == other.ToggleID && Mode == other.Mode;

	public override readonly bool Equals(object? obj) => obj is UIToggleModePair a && Equals(a);

	/// <summary>
	/// Multiplication binds before XOR, so the ID's hash is scaled by 397 and then mixed with the
	/// mode; equal pairs always hash alike.
	/// </summary>
	public override readonly int GetHashCode() => ToggleID.GetHashCode() * 397 ^ Mode;

	public static bool operator ==(UIToggleModePair a, UIToggleModePair b) => a.Equals(b);

	public static bool operator !=(UIToggleModePair a, UIToggleModePair b) => !a.Equals(b);
}
