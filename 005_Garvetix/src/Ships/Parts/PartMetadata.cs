using System;
using System.Collections.Generic;
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Parts.Crew;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Serialization;

namespace Garvetix.Ships.Parts;

/// <summary>
/// What a ship's metadata holds about one part, taken along when the part is copied, pasted or
/// loaded into another ship: its remembered UI toggle states and colors, the role its crew source
/// gives, and the parts its crew source and ammo supplier target. Targets are kept as part infos in
/// the same frame as the part, so they turn and mirror with it.
/// <para>Sent with an <c>MPUpdateShipInput</c>: <see cref="ApplyPreShipUpdate"/> writes the entries
/// into the ship's metadata before the parts are placed (parts read it when they attach), and
/// <see cref="ApplyPostShipUpdate"/> hands them to parts that already stood.</para>
/// </summary>
[ReflectiveSerialization(Explicit = true)]
internal class PartMetadata
{
	[Serialize] public Dictionary<ID<PartToggleGuiRules>, int> UIToggles = new Dictionary<ID<PartToggleGuiRules>, int>();
	[Serialize] public Dictionary<ID<PartColorGuiRules>, Color> UIColors = new Dictionary<ID<PartColorGuiRules>, Color>();
	/// <summary>
	/// The role ID of the part's crew source; null when none is kept.
	/// </summary>
	[Serialize(Optional = true)] public int? CrewSourceRoleID;
	[Serialize] public List<PartInfo> CrewSourceTargets = new List<PartInfo>();
	[Serialize] public List<PartInfo> AmmoSupplierTargets = new List<PartInfo>();

	public bool HasMetadata =>
		UIToggles.Count > 0 || UIColors.Count > 0 || CrewSourceRoleID.HasValue
		|| CrewSourceTargets.Count > 0 || AmmoSupplierTargets.Count > 0;

	/// <summary>
	/// Reads what <paramref name="ship"/>'s metadata holds about <paramref name="part"/>.
	/// </summary>
	/// <param name="includeTarget">Which target parts are kept; links to the others are left out
	/// (a copy keeps only links inside the copied parts).</param>
	/// <param name="crewAssignments">Whether the crew source's role and targets are kept.</param>
	/// <param name="resourceAssignments">Whether the ammo supplier targets are kept.</param>
	public PartMetadata(Ship ship, BlueprintPart part, Func<BlueprintPart, bool> includeTarget,
		bool crewAssignments = true, bool resourceAssignments = true)
	{
		if (ship == null) throw new ArgumentNullException(nameof(ship));
		if (part == null) throw new ArgumentNullException(nameof(part));
		if (includeTarget == null) throw new ArgumentNullException(nameof(includeTarget));

		ShipMetadata metadata = ship.Metadata;
		var saveData = new PartSaveData(part);

		foreach (var ((psd, toggleID), value) in metadata.PartUIToggleStates)
		{
			if (psd.Equals(saveData)) UIToggles[toggleID] = value;
		}
		foreach (var ((psd, colorID), value) in metadata.PartUIColorValues)
		{
			if (psd.Equals(saveData)) UIColors[colorID] = value;
		}

		if (crewAssignments)
		{
			if (metadata.CrewSourceRoles.TryGetValue(saveData, out int roleID))
				CrewSourceRoleID = roleID;
			if (metadata.CrewSourceTargets.TryGetValues(saveData, out var targets))
				AddTargets(ship, targets, includeTarget, CrewSourceTargets);
		}
		if (resourceAssignments && metadata.AmmoSupplierTargets.TryGetValues(saveData, out var ammoTargets))
		{
			AddTargets(ship, ammoTargets, includeTarget, AmmoSupplierTargets);
		}
	}

	/// <summary>
	/// For the serializer and <see cref="Clone"/>.
	/// </summary>
	private PartMetadata()
	{
	}

	public PartMetadata Clone() => new PartMetadata
	{
		UIToggles = new Dictionary<ID<PartToggleGuiRules>, int>(UIToggles),
		UIColors = new Dictionary<ID<PartColorGuiRules>, Color>(UIColors),
		CrewSourceRoleID = CrewSourceRoleID,
		CrewSourceTargets = new List<PartInfo>(CrewSourceTargets),
		AmmoSupplierTargets = new List<PartInfo>(AmmoSupplierTargets)
	};

	#region Moving with the part
	/// <summary>
	/// The part was turned by <paramref name="rotations"/> quarter turns about the center of
	/// <paramref name="bounds"/>, from <paramref name="oldInfo"/> to <paramref name="newInfo"/>;
	/// the targets turn with it.
	/// </summary>
	public void Rotate(int rotations, PartInfo oldInfo, PartInfo newInfo, ShipRules shipRules, IntRect bounds)
	{
		Transform(CrewSourceTargets, info => RotateAround(info, bounds, rotations));
		Transform(AmmoSupplierTargets, info => RotateAround(info, bounds, rotations));
	}

	/// <summary>
	/// The part was mirrored left to right inside <paramref name="xRange"/>; the targets are too.
	/// </summary>
	public void FlipX(PartInfo oldInfo, PartInfo newInfo, ShipRules shipRules, Halfling.Range<int> xRange)
	{
		Transform(CrewSourceTargets, info => info.MirrorX(xRange));
		Transform(AmmoSupplierTargets, info => info.MirrorX(xRange));
	}

	/// <summary>
	/// The part was mirrored top to bottom inside <paramref name="yRange"/>; the targets are too.
	/// </summary>
	public void FlipY(PartInfo oldInfo, PartInfo newInfo, ShipRules shipRules, Halfling.Range<int> yRange)
	{
		Transform(CrewSourceTargets, info => info.MirrorY(yRange));
		Transform(AmmoSupplierTargets, info => info.MirrorY(yRange));
	}
	#endregion

	#region Applying
	/// <summary>
	/// Writes the entries into <paramref name="ship"/>'s metadata for the part at
	/// <paramref name="saveData"/>, so the part reads them when it attaches. A role the ship does not
	/// have is left out.
	/// </summary>
	public void ApplyPreShipUpdate(Ship ship, PartSaveData saveData)
	{
		if (ship == null) throw new ArgumentNullException(nameof(ship));
		ShipMetadata metadata = ship.Metadata;

		foreach (var (toggleID, value) in UIToggles)
			metadata.PartUIToggleStates[(saveData, toggleID)] = value;
		foreach (var (colorID, value) in UIColors)
			metadata.PartUIColorValues[(saveData, colorID)] = value;

		if (CrewSourceRoleID.HasValue && ship.Roles.GetRoleByID(CrewSourceRoleID.Value) != null)
			metadata.CrewSourceRoles[saveData] = CrewSourceRoleID.Value;

		foreach (PartInfo target in CrewSourceTargets)
		{
			var targetData = new PartSaveData(target);
			if (!metadata.CrewSourceTargets.Contains(saveData, targetData))
				metadata.CrewSourceTargets.Add(saveData, targetData);
		}
		foreach (PartInfo target in AmmoSupplierTargets)
		{
			var targetData = new PartSaveData(target);
			if (!metadata.AmmoSupplierTargets.Contains(saveData, targetData))
				metadata.AmmoSupplierTargets.Add(saveData, targetData);
		}
	}

	/// <summary>
	/// Hands the crew source's role and targets to the part at <paramref name="saveData"/> when it
	/// already stood before the update (a part placed by the update has read them on attaching).
	/// </summary>
	public void ApplyPostShipUpdate(Ship ship, PartSaveData saveData)
	{
		if (ship == null) throw new ArgumentNullException(nameof(ship));
		Part part = ship.Parts.GetExactPart(saveData);
		if (part == null) return;
		CrewSource source = CrewSource.GetOnPart(part);
		if (source == null) return;

		if (CrewSourceRoleID.HasValue && ship.Roles.GetRoleByID(CrewSourceRoleID.Value) != null)
			source.RoleID = CrewSourceRoleID.Value;
		foreach (PartInfo target in CrewSourceTargets)
		{
			Part targetPart = ship.Parts.GetExactPart(target);
			if (targetPart != null && targetPart.Rules.CanBeCrewSourceTarget && !source.IsTargetingPart(targetPart))
				source.AddPartTarget(targetPart);
		}
	}
	#endregion

	private static void AddTargets(Ship ship, IEnumerable<PartSaveData> targets, Func<BlueprintPart, bool> includeTarget, List<PartInfo> into)
	{
		foreach (PartSaveData target in targets)
		{
			BlueprintPart targetPart = ship.BlueprintParts.GetExactPart(target);
			if (targetPart != null && includeTarget(targetPart))
				into.Add(new PartInfo(targetPart));
		}
	}

	private static void Transform(List<PartInfo> infos, Func<PartInfo, PartInfo> transform)
	{
		for (int i = 0; i < infos.Count; i++)
			infos[i] = transform(infos[i]);
	}

	/// <summary>
	/// Turns a part's rect by quarter turns (clockwise, y pointing down) about the center of
	/// <paramref name="bounds"/>; a part that can rotate turns its rotation along.
	/// </summary>
	private static PartInfo RotateAround(PartInfo info, IntRect bounds, int rotations)
	{
		int turns = ((rotations % 4) + 4) % 4;
		if (turns == 0) return info;
		// Doubled coordinates keep half-cell centers exact.
		int cx2 = bounds.X * 2 + bounds.Width;
		int cy2 = bounds.Y * 2 + bounds.Height;
		IntRect rect = info.Rect;
		int x1 = rect.X * 2, y1 = rect.Y * 2, x2 = (rect.X + rect.Width) * 2, y2 = (rect.Y + rect.Height) * 2;
		for (int i = 0; i < turns; i++)
		{
			// (x, y) -> (c.x - (y - c.y), c.y + (x - c.x))
			int nx1 = cx2 - (y1 - cy2), ny1 = cy2 + (x1 - cx2);
			int nx2 = cx2 - (y2 - cy2), ny2 = cy2 + (x2 - cx2);
			x1 = nx1; y1 = ny1; x2 = nx2; y2 = ny2;
		}
		int left = Math.Min(x1, x2) / 2, top = Math.Min(y1, y2) / 2;
		int rotation = info.Rules.IsRotateable ? (info.Rotation + turns) % 4 : info.Rotation;
		// The location keeps the offset to the rect that the part's rules give at the new rotation.
		IntRect probe = info.Rules.GetRect(info.Location, rotation);
		var offset = new IntVector2(left - probe.X, top - probe.Y);
		return new PartInfo(info.Rules, info.Location + offset, rotation);
	}
}
