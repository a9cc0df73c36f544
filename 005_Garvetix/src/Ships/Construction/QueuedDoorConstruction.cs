/*
 * Queues the building or repair of one door on a ship and gives delivery jobs one resource sink
 * per resource type to bring materials to. The constructor sets the anticipated resource deltas as
 * negative amounts. For a door already under construction they are the tracker's remaining needs.
 * For a missing door they are the full rule cost. For a finished door nothing is added.
 * RefreshReady recomputes readiness, which gates the sinks' Sim, CanReceive and ReceiveResources,
 * and cancels their transfer jobs when readiness is lost. Only Door, IsRepair and
 * AllowPartialConstruction are serialized, so the deltas and sinks are rebuilt by the constructor
 * on load.
 */
using System;
using System.Collections.Generic;
using Garvetix.Crew;
using Garvetix.Data;
using Garvetix.Game.Multiplayer;
using Garvetix.Localization;
using Garvetix.Resources;
using Garvetix.Ships.Crew.Jobs;
using Garvetix.Ships.Doors;
using Garvetix.Ships.Resources;
using Garvetix.Ships.Roles;
using Garvetix.Simulation;
using Halfling.Geometry;
using Halfling.Serialization;
using Halfling.Serialization.Binary;
using Halfling.Serialization.Generic;

namespace Garvetix.Ships.Construction;

[TrackMultipleReferences(ExcludeSerializers = new[] {typeof(BinarySerializer)})]
internal class QueuedDoorConstruction : SimpleShipComponent, ConstructionManager.IQueuedConstructionMembers,
  IGenericSerializable
{
  public DoorInfo Door { get; }
  public bool IsReady { get; private set; }
  public IReadOnlyList<DoorConstructionSink> ResourceSinks { get; }
  public bool IsRepair { get; }
  public bool AllowPartialConstruction { get; }

  public IReadOnlyDictionary<ID<ResourceRules>, int> AnticipatedResourceDeltas => _anticipatedResourceDeltas;

  // Negative values are resources still expected to be consumed, and deliveries raise them toward
  // zero. For example, a rule cost of 10 starts at -10, and after receiving 4 it is -6.
  private readonly Dictionary<ID<ResourceRules>, int> _anticipatedResourceDeltas = new();
  // Can hold more sinks than ResourceSinks, because GetConstructionSink adds types on demand.
  private readonly Dictionary<ID<ResourceRules>, DoorConstructionSink> _sinksByType = new();


  public QueuedDoorConstruction(Ship ship, DoorInfo door, bool isRepair,
    bool allowPartialConstruction) :
    base(ship)
  {
    Door = door;
    IsRepair = isRepair;
    AllowPartialConstruction = allowPartialConstruction;

    // A non-null tracker implies an existing door. A null tracker with hasExistingDoor set means a
    // finished door, and it gets no deltas.
    var tracker = GetTracker(out bool hasExistingDoor);

    if (tracker is not null)
    {
      // The door is in-progress and already has some resources.
      foreach (var (resourceType, _) in door.Rules.Resources)
        _anticipatedResourceDeltas.Add(resourceType, -tracker.GetRemainingResourcesNeeded(resourceType));
    }
    else if (!hasExistingDoor)
    {
      // The door doesn't exist yet. We need to use the rules for full cost.
      foreach (var (resourceType, resourcesNeeded) in door.Rules.Resources)
        _anticipatedResourceDeltas.Add(resourceType, -resourcesNeeded);
    }

    // Holds only the rule-defined types. Sinks added later by GetConstructionSink are not in this
    // list, so RefreshReady does not cancel their jobs.
    var sinks = new List<DoorConstructionSink>();
    ResourceSinks = sinks;
    foreach (var (resourceType, _) in door.Rules.Resources)
    {
      var sink = new DoorConstructionSink(this, resourceType);
      sinks.Add(sink);
      _sinksByType.Add(resourceType, sink);
    }
  }

  // The ship comes from the current serialization operation, not the reader. The two flags are
  // read as optional, so data without them still loads.
  [GenericConstructor]
  protected
    QueuedDoorConstruction(GenericSerialReader reader) : this(SerialState.CurrentOperation.GetCustomObject<Ship>(),
    reader.ReadFromPath<DoorInfo>("Door"),
    reader.ReadOptionalFromPath<bool>("IsRepair"),
    reader.ReadOptionalFromPath<bool>("AllowPartialConstruction"))
  {
  }

  public DoorConstructionSink GetConstructionSink(ID<ResourceRules> resourceType)
  {
    if (!_sinksByType.TryGetValue(resourceType, out var sink))
    {
      // This door doesn't normally need this resource, but there may be special rules that add in new types like crystals.
      sink = new DoorConstructionSink(this, resourceType);
      _sinksByType.Add(resourceType, sink);
    }

    return sink;
  }

  // Returns a tracker only for an exact-match door that is still under construction.
  // hasExistingDoor separates a finished door from no door at all.
  public DoorConstructionTracker? GetTracker(out bool hasExistingDoor)
  {
    var ship = Ship;
    var door = ship.Doors.GetExactDoor(Door);

    if (door is not null)
    {
      hasExistingDoor = true;

      if (door.IsUnderConstruction)
        return DoorConstructionTracker.GetConstructionTracker(door);
    }
    else
      hasExistingDoor = false;

    return null;
  }


  void IGenericSerializable.WriteTo
    (GenericSerialWriter writer, ProgressTracker? progressTracker, System.Reflection.MemberInfo? member)
  {
    writer.WriteToPath("Door", Door);
    writer.WriteToPath("IsRepair", IsRepair);
    writer.WriteToPath("AllowPartialConstruction", AllowPartialConstruction);
  }

  void ConstructionManager.IQueuedConstructionMembers.RefreshReady(bool? forceReady)
  {
    bool wasReady = IsReady;
    // OnRemoved passes false here, which forces the not-ready path.
    IsReady = forceReady ?? GetIsReady();

    if (wasReady && !IsReady)
    {
      foreach (var sink in ResourceSinks)
      {
        // Cancel any transfer jobs going to this construction job, from highest priority (most recent) to
        // lowest priority (oldest). This avoids temporarily promoting lower priority jobs
        // when cancelling a pack of jobs at once.
        var transferJobs = new List<ResourceTransferJob>(ResourceTransferJob.GetTransferJobsFor(sink));
        // Each job must have a ManualID, or the null-forgiving Value access throws. The sort and
        // the cancellation run on a copied list.
        transferJobs.Sort((j1, j2) => j1.ManualID!.Value.CompareTo(j2.ManualID!.Value));
        foreach (var job in transferJobs)
          job.Cancel();
      }
    }
  }

  void ConstructionManager.IQueuedConstructionMembers.OnRemoved() =>
    ((ConstructionManager.IQueuedConstructionMembers)this).RefreshReady(false);

  private bool GetIsReady()
  {
    // Not ready while the manager is inactive, while build or demolition work is queued on either
    // cell beside the door, or when the door cannot be placed.
    if (!Ship.ConstructionManager.IsActive)
      return false;

    var a = Door.Location.Cell;
    var b = Door.Location.OppositeCell;
    if (Ship.ConstructionManager.IsConstructionQueued(a) || Ship.ConstructionManager.IsConstructionQueued(b) ||
      Ship.ConstructionManager.IsDeconstructionQueued(a) || Ship.ConstructionManager.IsDeconstructionQueued(b))
      return false;

    // An existing door counts as ready only while under construction. Otherwise its location must
    // accept a new door.
    var door = Ship.Doors.GetExactDoor(Door);
    if (door is not null)
      return door.IsUnderConstruction;
    else
      return Ship.Doors.CanAddDoorAt(Door.Location);
  }

  private Door GetOrCreateDoor()
  {
    var ship = Ship;
    // Creates the door only when no exact match exists, so the first accepted delivery places it
    // and later ones reuse it.
    Door door = ship.Doors.GetExactDoor(Door) ??
      ship.Doors.CreateDoor(Door.Rules, Door.Location, ship.IsHumanPlayerShip, true);
    return door;
  }


  // Receives one resource type on behalf of its owning queued construction. Most members forward
  // to the owner.
  public class DoorConstructionSink : IResourceSink
  {
    public QueuedDoorConstruction Owner { get; }
    public ID<ResourceRules> ResourceType { get; }
    /// <summary>
    /// Reports no simulation while the owner is not ready.
    /// </summary>
    public SimRoot? Sim => Owner.IsReady ? Owner.Sim : null;
    public Ship Ship => Owner.Ship;
    public string Name => Strings.FormatText("Jobs/ForConstructionFmt", Owner.Door.Rules.NameKey.Text);
    public Vector2 Center => Owner.Door.Location.Center;
    public Ship InternalDeliveryShip => Owner.Ship;
    public bool AllowExternalDelivery => true;
    public bool IsConstructionSink => true;
    public bool AllowPartialConstruction => Owner.AllowPartialConstruction;
    public bool CanReceive => Owner.IsReady;
    public bool RequireMainThreadDelivery => true;


    public DoorConstructionSink(QueuedDoorConstruction qdc, ID<ResourceRules> resourceType)
    {
      Owner = qdc;
      ResourceType = resourceType;
    }

    /// <summary>
    /// A mismatched type gives 0. An in-progress door gives the tracker's remaining need. A missing
    /// door gives the rule amount, for example 5 if the rules list 5 of this type. A finished door
    /// gives 0.
    /// </summary>
    public int GetRemainingCapacity(ID<ResourceRules> resourceType, bool allowPreferredTypeMismatch)
    {
      if (resourceType != ResourceType)
        return 0;

      DoorConstructionTracker? tracker = Owner.GetTracker(out bool hasExistingDoor);

      if (tracker is not null)
        return tracker.GetRemainingResourcesNeeded(resourceType);
      else if (!hasExistingDoor)
      {
        // Returns the first rule entry for this type, or 0 for types the rules don't list, such as
        // sinks created on demand.
        int _GetTotalNeeded()
        {
          foreach (var (otherType, amount) in Owner.Door.Rules.Resources)
          {
            if (otherType == resourceType)
              return amount;
          }

          return 0;
        }

        return _GetTotalNeeded();
      }
      else
        return 0;
    }

    public Destination GetDeliveryDestination(CrewSoul crew, Destination? pickupDest) =>
      new Destination(Ship, Owner.Door.Location.Center);

    /// <summary>
    /// Uses the role's priority for the ship's associated construction part when one is configured
    /// and the role has an entry. Otherwise it uses the ship's default. A value of zero or less
    /// yields null.
    /// </summary>
    public int? GetBaseRolePriority(Role? role, ID<ResourceRules> resourceType)
    {
      int prio;
      if (Owner.Ship.Rules.AssociateConstructJobWithPart is { } partA)
      {
        var key = new PriorityKey(partA, ConstructPartJob.FakeComponentID);
        if (role is null || !role.Priorities.TryGetValue(key, out prio))
          prio = Owner.Ship.Rules.DefaultConstructPriority;
      }
      else
        prio = Owner.Ship.Rules.DefaultConstructPriority;

      if (prio <= 0)
        return null;
      return prio;
    }

    public int GetSortPriority(bool externalDelivery, MPValueType valueType) => 14;

    /// <summary>
    /// Returns 0 unless the type matches and the owner is ready. Otherwise the tracker decides how
    /// much of amount is actually accepted.
    /// </summary>
    public int ReceiveResources(ID<ResourceRules> resourceType, int amount, bool sticky, bool playSound)
    {
      if (resourceType != ResourceType || !Owner.IsReady)
        return 0;

      var door = Owner.GetOrCreateDoor();
      var tracker = DoorConstructionTracker.GetConstructionTracker(door);
      int newAmount = tracker.ReceiveResources(resourceType, amount, playSound);

      // The accepted amount raises the local negative delta and the manager's total by the same
      // value, keeping the two in step.
      Owner._anticipatedResourceDeltas.AddCount(resourceType, newAmount);
      Owner.Ship.ConstructionManager.AddAnticipatedResourceDelta(resourceType, newAmount);

      return newAmount;
    }
  }
}
