using System;
using System.Collections.Generic;
using System.Linq;
using Garvetix.Data;
using Garvetix.Game.Multiplayer;
using Garvetix.Resources;
using Garvetix.Ships.Blueprints;
using Halfling.Geometry;
using Halfling.Pooling;
using Halfling.Serialization;

namespace Garvetix.Ships.Parts.Resources;

/// <summary>
/// A change to how a ship handles resources: the type each flex grid tile prefers, which consumers
/// take and which storages supply, and which parts supply which (the supplier links). It is recorded
/// against the ship as it stands, sent as an <c>MPUpdateResourcesInput</c>, applied, and reversed
/// for undo.
/// <para><see cref="ApplyOptimistic"/> changes only the displayed values (the local preview);
/// <see cref="Apply"/> sets the agreed ones and the supplier links.</para>
/// </summary>
[ReflectiveSerialization(Explicit = true)]
internal class ResourcesUpdateInfo : ReferenceCounted
{
	/// <summary>
	/// The preferred type of one tile of a flex grid: the grid's part, its index among the part's
	/// flex grids, and the tile's cell in the grid.
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	internal struct TileTypeChange
	{
		[Serialize] public PartInfo Part;
		[Serialize] public int GridIndex;
		[Serialize] public IntVector2 GridCell;
		[Serialize(Optional = true)] public ID<ResourceRules>? OldType;
		[Serialize(Optional = true)] public ID<ResourceRules>? NewType;
	}

	/// <summary>
	/// A consumer's consumption or a storage's supply switched on or off.
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	internal struct ToggleChange
	{
		[Serialize] public PartInfo Part;
		[Serialize] public ID<PartComponentRules> ComponentID;
		[Serialize] public bool OldValue;
		[Serialize] public bool NewValue;
	}

	[Serialize] private Ship _ship;
	[Serialize] public List<TileTypeChange> TileTypeChanges { get; private set; } = new List<TileTypeChange>();
	[Serialize] public List<ToggleChange> ConsumptionChanges { get; private set; } = new List<ToggleChange>();
	[Serialize] public List<ToggleChange> SupplyChanges { get; private set; } = new List<ToggleChange>();
	/// <summary>
	/// Supplier links added: the supplying part, then the part it supplies.
	/// </summary>
	[Serialize] public List<SupplierTargetChange> SupplierTargetAdds { get; private set; } = new List<SupplierTargetChange>();
	[Serialize] public List<SupplierTargetChange> SupplierTargetRemoves { get; private set; } = new List<SupplierTargetChange>();

	public Ship Ship => _ship;
	public bool HasShip => _ship != null;

	public bool HasModifications =>
		TileTypeChanges.Count > 0 || ConsumptionChanges.Count > 0 || SupplyChanges.Count > 0
		|| SupplierTargetAdds.Count > 0 || SupplierTargetRemoves.Count > 0;

	/// <summary>
	/// Whether the update sets something rather than clearing it: a tile given a type, something
	/// switched on, or a supplier link added (the toolbox plays the set or the clear sound by it).
	/// </summary>
	public bool IsAdditive =>
		SupplierTargetAdds.Count > 0
		|| TileTypeChanges.Exists(c => c.NewType != null)
		|| ConsumptionChanges.Exists(c => c.NewValue)
		|| SupplyChanges.Exists(c => c.NewValue);

	static ResourcesUpdateInfo()
	{
		ObjectPool<ResourcesUpdateInfo>.Allocator = () => new ResourcesUpdateInfo();
		ObjectPool<ResourcesUpdateInfo>.Initializer = (ref ResourcesUpdateInfo rui) => rui._refCount = 1;
	}

	/// <summary>
	/// Also used by the serializer, which fills the fields; a read update belongs to its reader.
	/// </summary>
	private ResourcesUpdateInfo()
	{
		_refCount = 1;
	}

	/// <summary>
	/// An empty update of <paramref name="ship"/>; the caller owns one reference.
	/// </summary>
	public static ResourcesUpdateInfo Alloc(Ship ship)
	{
		if (ship == null) throw new ArgumentNullException(nameof(ship));
		ResourcesUpdateInfo rui = ObjectPool<ResourcesUpdateInfo>.Alloc();
		rui._ship = ship;
		return rui;
	}

	public void Clear()
	{
		TileTypeChanges.Clear();
		ConsumptionChanges.Clear();
		SupplyChanges.Clear();
		SupplierTargetAdds.Clear();
		SupplierTargetRemoves.Clear();
	}

	#region Recording
	/// <summary>
	/// Makes <paramref name="tile"/> prefer <paramref name="type"/>; null lets the neighbouring
	/// suppliers decide.
	/// </summary>
	public void SetTileType(FlexResourceGrid.ResourceTile tile, ID<ResourceRules>? type)
	{
		if (tile == null) throw new ArgumentNullException(nameof(tile));
		Part part = tile.Grid.Part;
		int gridIndex = FlexResourceGrid.GetAllOnPart(part).ToList().IndexOf(tile.Grid);
		var info = new PartInfo(part);
		int i = TileTypeChanges.FindIndex(c => c.Part.Equals(info) && c.GridIndex == gridIndex && c.GridCell.Equals(tile.GridCell));
		ID<ResourceRules>? oldType = i >= 0 ? TileTypeChanges[i].OldType : tile.PreferredResourceType.Displayed;
		if (i >= 0) TileTypeChanges.RemoveAt(i);
		if (oldType == type) return;
		TileTypeChanges.Add(new TileTypeChange { Part = info, GridIndex = gridIndex, GridCell = tile.GridCell, OldType = oldType, NewType = type });
	}

	public void SetResourceConsumptionEnabled(ResourceConsumer consumer, bool enabled)
	{
		if (consumer == null) throw new ArgumentNullException(nameof(consumer));
		Record(ConsumptionChanges, consumer, consumer.IsConsumptionEnabled.Displayed, enabled);
	}

	public void SetResourceSupplyEnabled(BaseResourceStorage storage, bool enabled)
	{
		if (storage == null) throw new ArgumentNullException(nameof(storage));
		Record(SupplyChanges, storage, storage.IsSupplyEnabled.Displayed, enabled);
	}

	/// <summary>
	/// Makes <paramref name="source"/> supply <paramref name="target"/>.
	/// </summary>
	public void AddSupplierTarget(Part source, Part target)
	{
		var change = Change(source, target);
		if (SupplierTargetRemoves.Remove(change)) return;
		if (!IsLinked(change) && !SupplierTargetAdds.Contains(change))
			SupplierTargetAdds.Add(change);
	}

	public void RemoveSupplierTarget(Part source, Part target)
	{
		var change = Change(source, target);
		if (SupplierTargetAdds.Remove(change)) return;
		if (IsLinked(change) && !SupplierTargetRemoves.Contains(change))
			SupplierTargetRemoves.Add(change);
	}

	/// <summary>
	/// Removes every part <paramref name="source"/> supplies.
	/// </summary>
	public void ClearSupplierTargets(Part source)
	{
		if (source == null) throw new ArgumentNullException(nameof(source));
		var sourceInfo = new PartInfo(source);
		SupplierTargetAdds.RemoveAll(c => c.SourcePart.Equals(sourceInfo));
		if (!_ship.Metadata.ResourceSupplierTargets.TryGetValues(new PartSaveData(source), out var targets)) return;
		foreach (PartSaveData target in targets)
		{
			var change = new SupplierTargetChange(sourceInfo, new PartInfo(target, _ship.Rules));
			if (!SupplierTargetRemoves.Contains(change))
				SupplierTargetRemoves.Add(change);
		}
	}
	#endregion

	#region Applying
	public bool CanApply()
	{
		if (_ship == null) return false;
		foreach (TileTypeChange change in TileTypeChanges)
		{
			if (FindTile(change) == null) return false;
		}
		foreach (ToggleChange change in ConsumptionChanges)
		{
			if (FindComponent<ResourceConsumer>(change) == null) return false;
		}
		foreach (ToggleChange change in SupplyChanges)
		{
			if (FindComponent<BaseResourceStorage>(change) == null) return false;
		}
		return true;
	}

	public bool CanApplyOptimistic() => CanApply();

	/// <summary>
	/// Sets the agreed values and the supplier links.
	/// </summary>
	public void Apply()
	{
		if (!CanApply()) throw new InvalidOperationException("The resources update does not fit the ship.");
		foreach (TileTypeChange change in TileTypeChanges)
			FindTile(change).PreferredResourceType = new MPValue<ID<ResourceRules>?>(change.NewType);
		foreach (ToggleChange change in ConsumptionChanges)
			FindComponent<ResourceConsumer>(change).IsConsumptionEnabled = new MPValue<bool>(change.NewValue);
		foreach (ToggleChange change in SupplyChanges)
			FindComponent<BaseResourceStorage>(change).IsSupplyEnabled = new MPValue<bool>(change.NewValue);

		var links = _ship.Metadata.ResourceSupplierTargets;
		foreach (SupplierTargetChange change in SupplierTargetRemoves)
		{
			links.Remove(new PartSaveData(change.SourcePart), new PartSaveData(change.TargetPart));
			(Part source, Part target) = Resolve(change);
			if (source == null || target == null) continue;
			foreach (BaseResourceConsumer consumer in Consumers(target))
			{
				if (consumer.GetSupplierTargets().Contains(source))
					consumer.RemoveSupplierTarget(source);
			}
		}
		foreach (SupplierTargetChange change in SupplierTargetAdds)
		{
			var sourceData = new PartSaveData(change.SourcePart);
			var targetData = new PartSaveData(change.TargetPart);
			if (!links.Contains(sourceData, targetData))
				links.Add(sourceData, targetData);
			(Part source, Part target) = Resolve(change);
			if (source == null || target == null) continue;
			foreach (BaseResourceConsumer consumer in Consumers(target))
			{
				if (source.Rules.CanBeResourceSupplierForType(consumer.ResourceType) && !consumer.GetSupplierTargets().Contains(source))
					consumer.AddSupplierTarget(source);
			}
		}
	}

	/// <summary>
	/// Changes only the displayed values, ahead of the agreed ones; the supplier links wait for
	/// <see cref="Apply"/>.
	/// </summary>
	public void ApplyOptimistic()
	{
		if (!CanApplyOptimistic()) throw new InvalidOperationException("The resources update does not fit the ship.");
		foreach (TileTypeChange change in TileTypeChanges)
		{
			var tile = FindTile(change);
			tile.PreferredResourceType = new MPValue<ID<ResourceRules>?>(change.NewType, tile.PreferredResourceType.Confirmed);
		}
		foreach (ToggleChange change in ConsumptionChanges)
		{
			var consumer = FindComponent<ResourceConsumer>(change);
			consumer.IsConsumptionEnabled = new MPValue<bool>(change.NewValue, consumer.IsConsumptionEnabled.Confirmed);
		}
		foreach (ToggleChange change in SupplyChanges)
		{
			var storage = FindComponent<BaseResourceStorage>(change);
			storage.IsSupplyEnabled = new MPValue<bool>(change.NewValue, storage.IsSupplyEnabled.Confirmed);
		}
	}
	#endregion

	#region Copies
	/// <summary>
	/// An update that undoes this one once this one has been applied; the caller owns it.
	/// </summary>
	public ResourcesUpdateInfo Reverse()
	{
		ResourcesUpdateInfo reverse = Alloc(_ship);
		foreach (TileTypeChange change in TileTypeChanges)
			reverse.TileTypeChanges.Add(new TileTypeChange { Part = change.Part, GridIndex = change.GridIndex, GridCell = change.GridCell, OldType = change.NewType, NewType = change.OldType });
		foreach (ToggleChange change in ConsumptionChanges)
			reverse.ConsumptionChanges.Add(new ToggleChange { Part = change.Part, ComponentID = change.ComponentID, OldValue = change.NewValue, NewValue = change.OldValue });
		foreach (ToggleChange change in SupplyChanges)
			reverse.SupplyChanges.Add(new ToggleChange { Part = change.Part, ComponentID = change.ComponentID, OldValue = change.NewValue, NewValue = change.OldValue });
		reverse.SupplierTargetAdds.AddRange(SupplierTargetRemoves);
		reverse.SupplierTargetRemoves.AddRange(SupplierTargetAdds);
		return reverse;
	}

	/// <summary>
	/// A separate copy of this update; the caller owns it.
	/// </summary>
	public ResourcesUpdateInfo Clone()
	{
		ResourcesUpdateInfo clone = Alloc(_ship);
		clone.TileTypeChanges.AddRange(TileTypeChanges);
		clone.ConsumptionChanges.AddRange(ConsumptionChanges);
		clone.SupplyChanges.AddRange(SupplyChanges);
		clone.SupplierTargetAdds.AddRange(SupplierTargetAdds);
		clone.SupplierTargetRemoves.AddRange(SupplierTargetRemoves);
		return clone;
	}

	/// <summary>
	/// Whether <paramref name="other"/> records the same change of the same ship (a local update
	/// and the copy of it that came back over the network).
	/// </summary>
	public bool MatchesUpdates(ResourcesUpdateInfo other)
	{
		return other != null && other._ship == _ship
			&& TileTypeChanges.SequenceEqual(other.TileTypeChanges)
			&& ConsumptionChanges.SequenceEqual(other.ConsumptionChanges)
			&& SupplyChanges.SequenceEqual(other.SupplyChanges)
			&& SupplierTargetAdds.SequenceEqual(other.SupplierTargetAdds)
			&& SupplierTargetRemoves.SequenceEqual(other.SupplierTargetRemoves);
	}
	#endregion

	#region Helpers
	private static void Record(List<ToggleChange> changes, PartComponent component, bool current, bool value)
	{
		var info = new PartInfo(component.Part);
		ID<PartComponentRules> id = component.Rules.ID;
		int i = changes.FindIndex(c => c.Part.Equals(info) && c.ComponentID == id);
		bool oldValue = i >= 0 ? changes[i].OldValue : current;
		if (i >= 0) changes.RemoveAt(i);
		if (oldValue != value)
			changes.Add(new ToggleChange { Part = info, ComponentID = id, OldValue = oldValue, NewValue = value });
	}

	private static SupplierTargetChange Change(Part source, Part target)
	{
		if (source == null) throw new ArgumentNullException(nameof(source));
		if (target == null) throw new ArgumentNullException(nameof(target));
		return new SupplierTargetChange(new PartInfo(source), new PartInfo(target));
	}

	private bool IsLinked(SupplierTargetChange change)
	{
		return _ship.Metadata.ResourceSupplierTargets.Contains(new PartSaveData(change.SourcePart), new PartSaveData(change.TargetPart));
	}

	private (Part, Part) Resolve(SupplierTargetChange change)
	{
		return (_ship.Parts.GetExactPart(change.SourcePart), _ship.Parts.GetExactPart(change.TargetPart));
	}

	private static IEnumerable<BaseResourceConsumer> Consumers(Part part)
	{
		return part.Components.OfType<BaseResourceConsumer>();
	}

	private FlexResourceGrid.ResourceTile FindTile(TileTypeChange change)
	{
		Part part = _ship.Parts.GetExactPart(change.Part);
		if (part == null) return null;
		FlexResourceGrid grid = FlexResourceGrid.GetAllOnPart(part).ElementAtOrDefault(change.GridIndex);
		return grid?[change.GridCell];
	}

	private T FindComponent<T>(ToggleChange change) where T : class
	{
		Part part = _ship.Parts.GetExactPart(change.Part);
		return part?.GetComponent<T>(change.ComponentID);
	}
	#endregion

	/// <summary>
	/// The last reference is gone: empty the update and give it back to the pool.
	/// </summary>
	protected override void Destroy()
	{
		Clear();
		_ship = null;
		ObjectPool<ResourcesUpdateInfo>.Recycle(this);
	}
}
