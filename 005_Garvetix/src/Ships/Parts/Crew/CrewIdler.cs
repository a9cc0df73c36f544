/*
 * A part component that records itself in two static lookups: one by the Part it belongs to and
 * one by each ContiguousPathSet that Part is in. GetAllOnPart and GetAllInSet read those lookups.
 * Adding to or removing from a part keeps both lookups current, both by following the part's
 * path-set events and by replaying the sets the part already belongs to. Separately, attaching
 * registers the idler as an idle station with the ship's jobs, except while the part is on fire.
 * Fire ignition and extinguishing then remove and re-add that station.
 */
using Garvetix.Crew;
using Garvetix.Ships.Crew;
using Garvetix.Ships.Crew.Pathing;
using Halfling.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Garvetix.Ships.Parts.Crew
{
  internal class CrewIdler : PartComponent
  {
    /// <summary>
    /// ConditionalWeakTable drops an entry once its key is collected. Lists that have become empty
    /// are otherwise left in place.
    /// </summary>
    private static readonly ConditionalWeakTable<Part, List<CrewIdler>> s_partIdlers = new ConditionalWeakTable<Part, List<CrewIdler>>();
    private static readonly ConditionalWeakTable<ContiguousPathSet, List<CrewIdler>> s_pathSetIdlers = new ConditionalWeakTable<ContiguousPathSet, List<CrewIdler>>();

    public CrewIdlerRules Rules { get; }

    public List<CrewSoul> AssignedCrew { get; } = new List<CrewSoul>();

    public CrewIdler(CrewIdlerRules rules)
      : base(rules)
    {
      this.Rules = rules;
    }

    public static IEnumerable<CrewIdler> GetAllOnPart(Part part)
    {
      if (part == null)
        throw new ArgumentNullException(nameof (part));
      List<CrewIdler> crewIdlerList;
      // Returns the stored list itself, not a copy, so enumeration must finish before any idler on
      // that part is added or removed.
      return CrewIdler.s_partIdlers.TryGetValue(part, out crewIdlerList) ? crewIdlerList : Enumerable.Empty<CrewIdler>();
    }

    public static IEnumerable<CrewIdler> GetAllInSet(ContiguousPathSet set)
    {
      if (set == null)
        throw new ArgumentNullException(nameof (set));
      List<CrewIdler> crewIdlerList;
      return CrewIdler.s_pathSetIdlers.TryGetValue(set, out crewIdlerList) ? crewIdlerList : Enumerable.Empty<CrewIdler>();
    }

    protected sealed override void OnAddedToPart(Part part)
    {
      List<CrewIdler> crewIdlerList;
      if (!CrewIdler.s_partIdlers.TryGetValue(part, out crewIdlerList))
        CrewIdler.s_partIdlers.Add(part, crewIdlerList = new List<CrewIdler>());
      crewIdlerList.Add(this);
      // Subscribing handles future set changes, and the loop registers the sets the part is
      // already in.
      part.AddedToContiguousPathSet += new Action<ContiguousPathSet, IntRect>(this.OnAddedToPathSet);
      part.RemovedFromContiguousPathSet += new Action<ContiguousPathSet, IntRect>(this.OnRemovedFromPathSet);
      foreach (ValueTuple<ContiguousPathSet, IntRect> contiguousPathSet in part.ContiguousPathSets)
        this.OnAddedToPathSet(contiguousPathSet.Item1, contiguousPathSet.Item2);
    }

    protected sealed override void OnRemovedFromPart(Part part)
    {
      // OnRemovedFromPathSet throws for a set it cannot find this idler in, so every current set
      // must have been registered when the idler was added.
      part.AddedToContiguousPathSet -= new Action<ContiguousPathSet, IntRect>(this.OnAddedToPathSet);
      part.RemovedFromContiguousPathSet -= new Action<ContiguousPathSet, IntRect>(this.OnRemovedFromPathSet);
      foreach (ValueTuple<ContiguousPathSet, IntRect> contiguousPathSet in part.ContiguousPathSets)
        this.OnRemovedFromPathSet(contiguousPathSet.Item1, contiguousPathSet.Item2);
      List<CrewIdler> crewIdlerList;
      // Throws if this idler was never registered for the part or was already removed. The
      // path-set entries have been removed by then.
      if (!CrewIdler.s_partIdlers.TryGetValue(part, out crewIdlerList) || !crewIdlerList.Remove(this))
        throw new InvalidOperationException("Was not associated with part.");
    }

    protected sealed override void OnPartAttached()
    {
      this.Part.FireIgnited += new EventHandler<EventArgs>(this.OnPartFireIgnited);
      this.Part.FireExtinguished += new EventHandler<EventArgs>(this.OnPartFireExtinguished);
      // When the part is on fire at attach time, registration waits for FireExtinguished.
      if (this.Part.IsOnFire)
        return;
      this.Ship.Jobs.AddIdleStation(this);
    }

    protected sealed override void OnPartDetaching()
    {
      this.Part.FireIgnited -= new EventHandler<EventArgs>(this.OnPartFireIgnited);
      this.Part.FireExtinguished -= new EventHandler<EventArgs>(this.OnPartFireExtinguished);
      // While on fire the station is already out of the job list, since it was removed on ignition
      // or never added, so it is not removed again.
      if (this.Part.IsOnFire)
        return;
      this.Ship.Jobs.RemoveIdleStation(this);
    }

    private void OnPartFireIgnited(object sender, EventArgs e) => this.Ship.Jobs.RemoveIdleStation(this);

    private void OnPartFireExtinguished(object sender, EventArgs e) => this.Ship.Jobs.AddIdleStation(this);

    private void OnAddedToPathSet(ContiguousPathSet set, IntRect subPart)
    {
      List<CrewIdler> crewIdlerList;
      // Each add appends one entry and each removal takes one entry away, so adds and removes for
      // a set must pair up.
      if (!CrewIdler.s_pathSetIdlers.TryGetValue(set, out crewIdlerList))
        CrewIdler.s_pathSetIdlers.Add(set, crewIdlerList = new List<CrewIdler>());
      crewIdlerList.Add(this);
    }

    private void OnRemovedFromPathSet(ContiguousPathSet set, IntRect subPart)
    {
      List<CrewIdler> crewIdlerList;
      if (!CrewIdler.s_pathSetIdlers.TryGetValue(set, out crewIdlerList) || !crewIdlerList.Remove(this))
        throw new InvalidOperationException("Was not associated with a ContiguousPathSet.");
    }
  }
}
