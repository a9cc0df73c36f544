using System;
using System.Collections.Generic;
using Garvetix.Game.Multiplayer;
using Halfling.Graphics;
using Halfling.Serialization;

namespace Garvetix.Ships.Roles;

/// <summary>
/// A crew role of a ship: its name and shirt color, and the priority it gives each job. A job the
/// role sets no priority for takes the ship's default (see <see cref="ShipRules.DefaultPriorities"/>).
/// Roles are told apart by <see cref="ID"/>, which is unique within one ship.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
internal class Role
{
	[Serialize] public int ID;
	[Serialize] public string Name;
	/// <summary>
	/// Displayed is this machine's color while an edit is on its way; Confirmed the agreed one.
	/// </summary>
	[Serialize] public MPValue<Color> Color;
	/// <summary>
	/// Whether the role takes crew from roles with a lower assignment priority when it has too few.
	/// </summary>
	[Serialize(Optional = true)] public bool AutoFillFromLower;
	/// <summary>
	/// Which roles get crew first: the higher, the earlier.
	/// </summary>
	[Serialize(Optional = true)] public int AssignmentPriority;
	/// <summary>
	/// The priorities this role sets, by job.
	/// </summary>
	[Serialize(Optional = true)] public Dictionary<PriorityKey, int> Priorities = new Dictionary<PriorityKey, int>();

	public Role(int id, string name, Color color)
	{
		ID = id;
		Name = name ?? throw new ArgumentNullException(nameof(name));
		Color = new MPValue<Color>(color);
	}

	/// <summary>
	/// For the serializer, which fills the fields.
	/// </summary>
	private Role()
	{
		Name = "";
	}

	/// <summary>
	/// A copy with the same ID.
	/// </summary>
	public Role Clone() => Clone(ID);

	/// <summary>
	/// A copy under another ID, for putting the role on another ship or beside itself.
	/// </summary>
	public Role Clone(int id) => new Role
	{
		ID = id,
		Name = Name,
		Color = Color,
		AutoFillFromLower = AutoFillFromLower,
		AssignmentPriority = AssignmentPriority,
		Priorities = new Dictionary<PriorityKey, int>(Priorities)
	};

	public override string ToString() => $"{Name} ({ID})";
}
