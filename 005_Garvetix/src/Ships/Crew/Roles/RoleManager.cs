using System;
using System.Collections;
using System.Collections.Generic;
using Garvetix.Data;
using Garvetix.Game.Multiplayer;
using Garvetix.Localization;
using Garvetix.Ships.Roles;
using Halfling.Serialization.Generic;

namespace Garvetix.Ships.Crew.Roles;

/// <summary>
/// The crew roles of a ship, in the order the crew toolbox lists them. The first role is the
/// default: crew whose role is gone, and new crew, take it.
/// </summary>
internal class RoleManager : ShipComponent, IReadOnlyList<Role>
{
	/// <summary>
	/// ID of the role a ship starts with (and of the one a ship saved before roles existed is given).
	/// </summary>
	public const int DEFAULT_ROLE_ID = int.MinValue;

	private readonly List<Role> _roles = new List<Role>();

	public int Count => _roles.Count;

	public Role this[int index] => _roles[index];

	/// <summary>
	/// The first role; null only while the ship has none (before its roles are read).
	/// </summary>
	public Role? DefaultRole => _roles.Count > 0 ? _roles[0] : null;

	/// <param name="createDefaultRole">Whether the ship starts with the default role; a ship that
	/// is about to be read or copied starts with none.</param>
	public RoleManager(bool createDefaultRole)
	{
		if (createDefaultRole)
			AddDefaultExistingShipRole();
	}

	/// <summary>
	/// Null when the ship has no role with this ID.
	/// </summary>
	public Role? GetRoleByID(int id)
	{
		foreach (Role role in _roles)
		{
			if (role.ID == id)
				return role;
		}
		return null;
	}

	public int IndexOf(Role role) => _roles.IndexOf(role);

	/// <summary>
	/// Adds <paramref name="role"/> after the others. Its ID must be new on this ship.
	/// </summary>
	public void AddRole(Role role)
	{
		if (role == null)
			throw new ArgumentNullException(nameof(role));
		if (GetRoleByID(role.ID) != null)
			throw new ArgumentException($"The ship already has a role with ID {role.ID}.", nameof(role));
		_roles.Add(role);
	}

	/// <summary>
	/// Adds the default role: ID <see cref="DEFAULT_ROLE_ID"/>, the default name and the rules'
	/// default color.
	/// </summary>
	public void AddDefaultExistingShipRole()
	{
		AddRole(new Role(DEFAULT_ROLE_ID, Strings.GetText("Roles/DefaultExistingShipRoleName"), GameApp.Rules.Roles.DefaultRoleColor));
	}

	public void ClearRoles() => _roles.Clear();

	/// <summary>
	/// Replaces this ship's roles with copies of <paramref name="other"/>'s, IDs included.
	/// </summary>
	public void CopyRolesFrom(RoleManager other)
	{
		if (other == null)
			throw new ArgumentNullException(nameof(other));
		_roles.Clear();
		foreach (Role role in other._roles)
			_roles.Add(role.Clone());
	}

	/// <summary>
	/// Replaces the roles with those in <paramref name="reader"/> (a list of roles).
	/// </summary>
	public void ReadFrom(GenericSerialReader reader)
	{
		if (reader == null)
			throw new ArgumentNullException(nameof(reader));
		_roles.Clear();
		foreach (Role role in reader.Read<List<Role>>())
			AddRole(role);
	}

	public void WriteTo(GenericSerialWriter writer)
	{
		if (writer == null)
			throw new ArgumentNullException(nameof(writer));
		writer.Write(_roles);
	}

	/// <summary>
	/// The roles' order, IDs, assignment settings and priorities; names and colors do not change
	/// what the crew do.
	/// </summary>
	public void GetIntegrityHash(IntegrityHash iHash)
	{
		_roles.Count.GetIntegrityHash(iHash);
		foreach (Role role in _roles)
		{
			role.ID.GetIntegrityHash(iHash);
			role.AssignmentPriority.GetIntegrityHash(iHash);
			role.AutoFillFromLower.GetIntegrityHash(iHash);
			// Summed, so the dictionary's order does not matter.
			int prioritySum = 0;
			foreach (int priority in role.Priorities.Values)
				prioritySum += priority;
			role.Priorities.Count.GetIntegrityHash(iHash);
			prioritySum.GetIntegrityHash(iHash);
		}
	}

	public IEnumerator<Role> GetEnumerator() => _roles.GetEnumerator();

	IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
