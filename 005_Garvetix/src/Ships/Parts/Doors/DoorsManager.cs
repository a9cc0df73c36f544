/*
 * Keeps a ship's physical doors in step with its blueprint doors. Each door added is looked up in
 * the blueprint, and a door with no match goes into an unmatched set that is exposed read-only.
 * The blueprint add and remove handlers are hooked only once the ship raises ComponentsCreated.
 * They move the matching physical door out of or into that set, call OnMatched or OnUnmatched on
 * it and raise DoorMatched or DoorUnmatched. Per-rules discount counts are kept alongside and
 * cleared whenever the ship's FullRefundTime moves past the last one seen. Doors, discounts and
 * that time are saved and loaded under named serial paths.
 */
using Garvetix.Ships.Parts.Doors;
using Halfling.Collections;
using System;
using System.Collections.Generic;
using Garvetix.Ships;
using Garvetix.Ships.Parts;
using Garvetix.Game.Multiplayer;
using Halfling.Geometry;
using Halfling.Pooling;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using Garvetix.Ships.Blueprints;

namespace Garvetix.Ships.Parts.Doors
{
  /// <summary>
  /// The doors attached to a ship. Doors defined as expected in CommonBaseDoorsManager represent doors that
  /// are attached to the ship. Unmatched doors are a list of doors that are not what the blueprint says they
  /// should be.
  /// </summary>
  class DoorsManager : CommonBaseDoorsManager<Door, Part>
  {
    public event Action<Door> DoorMatched;
    public event Action<Door> DoorUnmatched;

    /// <summary>
    /// A read-only view over _unmatchedDoors, assigned once in the constructor, so callers see
    /// changes to the set but cannot make them.
    /// </summary>
    public ICollection<Door> UnmatchedDoors { get; private set; }

    /// <summary>
    /// This is true only when neither side has leftovers: no physical door lacks a blueprint door,
    /// and the blueprint manager reports no unmatched doors of its own.
    /// </summary>
    public bool MatchesBlueprints
    {
      get { return _unmatchedDoors.Count == 0 && Ship.BlueprintDoors.UnmatchedDoors.Count == 0; }
    }

    readonly HashSet<Door> _unmatchedDoors = new HashSet<Door>();

    /// <summary>
    /// Discount counts per door rules. Every read or change first calls ExpireDiscounts.
    /// </summary>
    readonly Dictionary<DoorRules, int> _discounts = new Dictionary<DoorRules, int>();
    /// <summary>
    /// Starts at MinValue, so the first ExpireDiscounts call adopts the ship's current
    /// FullRefundTime.
    /// </summary>
    Time _lastFullRefundTime = Time.MinValue;

    public DoorsManager(Ship ship)
      : base(ship.Parts)
    {
      UnmatchedDoors = _unmatchedDoors.AsReadOnly();
      // The blueprint-door handlers are not hooked here but later, in OnShipComponentsCreated.
      ship.ComponentsCreated += OnShipComponentsCreated;
      DoorAdded += OnPhysicalDoorAdded;
      DoorRemoving += OnPhysicalDoorRemoving;
    }

    /// <summary>
    /// Adds the door count of this DoorsManager to an IntegrityHash.
    /// </summary>
    public void GetIntegrityHash(IntegrityHash iHash)
    {
      this.Count.GetIntegrityHash(iHash);
    }

    public void WriteTo(GenericSerialWriter writer)
    {
      if (writer == null)
        throw new ArgumentNullException("writer");
      // The doors are copied into a list before writing. The discounts are written keyed by
      // IDString rather than by rules object.
      writer.WriteToPath("Doors", new List<Door>(this));
      using (TempDictionary<string, int> counts = TempDictionary<string, int>.Alloc())
      {
        foreach (KeyValuePair<DoorRules, int> pair in _discounts)
          counts.Add(pair.Key.IDString, pair.Value);
        writer.WriteToPath("DiscountCounts", counts);
      }
      writer.WriteToPath("LastFullRefundTime", _lastFullRefundTime);
    }

    public void ReadFrom(GenericSerialReader reader)
    {
      if (reader == null)
        throw new ArgumentNullException("reader");
      // Each loaded door passes through AddDoor, so DoorAdded fires and the door is matched
      // against the blueprint as it arrives.
      var doors = reader.ReadFromPath<Door[]>("Doors");
      foreach (Door door in doors)
        AddDoor(door);
      // Both later paths are optional, so data without them still loads, leaving discounts empty
      // and the time at MinValue.
      if (reader.HasValueAt("DiscountCounts"))
      {
        using (var counts = TempDictionary<string, int>.Alloc())
        {
          reader.ReadContentFromPath("DiscountCounts", counts);
          foreach (KeyValuePair<string, int> pair in counts)
          {
            DoorRules door;
            // IDs that are not in Ship.Rules.DoorsByID are skipped silently.
            if (Ship.Rules.DoorsByID.TryGetValue(pair.Key, out door))
              _discounts.Add(door, pair.Value);
          }
        }
      }

      if (reader.HasValueAt("LastFullRefundTime"))
        _lastFullRefundTime = reader.ReadFromPath<Time>("LastFullRefundTime");
    }

    /// <summary>
    /// Creates a door for the ship along a provided door location.
    /// </summary>
    public Door CreateDoor(DoorRules rules, DoorLocation doorLoc)
    {
      if (rules == null)
        throw new ArgumentNullException("rules");
      // AddDoor raises DoorAdded, and OnPhysicalDoorAdded then decides whether the new door is
      // matched or unmatched.
      var door = new Door(rules, doorLoc);
      AddDoor(door);
      return door;
    }

    public void AddDoor(Door door)
    {
      base.AddDoor(door, null);
    }
    
    public void RemoveDoor(Door door, bool destroyed)
    {
      if (door == null)
        throw new ArgumentNullException("door");

      // DoorRemoving fires during this call, so the door has already left the unmatched set before
      // the hole check.
      base.RemoveDoor(door, null);
      // check to make sure we're surrounded by ship parts; if not, this is just a hole in the back of the ship, not a door
      if (destroyed && !door.Rules.IsHole)
      {
        // Destroyed parts count as well as live ones. A door on the edge of wreckage still becomes
        // a destroyed door when both sides had a part.
        bool checkExistsFront = Ship.Parts.HasPartAt(door.Location.Cell, PartRectType.Normal) || Ship.DestroyedParts.HasPartAt(door.Location.Cell, PartRectType.Normal);
        bool checkExistsBack = Ship.Parts.HasPartAt(door.Location.OppositeCell, PartRectType.Normal) || Ship.DestroyedParts.HasPartAt(door.Location.OppositeCell, PartRectType.Normal);

        if (checkExistsFront && checkExistsBack)
        {
          // replace this door with a hole
          Ship.DestroyedDoors.CreateDestroyedDoor(door.Rules, door.Location);
        }
      }
    }

    /// <summary>
    /// Matching is exact, on the same rules and the same location.
    /// </summary>
    public Door GetMatchingDoor(BlueprintDoor door)
    {
      return GetExactDoor(door.Rules, door.Location);
    }

    public void AddDiscount(DoorRules door)
    {
      if (door == null)
        throw new ArgumentNullException("door");
      // Expiring first means a count changed after a full refund starts again from an empty table.
      ExpireDiscounts();
      _discounts.AddCount(door, 1);
    }

    public void RemoveDiscount(DoorRules door)
    {
      if (door == null)
        throw new ArgumentNullException("door");
      ExpireDiscounts();
      _discounts.AddCount(door, -1);
    }

    /// <summary>
    /// The pairs are appended to the caller's dictionary rather than replacing its contents.
    /// </summary>
    public void GetDiscounts(IDictionary<DoorRules, int> discounts)
    {
      if (discounts == null)
        throw new ArgumentNullException("discounts");
      ExpireDiscounts();
      foreach (var pair in _discounts)
        discounts.Add(pair);
    }

    /// <summary>
    /// Yields the door slots along the rectangle's edges: horizontal slots on the top and bottom
    /// rows, then vertical slots on the left and right columns. For Left 0, Right 2, Top 0, Bottom
    /// 1 this gives horizontal (0,0), (0,1), (1,0), (1,1) and vertical (0,0), (2,0).
    /// </summary>
    public static IEnumerable<DoorLocation> GetAllDoorLocationsFor(IntRect rect)
    {
      for (int x = rect.Left; x < rect.Right; x++)
      {
        yield return new DoorLocation(new IntVector2D(x, rect.Top), DoorOrientation.Horizontal);
        yield return new DoorLocation(new IntVector2D(x, rect.Bottom), DoorOrientation.Horizontal);
      }

      for (int y = rect.Top; y < rect.Bottom; y++)
      {
        yield return new DoorLocation(new IntVector2D(rect.Left, y), DoorOrientation.Vertical);
        yield return new DoorLocation(new IntVector2D(rect.Right, y), DoorOrientation.Vertical);
      }
    }

    #region Event Handlers

    void OnShipComponentsCreated(object sender, EventArgs e)
    {
      Ship.BlueprintDoors.DoorAdded += OnBlueprintDoorAdded;
      Ship.BlueprintDoors.DoorRemoving += OnBlueprintDoorRemoving;
    }

    /// <summary>
    /// A blueprint door that appears beside an existing physical door turns that door from
    /// unmatched to matched.
    /// </summary>
    void OnBlueprintDoorAdded(BlueprintDoor blueprintDoor)
    {
      var door = GetMatchingDoor(blueprintDoor);
      if (door != null)
      {
        _unmatchedDoors.Remove(door);
        door.OnMatched(blueprintDoor);
        if (DoorMatched != null)
          DoorMatched(door);
      }
    }

    /// <summary>
    /// When its blueprint door goes, the physical door stays in place but becomes unmatched.
    /// </summary>
    void OnBlueprintDoorRemoving(BlueprintDoor blueprintDoor)
    {
      var door = GetMatchingDoor(blueprintDoor);
      if (door != null)
      {
        _unmatchedDoors.Add(door);
        door.OnUnmatched();
        if (DoorUnmatched != null)
          DoorUnmatched(door);
      }
    }

    void OnPhysicalDoorAdded(Door door)
    {
      var blueprintDoor = Ship.BlueprintDoors.GetMatchingBlueprintDoor(door);
      if (blueprintDoor == null)
      {
        _unmatchedDoors.Add(door);
        door.OnUnmatched();
        if (DoorUnmatched != null)
          DoorUnmatched(door);
        return;
      }
      else
      {
        door.OnMatched(blueprintDoor);
        if (DoorMatched != null)
          DoorMatched(door);
      }
    }

    /// <summary>
    /// Only drops the door from the set; no event is raised.
    /// </summary>
    void OnPhysicalDoorRemoving(Door door)
    {
      _unmatchedDoors.Remove(door);
    }

    void ExpireDiscounts()
    {
      // Runs once per refund time. Recording the new time stops later calls from clearing the
      // counts again.
      if (_lastFullRefundTime < Ship.FullRefundTime)
      {
        _discounts.Clear();
        _lastFullRefundTime = Ship.FullRefundTime;
      }
    }

    #endregion
  }
}
