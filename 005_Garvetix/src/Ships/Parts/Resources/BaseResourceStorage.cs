/*
 * Holds an integer count of one resource type for a ship part, and acts both as a source that crew
 * pick up from and as a sink they deliver to. OnAddedToPart resolves sibling toggles and linked
 * storages and records the storage in a static per-type, per-part index. OnPartAttached adds it to
 * a per-ship supplier list, restores its supply flag from ship metadata and then decides whether
 * to register as a source with Ship.Resources. OnResourcesChanged refreshes the hysteresis toggle,
 * that registration and the ResourcesChanged event together. The sealed lifecycle overrides run
 * their own bookkeeping and call the matching virtual "2" hooks for subclasses.
 */
using Garvetix.Data;
using Garvetix.Crew;
using Garvetix.Game;
using Garvetix.Game.Gui;
using Garvetix.Game.Multiplayer;
using Garvetix.Resources;
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Crew.Jobs;
using Garvetix.Ships.Parts.Logic;
using Garvetix.Ships.Roles;
using Garvetix.Ships.Resources;
using Halfling;
using Halfling.Developer.Editing;
using Halfling.Geometry;
using Halfling.Gui.Quick;
using Halfling.Serialization;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Garvetix.Ships.Parts.Resources;

abstract class BaseResourceStorage : PartComponent, IResourceStorage, ISimpleResourceStorage, IAnticipatedResourceSource, IPartComponentToggle, IPartComponentValue, IResourceSource, IResourceSink, IGameObjectToolTip, ResourceConsumer.IBaseResourceStorageMembers
{
	/// <summary>
	/// Multiplayer flag with a Displayed and a Confirmed value; only Confirmed decides supplying
	/// and source registration. It starts enabled.
	/// </summary>
	private MPValue<bool> p_isSupplyEnabled = new MPValue<bool>(initial: true);

	private IPartComponentToggle _suppliesResourcesToggle;

	private IPartComponentToggle _expectedResourceGenerationToggle;

	/// <summary>
	/// Sibling storages resolved from Rules.AnticipateMoreResourcesFrom, kept so OnRemovedFromPart
	/// removes exactly the sources it added.
	/// </summary>
	private IResourceStorage[] _anticipateMoreResourceFrom;

	/// <summary>
	/// Created on the first AddAnticipatedResourceSource and null until then.
	/// </summary>
	private List<IAnticipatedResourceSource> _anticipatedResourceSources;

	/// <summary>
	/// Whether this storage is currently registered with Ship.Resources; register and unregister
	/// run only when the wanted state differs from it.
	/// </summary>
	private bool _sourcesRegistered;

	private bool p_isToggleOn;

	/// <summary>
	/// Index from resource type to part to storages. The ConditionalWeakTable does not keep a Part
	/// alive. Storages of a stackable type are also listed under ResourceRules.Stackable.
	/// </summary>
	private static readonly ConcurrentDictionary<ID<ResourceRules>, ConditionalWeakTable<Part, List<BaseResourceStorage>>> s_partResourceStorages = new ConcurrentDictionary<ID<ResourceRules>, ConditionalWeakTable<Part, List<BaseResourceStorage>>>();

	/// <summary>
	/// Per-ship list of storages that supply resources or have a UI tile rect, filled on attach and
	/// emptied on detach.
	/// </summary>
	private static readonly ConditionalWeakTable<Ship, List<BaseResourceStorage>> s_shipSuppliers = new ConditionalWeakTable<Ship, List<BaseResourceStorage>>();

	public abstract int Resources
	{
		get;
		set;
	}

	public abstract int MaxResources
	{
		get;
	}

	public abstract void AddResources(int amount);

	public event EventHandler<EventArgs> ResourcesChanged;

	public event EventHandler<EventArgs> ToggleChanged;

	/// <summary>
	/// Subscribing here hooks both events, so a listener hears about changes to the count and to
	/// the capacity.
	/// </summary>
	public event EventHandler<EventArgs> ValueChanged
	{
		add
		{
			this.ResourcesChanged += value;
			this.MaxResourcesChanged += value;
		}
		remove
		{
			this.ResourcesChanged -= value;
			this.MaxResourcesChanged -= value;
		}
	}

	public abstract event EventHandler<EventArgs> MaxResourcesChanged;

	public BaseResourceStorageRules Rules
	{
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		get
		{
			// Reinterprets without a runtime type check; the constructor only accepts
			// BaseResourceStorageRules for the base rules.
			return Unsafe.As<BaseResourceStorageRules>(base.Rules);
		}
	}

	public ID<ResourceRules> ResourceType => Rules.ResourceType;

	public ResourceRules ResourceTypeRules => ResourceType.GetResourceRules();

	public bool HasResources => Resources > 0;

	public int RemainingCapacity => MaxResources - Resources;

	public virtual int AnticipatedResources
	{
		get
		{
			// Current count plus confirmed pending deliveries, plus what each linked source
			// reports for this storage. Example: 3 held, 2 on the way, one linked source reporting
			// 4 gives 9.
			int anticipated = Resources + Ship.Resources.GetAnticipatedDelivery(this, MPValueType.Confirmed);
			if (_anticipatedResourceSources != null)
			{
				for (int i = 0; i < _anticipatedResourceSources.Count; i++)
				{
					anticipated += _anticipatedResourceSources[i].GetAnticipatedResourcesFor(this);
				}
			}
			return anticipated;
		}
	}

	public virtual int ResourcesReadyToUse => Resources;

	[Serialize(Optional = true)]
	public MPValue<bool> IsSupplyEnabled
	{
		get
		{
			return p_isSupplyEnabled;
		}
		set
		{
			// Displayed is always copied, but re-registration runs only when Confirmed actually
			// changes.
			p_isSupplyEnabled.Displayed = value.Displayed;
			if (value.Confirmed != p_isSupplyEnabled.Confirmed)
			{
				p_isSupplyEnabled.Confirmed = value.Confirmed;
				UpdateSourceRegistration();
			}
		}
	}

	[Serialize(Optional = true)]
	public bool IsToggleOn
	{
		get
		{
			return p_isToggleOn;
		}
		// ToggleChanged fires only on a real change, so repeated equal sets stay silent.
		private set
		{
			if (value != p_isToggleOn)
			{
				p_isToggleOn = value;
				this.ToggleChanged?.Invoke(this, EventArgs.Empty);
			}
		}
	}

	/// <summary>
	/// Compares the anticipated count with the threshold that would flip the toggle from its
	/// current state.
	/// </summary>
	public bool IsToggleOnAnticipated => AnticipatedResources >= MinUsefulResources;

	/// <summary>
	/// While off, the toggle needs ToggleOnResources; while on, it turns off at ToggleOffResources
	/// or below, so one more than that keeps it on.
	/// </summary>
	public int MinUsefulResources
	{
		get
		{
			if (!IsToggleOn)
			{
				return Rules.ToggleOnResources;
			}
			return Rules.ToggleOffResources + 1;
		}
	}

	/// <summary>
	/// Lerps the provided range by fill fraction, then adds a per-resource bonus. Example: range
	/// 0..10, 3 of 6 held, 0.5 per resource gives 5 + 1.5 = 6.5. An empty capacity gives a fraction
	/// of 0 instead of dividing by zero.
	/// </summary>
	public float Value => Rules.ProvidedValueRange.Lerp((MaxResources == 0) ? 0f : ((float)Resources / (float)MaxResources)) + (float)Resources * Rules.ProvidedValuePerResource;

	public Rect? UITileRect
	{
		get
		{
			Rect? uiTileRect = Rules.UITileRect;
			// Maps the rule-space rect into ship space using the part's location, rotation and
			// flip; null when the rules define no tile.
			return uiTileRect.HasValue ? new Rect?(base.Part.Rules.GetShipRelativeRect(uiTileRect.Value, base.Part.Location, base.Part.Rotation, base.Part.FlipX)) : null;
		}
	}

	bool IResourceStorage.IsIntermediateStorage => Rules.IsIntermediateStorage;

	bool ISimpleResourceStorage.IsDrainable => Rules.IsDrainable;

	public ResourceConsumer Consumer { get; private set; }

	/// <summary>
	/// Lets ResourceConsumer assign Consumer while the public setter stays private.
	/// </summary>
	ResourceConsumer ResourceConsumer.IBaseResourceStorageMembers.Consumer
	{
		get
		{
			return Consumer;
		}
		set
		{
			Consumer = value;
		}
	}

	protected BaseResourceStorage(BaseResourceStorageRules rules)
		: base(rules)
	{
	}

	public void AddAnticipatedResourceSource(IAnticipatedResourceSource source)
	{
		if (source == null)
		{
			throw new ArgumentNullException("source");
		}
		if (_anticipatedResourceSources == null)
		{
			_anticipatedResourceSources = new List<IAnticipatedResourceSource>();
		}
		_anticipatedResourceSources.Add(source);
		OnAnticipatedResourceSourceAdded(source);
	}

	public void RemoveAnticipatedResourceSource(IAnticipatedResourceSource source)
	{
		if (source == null)
		{
			throw new ArgumentNullException("source");
		}
		// Removes the first equal entry; the removed hook runs whether or not an entry was found.
		_anticipatedResourceSources.Remove(source);
		OnAnticipatedResourceSourceRemoved(source);
	}

	public virtual int GetAnticipatedResourcesFor(IResourceStorage storage)
	{
		// A linked storage contributes its whole anticipated count to every storage that asks.
		return AnticipatedResources;
	}

	public int GetAnticipatedDelta(MPValueType valueType)
	{
		// Net expected change for the chosen value type. Example: 5 incoming and 2 to be picked up
		// gives 3.
		return Ship.Resources.GetAnticipatedDelivery(this, valueType) - Ship.Resources.GetAnticipatedPickUp(this, valueType);
	}

	public override IEnumerable<Job> GetJobs()
	{
		// Jobs are built with this storage in its sink role, against confirmed values.
		return ResourceTransferJob.GetTransferJobsFor((IResourceSink)this, MPValueType.Confirmed);
	}

	public override void DoExpandedDebugGui(QuickGui gui)
	{
		using (gui.InlineLabelLayout($"<white>Resources:</white> {Resources}/{MaxResources} ({ResourceType})"))
		{
			// The debug field writes straight into Resources.
			Resources = gui.Int32EditField(Resources);
		}
		gui.Label($"<white>Anticipated Resources:</white> {AnticipatedResources}");
		PartDebugger.DoExpandableComponentGui(gui, (PartComponent)_expectedResourceGenerationToggle, "ExpectedResourceGenerationToggle");
		PartDebugger.DoExpandableComponentGui(gui, (PartComponent)_suppliesResourcesToggle, "SuppliesResourcesToggle");
	}

	/// <summary>
	/// Per-pickup cap from the rules, falling back to the resource type's MaxPerNugget.
	/// </summary>
	int IResourceSource.MaxPickUp => Rules.MaxResourcesPickUp ?? ResourceTypeRules.MaxPerNugget;

	int IResourceSource.MinPickUp => Rules.MinResourcesPickUp;

	float? IResourceSource.PickUpRate => Rules.PickUpRate;

	bool IResourceSource.SuppliesResources
	{
		get
		{
			// Supplies only when the rules allow it and the confirmed flag is on; a linked toggle
			// must also be on, and no linked toggle counts as on.
			if (Rules.SuppliesResources && IsSupplyEnabled.Confirmed)
			{
				if (_suppliesResourcesToggle != null)
				{
					return _suppliesResourcesToggle.IsToggleOn;
				}
				return true;
			}
			return false;
		}
	}

	bool IResourceSource.IsGeneratingResources
	{
		get
		{
			// Uses the generation toggle's anticipated state, not its current one.
			if (Rules.ExpectedResourceGenerationRate.GetValue(base.Part) > 0f)
			{
				if (_expectedResourceGenerationToggle != null)
				{
					return _expectedResourceGenerationToggle.IsToggleOnAnticipated;
				}
				return true;
			}
			return false;
		}
	}

	float IResourceSource.ExpectedResourceGenerationRate
	{
		get
		{
			float value = Rules.ExpectedResourceGenerationRate.GetValue(base.Part);
			// With no toggle the null-conditional gives null, which is not false, so the rate
			// passes through.
			if (value <= 0f || _expectedResourceGenerationToggle?.IsToggleOnAnticipated == false)
			{
				return 0f;
			}
			return value;
		}
	}

	int IResourceSource.SortPriority => GetSortPriority(externalDelivery: false);

	Vector2 IResourceSource.Center => UITileRect?.Center ?? base.Part.LocalCenter;

	int IResourceSource.GiveResources(CrewSoul crew, float dt, int maxToGive)
	{
		// Moves resources into the crew's carried load, then takes the same amount out of this
		// storage.
		int given = GiveResources(this, crew, dt, maxToGive);
		AddResources(-given);
		return given;
	}

	int IResourceSource.SubtractResources(int amount)
	{
		// Clamps to what is held. Example: asking for 10 with 4 held removes and returns 4.
		amount = Mathx.Min(amount, Resources);
		AddResources(-amount);
		return amount;
	}

	bool IResourceSource.IsWithinSightOfTeam(int team)
	{
		return base.Part.IsWithinSightOfTeam(team);
	}

	Destination IResourceSource.GetPickUpDestination()
	{
		Vector2? pickUpLocation = Rules.PickUpLocation;
		// The rules' pickup point is transformed into part space; with none, the destination names
		// only the part.
		Vector2? loc = ((!pickUpLocation.HasValue) ? null : new Vector2?(base.Part.TransformPointFromRules(pickUpLocation.Value)));
		return new Destination(base.Part, loc);
	}

	Destination IResourceSource.GetCrewSearchOrigin()
	{
		return new Destination(base.Part, null);
	}

	bool IResourceSource.HasTargets(ID<ResourceRules> resourceType)
	{
		return BaseResourceConsumer.DoesSupplierHaveTarget(base.Part, resourceType);
	}

	bool IResourceSource.AllowExternalPickup => Rules.AllowExternalPickupAndDelivery;

	bool IResourceSource.IsValidManualResourceSource
	{
		get
		{
			// Manual pickup needs a simulation, something held and a UI tile.
			if (Sim != null && HasResources)
			{
				return Rules.UITileRect.HasValue;
			}
			return false;
		}
	}

	Vector2? IResourceSource.OverrideExternalPickupLocation => Rules.ExternalPickUpLocation.HasValue ? new Vector2?(base.Part.TransformPointFromRules(Rules.ExternalPickUpLocation.Value)) : null;

	/// <summary>
	/// Falls back to 1 when no consumer is attached.
	/// </summary>
	int IResourceSink.ResupplyThreshold => Consumer?.Rules.ResupplyThreshold ?? 1;

	Vector2 IResourceSink.Center => UITileRect?.Center ?? base.Part.LocalCenter;

	ID<ResourceRules>? IResourceSink.GetManualReceivableResourceType(MPValueType valueType)
	{
		// When the rules name a manual-receive toggle, this type is offered only while that
		// sibling toggle is on; with no toggle named it is always offered.
		ID<PartComponentRules>? allowManualReceiveToggle = Rules.AllowManualReceiveToggle;
		if (allowManualReceiveToggle.HasValue)
		{
			IPartComponentToggle component = base.Part.GetComponent<IPartComponentToggle>(allowManualReceiveToggle.Value);
			if (!component.IsToggleOn)
			{
				return null;
			}
		}
		return ResourceType;
	}

	int IResourceSink.GetRemainingCapacity(ID<ResourceRules> resourceType, bool allowPreferredTypeMismatch)
	{
		// Other resource types get no room at all.
		if (ResourceType == resourceType)
		{
			return MaxResources - Resources;
		}
		return 0;
	}

	Destination IResourceSink.GetDeliveryDestination(CrewSoul crew, Destination? pickupDest)
	{
		Vector2? deliveryLocation = Rules.DeliveryLocation;
		Vector2? loc = ((!deliveryLocation.HasValue) ? null : new Vector2?(base.Part.TransformPointFromRules(deliveryLocation.Value)));
		return new Destination(base.Part, loc);
	}

	int? IResourceSink.GetBaseRolePriority(Role role, ID<ResourceRules> resourceType)
	{
		// Without a consumer the base role priority is 0.
		if (Consumer != null)
		{
			return Consumer.GetBaseRolePriority(role, resourceType);
		}
		return 0;
	}

	int IResourceSink.GetSortPriority(bool externalDelivery, MPValueType valueType)
	{
		return GetSortPriority(externalDelivery);
	}

	int IResourceSink.ReceiveResources(ID<ResourceRules> resourceType, int amount, bool sticky, bool playSound)
	{
		// Accepts at most the free room. Example: room 3, amount 5 receives 3. The sound plays
		// only when something was received.
		int room = MaxResources - Resources;
		if (room > 0 && amount > 0)
		{
			int received = Mathx.Min(room, amount);
			Resources += received;
			if (playSound && received > 0)
			{
				PlayOneShotMediaEffects(Rules.ReceiveResourceMediaEffects);
			}
			return received;
		}
		return 0;
	}

	bool IResourceSink.IsTargeted()
	{
		return Consumer?.HasTarget(ResourceType) ?? false;
	}

	bool IResourceSink.IsTargetedBy(IResourceSource source)
	{
		// False without a consumer or when the source has no part.
		if (Consumer == null)
		{
			return false;
		}
		Part part = source.Part;
		if (part != null)
		{
			return Consumer?.IsTargetingSupplier(part) ?? false;
		}
		return false;
	}

	bool IResourceSink.IsReverseTargeting(IResourceSource source)
	{
		Part part = source.Part;
		if (part != null)
		{
			return BaseResourceConsumer.IsSupplierTargetingPart(base.Part, part);
		}
		return false;
	}

	IEnumerable<Part> IResourceSink.GetTargeters()
	{
		return (Consumer?.GetSupplierTargets()) ?? Enumerable.Empty<Part>();
	}

	bool IResourceSink.AllowExternalDelivery => Rules.AllowExternalPickupAndDelivery;

	bool IResourceSink.AllowNonContiguousCrewSearch => Consumer?.Rules.AllowNonContiguousCrewSearch ?? false;

	bool IResourceSink.OverrideExclusiveCrewAssignment => Consumer?.Rules.OverrideExclusiveCrewAssignment ?? false;

	Vector2? IResourceSink.OverrideExternalDeliveryLocation => Rules.ExternalDeliveryLocation.HasValue ? new Vector2?(base.Part.TransformPointFromRules(Rules.ExternalDeliveryLocation.Value)) : null;

	protected sealed override void OnAddedToPart(Part part)
	{
		// The supply toggle is resolved and watched only for storages whose rules let them supply.
		if (Rules.SuppliesResources && Rules.SuppliesResourcesToggle.HasValue)
		{
			_suppliesResourcesToggle = part.GetComponent<IPartComponentToggle>(Rules.SuppliesResourcesToggle.Value);
			_suppliesResourcesToggle.ToggleChanged += OnSuppliesResourcesToggleChanged;
		}
		if (Rules.ExpectedResourceGenerationToggle.HasValue)
		{
			_expectedResourceGenerationToggle = part.GetComponent<IPartComponentToggle>(Rules.ExpectedResourceGenerationToggle.Value);
		}
		// Each named sibling storage becomes an anticipated source, so its count feeds
		// AnticipatedResources.
		if (Rules.AnticipateMoreResourcesFrom != null)
		{
			_anticipateMoreResourceFrom = new IResourceStorage[Rules.AnticipateMoreResourcesFrom.Length];
			for (int i = 0; i < Rules.AnticipateMoreResourcesFrom.Length; i++)
			{
				_anticipateMoreResourceFrom[i] = part.GetComponent<IResourceStorage>(Rules.AnticipateMoreResourcesFrom[i]);
				AddAnticipatedResourceSource(_anticipateMoreResourceFrom[i]);
			}
		}
		// Indexed under its own type and, if stackable, under Stackable as well; removal mirrors
		// this.
		AddToAllList(ResourceType);
		if (ResourceTypeRules.IsStackable)
		{
			AddToAllList(ResourceRules.Stackable);
		}
		OnAddedToPart2(part);

		void AddToAllList(ID<ResourceRules> type)
		{
			// GetOrAdd creates the per-type table on first use; GetValue creates the per-part
			// list.
			List<BaseResourceStorage> storages = s_partResourceStorages.GetOrAdd(type, (ID<ResourceRules> _) => new ConditionalWeakTable<Part, List<BaseResourceStorage>>()).GetValue(part, (Part _) => new List<BaseResourceStorage>());
			storages.Add(this);
		}
	}

	protected virtual void OnAddedToPart2(Part part)
	{
	}

	protected sealed override void OnRemovedFromPart(Part part)
	{
		// Throws if an entry is missing, so an add and a removal that don't pair up surface at
		// once.
		RemoveFromAllList(ResourceType);
		if (ResourceTypeRules.IsStackable)
		{
			RemoveFromAllList(ResourceRules.Stackable);
		}
		if (_suppliesResourcesToggle != null)
		{
			// Unsubscribing stops the toggle from calling back into a removed component.
			_suppliesResourcesToggle.ToggleChanged -= OnSuppliesResourcesToggleChanged;
			_suppliesResourcesToggle = null;
		}
		_expectedResourceGenerationToggle = null;
		if (_anticipateMoreResourceFrom != null)
		{
			for (int i = 0; i < _anticipateMoreResourceFrom.Length; i++)
			{
				RemoveAnticipatedResourceSource(_anticipateMoreResourceFrom[i]);
			}
			_anticipateMoreResourceFrom = null;
		}
		OnRemovedFromPart2(part);

		void RemoveFromAllList(ID<ResourceRules> type)
		{
			if (!s_partResourceStorages.TryGetValue(type, out var storagesByPart) || !storagesByPart.TryGetValue(part, out var storages) || !storages.Remove(this))
			{
				throw new InvalidOperationException("Was not associated with part.");
			}
		}
	}

	protected virtual void OnRemovedFromPart2(Part part)
	{
	}

	protected sealed override void OnPartAttached()
	{
		// The same condition guards removal in OnPartDetaching, so the list stays balanced.
		if (Rules.SuppliesResources || Rules.UITileRect.HasValue)
		{
			s_shipSuppliers.GetValue(Ship, (Ship _) => new List<BaseResourceStorage>()).Add(this);
			if (Rules.HasSupplyToggle && Rules.SuppliesResources)
			{
				(PartSaveData, ID<PartComponentRules>) key = (new PartSaveData(base.Part), Rules.ID);
				if (Ship.Metadata.ResourceSupplyToggles.TryGetValue(key, out var supplyEnabled))
				{
					IsSupplyEnabled = new MPValue<bool>(supplyEnabled);
				}
				else
				{
					Ship.Metadata.ResourceSupplyToggles[key] = IsSupplyEnabled.Confirmed;
				}
			}
		}
		OnPartAttached2();
		// Registration runs after the subclass hook, once Ship is available.
		UpdateSourceRegistration();
	}

	protected virtual void OnPartAttached2()
	{
	}

	protected sealed override void OnPartDetaching()
	{
		// Unregisters before the subclass hook and before leaving the supplier list, while Ship is
		// still set.
		UnregisterSources();
		OnPartDetaching2();
		if ((Rules.SuppliesResources || Rules.UITileRect.HasValue) && (!s_shipSuppliers.TryGetValue(Ship, out var suppliers) || !suppliers.Remove(this)))
		{
			throw new Exception("Was not associated with our ship.");
		}
	}

	protected virtual void OnPartDetaching2()
	{
	}

	private void OnSuppliesResourcesToggleChanged(object sender, EventArgs e)
	{
		UpdateSourceRegistration();
	}

	protected void OnResourcesChanged()
	{
		int resources = Resources;
		// Hysteresis. Example: ToggleOnResources 5, ToggleOffResources 2: rising from 0 it turns
		// on at 5, falling it turns off at 2, and 3 or 4 keep the current state.
		if (IsToggleOn && resources <= Rules.ToggleOffResources)
		{
			IsToggleOn = false;
		}
		else if (!IsToggleOn && resources >= Rules.ToggleOnResources)
		{
			IsToggleOn = true;
		}
		// HasResources may have changed, so registration is rechecked before listeners hear of the
		// change.
		UpdateSourceRegistration();
		this.ResourcesChanged?.Invoke(this, EventArgs.Empty);
	}

	protected virtual void OnAnticipatedResourceSourceAdded(IAnticipatedResourceSource source)
	{
	}

	protected virtual void OnAnticipatedResourceSourceRemoved(IAnticipatedResourceSource source)
	{
	}

	protected IReadOnlyList<IAnticipatedResourceSource> GetAnticipatedResourceSources()
	{
		// Null when no source has ever been added.
		return _anticipatedResourceSources;
	}

	private void UpdateSourceRegistration()
	{
		bool shouldRegister;
		// Registration needs a ship, supply allowed and confirmed enabled, and any supply toggle
		// on; then it also needs something held or a non-default generation rate.
		if (Ship != null && Rules.SuppliesResources && IsSupplyEnabled.Confirmed && (_suppliesResourcesToggle?.IsToggleOn ?? true))
		{
			shouldRegister = HasResources || !Rules.ExpectedResourceGenerationRate.IsDefault;
		}
		else
		{
			shouldRegister = false;
		}
		if (shouldRegister != _sourcesRegistered)
		{
			if (shouldRegister)
			{
				RegisterSourcesImpl();
				_sourcesRegistered = true;
			}
			else
			{
				UnregisterSourcesImpl();
				_sourcesRegistered = false;
			}
		}
	}

	private void UnregisterSources()
	{
		// Only unregisters if registered, so repeated calls are harmless.
		if (_sourcesRegistered)
		{
			UnregisterSourcesImpl();
			_sourcesRegistered = false;
		}
	}

	protected bool SourcesRegistered()
	{
		return _sourcesRegistered;
	}

	protected virtual void RegisterSourcesImpl()
	{
		Ship.Resources.RegisterSource(this);
	}

	protected virtual void UnregisterSourcesImpl()
	{
		Ship.Resources.UnregisterSource(this);
	}

	protected int GiveResources(IResourceSource source, CrewSoul crew, float dt, int maxToGive)
	{
		if (crew == null)
		{
			throw new ArgumentNullException("crew");
		}
		if (source.HasResources)
		{
			// Example: 2 carried, cap 5, source 10, maxToGive 4 gives room 3 and toGive 3. With
			// nothing carried and InitPickUp 4, toGive is exactly 4 if at least 4 could be given,
			// else 0. Otherwise it is also capped by ceil(rate × dt), e.g. 2.5 × 0.5 rounds up to
			// 2.
			int carried = crew.CarriedResource.QuantityOfType(source.ResourceType);
			int maxCarried = Rules.MaxResourcesPickUp ?? source.ResourceTypeRules.MaxPerNugget;
			int room = maxCarried - carried;
			int toGive = Mathx.Min(room, Mathx.Min(source.Resources, maxToGive));
			if (carried == 0 && Rules.InitPickUp.HasValue)
			{
				int initPickUp = Rules.InitPickUp.Value;
				toGive = ((!(toGive >= initPickUp)) ? 0 : initPickUp);
			}
			else
			{
				toGive = Mathx.Min(toGive, Rules.PickUpRate.HasValue ? ((int)Mathx.Ceiling(Rules.PickUpRate.Value * dt)) : int.MaxValue);
			}
			crew.CarriedResource = crew.CarriedResource.AddOrReplace(toGive, source.ResourceType);
			return toGive;
		}
		return 0;
	}

	private int GetSortPriority(bool externalDelivery)
	{
		// Intermediate storage 3, storage with a consumer 4, a type under a ship resource limit
		// -1, anything else 1; external delivery adds 10 where allowed, so a consumer storage
		// gives 14.
		int priority;
		if (Rules.IsIntermediateStorage)
		{
			priority = 3;
		}
		else if (Consumer != null)
		{
			priority = 4;
		}
		else if (Ship?.Metadata.HasResourceLimit(ResourceType, MPValueType.Confirmed) ?? false)
		{
			priority = -1;
		}
		else
		{
			priority = 1;
		}
		if (externalDelivery && Rules.AllowExternalPickupAndDelivery)
		{
			priority += 10;
		}
		return priority;
	}

	public static IEnumerable<BaseResourceStorage> GetAllOfTypeOnPart(ID<ResourceRules> resourceType, Part part)
	{
		if (part == null)
		{
			throw new ArgumentNullException("part");
		}
		// Returns the live index list, not a copy.
		if (s_partResourceStorages.TryGetValue(resourceType, out var storagesByPart) && storagesByPart.TryGetValue(part, out var storages))
		{
			return storages;
		}
		return Enumerable.Empty<BaseResourceStorage>();
	}

	public static IEnumerable<ISimpleResourceStorage> GetAllSimpleStoragesOfTypeOnPart(ID<ResourceRules> resourceType, Part part)
	{
		if (part == null)
		{
			throw new ArgumentNullException("part");
		}
		// As an iterator, the null check runs on the first enumeration step, not at the call.
		foreach (BaseResourceStorage storage in GetAllOfTypeOnPart(resourceType, part))
		{
			yield return storage;
		}
		foreach (FlexResourceGrid grid in FlexResourceGrid.GetAllOnPart(part))
		{
			for (int y = 0; y < grid.GridHeight; y++)
			{
				for (int x = 0; x < grid.GridWidth; x++)
				{
					FlexResourceGrid.ResourceTile resourceTile = grid[x, y];
					// Grid tiles match on exact type; a query for Stackable also takes empty tiles
					// and tiles of stackable types.
					if (resourceTile.ResourceType == resourceType || (resourceType == ResourceRules.Stackable && (!resourceTile.ResourceType.HasValue || resourceTile.ResourceTypeRules.IsStackable)))
					{
						yield return resourceTile;
					}
				}
			}
		}
	}

	public static IEnumerable<BaseResourceStorage> GetAllSuppliersOnShip(Ship ship)
	{
		if (ship == null)
		{
			throw new ArgumentNullException("ship");
		}
		// Returns the live per-ship list.
		if (s_shipSuppliers.TryGetValue(ship, out var suppliers))
		{
			return suppliers;
		}
		return Enumerable.Empty<BaseResourceStorage>();
	}

	Halfling.Gui.Components.Text.ITextProvider IGameObjectToolTip.ToolTipText
	{
		get
		{
			// Plural for any count except exactly 1, including 0, falling back to NameKey when no
			// plural is defined.
			if (Resources != 1)
			{
				return ResourceTypeRules.PluralNameKey ?? ResourceTypeRules.NameKey;
			}
			return ResourceTypeRules.NameKey;
		}
	}

	RotRect IGameObjectToolTip.WorldRect
	{
		get
		{
			Rect? uITileRect = UITileRect;
			// Requires a UI tile rect; Value throws InvalidOperationException when it is null.
			return (RotRect)Ship.TransformShapeToWorld(uITileRect.Value);
		}
	}

	bool IGameObjectToolTip.IsValid => Game != null;
}
