using System.Runtime.CompilerServices;
using Garvetix.Crew;
using Garvetix.Resources;
using Garvetix.Data;
using Halfling;

namespace Garvetix.Ships.Doors;

/// <summary>
/// Keeps track of resources that have been received and need to be deposited into doors
/// when they are constructing.
/// </summary>
[Halfling.Serialization.ReflectiveSerialization(Explicit = true)]
internal class DoorConstructionTracker
{
    /// <summary>
    /// Weak table, so a tracker lives only while its door does and needs no explicit detach.
    /// </summary>
    private static readonly ConditionalWeakTable<Door, DoorConstructionTracker> s_trackers = new ConditionalWeakTable<Door, DoorConstructionTracker>();

    /// <summary>
    /// Missing from old saves is allowed; without data it stays empty.
    /// </summary>
    [Halfling.Serialization.Serialize(Alias = "StoredResources", ReadContentOnly = true, Optional = true)]
    private readonly Dictionary<ID<ResourceRules>, int> _storedResources = new Dictionary<ID<ResourceRules>, int>();

    public Door Door { get; }

    private DoorConstructionTracker(Door door, bool fillResources)
    {
        Door = door;

        // Used when a door should count as fully supplied from the start.
        if (fillResources) //Add all resources instantly.
        {
            foreach (var (resID, amount) in Door.Rules.Resources)
            {
                _storedResources.Add(resID, amount);
            }
        }
    }

    /// <summary>
    /// Creates a construction tracker object and attaches it to the given door.
    /// </summary>
    public static DoorConstructionTracker AttachConstructionTracker(Door door, bool fillResources = false)
    {
        if (door == null)
        {
            throw new ArgumentNullException(nameof(door));
        }

        var tracker = new DoorConstructionTracker(door, fillResources);
        // Throws if the door already has a tracker.
        s_trackers.Add(door, tracker);
        return tracker;
    }

    public int GetStoredResources(ID<ResourceRules> resourceType)
    {
        return _storedResources.GetCount(resourceType);
    }

    /// <summary>
    /// Returns the number of a particular resource type needed for
    /// contruction.  Zero if we have enough or the resource is not needed.
    /// </summary>
    public int GetRemainingResourcesNeeded(ID<ResourceRules> resourceType)
    {
        foreach (var (resID, amount) in Door.Rules.Resources)
        {
            if (resID == resourceType)
            {
                var alreadyStored = _storedResources.GetCount(resourceType);
                // Negative when more is stored than the rules ask; ReceiveResources then takes
                // nothing.
                return amount - alreadyStored; //May be zero or negative.
            }
        }

        return 0;
    }

    /// <summary>
    /// Initiates the receipt of the specified resource to this door.
    /// </summary>
    /// <param name="resourceType">The type of resource received.</param>
    /// <param name="amount">The amount of resource received.</param>
    /// <param name="playSound">
    /// Indicates whether to play audio and display animations as resources are deposited.
    /// </param>
    /// <returns>The amount of resource natually received, potentially less than
    /// the <paramref name="amount"/> given.  The amount may be zero, in which case
    /// the door doesn't want any of this resource type.</returns>
    public int ReceiveResources(ID<ResourceRules> resourceType, int amount, bool playSound)
    {
        int needed = GetRemainingResourcesNeeded(resourceType);
        // Clamps to what is still needed, so a full or unlisted resource gives 0.
        amount = Mathx.Min(amount, needed);

        if (amount > 0)
        {
            _storedResources.AddCount(resourceType, amount);

            if (playSound)
            {
                Door.PlayOneShotMediaEffects(resourceType.GetResourceRules().StackReceiveMediaEffects);
            }

            // Can replace this door with a new one, so the tracker must not be used after
            // completion.
            CheckCompleted();
        }

        return amount;
    }

    public void TakeResources(CrewSoul crew, bool playSound)
    {
        if (crew == null)
        {
            throw new ArgumentNullException(nameof(crew));
        }

        foreach (var (resID, _) in Door.Rules.Resources)
        {
            int have = _storedResources.GetCount(resID);

            if (have > 0)
            {
                var maxPerNugget = resID.GetResourceRules().MaxPerNugget;
                // Hands out at most one nugget of one resource per call; the first listed resource
                // with stock comes first.
                var amountTaken = Mathx.Min(have, maxPerNugget);
                crew.CarriedResource = new CarriedResource(amountTaken, resID);
                _storedResources.AddCount(resID, -amountTaken);

                if (playSound)
                {
                    Door.PlayOneShotMediaEffects(resID.GetResourceRules().StackPickupMediaEffects);
                }

                break; //Only accept one type at a time.
            }
        }

        // Runs even if nothing was taken, so an empty door is removed right away.
        CheckDeconstructed();
    }

    /// <summary>
    /// Computes the number of individual resource "nuggets" that need to be removed
    /// before this door is fully deconstructed.
    /// </summary>
    public int GetRemainingDeconstructionPickups()
    {
        int count = 0;

        foreach (var (resID, amount) in _storedResources)
        {
            if (amount > 0)
            {
                //Add number of nuggets to remove to drain this resource type from the door.
                var rules = resID.GetResourceRules();
                // Ceiling division, e.g. 25 units at 10 per nugget gives 3 pickups.
                var nuggets = (amount + rules.MaxPerNugget - 1) / rules.MaxPerNugget;
                count += nuggets;
            }
        }

        return count;
    }

    /// <summary>
    /// Called when this door has just become ready to be deconstructed.
    /// </summary>
    public void InitForDeconstruction()
    {
        // Resets the counts to the full door cost so deconstruction gives back everything.
        _storedResources.Clear();

        //Store up the resources we need to deposit before the door is deconstructed.
        foreach (var (resID, amount) in Door.Rules.Resources)
        {
            _storedResources[resID] = amount;
        }
    }


    /// <summary>
    /// Returns the construction tracker object attached to the given door.
    /// </summary>
    public static DoorConstructionTracker GetConstructionTracker(Door door)
    {
        return s_trackers.TryGetValue(door, out var tracker)
            ? tracker
            : throw new InvalidOperationException("Specified door does not have a DoorConstructionTracker.");
    }

    private void CheckCompleted()
    {
        foreach (var (resID, totalAmount) in Door.Rules.Resources)
        {
            var collected = _storedResources.GetCount(resID);

            if (collected < totalAmount)
            {
                //Still waiting to collect some stuff.
                return;
            }
        }

        //The door is fully built.  Play the audio and visual cue that the construction finished.
        Door.PlayOneShotMediaEffects(Door.Rules.ConstructionFinishedMediaEffects);

        var ship = Door.Ship;
        ship.Doors.RemoveDoor(Door);
        // Rebuilds the door as a finished one in the same place, keeping the built-by-player flag.
        ship.Doors.CreateDoor(Door.Rules, Door.Location, (Door.Flags & DoorFlags.BuiltByPlayer) != 0);
    }

    private void CheckDeconstructed()
    {
        foreach (var amount in _storedResources.Values)
        {
            if (amount > 0)
            {
                //Still waiting to remove resources.
                return;
            }
        }

        //Finished - the door is now fully deconstructed.
        Door.PlayOneShotMediaEffects(Door.Rules.DeconstructionFinishedMediaEffects);
        Door.Ship.Doors.RemoveDoor(Door);
    }
}
