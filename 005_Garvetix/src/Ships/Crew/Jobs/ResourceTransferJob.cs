/*
 * Runs a crew job that carries one resource type from an optional source to a sink, and keeps
 * counts of what is requested, what assigned crew hold, what is in route to the sink and what is
 * expected to be picked up and delivered. Every change to those counts is sent as a delta to the
 * ship's resource manager through IResourceManagerMembers: OnAddedToSim adds the job's whole
 * share, OnRemovingFromSim takes it back out, and OnUpdatedCrew moves it when the source or sink
 * ship changes. A crew member is assigned, walks to the source (GetDestination), loads in
 * PickupResources on arrival, joins the headed-to-sink set and unloads in DeliverResources. Static
 * weak tables index live jobs by ship, source and sink between OnAddedToShip and
 * OnRemovingFromShip. For trade jobs, player money moves when the confirmed request changes, on
 * delivery and on cancel.
 */
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using Garvetix.Crew;
using Garvetix.Data;
using Garvetix.Resources;
using Garvetix.Ships.Commands;
using Garvetix.Ships.Parts.Crew;
using Garvetix.Ships.Resources;
using Halfling;
using Halfling.Geometry;
using Halfling.Pooling;
using Halfling.Serialization.Generic;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Localization;
using Garvetix.Ships.Roles;
using Halfling.Serialization;
using Garvetix.Simulation;
using System.Runtime.CompilerServices;
using Garvetix.Ships.Parts;

namespace Garvetix.Ships.Crew.Jobs;

[SerialBaseType(Explicit = true, ValueFieldName = "")]
[SerialDerivedType]
internal class ResourceTransferJob : Job, IGenericSerializable, ResourceManager.IResourceTransferJobMembers
{
	/// <summary>
	/// Manager-side hooks the job calls with signed deltas. Each call passes the ship whose totals
	/// the delta belongs to (_sinkShip or _sourceShip), so that a later call with the opposite sign
	/// under the same ship undoes it exactly.
	/// </summary>
	public interface IResourceManagerMembers
	{
		void UpdateAnticipatedDelivery(IResourceSink sink, ID<ResourceRules> resourceType, int delta, bool isManual, Ship? sinkShip);

		void UpdateRequestedDelivery(IResourceSink sink, ID<ResourceRules> resourceType, MPValue<int> delta, bool isManual, Ship? sinkShip);

		void UpdateAnticipatedPickUp(IResourceSource source, ID<ResourceRules> resourceType, int delta, bool isManual, Ship? sourceShip);

		void UpdateRequestedPickUp(IResourceSource source, ID<ResourceRules> resourceType, MPValue<int> delta, bool isManual, Ship? sourceShip);

		void AddOrUpdateWaitingCrew(IResourceSource source, CrewSoul c, int priority);

		void RemoveWaitingCrew(IResourceSource source, CrewSoul c);

		bool CanGiveResourcesToWaitingCrew(IResourceSource source, int priority, int maxPickUp);
	}

	/// <summary>
	/// Used as the component half of a PriorityKey in GetBaseRolePriority, so role priorities can
	/// rank nugget collection as though it were a part component.
	/// </summary>
	public static readonly ID<PartComponentRules> FakeCollectJobComponentID = new ID<PartComponentRules>("ResourceTransferJob.Collect");

	public static readonly ID<PartComponentRules> FakeEjectJobComponentID = new ID<PartComponentRules>("ResourceTransferJob.Eject");

	/// <summary>
	/// Weak tables index live jobs by ship, source and sink without keeping those keys alive. Each
	/// list is locked while jobs are added or removed in OnAddedToShip and OnRemovingFromShip.
	/// </summary>
	private static readonly ConditionalWeakTable<Ship, List<ResourceTransferJob>> s_shipTransferJobs = new ConditionalWeakTable<Ship, List<ResourceTransferJob>>();

	private static readonly ConditionalWeakTable<IResourceSource, List<ResourceTransferJob>> s_sourceTransferJobs = new ConditionalWeakTable<IResourceSource, List<ResourceTransferJob>>();

	private static readonly ConditionalWeakTable<IResourceSink, List<ResourceTransferJob>> s_sinkTransferJobs = new ConditionalWeakTable<IResourceSink, List<ResourceTransferJob>>();

	/// <summary>
	/// Filled only in the constructor from the initial source and sink ships, so the same ships are
	/// registered and unregistered in s_shipTransferJobs even if the source or sink later moves to
	/// another ship.
	/// </summary>
	private readonly HashSet<Ship> _associatedShips = new HashSet<Ship>();

	/// <summary>
	/// Crew carrying this job's resource on the way to the sink. Membership decides their
	/// destination and job name, and their cargo counts toward ResourcesInRoute.
	/// </summary>
	private readonly HashSet<CrewSoul> _headedToSink = new HashSet<CrewSoul>();

	/// <summary>
	/// Crew parked at a generating source until it has enough for them; each one is also registered
	/// in the manager's waiting queue with its priority.
	/// </summary>
	private readonly HashSet<CrewSoul> _waitingAtSource = new HashSet<CrewSoul>();

	/// <summary>
	/// The ships that the manager totals were last reported under. OnUpdatedCrew compares them with
	/// the current ships to move the job's share.
	/// </summary>
	private Ship? _sourceShip;

	private Ship? _sinkShip;

	/// <summary>
	/// Displayed is the local value and Confirmed is the agreed value; most counters and all money
	/// moves use Confirmed.
	/// </summary>
	private MPValue<int> p_resourcesRequested;

	/// <summary>
	/// Sum of this resource carried by assigned crew, both those still at the source and those
	/// delivering.
	/// </summary>
	private int p_resourceInHand;

	/// <summary>
	/// The part of ResourcesInHand carried by crew in _headedToSink.
	/// </summary>
	private int p_resourcesInRoute;

	/// <summary>
	/// Set only by RefreshAnticipated: AnticipatedPickUp plus ResourcesInHand.
	/// </summary>
	private int p_anticipatedDelivery;

	private int p_anticipatedPickUp;

	/// <summary>
	/// Sort priorities of sinks that are not storages. A repair takes its resources at the level a
	/// construction does, 14: as high as any storage ranks for an external delivery.
	/// </summary>
	public enum SortKey
	{
		RepairJobs = 14,
	}

	/// <summary>
	/// Null for automatic jobs; any value makes the job manual (IsManual).
	/// </summary>
	public CommandID? ManualID { get; private set; }

	/// <summary>
	/// Explicit implementation so ResourceManager can set ManualID even though the public setter is
	/// private.
	/// </summary>
	CommandID? ResourceManager.IResourceTransferJobMembers.ManualID
	{
		get
		{
			return ManualID;
		}
		set
		{
			ManualID = value;
		}
	}

	public IResourceSource? Source { get; }

	public IResourceSink Sink { get; }

	/// <summary>
	/// The job belongs to the sink's part, not the source's.
	/// </summary>
	public override Part Part => Sink.Part;

	public Halfling.Timing.Time PlayerTimeIssued { get; set; } = Halfling.Timing.Time.MinValue;

	public MPValue<int> ResourcesRequested
	{
		get
		{
			return p_resourcesRequested;
		}
		set
		{
			// Both parts are clamped at zero before the delta is taken. Example: Confirmed 2 set
			// to -3 stores 0, and the delta is -2.
			value.Displayed = Mathx.Max(value.Displayed, 0);
			value.Confirmed = Mathx.Max(value.Confirmed, 0);
			MPValue<int> delta = new MPValue<int>(value.Displayed - p_resourcesRequested.Displayed, value.Confirmed - p_resourcesRequested.Confirmed);
			// An unchanged value makes no manager calls and moves no money.
			if (delta == default(MPValue<int>))
			{
				return;
			}
			// The old request is kept so the pickup delta can compare the old and new request
			// against the same in-hand count.
			MPValue<int> previousRequest = p_resourcesRequested;
			p_resourcesRequested = value;
			// Manager totals are updated only once the job is in a sim; the share held before that
			// is added in one step by UpdateDeltas(1) in OnAddedToSim.
			if (base.Sim != null)
			{
				IResourceManagerMembers? resources = Ship?.Resources;
				if (resources != null)
				{
					resources.UpdateRequestedDelivery(Sink, ResourceType, delta, IsManual, _sinkShip);
				}
				IResourceSource? source = Source;
				if (source != null)
				{
					// Pickup need is the request minus what crew already hold, floored at zero.
					// Example: request 10 to 6 with 4 in hand gives pickup 6 to 2, a delta of -4.
					MPValue<int> oldPickUp = CalculatePickUp(previousRequest, ResourcesInHand);
					MPValue<int> newPickUp = CalculatePickUp(p_resourcesRequested, ResourcesInHand);
					MPValue<int> pickUpDelta = new MPValue<int>(newPickUp.Displayed - oldPickUp.Displayed, newPickUp.Confirmed - oldPickUp.Confirmed);
					IResourceManagerMembers? pickUpResources = Ship?.Resources;
					if (pickUpResources != null)
					{
						pickUpResources.UpdateRequestedPickUp(source, ResourceType, pickUpDelta, IsManual, _sourceShip);
					}
				}
			}
			// Only confirmed changes refresh the anticipated counts and move money; a
			// displayed-only change stays local.
			if (delta.Confirmed != 0)
			{
				RefreshAnticipated();
				GameRoot? game = base.Game;
				if (game == null)
				{
					return;
				}
				TradeType tradeType = TradeType;
				switch (tradeType)
				{
				// Purchases are paid up front as the confirmed request grows and refunded as it
				// shrinks; the sign follows delta.Confirmed.
				case TradeType.Buy:
				{
					PlayerState playerState = game.GetPlayerState(Ship.Metadata.PlayerIndex, createIfNone: true);
					playerState.AddMoney(-delta.Confirmed * PricePerResource);
					break;
				}
				case TradeType.Sell:
				{
					PlayerState playerState = game.GetPlayerState(Ship.Metadata.PlayerIndex, createIfNone: true);
					// A sale credits anticipated money only; DeliverResources pays the actual
					// money per delivered unit.
					playerState.AnticipatedMoneyDelta += delta.Confirmed * PricePerResource;
					break;
				}
				case TradeType.SellBack:
				{
					PlayerState playerState = game.GetPlayerState(Ship.Metadata.PlayerIndex, createIfNone: true);
					playerState.AnticipatedMoneyDelta += delta.Confirmed * PricePerResource;
					break;
				}
				}
			}
		}
	}

	public int ResourcesInHand
	{
		get
		{
			return p_resourceInHand;
		}
		private set
		{
			// An unchanged value skips the pickup update below.
			if (value == p_resourceInHand)
			{
				return;
			}
			int previousInHand = p_resourceInHand;
			p_resourceInHand = value;
			IResourceSource source = Source;
			if (source != null)
			{
				// Pickup need depends on in-hand, so it is recomputed. Example: request 10, in
				// hand 3 to 5 gives pickup 7 to 5, a delta of -2.
				MPValue<int> oldPickUp = CalculatePickUp(ResourcesRequested, previousInHand);
				MPValue<int> newPickUp = CalculatePickUp(ResourcesRequested, value);
				MPValue<int> pickUpDelta = new MPValue<int>(newPickUp.Displayed - oldPickUp.Displayed, newPickUp.Confirmed - oldPickUp.Confirmed);
				if (base.Sim != null)
				{
					IResourceManagerMembers? resources = Ship?.Resources;
					if (resources != null)
					{
						resources.UpdateRequestedPickUp(source, ResourceType, pickUpDelta, IsManual, _sourceShip);
					}
				}
			}
		}
	}

	public int ResourcesInRoute
	{
		get
		{
			return p_resourcesInRoute;
		}
		private set
		{
			p_resourcesInRoute = value;
		}
	}

	public override int DesiredCrew
	{
		get
		{
			// A sink that cannot receive wants no crew, not even those already carrying to it.
			if (!Sink.CanReceive)
			{
				return 0;
			}
			if (IsSourceValid())
			{
				// Outstanding amount: the confirmed request not yet in route, passed through
				// MultipleCeiling with the source's MinPickUp (1 when there is no source), less
				// what crew hold but are not yet delivering.
				int outstanding = Mathx.MultipleCeiling(ResourcesRequested.Confirmed - ResourcesInRoute, Source?.MinPickUp ?? 1) - (ResourcesInHand - ResourcesInRoute);
				IResourceSource source = Source;
				// A finite source caps the need at its real stock: stock minus every job's
				// confirmed anticipated pickup, adding back this job's own anticipated share.
				if (source != null && !source.IsGeneratingResources)
				{
					int available = Source.Resources - Ship.Resources.GetAnticipatedPickUp(Source, MPValueType.Confirmed) + AnticipatedPickUp;
					// Manual jobs count their whole confirmed request as claimable rather than
					// just their anticipated pickup. Example: stock 20, total anticipated 12
					// including this job's 5, request 8 gives 20-12+5, then +8-5, so 16.
					if (IsManual)
					{
						available += ResourcesRequested.Confirmed;
						available -= AnticipatedPickUp;
					}
					outstanding = Mathx.Min(outstanding, available);
				}
				int maxPickUp = Source?.MaxPickUp ?? 0;
				// Integer ceiling of outstanding / MaxPickUp, clamped at zero. Example: outstanding 9,
				// MaxPickUp 4 gives 3 crew. A source with MaxPickUp 0 would divide by zero here.
				int pickUpCrew = Mathx.Max((outstanding + maxPickUp - 1) / maxPickUp, 0);
				// Each crew member already delivering counts as one more wanted crew member on top
				// of the pickup crew.
				return _headedToSink.Count + pickUpCrew;
			}
			return _headedToSink.Count;
		}
	}

	/// <summary>
	/// Crew assignments are fixed when the source is itself a crew member handing over what it
	/// carries.
	/// </summary>
	public override bool StaticCrewAssignments => Source is CrewSoul;

	[MemberNotNullWhen(true, "ManualID")]
	public bool IsManual => ManualID.HasValue;

	public bool IsSticky { get; set; }

	public TradeType TradeType { get; }

	public int PricePerResource { get; }

	public MPValue<bool> AutoCancel { get; set; }

	public ID<ResourceRules> ResourceType { get; }

	public ResourceRules ResourceTypeRules => ResourceType.GetResourceRules();

	public int AnticipatedDelivery
	{
		get
		{
			return p_anticipatedDelivery;
		}
		private set
		{
			int delta = value - p_anticipatedDelivery;
			p_anticipatedDelivery = value;
			if (delta != 0 && base.Sim != null)
			{
				IResourceManagerMembers? resources = Ship?.Resources;
				if (resources != null)
				{
					resources.UpdateAnticipatedDelivery(Sink, ResourceType, delta, IsManual, _sinkShip);
				}
			}
		}
	}

	public int AnticipatedPickUp
	{
		get
		{
			return p_anticipatedPickUp;
		}
		private set
		{
			int delta = value - p_anticipatedPickUp;
			p_anticipatedPickUp = value;
			if (delta != 0 && Source != null && base.Sim != null)
			{
				IResourceManagerMembers? resources = Ship?.Resources;
				if (resources != null)
				{
					resources.UpdateAnticipatedPickUp(Source, ResourceType, delta, IsManual, _sourceShip);
				}
			}
		}
	}

	/// <summary>
	/// Decides whether crew may be searched for beyond parts connected to the sink, and whether
	/// they must use an airlock.
	/// </summary>
	public override NonContiguousCrewSearchMode AllowNonContiguousCrewSearch
	{
		get
		{
			if (Source == null)
			{
				return NonContiguousCrewSearchMode.Disabled;
			}
			// An automatic job cannot draw crew out of a source ship that forbids automatic crew
			// exit.
			if (!IsManual && Source.Ship?.AllowAutoCrewExit == false)
			{
				return NonContiguousCrewSearchMode.Disabled;
			}
			// If the sink itself disallows it, an automatic job still searches non-contiguously
			// only when some crew source targeting the source part, or else the sink part, has no
			// internal path to the source part.
			if (!IsManual && !Sink.AllowNonContiguousCrewSearch)
			{
				Part? sourcePart = Source.Part;
				if (sourcePart == null)
				{
					return NonContiguousCrewSearchMode.Disabled;
				}
				if (!CrewSource.GetPartTargeters(sourcePart).Any((CrewSource cs) => !cs.Part.HasPathTo(sourcePart, false)))
				{
					Part? part = Sink.Part;
					if (part == null || !CrewSource.GetPartTargeters(part).Any((CrewSource cs) => !cs.Part.HasPathTo(sourcePart, false)))
					{
						return NonContiguousCrewSearchMode.Disabled;
					}
				}
			}
			// An airlock is required when the source forbids external pickup, or when the sink
			// forbids external delivery and the source can reach it internally.
			if (!Source.AllowExternalPickup || (!Sink.AllowExternalDelivery && Source.IsSinkReachable(Sink, false, false)))
			{
				return NonContiguousCrewSearchMode.EnabledRequireAirlock;
			}
			return NonContiguousCrewSearchMode.EnabledWithoutAirlock;
		}
	}

	/// <summary>
	/// IsSourceValid uses this to check the sink's priority against Displayed rather than Confirmed
	/// values once nothing is confirmed.
	/// </summary>
	public override bool IsNonActive => ResourcesRequested.Confirmed <= 0;

	/// <summary>True once a cancel has taken the job's whole confirmed request.</summary>
	public bool Cancelled { get; private set; }

	/// <summary>
	/// Cancelled on this machine only: nothing is displayed as requested while the confirmed
	/// request still stands, until the cancel is confirmed.
	/// </summary>
	public bool Suspended => ResourcesRequested.Displayed <= 0 && ResourcesRequested.Confirmed > 0;

	/// <summary>
	/// An automatic job, issued by the resupply search to tend a sink below its threshold rather
	/// than by a player's order.
	/// </summary>
	public bool IsTendIssuedJob => !IsManual;

	/// <summary>
	/// Only manual nugget collection is low priority; automatic jobs never are.
	/// </summary>
	public override bool IsLowPriority
	{
		get
		{
			if (IsManual)
			{
				return Source is Nugget;
			}
			return false;
		}
	}

	public float Distance { get; set; }

	public ResourceTransferJob(IResourceSource? source, IResourceSink sink, ID<ResourceRules> resourceType, MPValue<int> resourcesRequested, float dist, CommandID? manualID = null, bool isSticky = false, TradeType tradeType = TradeType.None, int pricePerResource = 0, bool autoCancel = false)
	{

		// The sink is required; the source may be null, and then there is nothing to pick up.
		if (sink == null)
		{
			throw new ArgumentNullException("sink");
		}
		// The ships are captured before ResourcesRequested is set so that any manager update from
		// its setter is filed under the right ships.
		_sinkShip = sink.Ship;
		_sourceShip = source?.Ship;
		ManualID = manualID;
		Source = source;
		Sink = sink;
		ResourceType = resourceType;
		ResourcesRequested = resourcesRequested;
		Distance = dist;
		IsSticky = isSticky;
		TradeType = tradeType;
		PricePerResource = pricePerResource;
		// AutoCancel starts with the same value in both parts.
		AutoCancel = new MPValue<bool>(autoCancel);
		// A job spanning two ships is registered under both in s_shipTransferJobs.
		if (source?.Ship != null)
		{
			_associatedShips.Add(source.Ship);
		}
		if (sink.Ship != null)
		{
			_associatedShips.Add(sink.Ship);
		}
	}

	/// <summary>
	/// A missing sink is replaced by a VoidResourceSink of the saved type. The request is stored as
	/// one int, so both parts start equal. WriteTo saves the request minus what crew hold, matching
	/// OnCrewAssigned, which adds each reassigned crew member's cargo back. Fields that may be
	/// absent from older data fall back to their defaults.
	/// </summary>
	[GenericConstructor]
	protected ResourceTransferJob(GenericSerialReader reader)
		: this(reader.ReadFromPath<IResourceSource>("Source", ReadFlags.None, null, null), reader.ReadFromPath<IResourceSink>("Sink", ReadFlags.None, null, null) ?? new VoidResourceSink(reader.ReadFromPath<ID<ResourceRules>>("ResourceType", ReadFlags.None, null, null)), reader.ReadFromPath<ID<ResourceRules>>("ResourceType", ReadFlags.None, null, null), new MPValue<int>(reader.ReadFromPath<int>("ResourcesRequested", ReadFlags.None, null, null)), reader.ReadFromPath<float>("Distance", ReadFlags.None, null, null), reader.ReadFromPath<CommandID?>("ManualID", ReadFlags.None, null, null), reader.ReadOptionalFromPath<bool>("IsSticky", defaultValue: false, ReadFlags.None, null, null), reader.ReadOptionalFromPath<TradeType>("TradeType", TradeType.None, ReadFlags.None, null, null), reader.ReadOptionalFromPath<int>("PricePerResource", 0, ReadFlags.None, null, null), reader.ReadOptionalFromPath<bool>("AutoCancel", defaultValue: false, ReadFlags.None, null, null))
	{
		ReadAssignedCrew(reader);
	}

	public override void GetIntegrityHash(IntegrityHash iHash)
	{
		// ManualID goes into the hash, with default standing in for null, ahead of the base job
		// state.
		ManualID.GetValueOrDefault().GetIntegrityHash(iHash);
		base.GetIntegrityHash(iHash);
	}

	public override void OnUpdatedCrew()
	{
		Ship sinkShip = Sink.Ship;
		Ship sourceShip = Source?.Ship;
		// The old share is removed while the stored ships still name the old ships, then it is
		// re-added under the new ones. Swapping the order would file both deltas under the same
		// ship.
		if (sinkShip != _sinkShip || sourceShip != _sourceShip)
		{
			UpdateDeltas(-1);
			_sinkShip = sinkShip;
			_sourceShip = sourceShip;
			UpdateDeltas(1);
		}
	}

	public override bool IsValidFor(CrewSoul crew)
	{
		// Crew from another simulation are never valid.
		if (crew.Sim != base.Sim)
		{
			return false;
		}
		if (IsManual)
		{
			if (Ship == null)
			{
				return false;
			}
			// A manual job needs crew that either have a home ship or are already carrying
			// something.
			if (crew.HomeShip == null && crew.CarriedResource.Quantity == 0)
			{
				return false;
			}
			// A crew member carrying cargo is valid only for the job it already belongs to.
			if (crew.CarriedResource.Quantity > 0 && crew.Job != this)
			{
				return false;
			}
			Ship homeShip = crew.HomeShip;
			if (homeShip != null)
			{
				// Crew from a foreign, non-allied ship may deliver only to their own ship or to a
				// sink that allows external delivery, and may pick up only from their own ship or
				// from a source that allows external pickup.
				if (homeShip != Ship && !Ship.IsAlliesWith(crew.PlayerIndex))
				{
					if (homeShip != Sink.Ship && !Sink.AllowExternalDelivery)
					{
						return false;
					}
					if (Source != null && homeShip != Source.Ship && !Source.AllowExternalPickup)
					{
						return false;
					}
				}
				// While the crew's home ship prepares an FTL jump, construction deliveries and
				// nugget collection are refused.
				if (homeShip.Ftl.IsPreparingToJump)
				{
					if (Sink.IsConstructionSink)
					{
						return false;
					}
					if (Source is Nugget)
					{
						return false;
					}
				}
			}
			ShipCrew shipCrew = crew.ShipCrew;
			if(shipCrew != null)
			{
				// Crew aboard a ship other than the sink's internal delivery ship must have a
				// contiguous route to an airlock.
				if (Sink.InternalDeliveryShip != shipCrew!.Ship && !Airlock.HasContiguousWith(shipCrew!.CurrentPart, shipCrew.CurrentCell))
				{
					return false;
				}
			}
		}
		else
		{
			// Automatic jobs take the base checks. When the crew's ship forbids automatic exit,
			// the crew (as a resource source) must reach the sink, and so must the source unless
			// the crew is already delivering.
			if (!base.IsValidFor(crew))
			{
				return false;
			}
			if (crew.CurrentShip?.AllowAutoCrewExit == false)
			{
				IResourceSource rSource = crew;
				if (!rSource.IsSinkReachable(Sink, false, false))
				{
					return false;
				}
				if (Source != null)
				{
					if (!_headedToSink.Contains(crew) && !Source.IsSinkReachable(Sink, false, false))
					{
						return false;
					}
				}
			}
		}
		Job job = crew.Job;
		if (job == this)
		{
			// A crew member already on this job stays valid while delivering only as long as it
			// still carries this resource; otherwise it stays valid while the source does.
			if (_headedToSink.Contains(crew))
			{
				return crew.CarriedResource.QuantityOfType(ResourceType) > 0;
			}
			return IsSourceValid();
		}
		if (job != null)
		{
			// Crew carrying cargo for another transfer job are not taken when that job draws from
			// this sink, or when targeting is in play and this sink is not targeted by that job's
			// source.
			if (crew.CarriedResource.Quantity > 0 && job is ResourceTransferJob rtj && rtj.Source != null && (rtj.Source == Sink || ((rtj.Source.HasTargets(ResourceType) || Sink.IsTargeted()) && !Sink.IsTargetedBy(rtj.Source))))
			{
				return false;
			}
			Part part = job.Part;
			// Crew working a part that supplies this resource downstream are not taken from it.
			if (part != null && part.Rules.IsDownstreamResourceSupplierForType(ResourceType))
			{
				return false;
			}
			return true;
		}
		return true;
	}

	public override Destination GetDestination(CrewSoul crew)
	{
		if (crew == null)
		{
			throw new ArgumentNullException("crew");
		}
		// Delivering crew head to the sink, falling back to an external point when the sink allows
		// external delivery and they cannot reach it internally.
		if (_headedToSink.Contains(crew))
		{
			Destination deliveryDestination = Sink.GetDeliveryDestination(crew, null);
			if (Sink.AllowExternalDelivery)
			{
				MakeDeliveryExternalIfUnreachable(ref deliveryDestination, force: false);
			}
			return deliveryDestination;
		}
		Destination pickUpDestination = Source!.GetPickUpDestination();
		if (Source!.AllowExternalPickup)
		{
			// The pickup point is made external without a path check when the crew is not on the
			// sink's internal delivery ship.
			MakePickUpExternalIfUnreachable(ref pickUpDestination, Sink.InternalDeliveryShip != crew.CurrentShip);
		}
		return pickUpDestination;
		// Only destinations on a ship part are changed. Crew that are not ShipCrew, a forced call,
		// or a missing path from the crew's current cell to the part or cell all turn the
		// destination into an external point on that ship.
		void MakeDeliveryExternalIfUnreachable(ref Destination dest, bool force)
		{
			if (dest.Part?.Ship != null)
			{
				if (!force && crew.Form is ShipCrew shipCrew)
				{
					IntVector2? shipCell = dest.ShipCell;
					if (shipCell.HasValue)
					{
						IntVector2 cell = shipCell.GetValueOrDefault();
						if (!shipCrew.CurrentPart.HasPathTo(shipCrew.CurrentCell, dest.Part, cell, false))
						{
							ConvertDestinationToExternal(ref dest, Sink.OverrideExternalDeliveryLocation);
						}
					}
					else if (!shipCrew.CurrentPart.HasPathTo(shipCrew.CurrentCell, dest.Part, false))
					{
						ConvertDestinationToExternal(ref dest, Sink.OverrideExternalDeliveryLocation);
					}
				}
				else
				{
					ConvertDestinationToExternal(ref dest, Sink.OverrideExternalDeliveryLocation);
				}
			}
		}
		void MakePickUpExternalIfUnreachable(ref Destination dest, bool force)
		{
			if (dest.Part?.Ship != null)
			{
				if (!force && crew.Form is ShipCrew shipCrew)
				{
					IntVector2? shipCell = dest.ShipCell;
					if (shipCell.HasValue)
					{
						IntVector2 cell = shipCell.GetValueOrDefault();
						if (!shipCrew.CurrentPart.HasPathTo(shipCrew.CurrentCell, dest.Part, cell, false))
						{
							ConvertDestinationToExternal(ref dest, Source!.OverrideExternalPickupLocation);
						}
					}
					else if (!shipCrew.CurrentPart.HasPathTo(shipCrew.CurrentCell, dest.Part, false))
					{
						ConvertDestinationToExternal(ref dest, Source!.OverrideExternalPickupLocation);
					}
				}
				else
				{
					ConvertDestinationToExternal(ref dest, Source!.OverrideExternalPickupLocation);
				}
			}
		}
	}

	public override void OnCrewArrived(CrewSoul crew, Halfling.Timing.Time dt, out Destination newDest)
	{
		if (crew == null)
		{
			throw new ArgumentNullException("crew");
		}
		// Crew not yet delivering have arrived at the source.
		if (!_headedToSink.Contains(crew))
		{
			PickupResources(crew, out newDest);
			return;
		}
		// Delivery is queued on the deterministic queue keyed by the crew's ID. The crew get no
		// destination now; the queued delegate sets it once delivery has run.
		if (Sink.RequireMainThreadDelivery)
		{
			base.Sim!.EnqueueDeterministic(crew.UniqueID, delegate
			{
				Destination destination;
				DeliverResources(crew, out destination);
				crew.Destination = destination;
			});
			newDest = default(Destination);
			return;
		}
		DeliverResources(crew, out newDest);
	}

	public override bool GetSearchOrigin(out Destination? origin, out float distanceToOrigin, List<Ship> additionalSearchShips)
	{
		// The search starts at the source; the source's tile width plus height is added to the
		// distance.
		if (IsSourceValid())
		{
			origin = Source.GetCrewSearchOrigin();
			distanceToOrigin = Distance;
			IntRect? tileRect = Source.TileRect;
			if (tileRect.HasValue)
			{
				IntRect rect = tileRect.GetValueOrDefault();
				distanceToOrigin += (rect.Width + rect.Height);
			}
			// The sink ship is added to the search when the source belongs to the same player or
			// the job is a trade.
			Ship ship = ((Source.Ship?.IsSamePlayerAs(Sink.Ship) ?? false) || TradeType != TradeType.None) ? Sink.Ship : null;
			// When a manual pickup cannot reach the sink internally, the origin is moved outside
			// the source, and a search ship equal to the job's ship is replaced by the source
			// ship.
			if (IsManual && origin.Value.Part != null && Source.AllowExternalPickup && !Source.IsSinkReachable(Sink, false, false))
			{
				Destination externalOrigin = origin.Value;
				ConvertDestinationToExternal(ref externalOrigin);
				origin = externalOrigin;
				if (ship == Ship)
				{
					ship = Source.Ship;
				}
			}
			// Construction sinks search nearby helper ships instead of the single ship chosen
			// above.
			if (Sink.IsConstructionSink)
			{
				Job.GetNearbyConstructionHelperShips(Sink.Ship, additionalSearchShips);
			}
			else if (ship != null && !additionalSearchShips.Contains(ship))
			{
				additionalSearchShips.Add(ship);
			}
			return true;
		}
		origin = null;
		distanceToOrigin = 0f;
		return false;
	}

	public override int? GetPriority(CrewSoul c, bool maybeBeingReplaced = false)
	{
		// Crew already carrying for this job get int.MaxValue when the job is manual, when they
		// are waiting at the source, or when the source targets the sink, so they are not moved to
		// other work.
		bool carriesResource = c.Job == this && c.CarriedResource.QuantityOfType(ResourceType) > 0;
		if (carriesResource)
		{
			if (IsManual)
			{
				return int.MaxValue;
			}
			if (_waitingAtSource.Contains(c))
			{
				return int.MaxValue;
			}
			if (Source != null && Sink.IsTargetedBy(Source))
			{
				return int.MaxValue;
			}
		}
		int? baseRolePriority = GetBaseRolePriority(c.Role);
		if (baseRolePriority.HasValue)
		{
			int basePriority = baseRolePriority.GetValueOrDefault();
			// A carrying crew member that may be replaced keeps the targeted bonus.
			if (carriesResource && maybeBeingReplaced)
			{
				return basePriority + TARGETED_PRIORITY_BONUS;
			}
			CrewSource? crewSource = c.CrewSource;
			// Crew from a crew source with targeted parts get the bonus if it targets the sink or
			// source part. Otherwise they are excluded (null) unless exclusive assignment is
			// overridden.
			if (crewSource?.TargetedParts != null)
			{
				Part part = Sink.Part;
				if (part != null && crewSource!.IsTargetingPart(part))
				{
					return basePriority + TARGETED_PRIORITY_BONUS;
				}
				Part sourcePart = Source?.Part;
				if (sourcePart != null && crewSource!.IsTargetingPart(sourcePart))
				{
					return basePriority + TARGETED_PRIORITY_BONUS;
				}
				if (OverrideExclusiveAssignment())
				{
					return basePriority;
				}
				return null;
			}
			return basePriority;
		}
		return null;
	}

	public override int? GetBaseRolePriority(Role? role)
	{
		// Nugget collection for a non-construction sink is ranked by ship rules instead of the
		// sink.
		if (Source is Nugget && !Sink.IsConstructionSink)
		{
			float nuggetSpeed = ((Nugget)Source).LinearVelocity.LengthSquared;
			// Squared speeds are compared to avoid a square root; a nugget moving faster than the
			// collect limit gets no priority.
			if (nuggetSpeed > Halfling.Geometry.Extensions.Squared(GameApp.Rules.Crew.MaxNuggetCollectSpeed))
			{
				return null;
			}
			int priority;
			if (Ship.Rules.AssociateCollectNuggetJobWithPart.HasValue)
			{
				PriorityKey priorityKey = new PriorityKey(Ship.Rules.AssociateCollectNuggetJobWithPart.Value, FakeCollectJobComponentID);
				// A role with no entry for this key, or no role at all, uses the ship's default
				// collect priority.
				if (role == null || !role.Priorities.TryGetValue(priorityKey, out priority))
				{
					priority = Ship.Rules.DefaultCollectNuggetPriority;
				}
			}
			else
			{
				priority = Ship.Rules.DefaultCollectNuggetPriority;
			}
			// A zero or negative priority means crew are not sent at all.
			if (priority <= 0)
			{
				return null;
			}
			return priority;
		}
		return Sink.GetBaseRolePriority(role, ResourceType);
	}

	/// <summary>
	/// The largest bonus GetPriority could add for any crew member, based on whether the sink or
	/// source part is targeted.
	/// </summary>
	public override int GetMaxPriorityBonus()
	{
		Part part = Sink.Part;
		if (part != null && CrewSource.IsPartTargeted(part))
		{
			return TARGETED_PRIORITY_BONUS;
		}
		Part sourcePart = Source?.Part;
		if (sourcePart != null && CrewSource.IsPartTargeted(sourcePart))
		{
			return TARGETED_PRIORITY_BONUS;
		}
		return 0;
	}

	public override float GetRemainingDistance(CrewSoul crew)
	{
		float distance = base.GetRemainingDistance(crew);
		// Crew not yet delivering still have the source-to-sink leg ahead, so Distance is added;
		// float.MaxValue marks unreachable and is left as is.
		if (distance < float.MaxValue && !_headedToSink.Contains(crew))
		{
			distance += Distance;
		}
		return distance;
	}

	public override string GetDebugText(CrewSoul? crew)
	{
		string debugText = base.GetDebugText(crew);
		return debugText + $"\nSource: {Source?.Part?.Rules.ID}\nSink: {Sink.Part?.Rules.ID}\nResource Type: {ResourceType}";
	}

	public override string ToString()
	{
		string text = base.ToString();
		return text + $" -- {Source?.Part} to {Sink.Part} ({ResourcesRequested.Confirmed} of {ResourceType})";
	}

	public override string GetJobName(CrewSoul c)
	{
		// A sink without a name gives an empty job name.
		string name = Sink.Name;
		if (name == null)
		{
			return "";
		}
		if (_headedToSink.Contains(c))
		{
			return Strings.FormatText("Jobs/ResourceDeliverFmt", ResourceTypeRules.NameKey.Text, name);
		}
		return Strings.FormatText("Jobs/ResourceGetFmt", ResourceTypeRules.NameKey.Text, name);
	}

	/// <summary>
	/// Short form that returns only the cancelled quantity and returns pre-purchased stock to the
	/// source ship.
	/// </summary>
	public int Cancel(int amount = int.MaxValue)
	{
		return Cancel(amount, returnPrePurchased: true).Quantity;
	}

	public CostedQuantityTotal Cancel(int amount, bool returnPrePurchased)
	{
		// A negative amount throws and zero does nothing.
		if (amount < 0)
		{
			throw new ArgumentOutOfRangeException("amount");
		}
		if (amount <= 0)
		{
			return default(CostedQuantityTotal);
		}
		// No more than the confirmed request can be cancelled.
		amount = Mathx.Min(amount, ResourcesRequested.Confirmed);
		MPValue<int> newRequest = default(MPValue<int>);
		newRequest.Confirmed = ResourcesRequested.Confirmed - amount;
		// Displayed is set equal to the new confirmed value, which discards any local-only
		// prediction.
		newRequest.Displayed = newRequest.Confirmed;
		TempList<CrewSoul>? releasedWithCargo = null;
		int releasedQuantity = 0;
		if (AssignedCrew.Count > 0)
		{
			using TempList<CrewSoul> crewByLoad = TempList<CrewSoul>.Alloc(AssignedCrew);
			// Crew are sorted by load, least first, so empty-handed crew are released before
			// loaded ones.
			crewByLoad.Sort((CrewSoul c1, CrewSoul c2) => c1.CarriedResource.QuantityOfType(ResourceType).CompareTo(c2.CarriedResource.QuantityOfType(ResourceType)));
			// Crew are released while the expected delivery still exceeds the new request,
			// stopping when releasing the next would bring it to the request or below.
			// AnticipatedDelivery is recomputed through OnCrewUnassigned on each pass.
			while (AnticipatedDelivery > newRequest.Confirmed)
			{
				CrewSoul crewSoul = crewByLoad[0];
				int carried = crewSoul.CarriedResource.QuantityOfType(ResourceType);
				if (AnticipatedDelivery - carried <= newRequest.Confirmed)
				{
					break;
				}
				if(TradeType == TradeType.Buy)
				{
					base.Game?.GetPlayerState(Ship.Metadata.PlayerIndex, true).AddMoney(-carried * PricePerResource);
				}
				UnassignCrew(crewSoul);
				crewByLoad.RemoveAt(0);
				releasedQuantity += carried;
				// Released crew with cargo from a source on a ship are remembered so their cargo
				// can be sent on below.
				if (carried > 0 && Source?.Ship != null)
				{
					releasedWithCargo ??= TempList<CrewSoul>.Alloc();
					releasedWithCargo.Add(crewSoul);
				}
			}
		}
		// The request is applied after the releases; its setter updates manager totals and moves
		// trade money.
		ResourcesRequested = newRequest;
		if (newRequest.Confirmed <= 0)
		{
			Cancelled = true;
		}
		// Cancelled units not already carried by released crew count as returned. Example:
		// cancelling 10 while released crew carried 4 returns 6, valued at 6 times the price.
		int returnedQuantity = Mathx.Max(amount - releasedQuantity, 0);
		int totalValue = returnedQuantity * PricePerResource;
		// Pre-purchased stock not yet picked up goes back to the source ship's pre-purchase pool.
		if (returnPrePurchased && TradeType == TradeType.PrePurchased)
		{
			Source?.Ship?.Resources.AddPrePurchaseResources(Ship, ResourceType, returnedQuantity, PricePerResource);
		}
		if (releasedWithCargo != null)
		{
			foreach (CrewSoul releasedCrew in releasedWithCargo)
			{
				int carried = releasedCrew.CarriedResource.QuantityOfType(ResourceType);
				// Each released crew member's cargo goes to the best sink on the source ship,
				// under the reverse trade type: Buy becomes SellBack and Sell becomes BuyBack.
				IResourceSink bestReceivingSink = Source!.Ship.Resources.GetBestReceivingSink(releasedCrew, carried, MPValueType.Confirmed, out var submittedQuantity, true, true, false, true);
				if (bestReceivingSink != null)
				{
					base.Ship.Resources.CarriedResourceTransfer(releasedCrew, bestReceivingSink, Mathx.Min(carried, submittedQuantity), TradeType switch
					{
						TradeType.None => TradeType.None, 
						TradeType.Buy => TradeType.SellBack, 
						TradeType.BuyBack => TradeType.BuyBack, 
						TradeType.Sell => TradeType.BuyBack, 
						TradeType.SellBack => TradeType.SellBack, 
						TradeType.NpcTrade => TradeType.NpcTrade, 
						TradeType.PrePurchased => returnPrePurchased ? TradeType.PrePurchasedReturn : TradeType.SellBack, 
						TradeType.PrePurchasedReturn => TradeType.PrePurchasedReturn, 
						_ => throw new ArgumentOutOfRangeException(), 
					}, PricePerResource);
				}
			}
			releasedWithCargo.Dispose();
		}
		return new CostedQuantityTotal(amount, totalValue);
	}

	public IEnumerable<CrewSoul> GetCrewHeadedToSink()
	{
		return _headedToSink;
	}

	public bool GetFinished(MPValueType valueType, bool checkSourceValid = true)
	{
		// A job with nothing requested in the chosen value is finished.
		if (ResourcesRequested.GetValue(valueType) <= 0)
		{
			return true;
		}
		// A sink no longer in a simulation ends the job.
		if (Sink.Sim == null)
		{
			return true;
		}
		if (IsManual)
		{
			// For manual jobs, a null manual type ends the job, default accepts any type, and only
			// a type equal to ResourceType keeps it open.
			ID<ResourceRules>? manualReceivableResourceType = Sink.GetManualReceivableResourceType(valueType);
			if (!((manualReceivableResourceType.HasValue && manualReceivableResourceType.GetValueOrDefault() == default(ID<ResourceRules>)) ? true : false))
			{
				if (!((manualReceivableResourceType.HasValue && manualReceivableResourceType.GetValueOrDefault() == ResourceType) ? true : false))
				{
					return true;
				}
			}
		}
		else
		{
			// For automatic jobs, a default sink type accepts any resource; any other type must
			// match.
			ID<ResourceRules> sinkResourceType = Sink.GetResourceType(valueType);
			if (sinkResourceType != default(ID<ResourceRules>) && sinkResourceType != ResourceType)
			{
				return true;
			}
		}
		// Crew still delivering keep the job open even if the source has become invalid.
		if (_headedToSink.Count > 0)
		{
			return false;
		}
		if (checkSourceValid && !IsSourceValid())
		{
			return true;
		}
		return false;
	}

	public virtual void WriteTo(GenericSerialWriter writer, ProgressTracker progressTracker, MemberInfo member)
	{
		writer.WriteToPath("Source", Source, typeof(IResourceSource), WriteFlags.None, null, null);
		writer.WriteToPath("Sink", Sink, typeof(IResourceSink), WriteFlags.None, null, null);
		writer.WriteToPath("ResourceType", ResourceType, WriteFlags.None, null, null);
		// The confirmed request minus what crew hold is saved, because reloading reassigns the
		// crew and OnCrewAssigned adds their cargo back.
		writer.WriteToPath("ResourcesRequested", ResourcesRequested.Confirmed - ResourcesInHand, WriteFlags.None, null, null);
		writer.WriteToPath("Distance", Distance, WriteFlags.None, null, null);
		writer.WriteToPath("ManualID", ManualID, typeof(CommandID?), WriteFlags.None, null, null);
		writer.WriteToPath("IsSticky", IsSticky, WriteFlags.None, null, null);
		writer.WriteToPath("TradeType", TradeType, WriteFlags.None, null, null);
		writer.WriteToPath("PricePerResource", PricePerResource, WriteFlags.None, null, null);
		writer.WriteToPath("AutoCancel", AutoCancel, WriteFlags.None, null, null);
		WriteAssignedCrew(writer);
	}

	public static IEnumerable<ResourceTransferJob> GetTransferJobsFor(Ship ship, MPValueType valueType)
	{
		if (ship == null)
		{
			throw new ArgumentNullException("ship");
		}
		// Being an iterator, this method checks for null and reads the table only when enumeration
		// starts. A job is listed under each of its associated ships, and the ship test re-checks
		// the current ships.
		if (s_shipTransferJobs.TryGetValue(ship, out var jobs))
		{
			foreach (ResourceTransferJob job in jobs)
			{
				if (job.ResourcesRequested.GetValue(valueType) > 0 && (job.Ship == ship || job.Source?.Ship == ship || job.Sink.Ship == ship))
				{
					yield return job;
				}
			}
		}
	}

	public static bool HasManualTransferJobsFor(Ship ship, MPValueType valueType, Predicate<ResourceTransferJob>? condition = null)
	{
		if (ship == null)
		{
			throw new ArgumentNullException("ship");
		}
		if (s_shipTransferJobs.TryGetValue(ship, out var jobs))
		{
			foreach (ResourceTransferJob job in jobs)
			{
				// Stops at the first manual job with a positive request that passes the optional
				// condition and touches the ship.
				if (job.ResourcesRequested.GetValue(valueType) > 0 && job.IsManual && (condition == null || condition(job)))
				{
					if (job.Ship == ship || job.Source?.Ship == ship || job.Sink.Ship == ship)
					{
						return true;
					}
				}
			}
		}
		return false;
	}

	public static IEnumerable<ResourceTransferJob> GetTransferJobsFor(IResourceSource source, MPValueType valueType)
	{
		if (source == null)
		{
			throw new ArgumentNullException("source");
		}
		if (s_sourceTransferJobs.TryGetValue(source, out var jobs))
		{
			// The filter runs lazily over the live list, so jobs added or removed before
			// enumeration are reflected.
			return jobs.Where((ResourceTransferJob j) => j.ResourcesRequested.GetValue(valueType) > 0);
		}
		return Enumerable.Empty<ResourceTransferJob>();
	}

	public static IEnumerable<ResourceTransferJob> GetTransferJobsFor(IResourceSink sink, MPValueType valueType = MPValueType.Confirmed)
	{
		if (sink == null)
		{
			throw new ArgumentNullException("sink");
		}
		if (s_sinkTransferJobs.TryGetValue(sink, out var jobs))
		{
			return jobs.Where((ResourceTransferJob j) => j.ResourcesRequested.GetValue(valueType) > 0);
		}
		return Enumerable.Empty<ResourceTransferJob>();
	}

	[MemberNotNullWhen(true, "Source")]
	private bool IsSourceValid()
	{
		if (Source == null)
		{
			return false;
		}
		// A crew member acting as source counts only while it is assigned to this job.
		if (Source is CrewSoul crewSoul && crewSoul.Job != this)
		{
			return false;
		}
		if (Ship != null && Source.Ship != null)
		{
			// Manual permission depends on trade direction. No trade requires that the job's owner
			// can command the source ship; buying-type trades need trade allowed from the source
			// ship to the sink ship; selling-type trades need it the other way.
			if (IsManual)
			{
				switch (TradeType)
				{
				case TradeType.None:
					if (!Source.Ship.Commands.IsCommandableBy(Ship.Metadata.PlayerIndex))
					{
						return false;
					}
					break;
				case TradeType.Buy:
				case TradeType.BuyBack:
				case TradeType.NpcTrade:
				case TradeType.PrePurchased:
					if (!base.Sim!.Mode.AllowResourceTrade(Sink.Ship!, Source.Ship))
					{
						return false;
					}
					break;
				case TradeType.Sell:
				case TradeType.SellBack:
				case TradeType.PrePurchasedReturn:
					if (!base.Sim!.Mode.AllowResourceTrade(Source.Ship, Sink.Ship!))
					{
						return false;
					}
					break;
				default:
					throw new ArgumentOutOfRangeException();
				}
			}
			else if (Source.Ship != Ship)
			{
				return false;
			}
		}
		if (Source!.ResourceType != ResourceType)
		{
			return false;
		}
		if (IsManual)
		{
			if (!Source.IsValidManualResourceSource)
			{
				return false;
			}
		}
		else
		{
			if (!Source.IsValidResourceSource)
			{
				return false;
			}
			// Automatic jobs also need the sink's priority check to accept the source; Displayed
			// values are used once the job is inactive.
			if (!Sink.CheckPriority(Source, false, IsNonActive ? MPValueType.Displayed : MPValueType.Confirmed))
			{
				return false;
			}
		}
		// A source on another ship must be in sight of the team, except for construction sinks.
		if (Ship != null && Ship != Source.Ship && !Source.IsWithinSightOfTeam(Ship.Metadata.Team) && !Sink.IsConstructionSink)
		{
			return false;
		}
		if (!Source.IsSinkReachable(Sink, IsManual, true))
		{
			return false;
		}
		return true;
	}

	protected sealed override void OnCrewAssigned(CrewSoul crew)
	{
		// Cargo already carried joins in-hand. Unless the crew is the source, the request grows by
		// the same amount, so arriving cargo adds to the request instead of using it up. Example:
		// request 10, crew carrying 3 joins: request 13, in hand 3, pickup need 10.
		int carried = crew.CarriedResource.QuantityOfType(ResourceType);
		ResourcesInHand += carried;
		if (crew != Source)
		{
			ResourcesRequested = new MPValue<int>(ResourcesRequested.Displayed + carried, ResourcesRequested.Confirmed + carried);
		}
		// Carrying crew go straight to the sink unless the source is a nugget with stock left and
		// they can still top up below MaxPerNugget.
		if (carried > 0 && (Source is not Nugget nugget || nugget.Quantity <= 0 || carried >= ResourceTypeRules.MaxPerNugget))
		{
			_headedToSink.Add(crew);
			ResourcesInRoute += carried;
		}
		RefreshAnticipated();
	}

	protected sealed override void OnCrewUnassigned(CrewSoul crew)
	{
		// Mirrors OnCrewAssigned: in-hand, in-route, waiting state and the request all lose this
		// crew member's cargo.
		int carried = crew.CarriedResource.QuantityOfType(ResourceType);
		ResourcesInHand -= carried;
		if (_headedToSink.Remove(crew))
		{
			ResourcesInRoute -= carried;
		}
		else if (_waitingAtSource.Remove(crew))
		{
			IResourceManagerMembers? resources = Ship?.Resources;
			if (resources != null)
			{
				resources.RemoveWaitingCrew(Source, crew);
			}
		}
		if (crew != Source)
		{
			ResourcesRequested = new MPValue<int>(ResourcesRequested.Displayed - carried, ResourcesRequested.Confirmed - carried);
		}
		RefreshAnticipated();
		// Called after all bookkeeping so subclasses see the updated counts.
		OnCrewUnassigned2(crew);
	}

	protected virtual void OnCrewUnassigned2(CrewSoul crew)
	{
	}

	protected virtual void PickupResources(CrewSoul crew, out Destination newDest)
	{
		bool isGeneratingResources = Source!.IsGeneratingResources;
		int carried = crew.CarriedResource.QuantityOfType(ResourceType);
		// Load target: what the crew carry plus the job's anticipated pickup, capped at MaxPickUp,
		// or zero once the source is invalid.
		int pickUpTarget = (IsSourceValid() ? Mathx.Min(Source!.MaxPickUp, AnticipatedPickUp + carried) : 0);
		// A generating source must fill the whole target before crew leave; a finite source lets
		// them leave with any amount.
		int neededLoad = (isGeneratingResources ? pickUpTarget : Mathx.Min(1, pickUpTarget));
		int priority = GetPriority(crew).GetValueOrDefault(int.MinValue);
		// The manager decides whether this crew member, given its priority and needed load, may
		// take from the source ahead of other waiting crew.
		if (pickUpTarget > carried && ((IResourceManagerMembers)Ship!.Resources).CanGiveResourcesToWaitingCrew(Source, priority, neededLoad))
		{
			// The source hands over at most the missing amount for one crew update tick.
			int pickedUp = Source!.GiveResources(crew, 1f / GameApp.Rules.Crew.CrewUpdatesPerSecond, pickUpTarget - carried);
			carried += pickedUp;
			// What was picked up moves from anticipated pickup into in-hand, so
			// AnticipatedDelivery stays unchanged.
			AnticipatedPickUp -= pickedUp;
			ResourcesInHand += pickedUp;
			TradeType tradeType = TradeType;
			switch (tradeType)
			{
			case TradeType.Buy:
			case TradeType.Sell:
			case TradeType.PrePurchased:
			case TradeType.PrePurchasedReturn:
				base.Sim!.Mode.OnResourceTradePickup(TradeType, ResourceType, pickedUp, crew, Source?.Ship, Sink.Ship);
				base.Game?.EventHub.OnResourceTradePickup(TradeType, ResourceType, pickedUp, crew, Source?.Ship, Sink.Ship);
				break;
			}
		}
		// Crew set off once their load is met, or with any cargo from a finite source.
		if (carried >= neededLoad || (carried > 0 && !Source!.IsGeneratingResources))
		{
			if (_waitingAtSource.Remove(crew))
			{
				((IResourceManagerMembers)Ship!.Resources).RemoveWaitingCrew(Source, crew);
			}
			// A partial nugget load continues at the nearest other nugget job for the same sink,
			// if one is close enough.
			if (carried < ResourceTypeRules.MaxPerNugget && Source is Nugget)
			{
				ResourceTransferJob resourceTransferJob = FindNextNuggetJob(crew.SpaceCrew!);
				if (resourceTransferJob != null)
				{
					UnassignCrew(crew);
					resourceTransferJob.AssignCrew(crew);
					newDest = resourceTransferJob.GetDestination(crew);
					return;
				}
			}
			_headedToSink.Add(crew);
			ResourcesInRoute += carried;
			newDest = GetDestination(crew);
			RefreshAnticipated();
		}
		else if (isGeneratingResources)
		{
			newDest = new Destination(crew.ShipCrew!.CurrentPart, null);
			_waitingAtSource.Add(crew);
			((IResourceManagerMembers)Ship!.Resources).AddOrUpdateWaitingCrew(Source, crew, priority);
		}
		else
		{
			// With nothing loaded from a finite source, the crew member is released.
			UnassignCrew(crew);
			newDest = default(Destination);
		}
	}

	private ResourceTransferJob FindNextNuggetJob(SpaceCrew sc)
	{
		// Only nuggets nearer than the crew's extra collect distance qualify; equal distances go
		// to the smaller unique ID.
		float bestDistanceSquared = sc.Rules.ExtraNuggetCollectDistance.Squared();
		ObjectID uniqueID = default(ObjectID);
		ResourceTransferJob? result = null;
		foreach (ResourceTransferJob job in GetTransferJobsFor(Sink, MPValueType.Confirmed))
		{
			if (job == this || !(job.Source is Nugget))
			{
				continue;
			}
			Nugget nugget = (Nugget)job.Source;
			// Jobs whose expected delivery already covers their request are skipped.
			if (job.ResourcesRequested.Confirmed <= job.AnticipatedDelivery)
			{
				continue;
			}
			Vector2 crewLocation = sc.DetWorldLocation;
			Vector2 nuggetLocation = nugget.DetWorldLocation;
			float distanceSquared = crewLocation.DistanceSquaredTo(ref nuggetLocation);
			if (distanceSquared < bestDistanceSquared || (distanceSquared.Equals(bestDistanceSquared) && nugget.UniqueID < uniqueID))
			{
				bestDistanceSquared = distanceSquared;
				uniqueID = nugget.UniqueID;
				result = job;
			}
		}
		return result;
	}

	protected virtual void DeliverResources(CrewSoul crew, out Destination newDest, int maxDelivery = int.MaxValue)
	{
		int quantity = crew.CarriedResource.Quantity;
		// The sink takes up to maxDelivery of whatever type the crew carry.
		int submittedQuantity = Sink.ReceiveResources(crew.CarriedResource.Type, Mathx.Min(quantity, maxDelivery), IsSticky, true);
		ResourceRules resourceTypeRules = ResourceTypeRules;
		// Excess is kept unless the resource loses it on delivery. Example: carrying 8 and the
		// sink takes 5 keeps 3, or keeps 0 so that all 8 leave.
		int keptQuantity = ((!resourceTypeRules.LoseExcessOnDelivery) ? (quantity - submittedQuantity) : 0);
		CarriedResource carriedResource = crew.CarriedResource;
		crew.CarriedResource = carriedResource.UpdateQuantity(keptQuantity);
		int leavingQuantity = quantity - keptQuantity;
		switch (TradeType)
		{
		case TradeType.Buy:
		{
			// Buy, Sell and SellBack settle money per unit the sink accepted, not per unit
			// carried.
			int payment = PricePerResource * submittedQuantity;
			GameRoot? game = base.Game;
			if (game != null)
			{
				PlayerState playerState = game.GetPlayerState(Ship.Metadata.PlayerIndex, createIfNone: true);
				playerState.AddMoney(-payment);
			}
			break;
		}
		case TradeType.Sell:
		{
			int payment = PricePerResource * submittedQuantity;
			GameRoot? game = base.Game;
			if (game != null)
			{
				PlayerState playerState = game.GetPlayerState(Ship.Metadata.PlayerIndex, createIfNone: true);
				playerState.AddMoney(payment);
			}
			break;
		}
		case TradeType.SellBack:
		{
			int payment = PricePerResource * submittedQuantity;
			GameRoot? game = base.Game;
			if (game != null)
			{
				PlayerState playerState = game.GetPlayerState(Ship.Metadata.PlayerIndex, createIfNone: true);
				playerState.AddMoney(payment);
			}
			break;
		}
		case TradeType.PrePurchasedReturn:
		{
			ResourceManager? resources = Sink.Ship?.Resources;
			if (resources != null)
			{
				resources.AddPrePurchaseResources(Ship, ResourceType, submittedQuantity, PricePerResource);
			}
			break;
		}
		}
		TradeType tradeType = TradeType;
		if (tradeType == TradeType.Buy || tradeType == TradeType.Sell)
		{
			base.Sim!.Mode.OnResourceTradeDelivery(TradeType, ResourceType, submittedQuantity, crew, Source?.Ship, Sink.Ship);
			base.Game?.EventHub.OnResourceTradeDelivery(TradeType, ResourceType, submittedQuantity, crew, Source?.Ship, Sink.Ship);
		}
		// Units that left the crew come off in-hand, in-route and the request; the request setter
		// updates pickup totals and trade money.
		ResourcesInHand -= leavingQuantity;
		ResourcesInRoute -= leavingQuantity;
		ResourcesRequested = new MPValue<int>(ResourcesRequested.Displayed - leavingQuantity, ResourcesRequested.Confirmed - leavingQuantity);
		if (crew.Job == this)
		{
			carriedResource = crew.CarriedResource;
			int carried = carriedResource.QuantityOfType(ResourceType);
			// The crew member stays on the job if the sink accepted something and the crew count
			// is within DesiredCrew, with one slot of slack when its hands are empty or the
			// request is met.
			if (Ship != null && submittedQuantity > 0 && AssignedCrew.Count <= DesiredCrew - ((carried == 0 || ResourcesRequested.Confirmed == 0) ? 1 : 0))
			{
				// Cargo still held keeps the crew member at the sink with no new destination.
				if (carried > 0)
				{
					newDest = default(Destination);
					return;
				}
				// Empty crew go back to the source for another load.
				if (IsSourceValid())
				{
					_headedToSink.Remove(crew);
					RefreshAnticipated();
					newDest = GetDestination(crew);
					return;
				}
			}
			Ship currentShip = crew.CurrentShip;
			// Crew on another ship are released through the deterministic queue keyed by the job's
			// ship; crew on the job's ship are released at once.
			if (currentShip != null && currentShip != Ship)
			{
				if (Ship != null)
				{
					base.Sim?.EnqueueDeterministic(Ship.UniqueID, delegate
					{
						UnassignCrew(crew);
					});
				}
			}
			else
			{
				UnassignCrew(crew);
			}
		}
		newDest = default(Destination);
	}

	protected override ID<ResourceRules> GetDesiredResourceType()
	{
		return ResourceType;
	}

	protected override int GetTypeIntegrityHash()
	{
		return 82357659;
	}

	/// <summary>
	/// A sign of 1 adds and -1 removes the job's whole share under _sinkShip and _sourceShip, so
	/// callers must have those fields set to the ships the share belongs to.
	/// </summary>
	private void UpdateDeltas(int sign)
	{
		((IResourceManagerMembers)Ship.Resources).UpdateAnticipatedDelivery(Sink, ResourceType, AnticipatedDelivery * sign, IsManual, _sinkShip);
		((IResourceManagerMembers)Ship.Resources).UpdateRequestedDelivery(Sink, ResourceType, new MPValue<int>(ResourcesRequested.Displayed * sign, ResourcesRequested.Confirmed * sign), IsManual, _sinkShip);
		if (Source != null)
		{
			((IResourceManagerMembers)Ship.Resources).UpdateAnticipatedPickUp(Source, ResourceType, AnticipatedPickUp * sign, IsManual, _sourceShip);
			MPValue<int> pickUp = CalculatePickUp(ResourcesRequested, ResourcesInHand);
			((IResourceManagerMembers)Ship.Resources).UpdateRequestedPickUp(Source, ResourceType, new MPValue<int>(pickUp.Displayed * sign, pickUp.Confirmed * sign), IsManual, _sourceShip);
		}
	}

	/// <summary>
	/// Request minus in-hand per part, floored at zero. Example: Displayed 4, Confirmed 10, in hand
	/// 6 gives (0, 4).
	/// </summary>
	private static MPValue<int> CalculatePickUp(MPValue<int> requested, int inHand)
	{
		return new MPValue<int>(Mathx.Max(requested.Displayed - inHand, 0), Mathx.Max(requested.Confirmed - inHand, 0));
	}

	protected override void OnAddedToShip()
	{
		List<ResourceTransferJob> sinkJobs = s_sinkTransferJobs.GetValue(Sink, (IResourceSink _) => new List<ResourceTransferJob>());
		lock (sinkJobs)
		{
			sinkJobs.Add(this);
		}
		if (Source != null)
		{
			List<ResourceTransferJob> sourceJobs = s_sourceTransferJobs.GetValue(Source, (IResourceSource _) => new List<ResourceTransferJob>());
			lock (sourceJobs)
			{
				sourceJobs.Add(this);
			}
			// Crew left waiting at the source are queued again with their current priority.
			foreach (CrewSoul crew in _waitingAtSource)
			{
				((IResourceManagerMembers)Ship.Resources).AddOrUpdateWaitingCrew(Source, crew, GetPriority(crew).GetValueOrDefault(int.MinValue));
			}
		}
		// Cargo carried by this job's crew is moved in the ship's carried totals from the
		// unassigned entry (null) to this job.
		for (int i = 0; i < AssignedCrew.Count; i++)
		{
			CrewSoul crewSoul = AssignedCrew[i];
			int carried = crewSoul.CarriedResource.QuantityOfType(ResourceType);
			if (carried <= 0)
			{
				continue;
			}
			if (crewSoul.Form is ShipCrew shipCrew)
			{
				Ship? ship = shipCrew.Ship;
				if (ship != null)
				{
					ship.Resources.UpdateCarriedResourceTotal(ResourceType, -carried, null);
					ship.Resources.UpdateCarriedResourceTotal(ResourceType, carried, this);
				}
			}
		}
		foreach (Ship associatedShip in _associatedShips)
		{
			List<ResourceTransferJob> shipJobs = s_shipTransferJobs.GetValue(associatedShip, (Ship _) => new List<ResourceTransferJob>());
			lock (shipJobs)
			{
				shipJobs.Add(this);
			}
		}
	}

	protected override void OnRemovingFromShip()
	{
		if (s_sinkTransferJobs.TryGetValue(Sink, out var sinkJobs))
		{
			lock (sinkJobs)
			{
				sinkJobs.Remove(this);
			}
		}
		if (Source != null)
		{
			if (s_sourceTransferJobs.TryGetValue(Source, out var sourceJobs))
			{
				lock (sourceJobs)
				{
					sourceJobs.Remove(this);
				}
			}
			foreach (CrewSoul crew in _waitingAtSource)
			{
				((IResourceManagerMembers)Ship.Resources).RemoveWaitingCrew(Source, crew);
			}
		}
		for (int i = 0; i < AssignedCrew.Count; i++)
		{
			CrewSoul crewSoul = AssignedCrew[i];
			int carried = crewSoul.CarriedResource.QuantityOfType(ResourceType);
			if (carried <= 0)
			{
				continue;
			}
			if (crewSoul.Form is ShipCrew shipCrew)
			{
				Ship? ship = shipCrew.Ship;
				if (ship != null)
				{
					// Mirror of OnAddedToShip: the job's carried totals go back to the unassigned
					// entry.
					ship.Resources.UpdateCarriedResourceTotal(ResourceType, -carried, this);
					ship.Resources.UpdateCarriedResourceTotal(ResourceType, carried, null);
				}
			}
		}
		foreach (Ship associatedShip in _associatedShips)
		{
			if (s_shipTransferJobs.TryGetValue(associatedShip, out var shipJobs))
			{
				lock (shipJobs)
				{
					shipJobs.Remove(this);
				}
			}
		}
	}

	protected override void OnAddedToSim(Garvetix.Simulation.SimRoot sim)
	{
		// Adds the job's whole share to the manager totals.
		UpdateDeltas(1);
		GameRoot? game = sim.Game;
		if (game == null)
		{
			return;
		}
		TradeType tradeType = TradeType;
		switch (tradeType)
		{
		case TradeType.Buy:
			// The up-front Buy charge is skipped while a serialization operation is running, so a
			// load does not charge again.
			if (SerialState.CurrentOperation == null)
			{
				PlayerState playerState = game.GetPlayerState(Ship.Metadata.PlayerIndex, createIfNone: true);
				playerState.AddMoney(-ResourcesRequested.Confirmed * PricePerResource);
			}
			break;
		// Sales add the expected income to anticipated money.
		case TradeType.Sell:
		{
			PlayerState playerState = game.GetPlayerState(Ship.Metadata.PlayerIndex, createIfNone: true);
			playerState.AnticipatedMoneyDelta += ResourcesRequested.Confirmed * PricePerResource;
			break;
		}
		case TradeType.SellBack:
		{
			PlayerState playerState = game.GetPlayerState(Ship.Metadata.PlayerIndex, createIfNone: true);
			playerState.AnticipatedMoneyDelta += ResourcesRequested.Confirmed * PricePerResource;
			break;
		}
		}
	}

	protected override void OnRemovingFromSim()
	{
		// Removes the job's whole share.
		UpdateDeltas(-1);
		GameRoot? game = base.Game;
		if (game == null)
		{
			return;
		}
		TradeType tradeType = TradeType;
		switch (tradeType)
		{
		case TradeType.Buy:
			// Refunds the prepaid Buy amount for the unmet request, again skipped during
			// serialization.
			if (SerialState.CurrentOperation == null)
			{
				PlayerState playerState = game.GetPlayerState(Ship.Metadata.PlayerIndex, createIfNone: true);
				playerState.AddMoney(ResourcesRequested.Confirmed * PricePerResource);
			}
			break;
		case TradeType.Sell:
		{
			PlayerState playerState = game.GetPlayerState(Ship.Metadata.PlayerIndex, createIfNone: true);
			playerState.AnticipatedMoneyDelta -= ResourcesRequested.Confirmed * PricePerResource;
			break;
		}
		case TradeType.SellBack:
		{
			PlayerState playerState = game.GetPlayerState(Ship.Metadata.PlayerIndex, createIfNone: true);
			playerState.AnticipatedMoneyDelta -= ResourcesRequested.Confirmed * PricePerResource;
			break;
		}
		}
	}

	private void RefreshAnticipated()
	{
		// Pickup is the smaller of what the crew not yet delivering can carry (count times
		// MaxPickUp) and the outstanding need. Example: 3 assigned, 1 delivering, MaxPickUp 4
		// gives a cap of 8; an outstanding need of 5 gives 5.
		AnticipatedPickUp = Mathx.Min((AssignedCrew.Count - _headedToSink.Count) * (Source?.MaxPickUp ?? 0), Mathx.Max(Mathx.MultipleCeiling(Mathx.Max(ResourcesRequested.Confirmed - ResourcesInRoute, 0), Source?.MinPickUp ?? 1) - (ResourcesInHand - ResourcesInRoute), 0));
		AnticipatedDelivery = AnticipatedPickUp + ResourcesInHand;
	}

	protected override bool OverrideExclusiveAssignment()
	{
		// Manual jobs always override exclusive assignment; automatic jobs defer to the sink.
		if (!IsManual)
		{
			return Sink.OverrideExclusiveCrewAssignment;
		}
		return true;
	}

	private static void ConvertDestinationToExternal(ref Destination dest, Vector2? overrideLocation = null)
	{
		// The destination stays on the same ship but becomes a point, chosen as the override
		// location, else the specific point, else the part's physical center.
		Ship ship = dest.Ship;
		Vector2 location;
		if (!overrideLocation.HasValue)
		{
			Vector2? specificPoint = dest.SpecificPoint;
			location = specificPoint.HasValue ? specificPoint.GetValueOrDefault() : dest.Part!.LocalPhysicalCenter;
		}
		else
		{
			location = overrideLocation.GetValueOrDefault();
		}
		dest = new Destination(ship, location, null);
	}
}
