/*
 * Keeps a ship's physical doors and tracks which of them have a counterpart among the ship's
 * blueprint doors. A door added through the base manager's DoorAdded event first runs any handlers
 * registered for its location and is then marked matched or unmatched. Blueprint door additions
 * and removals, which are subscribed to once the ship has created its components, switch the
 * matching physical door back and forth. The manager also counts door discounts per rules,
 * discarding them whenever the ship's full-refund time moves past the last one seen, and writes
 * and reads the doors, discounts and that time.
 */
using System;
using System.Collections.Generic;
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Repairs;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Pooling;
using Halfling.Serialization.Generic;
using Halfling.Timing;

namespace Garvetix.Ships.Doors;

internal class DoorsManager : CommonBaseDoorsManager<Door, Part>
{
    public interface IDoorMembers
    {
        void OnMatched(BlueprintDoor matchingDoor);
        void OnUnmatched();
    }

    public event Action<Door> DoorMatched, DoorUnmatched;

    public ICollection<Door> UnmatchedDoors { get; }
    /// <summary>
    /// True only when every physical door has a blueprint door and every blueprint door has a
    /// physical door.
    /// </summary>
    public bool MatchesBlueprints => _unmatchedDoors.Count == 0 && Ship.BlueprintDoors.UnmatchedDoors.Count == 0;

    private readonly HashSet<Door> _unmatchedDoors = new HashSet<Door>();

    /// <summary>
    /// Discount count for each door rules, emptied by ExpireDiscounts.
    /// </summary>
    private readonly Dictionary<DoorRules, int> _discounts = new Dictionary<DoorRules, int>();

    /// <summary>
    /// Starts at the minimum time, so the first ExpireDiscounts clears the counts once the ship's
    /// full-refund time is later than that.
    /// </summary>
    private Time _lastFullRefundTime = Time.MinValue;

    /// <summary>
    /// Multicast callbacks keyed by location; a key is removed once its last callback is
    /// unregistered.
    /// </summary>
    private readonly Dictionary<DoorLocation, Action<Door>> _doorAddHandlers = new Dictionary<DoorLocation, Action<Door>>();
    private readonly Dictionary<DoorLocation, Action<Door>> _doorRemoveHandlers = new Dictionary<DoorLocation, Action<Door>>();

    public DoorsManager(Ship ship) : base(ship.Parts)
    {
        UnmatchedDoors = _unmatchedDoors.AsReadOnly();

        // Blueprint door events are subscribed to only when ComponentsCreated fires; blueprint
        // changes made before then are not seen by this manager.
        ship.ComponentsCreated += OnShipComponentsCreated;

        DoorAdded += OnPhysicalDoorAdded;
        DoorRemoving += OnPhysicalDoorRemoving;
    }

    public void GetIntegrityHash(IntegrityHash iHash)
    {
        // Only the number of doors goes into the integrity hash, not their rules or locations.
        Count.GetIntegrityHash(iHash);
    }

    public void WriteTo(GenericSerialWriter writer)
    {
        if (writer == null)
            throw new ArgumentNullException(nameof(writer));

        writer.WriteToPath("Doors", new List<Door>(this));

        // Keys are changed from rules objects to their IDs for writing.
        using (var discounts = TempDictionary<ID<DoorRules>, int>.Alloc())
        {
            foreach (var kv in _discounts)
                discounts.Add(kv.Key.ID, kv.Value);
            writer.WriteToPath("DiscountCounts", discounts);
        }

        writer.WriteToPath("LastFullRefundTime", _lastFullRefundTime);
    }

    public void ReadFrom(GenericSerialReader reader)
    {
        if (reader == null)
            throw new ArgumentNullException(nameof(reader));

        var doors = reader.ReadFromPath<Door[]>("Doors");
        // Doors go through AddDoor just as new doors do, so location handlers and blueprint
        // matching run for each of them.
        foreach (var door in doors)
            AddDoor(door);

        // Both sections are optional; when a section is absent the field keeps its current value.
        if (reader.HasValueAt("DiscountCounts"))
        {
            using (var discounts = TempDictionary<ID<DoorRules>, int>.Alloc())
            {
                reader.ReadContentFromPath("DiscountCounts", discounts);
                // Entries whose ID no longer names a door in this ship's rules are dropped.
                foreach (var (key, value) in discounts)
                    if (Ship.Rules.DoorsByID.TryGetValue(key, out var rules))
                        _discounts.Add(rules, value);
            }
        }
        if (reader.HasValueAt("LastFullRefundTime"))
            _lastFullRefundTime = reader.ReadFromPath<Time>("LastFullRefundTime");
    }

    public Door CreateDoor(DoorRules rules, DoorLocation doorLoc)
    {
        if (rules == null)
            throw new ArgumentNullException(nameof(rules));
            
        var door = new Door(rules, doorLoc);
        AddDoor(door);
        return door;
    }

    /// <summary>
    /// A door flagged as built by the player or not, and as still under construction; the flags
    /// are set before the door is added, so the Added listeners see them.
    /// </summary>
    public Door CreateDoor(DoorRules rules, DoorLocation doorLoc, bool builtByPlayer, bool underConstruction = false)
    {
        if (rules == null)
            throw new ArgumentNullException(nameof(rules));

        var door = new Door(rules, doorLoc);
        if (builtByPlayer)
            door.Flags |= DoorFlags.BuiltByPlayer;
        if (underConstruction)
            door.Flags |= DoorFlags.UnderConstruction;
        AddDoor(door);
        return door;
    }

    public void AddDoor(Door door)
    {
        AddDoor(door, null);
    }

    public void RemoveDoor(Door door, bool destroyed)
    {
        if (door == null)
            throw new ArgumentNullException(nameof(door));
                
        RemoveDoor(door, null);
        // A destroyed door is left behind only when the door was destroyed, is not a hole, and
        // each of its two cells holds a normal part, intact or destroyed; a door with empty space
        // on one side leaves nothing.
        if (destroyed && !door.Rules.IsHole &&
            (Ship.Parts.HasPartAt(door.Location.Cell, PartRectType.Normal) ||
            Ship.DestroyedParts.HasPartAt(door.Location.Cell, PartRectType.Normal)) &&
            (Ship.Parts.HasPartAt(door.Location.OppositeCell, PartRectType.Normal) ||
            Ship.DestroyedParts.HasPartAt(door.Location.OppositeCell, PartRectType.Normal)))
            Ship.DestroyedDoors.CreateDestroyedDoor(door.Rules, door.Location);
    }

    /// <summary>Removes the door without leaving a destroyed door behind.</summary>
    public void RemoveDoor(Door door) => RemoveDoor(door, false);

    /// <summary>
    /// <paramref name="callback"/> runs each time a door is added at <paramref name="loc"/>;
    /// registering it twice makes it run twice.
    /// </summary>
    public void RegisterDoorAddHandler(DoorLocation loc, Action<Door> callback)
    {
        if (callback == null)
            throw new ArgumentNullException(nameof(callback));
        // When the location is new, handlers is null and null + callback is just callback.
        _doorAddHandlers.TryGetValue(loc, out var handlers);
        _doorAddHandlers[loc] = handlers + callback;
    }

    public void UnregisterDoorAddHandler(DoorLocation loc, Action<Door> callback)
    {
        if (callback == null)
            throw new ArgumentNullException(nameof(callback));
        if (_doorAddHandlers.TryGetValue(loc, out var handlers))
        {
            // Delegate removal takes out one registration of the callback; if that empties the
            // list, the key is dropped so TryGetValue fails for it.
            handlers -= callback;
            if (handlers != null)
                _doorAddHandlers[loc] = handlers;
            else
                _doorAddHandlers.Remove(loc);
        }
    }

    /// <summary>
    /// <paramref name="callback"/> runs each time a door at <paramref name="loc"/> is being
    /// removed.
    /// </summary>
    public void RegisterDoorRemoveHandler(DoorLocation loc, Action<Door> callback)
    {
        if (callback == null)
            throw new ArgumentNullException(nameof(callback));
        _doorRemoveHandlers.TryGetValue(loc, out var handlers);
        _doorRemoveHandlers[loc] = handlers + callback;
    }

    public void UnregisterDoorRemoveHandler(DoorLocation loc, Action<Door> callback)
    {
        if (callback == null)
            throw new ArgumentNullException(nameof(callback));
        if (_doorRemoveHandlers.TryGetValue(loc, out var handlers))
        {
            handlers -= callback;
            if (handlers != null)
                _doorRemoveHandlers[loc] = handlers;
            else
                _doorRemoveHandlers.Remove(loc);
        }
    }

    /// <summary>
    /// Looked up by the blueprint door's rules and location; null when there is no physical door
    /// there.
    /// </summary>
    public Door GetMatchingDoor(BlueprintDoor door)
    {
        return GetExactDoor(door.Rules, door.Location);
    }

    public void AddDiscount(DoorRules door)
    {
        if (door == null)
            throw new ArgumentNullException(nameof(door));

        // Stale counts are discarded before every change or read of the discounts, so a count
        // never outlives a full refund.
        ExpireDiscounts();
        _discounts.AddCount(door, 1);
    }

    public void RemoveDiscount(DoorRules door)
    {
        if (door == null)
            throw new ArgumentNullException(nameof(door));

        ExpireDiscounts();
        _discounts.AddCount(door, -1);
    }

    public void GetDiscounts(IDictionary<DoorRules, int> discounts)
    {
        if (discounts == null)
            throw new ArgumentNullException(nameof(discounts));

        ExpireDiscounts();

        // Entries are added with Add rather than set by key, so a dictionary target that already
        // holds one of these rules throws.
        foreach (var discount in _discounts)
            discounts.Add(discount);
    }

    private void OnShipComponentsCreated(object sender, EventArgs e)
    {
        Ship.BlueprintDoors.DoorAdded += OnBlueprintDoorAdded;
        Ship.BlueprintDoors.DoorRemoving += OnBlueprintDoorRemoving;
    }

    private void OnBlueprintDoorAdded(BlueprintDoor blueprintDoor)
    {
        var door = GetMatchingDoor(blueprintDoor);
        if (door != null)
        {
            // The physical door now has a blueprint counterpart, so it leaves the unmatched set
            // before listeners are told.
            _unmatchedDoors.Remove(door);
            ((IDoorMembers)door).OnMatched(blueprintDoor);
            DoorMatched?.Invoke(door);
        }
    }

    private void OnBlueprintDoorRemoving(BlueprintDoor blueprintDoor)
    {
        var door = GetMatchingDoor(blueprintDoor);
        if (door != null)
        {
            // The blueprint counterpart is going away, so the physical door becomes unmatched.
            _unmatchedDoors.Add(door);
            ((IDoorMembers)door).OnUnmatched();
            DoorUnmatched?.Invoke(door);
        }
    }

    private void OnPhysicalDoorAdded(Door door)
    {
        // Location handlers run before matching, so they see the door before OnMatched or
        // OnUnmatched is called on it.
        if (_doorAddHandlers.TryGetValue(door.Location, out var addHandlers))
            addHandlers(door);

        // A door with no blueprint counterpart joins the unmatched set; a door with one is only
        // marked matched.
        var match = Ship.BlueprintDoors.GetMatchingBlueprintDoor(door);
        if (match == null)
        {
            _unmatchedDoors.Add(door);
            ((IDoorMembers)door).OnUnmatched();
            DoorUnmatched?.Invoke(door);
        }
        else
        {
            ((IDoorMembers)door).OnMatched(match);
            DoorMatched?.Invoke(door);
        }
    }

    private void OnPhysicalDoorRemoving(Door door)
    {
        // The door leaves the unmatched set before the removal handlers for its location run.
        _unmatchedDoors.Remove(door);
        if (_doorRemoveHandlers.TryGetValue(door.Location, out var removeHandlers))
            removeHandlers(door);
    }

    private void ExpireDiscounts()
    {
        // Example: last seen 10 and ship time 15 clears the counts and records 15; a later call at
        // 15 keeps them.
        if (_lastFullRefundTime < Ship.FullRefundTime)
        {
            _discounts.Clear();
            _lastFullRefundTime = Ship.FullRefundTime;
        }
    }

    /// <summary>
    /// Yields horizontal locations along the Top and Bottom rows for each x, then vertical
    /// locations along the Left and Right columns for each y, 2 × (width + height) in all: Left 0,
    /// Right 2, Top 0, Bottom 1 gives horizontal (0,0), (0,1), (1,0), (1,1) and vertical (0,0),
    /// (2,0).
    /// </summary>
    public static IEnumerable<DoorLocation> GetAllDoorLocationsFor(IntRect rect)
    {
        for (int x = rect.Left; x < rect.Right; x++)
        {
            yield return new DoorLocation(new IntVector2(x, rect.Top), DoorOrientation.Horizontal);
            yield return new DoorLocation(new IntVector2(x, rect.Bottom), DoorOrientation.Horizontal);
        }
        for (int y = rect.Top; y < rect.Bottom; y++)
        {
            yield return new DoorLocation(new IntVector2(rect.Left, y), DoorOrientation.Vertical);
            yield return new DoorLocation(new IntVector2(rect.Right, y), DoorOrientation.Vertical);
        }
    }
}
