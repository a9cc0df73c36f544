using System;
using System.Collections.Generic;
using Garvetix.Game.Multiplayer;
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Crew.Roles;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Crew;
using Halfling.Graphics;
using Halfling.Pooling;
using Halfling.Random;
using Halfling.Serialization;

namespace Garvetix.Ships.Roles;

/// <summary>
/// A change to a ship's crew roles: roles added, removed, edited and reordered, the role each crew
/// source gives its crew, and the parts crew sources target. It is recorded against the ship as it
/// stands, sent as an <c>MPUpdateRoleInput</c>, applied, and reversed for undo.
/// <para>Apply order: removals, additions, edits, the new role order, source roles, target removals,
/// target additions. <see cref="Reverse"/> swaps each pair, so applying the reverse after the update
/// restores the ship.</para>
/// </summary>
[ReflectiveSerialization(Explicit = true)]
internal class RoleUpdateInfo : ReferenceCounted
{
	/// <summary>
	/// A role added (or, among the removals, taken away) together with its place in the list.
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	internal class RoleAdd
	{
		[Serialize] public Role Role;
		[Serialize] public int Index;

		public RoleAdd(Role role, int index)
		{
			Role = role;
			Index = index;
		}

		private RoleAdd()
		{
		}
	}

	/// <summary>
	/// An edited role, as it was and as it becomes. Both copies carry the role's ID.
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	internal class RoleEdit
	{
		[Serialize] public Role Before;
		[Serialize] public Role After;

		public RoleEdit(Role before, Role after)
		{
			Before = before;
			After = after;
		}

		private RoleEdit()
		{
		}
	}

	/// <summary>
	/// The role a crew source gives its crew, before and after.
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	internal struct SourceRoleChange
	{
		[Serialize] public PartInfo Source;
		[Serialize] public int OldRoleID;
		[Serialize] public int NewRoleID;

		public SourceRoleChange(PartInfo source, int oldRoleID, int newRoleID)
		{
			Source = source;
			OldRoleID = oldRoleID;
			NewRoleID = newRoleID;
		}
	}

	[Serialize] private Ship _ship;
	[Serialize] public List<RoleAdd> RolesToAdd { get; private set; } = new List<RoleAdd>();
	[Serialize] public List<RoleAdd> RolesToRemove { get; private set; } = new List<RoleAdd>();
	[Serialize] public List<RoleEdit> RoleEdits { get; private set; } = new List<RoleEdit>();
	/// <summary>
	/// The role IDs in their new order, null when the order is left alone.
	/// </summary>
	[Serialize(Optional = true)] public List<int> RoleOrder { get; private set; }
	/// <summary>
	/// The role IDs in the order they had when this update was recorded; the reverse's order.
	/// </summary>
	[Serialize(Optional = true)] public List<int> RoleOrderBefore { get; private set; }
	[Serialize] public List<SourceRoleChange> SourceRoleChanges { get; private set; } = new List<SourceRoleChange>();
	[Serialize] public List<SourceTargetChange> SourceTargetAdds { get; private set; } = new List<SourceTargetChange>();
	[Serialize] public List<SourceTargetChange> SourceTargetRemoves { get; private set; } = new List<SourceTargetChange>();

	public Ship Ship => _ship;

	public bool HasModifications =>
		RolesToAdd.Count > 0 || RolesToRemove.Count > 0 || RoleEdits.Count > 0 || SourceRoleChanges.Count > 0
		|| SourceTargetAdds.Count > 0 || SourceTargetRemoves.Count > 0
		|| (RoleOrder != null && RoleOrderBefore != null && !SequenceEqual(RoleOrder, RoleOrderBefore));

	static RoleUpdateInfo()
	{
		ObjectPool<RoleUpdateInfo>.Allocator = () => new RoleUpdateInfo();
		ObjectPool<RoleUpdateInfo>.Initializer = (ref RoleUpdateInfo rui) => rui._refCount = 1;
	}

	/// <summary>
	/// Also used by the serializer, which fills the fields; a read update belongs to its reader.
	/// </summary>
	private RoleUpdateInfo()
	{
		_refCount = 1;
	}

	/// <summary>
	/// An empty update of <paramref name="ship"/>'s roles; the caller owns one reference.
	/// </summary>
	public static RoleUpdateInfo Alloc(Ship ship)
	{
		if (ship == null) throw new ArgumentNullException(nameof(ship));
		RoleUpdateInfo rui = ObjectPool<RoleUpdateInfo>.Alloc();
		rui._ship = ship;
		return rui;
	}

	public void Clear()
	{
		RolesToAdd.Clear();
		RolesToRemove.Clear();
		RoleEdits.Clear();
		RoleOrder = null;
		RoleOrderBefore = null;
		SourceRoleChanges.Clear();
		SourceTargetAdds.Clear();
		SourceTargetRemoves.Clear();
	}

	#region Recording
	/// <summary>
	/// Adds a new role named <paramref name="name"/> after the others.
	/// </summary>
	/// <param name="rand">Picks the new role's ID; null takes the next free one.</param>
	public Role AddRole(string name, Color color, Rand rand)
	{
		var role = new Role(NewRoleID(rand), name, color);
		InsertRole(role, int.MaxValue);
		return role;
	}

	/// <summary>
	/// Adds a copy of <paramref name="role"/> under a new ID at <paramref name="index"/>.
	/// </summary>
	public Role AddRole(Role role, Rand rand, int index)
	{
		if (role == null) throw new ArgumentNullException(nameof(role));
		Role copy = role.Clone(NewRoleID(rand));
		InsertRole(copy, index);
		return copy;
	}

	/// <inheritdoc cref="AddRole(Role, Rand, int)"/>
	public Role AddRole(Role role, int index) => AddRole(role, null, index);

	/// <summary>
	/// Adds copies of <paramref name="roles"/> under new IDs after the others; with
	/// <paramref name="replaceExisting"/> the ship's current roles are removed first, so the first
	/// copy becomes the default role.
	/// </summary>
	public void AddRoles(IEnumerable<Role> roles, Rand rand, bool replaceExisting = false)
	{
		if (roles == null) return;
		// Copied first: the roles may be this ship's own.
		var toAdd = new List<Role>(roles);
		if (replaceExisting)
		{
			foreach (Role role in CurrentOrder())
				RemoveRole(role);
		}
		foreach (Role role in toAdd)
			AddRole(role, rand, int.MaxValue);
	}

	/// <inheritdoc cref="AddRoles(IEnumerable{Role}, Rand, bool)"/>
	public void AddRoles(IEnumerable<Role> roles, bool replaceExisting) => AddRoles(roles, null, replaceExisting);

	/// <summary>
	/// Removes <paramref name="role"/>; crew sources that give it fall back to the default role.
	/// </summary>
	public void RemoveRole(Role role)
	{
		if (role == null) throw new ArgumentNullException(nameof(role));
		int pending = RolesToAdd.FindIndex(a => a.Role.ID == role.ID);
		List<int> order = EnsureOrder();
		if (pending >= 0)
		{
			RolesToAdd.RemoveAt(pending);
		}
		else
		{
			if (_ship.Roles.GetRoleByID(role.ID) == null || RolesToRemove.Exists(r => r.Role.ID == role.ID)) return;
			RoleEdits.RemoveAll(e => e.Before.ID == role.ID);
			Role current = _ship.Roles.GetRoleByID(role.ID);
			RolesToRemove.Add(new RoleAdd(current.Clone(), _ship.Roles.IndexOf(current)));
		}
		order.Remove(role.ID);
	}

	/// <summary>
	/// Moves <paramref name="role"/> to <paramref name="index"/> in the list.
	/// </summary>
	public void MoveRole(Role role, int index)
	{
		if (role == null) throw new ArgumentNullException(nameof(role));
		List<int> order = EnsureOrder();
		if (!order.Remove(role.ID)) return;
		order.Insert(Math.Clamp(index, 0, order.Count), role.ID);
	}

	public void SetRoleName(Role role, string name)
	{
		if (name == null) throw new ArgumentNullException(nameof(name));
		Edit(role).Name = name;
	}

	public void SetRoleColor(Role role, Color color)
	{
		Edit(role).Color = new MPValue<Color>(color);
	}

	public void SetAutoFillFromLower(Role role, bool autoFill)
	{
		Edit(role).AutoFillFromLower = autoFill;
	}

	public void SetAssignmentPriority(Role role, int priority)
	{
		Edit(role).AssignmentPriority = priority;
	}

	/// <summary>
	/// Sets the priority <paramref name="role"/> gives the job <paramref name="key"/>.
	/// </summary>
	public void SetPriority(Role role, PriorityKey key, int priority)
	{
		Edit(role).Priorities[key] = priority;
	}

	/// <summary>
	/// Drops the priorities <paramref name="role"/> sets, so every job takes the ship's default.
	/// </summary>
	public void RevertPrioritiesToDefault(Role role)
	{
		Edit(role).Priorities.Clear();
	}

	/// <summary>
	/// Gives <paramref name="to"/> the name, color and assignment settings of <paramref name="from"/>.
	/// </summary>
	public void CopyBasicInfo(Role from, Role to)
	{
		if (from == null) throw new ArgumentNullException(nameof(from));
		Role edited = Edit(to);
		edited.Name = from.Name;
		edited.Color = new MPValue<Color>(from.Color.Displayed);
		edited.AutoFillFromLower = from.AutoFillFromLower;
		edited.AssignmentPriority = from.AssignmentPriority;
	}

	/// <summary>
	/// Gives <paramref name="to"/> the job priorities of <paramref name="from"/>.
	/// </summary>
	public void CopyPriorities(Role from, Role to)
	{
		if (from == null) throw new ArgumentNullException(nameof(from));
		Role edited = Edit(to);
		edited.Priorities = new Dictionary<PriorityKey, int>(from.Priorities);
	}

	/// <summary>
	/// Makes the crew of <paramref name="source"/>'s part take <paramref name="role"/>.
	/// </summary>
	public void SetCrewSourceRole(CrewSource source, Role role)
	{
		if (source == null) throw new ArgumentNullException(nameof(source));
		if (role == null) throw new ArgumentNullException(nameof(role));
		var info = new PartInfo(source.Part);
		int i = SourceRoleChanges.FindIndex(c => c.Source.Equals(info));
		if (i >= 0)
		{
			SourceRoleChange change = SourceRoleChanges[i];
			if (change.OldRoleID == role.ID) SourceRoleChanges.RemoveAt(i);
			else SourceRoleChanges[i] = new SourceRoleChange(info, change.OldRoleID, role.ID);
		}
		else if (source.RoleID != role.ID)
		{
			SourceRoleChanges.Add(new SourceRoleChange(info, source.RoleID, role.ID));
		}
	}

	/// <summary>
	/// Makes <paramref name="source"/>'s crew take jobs on <paramref name="target"/>. Without
	/// <paramref name="append"/> the source's other targets are removed.
	/// </summary>
	public void AddTarget(Part source, Part target, bool append)
	{
		AddCrewSourceTarget(source, target, append);
	}

	public void AddCrewSourceTarget(Part source, Part target, bool append)
	{
		if (source == null) throw new ArgumentNullException(nameof(source));
		if (target == null) throw new ArgumentNullException(nameof(target));
		if (!append)
		{
			ClearTargets(source);
			// A target added earlier in this update for the same source goes too.
			var sourceInfo = new PartInfo(source);
			SourceTargetAdds.RemoveAll(c => c.SourcePart.Equals(sourceInfo));
		}
		var change = new SourceTargetChange(new PartInfo(source), new PartInfo(target));
		if (SourceTargetRemoves.Remove(change)) return;
		if (!IsTargetRecorded(change) && !SourceTargetAdds.Contains(change))
			SourceTargetAdds.Add(change);
	}

	public void RemoveTarget(Part source, Part target)
	{
		RemoveCrewSourceTarget(source, target);
	}

	public void RemoveCrewSourceTarget(Part source, Part target)
	{
		if (source == null) throw new ArgumentNullException(nameof(source));
		if (target == null) throw new ArgumentNullException(nameof(target));
		var change = new SourceTargetChange(new PartInfo(source), new PartInfo(target));
		if (SourceTargetAdds.Remove(change)) return;
		if (IsTargetRecorded(change) && !SourceTargetRemoves.Contains(change))
			SourceTargetRemoves.Add(change);
	}

	/// <summary>
	/// Removes every target of the crew source on <paramref name="part"/>.
	/// </summary>
	public void ClearTargets(Part part)
	{
		if (part == null) throw new ArgumentNullException(nameof(part));
		var sourceData = new PartSaveData(part);
		if (!_ship.Metadata.CrewSourceTargets.TryGetValues(sourceData, out var targets)) return;
		var sourceInfo = new PartInfo(part);
		foreach (PartSaveData target in targets)
		{
			var change = new SourceTargetChange(sourceInfo, new PartInfo(target, _ship.Rules));
			if (!SourceTargetRemoves.Contains(change))
				SourceTargetRemoves.Add(change);
		}
	}
	#endregion

	#region Applying
	public bool CanApply()
	{
		if (_ship == null) return false;
		foreach (RoleAdd remove in RolesToRemove)
		{
			if (_ship.Roles.GetRoleByID(remove.Role.ID) == null) return false;
		}
		foreach (RoleAdd add in RolesToAdd)
		{
			if (_ship.Roles.GetRoleByID(add.Role.ID) != null && !RolesToRemove.Exists(r => r.Role.ID == add.Role.ID))
				return false;
		}
		foreach (RoleEdit edit in RoleEdits)
		{
			if (_ship.Roles.GetRoleByID(edit.Before.ID) == null && !RolesToAdd.Exists(a => a.Role.ID == edit.Before.ID))
				return false;
		}
		// A ship may not be left without roles: its first role is the default.
		if (_ship.Roles.Count - RolesToRemove.Count + RolesToAdd.Count <= 0) return false;
		return true;
	}

	public bool CanApplyOptimistic() => CanApply();

	/// <summary>
	/// Applies the agreed change: colors become confirmed.
	/// </summary>
	public void Apply() => Apply(true);

	/// <summary>
	/// Applies the change locally ahead of the agreed state: colors change only as displayed.
	/// </summary>
	public void ApplyOptimistic() => Apply(false);

	private void Apply(bool confirmed)
	{
		if (!CanApply()) throw new InvalidOperationException("The role update does not fit the ship.");
		RoleManager roles = _ship.Roles;

		var list = new List<Role>(roles);
		foreach (RoleAdd remove in RolesToRemove)
			list.RemoveAll(r => r.ID == remove.Role.ID);
		foreach (RoleAdd add in RolesToAdd)
			list.Insert(Math.Clamp(add.Index, 0, list.Count), add.Role.Clone());

		foreach (RoleEdit edit in RoleEdits)
		{
			Role role = list.Find(r => r.ID == edit.After.ID);
			if (role == null) continue;
			role.Name = edit.After.Name;
			role.AutoFillFromLower = edit.After.AutoFillFromLower;
			role.AssignmentPriority = edit.After.AssignmentPriority;
			role.Priorities = new Dictionary<PriorityKey, int>(edit.After.Priorities);
			if (confirmed) role.Color = new MPValue<Color>(edit.After.Color.Displayed);
			else role.Color.Displayed = edit.After.Color.Displayed;
		}

		if (RoleOrder != null)
		{
			var ordered = new List<Role>(list.Count);
			foreach (int id in RoleOrder)
			{
				Role role = list.Find(r => r.ID == id);
				if (role != null && !ordered.Contains(role)) ordered.Add(role);
			}
			// Roles the order does not name keep their relative place after the named ones.
			foreach (Role role in list)
			{
				if (!ordered.Contains(role)) ordered.Add(role);
			}
			list = ordered;
		}

		roles.ClearRoles();
		foreach (Role role in list)
			roles.AddRole(role);

		ApplySources();

		foreach (RoleEdit edit in RoleEdits)
		{
			Role role = roles.GetRoleByID(edit.After.ID);
			if (role != null) CrewSource.RefreshSourceColorsWithRole(_ship, role);
		}
	}

	private void ApplySources()
	{
		var metadata = _ship.Metadata;
		Role defaultRole = _ship.Roles.DefaultRole;

		foreach (SourceRoleChange change in SourceRoleChanges)
		{
			metadata.CrewSourceRoles[new PartSaveData(change.Source)] = change.NewRoleID;
			Part part = _ship.Parts.GetExactPart(change.Source);
			CrewSource source = part != null ? CrewSource.GetOnPart(part) : null;
			if (source != null) source.RoleID = change.NewRoleID;
		}

		// Sources whose role is gone take the default one.
		foreach (CrewSource source in CrewSource.GetAllOnShip(_ship))
		{
			if (_ship.Roles.GetRoleByID(source.RoleID) == null && defaultRole != null)
			{
				source.RoleID = defaultRole.ID;
				metadata.CrewSourceRoles[new PartSaveData(source.Part)] = defaultRole.ID;
			}
		}

		foreach (SourceTargetChange change in SourceTargetRemoves)
		{
			metadata.CrewSourceTargets.Remove(new PartSaveData(change.SourcePart), new PartSaveData(change.TargetPart));
			(CrewSource source, Part target) = Resolve(change);
			if (source != null && target != null && source.IsTargetingPart(target))
				source.RemovePartTarget(target);
		}
		foreach (SourceTargetChange change in SourceTargetAdds)
		{
			var sourceData = new PartSaveData(change.SourcePart);
			var targetData = new PartSaveData(change.TargetPart);
			if (!metadata.CrewSourceTargets.Contains(sourceData, targetData))
				metadata.CrewSourceTargets.Add(sourceData, targetData);
			(CrewSource source, Part target) = Resolve(change);
			if (source != null && target != null && !source.IsTargetingPart(target))
				source.AddPartTarget(target);
		}
	}

	private (CrewSource, Part) Resolve(SourceTargetChange change)
	{
		Part sourcePart = _ship.Parts.GetExactPart(change.SourcePart);
		Part targetPart = _ship.Parts.GetExactPart(change.TargetPart);
		return (sourcePart != null ? CrewSource.GetOnPart(sourcePart) : null, targetPart);
	}
	#endregion

	#region Copies
	/// <summary>
	/// An update that undoes this one once this one has been applied; the caller owns it.
	/// </summary>
	public RoleUpdateInfo Reverse()
	{
		RoleUpdateInfo reverse = Alloc(_ship);
		foreach (RoleAdd add in RolesToAdd)
			reverse.RolesToRemove.Add(new RoleAdd(add.Role.Clone(), add.Index));
		// Removed roles come back at their old places, the lowest first.
		var removed = new List<RoleAdd>(RolesToRemove);
		removed.Sort((a, b) => a.Index.CompareTo(b.Index));
		foreach (RoleAdd remove in removed)
			reverse.RolesToAdd.Add(new RoleAdd(remove.Role.Clone(), remove.Index));
		foreach (RoleEdit edit in RoleEdits)
			reverse.RoleEdits.Add(new RoleEdit(edit.After.Clone(), edit.Before.Clone()));
		if (RoleOrder != null && RoleOrderBefore != null)
		{
			reverse.RoleOrder = new List<int>(RoleOrderBefore);
			reverse.RoleOrderBefore = new List<int>(RoleOrder);
		}
		foreach (SourceRoleChange change in SourceRoleChanges)
			reverse.SourceRoleChanges.Add(new SourceRoleChange(change.Source, change.NewRoleID, change.OldRoleID));
		reverse.SourceTargetAdds.AddRange(SourceTargetRemoves);
		reverse.SourceTargetRemoves.AddRange(SourceTargetAdds);
		return reverse;
	}

	/// <summary>
	/// A separate copy of this update; the caller owns it.
	/// </summary>
	public RoleUpdateInfo Clone()
	{
		RoleUpdateInfo clone = Alloc(_ship);
		foreach (RoleAdd add in RolesToAdd) clone.RolesToAdd.Add(new RoleAdd(add.Role.Clone(), add.Index));
		foreach (RoleAdd remove in RolesToRemove) clone.RolesToRemove.Add(new RoleAdd(remove.Role.Clone(), remove.Index));
		foreach (RoleEdit edit in RoleEdits) clone.RoleEdits.Add(new RoleEdit(edit.Before.Clone(), edit.After.Clone()));
		clone.RoleOrder = RoleOrder != null ? new List<int>(RoleOrder) : null;
		clone.RoleOrderBefore = RoleOrderBefore != null ? new List<int>(RoleOrderBefore) : null;
		clone.SourceRoleChanges.AddRange(SourceRoleChanges);
		clone.SourceTargetAdds.AddRange(SourceTargetAdds);
		clone.SourceTargetRemoves.AddRange(SourceTargetRemoves);
		return clone;
	}

	/// <summary>
	/// Whether <paramref name="other"/> records the same change of the same ship (a local update
	/// and the copy of it that came back over the network).
	/// </summary>
	public bool MatchesUpdates(RoleUpdateInfo other)
	{
		if (other == null || other._ship != _ship) return false;
		if (RolesToAdd.Count != other.RolesToAdd.Count || RolesToRemove.Count != other.RolesToRemove.Count
			|| RoleEdits.Count != other.RoleEdits.Count) return false;
		for (int i = 0; i < RolesToAdd.Count; i++)
		{
			if (RolesToAdd[i].Index != other.RolesToAdd[i].Index || !SameRole(RolesToAdd[i].Role, other.RolesToAdd[i].Role)) return false;
		}
		for (int i = 0; i < RolesToRemove.Count; i++)
		{
			if (RolesToRemove[i].Role.ID != other.RolesToRemove[i].Role.ID) return false;
		}
		for (int i = 0; i < RoleEdits.Count; i++)
		{
			if (!SameRole(RoleEdits[i].After, other.RoleEdits[i].After)) return false;
		}
		if ((RoleOrder == null) != (other.RoleOrder == null)) return false;
		if (RoleOrder != null && !SequenceEqual(RoleOrder, other.RoleOrder)) return false;
		return SequenceEqual(SourceRoleChanges, other.SourceRoleChanges)
			&& SequenceEqual(SourceTargetAdds, other.SourceTargetAdds)
			&& SequenceEqual(SourceTargetRemoves, other.SourceTargetRemoves);
	}
	#endregion

	#region Helpers
	/// <summary>
	/// The roles as they will stand after the changes recorded so far, in their order.
	/// </summary>
	private List<Role> CurrentOrder()
	{
		var result = new List<Role>();
		foreach (int id in EnsureOrder())
		{
			RoleAdd add = RolesToAdd.Find(a => a.Role.ID == id);
			Role role = add != null ? add.Role : _ship.Roles.GetRoleByID(id);
			if (role != null) result.Add(role);
		}
		return result;
	}

	private List<int> EnsureOrder()
	{
		if (RoleOrder == null)
		{
			RoleOrderBefore = new List<int>();
			foreach (Role role in _ship.Roles) RoleOrderBefore.Add(role.ID);
			RoleOrder = new List<int>(RoleOrderBefore);
		}
		return RoleOrder;
	}

	private void InsertRole(Role role, int index)
	{
		List<int> order = EnsureOrder();
		index = Math.Clamp(index, 0, order.Count);
		order.Insert(index, role.ID);
		RolesToAdd.Add(new RoleAdd(role, index));
	}

	/// <summary>
	/// The copy of <paramref name="role"/> that this update gives the ship, made on first use.
	/// </summary>
	private Role Edit(Role role)
	{
		if (role == null) throw new ArgumentNullException(nameof(role));
		RoleAdd add = RolesToAdd.Find(a => a.Role.ID == role.ID);
		if (add != null) return add.Role;
		RoleEdit edit = RoleEdits.Find(e => e.After.ID == role.ID);
		if (edit == null)
		{
			Role current = _ship.Roles.GetRoleByID(role.ID) ?? throw new ArgumentException("The role is not on the ship.", nameof(role));
			edit = new RoleEdit(current.Clone(), current.Clone());
			RoleEdits.Add(edit);
		}
		return edit.After;
	}

	private int NewRoleID(Rand rand)
	{
		var taken = new HashSet<int> { RoleManager.DEFAULT_ROLE_ID };
		foreach (Role role in _ship.Roles) taken.Add(role.ID);
		foreach (RoleAdd add in RolesToAdd) taken.Add(add.Role.ID);
		foreach (RoleAdd remove in RolesToRemove) taken.Add(remove.Role.ID);
		if (rand != null)
		{
			int id;
			do id = rand.Int32(); while (taken.Contains(id));
			return id;
		}
		int next = 0;
		foreach (int id in taken)
		{
			if (id != int.MaxValue && id >= next) next = id + 1;
		}
		return next;
	}

	private bool IsTargetRecorded(SourceTargetChange change)
	{
		return _ship.Metadata.CrewSourceTargets.Contains(new PartSaveData(change.SourcePart), new PartSaveData(change.TargetPart));
	}

	private static bool SameRole(Role a, Role b)
	{
		if (a.ID != b.ID || a.Name != b.Name || !a.Color.Displayed.Equals(b.Color.Displayed)
			|| a.AutoFillFromLower != b.AutoFillFromLower || a.AssignmentPriority != b.AssignmentPriority
			|| a.Priorities.Count != b.Priorities.Count) return false;
		foreach (var (key, value) in a.Priorities)
		{
			if (!b.Priorities.TryGetValue(key, out int other) || other != value) return false;
		}
		return true;
	}

	private static bool SequenceEqual<T>(List<T> a, List<T> b)
	{
		if (a.Count != b.Count) return false;
		var comparer = EqualityComparer<T>.Default;
		for (int i = 0; i < a.Count; i++)
		{
			if (!comparer.Equals(a[i], b[i])) return false;
		}
		return true;
	}
	#endregion

	/// <summary>
	/// The last reference is gone: empty the update and give it back to the pool.
	/// </summary>
	protected override void Destroy()
	{
		Clear();
		_ship = null;
		ObjectPool<RoleUpdateInfo>.Recycle(this);
	}
}
