/*
 * Queues removal of an existing door and wraps it in a DeconstructDoorJob that is added to or
 * removed from the ship's jobs as readiness changes. The anticipated resource deltas start
 * positive. They hold the stored resources of a door still under construction, or else the full
 * rule cost. As the job reports removed resources, the handler lowers both the local deltas and
 * the construction manager's totals. The door and the job state are serialized. On load the
 * constructor builds a fresh job and then overlays the saved job content onto it.
 */
using System.Collections.Generic;
using Garvetix.Data;
using Garvetix.Resources;
using Garvetix.Ships.Crew.Jobs;
using Garvetix.Ships.Doors;
using Garvetix.Ships.Resources;
using Halfling.Serialization;
using Halfling.Serialization.Binary;
using Halfling.Serialization.Generic;

namespace Garvetix.Ships.Construction;

[TrackMultipleReferences(ExcludeSerializers = new[] {typeof(BinarySerializer)})]
internal class QueuedDoorDeconstruction : SimpleShipComponent, ConstructionManager.IQueuedConstructionMembers,
  IGenericSerializable
{
  public Door Door { get; }
  public bool IsReady { get; private set; }
  public IReadOnlyDictionary<ID<ResourceRules>, int> AnticipatedResourceDeltas => _anticipatedResourceDeltas;
  public DeconstructDoorJob DeconstructionJob { get; }


  private readonly Dictionary<ID<ResourceRules>, int> _anticipatedResourceDeltas = new();

  public QueuedDoorDeconstruction(Ship ship, Door door) :
    base(ship)
  {
    Door = door;

    // A tracker exists only for a door still under construction. Any other door uses the rule
    // cost.
    var tracker = GetTracker();

    if (tracker is not null)
    {
      // The door is in-progress and already has some resources.
      foreach (var (resourceType, _) in door.Rules.Resources)
        _anticipatedResourceDeltas.Add(resourceType, tracker.GetStoredResources(resourceType));
    }
    else
    {
      // We need to use the rules for full cost.
      foreach (var (resourceType, resourcesNeeded) in door.Rules.Resources)
        _anticipatedResourceDeltas.Add(resourceType, resourcesNeeded);
    }

    DeconstructionJob = new DeconstructDoorJob(door);
    // Each removal reported by the job is taken back out of the anticipated deltas.
    DeconstructionJob.ResourcesRemoved += OnResourcesRemovedFromDoor;
  }

  [GenericConstructor]
  protected
    QueuedDoorDeconstruction(GenericSerialReader reader) : this(SerialState.CurrentOperation.GetCustomObject<Ship>(),
    reader.ReadFromPath<Door>("Door"))
  {
    // Data without a saved job keeps the freshly built one.
    if (reader.HasValueAt("DeconstructionJob"))
      reader.ReadContentFromPath("DeconstructionJob", DeconstructionJob);
  }

  public DoorConstructionTracker? GetTracker()
  {
    var ship = Ship;
    var door = ship.Doors.GetExactDoor(Door);
    if (door is not null)
    {
      if (door.IsUnderConstruction)
        return DoorConstructionTracker.GetConstructionTracker(door);
    }

    return null;
  }


  void IGenericSerializable.WriteTo
    (GenericSerialWriter writer, ProgressTracker? progressTracker, System.Reflection.MemberInfo? member)
  {
    writer.WriteToPath("Door", Door);
    writer.WriteToPath("DeconstructionJob", DeconstructionJob);
  }

  void ConstructionManager.IQueuedConstructionMembers.RefreshReady(bool? forceReady)
  {
    bool wasReady = IsReady;
    IsReady = forceReady ?? GetIsReady();

    // Acts only on transitions, so repeating the same readiness neither adds the job twice nor
    // removes it again.
    if (!wasReady && IsReady)
      Ship.Jobs.AddJob(DeconstructionJob);
    else if (wasReady && !IsReady)
      Ship.Jobs.RemoveJob(DeconstructionJob, true);
  }

  void ConstructionManager.IQueuedConstructionMembers.OnRemoved() =>
    ((ConstructionManager.IQueuedConstructionMembers)this).RefreshReady(false);

  private bool GetIsReady()
  {
    // A door whose Ship differs from this component's ship is never ready.
    if (!ReferenceEquals(Door.Ship, Ship) || !Ship.ConstructionManager.IsActive)
      return false;

    var a = Door.Location.Cell;
    var b = Door.Location.OppositeCell;
    if (Ship.ConstructionManager.IsConstructionQueued(a) || Ship.ConstructionManager.IsConstructionQueued(b) ||
      Ship.ConstructionManager.IsDeconstructionQueued(a) || Ship.ConstructionManager.IsDeconstructionQueued(b))
      return false;

    return true;
  }

  private void OnResourcesRemovedFromDoor(ID<ResourceRules> type, int amount)
  {
    // For example, a delta of 8 with 3 removed becomes 5, and the manager's total drops by 3 as
    // well.
    _anticipatedResourceDeltas.AddCount(type, -amount);
    Ship.ConstructionManager.AddAnticipatedResourceDelta(type, -amount);
  }
}
