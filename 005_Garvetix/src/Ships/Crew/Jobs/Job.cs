using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Garvetix.Crew;
using Garvetix.Data;
using Garvetix.Resources;
using Garvetix.Game;
using Halfling.Geometry;
using Halfling.Random;
using Halfling.Timing;
using Halfling.Serialization.Binary;
using Halfling.Serialization.Generic;
using Garvetix.Game.Multiplayer;
using Garvetix.Ships.Parts;
using Garvetix.Simulation;

namespace Garvetix.Ships.Crew.Jobs
{
    abstract class Job :
        JobManager.IJobMembers
    {
        public const int TARGETED_PRIORITY_BONUS = 100;


        public Ship Ship { get; private set; }
        /// <summary>
        /// The sim the job was added to through its ship; jobs the sim holds itself (homeless, O2)
        /// have no ship and keep their own sim.
        /// </summary>
        public SimRoot Sim => p_sim ?? Ship?.Sim;
        public GameRoot Game => Sim?.Game;
        public Rand Rand => Ship.Rand;

        public ReadOnlyCollection<CrewSoul> AssignedCrew { get; }

        public abstract Part Part { get; }
        public abstract int DesiredCrew { get; }
        public virtual int MinAssignedCrew => 0;
        /// <summary>True when the job keeps the crew it was given and the job search leaves it alone.</summary>
        public virtual bool StaticCrewAssignments => false;
        public virtual NonContiguousCrewSearchMode AllowNonContiguousCrewSearch => NonContiguousCrewSearchMode.Disabled;
        /// <summary>A job with nothing to do right now.</summary>
        public virtual bool IsNonActive => false;
        public virtual bool IsLowPriority => false;

        public abstract Destination GetDestination(CrewSoul crew);
        /// <summary>
        /// Where the crew search starts; jobs that crew of other ships may take add those ships to
        /// <paramref name="additionalSearchShips"/>.
        /// </summary>
        public abstract bool GetSearchOrigin(out Destination? origin, out float distanceToOrigin, List<Ship> additionalSearchShips);

        public abstract string GetJobName(CrewSoul c);


        readonly List<CrewSoul> _assignedCrew = new List<CrewSoul>();
        SimRoot p_sim;

        protected Job()
        {
            AssignedCrew = _assignedCrew.AsReadOnly();
        }

        public virtual void GetIntegrityHash(IntegrityHash iHash)
        {
            _assignedCrew.Count.GetIntegrityHash(iHash);
            GetTypeIntegrityHash().GetIntegrityHash(iHash);
        }

        protected abstract int GetTypeIntegrityHash();

        public virtual void OnUpdatingCrew(out bool wasExpensive)
        {
            wasExpensive = false;
        }

        public virtual void OnUpdatedCrew()
        {
        }
        /// <summary>
        /// Whether the job belongs to <paramref name="sim"/>: its ship must be there. A job off any
        /// ship counts as being in a null sim only when <paramref name="allowNullSim"/> says so.
        /// </summary>
        public virtual bool ExistsInSim(SimRoot sim, bool allowNullSim = false)
        {
            if (sim == null)
                return allowNullSim && Sim == null;
            return Ship != null && Ship.ExistsInSim(sim);
        }
        /// <summary>
        /// Crew of this job's ship in the same sim may take it, unless they carry a resource other
        /// than the one the job wants.
        /// </summary>
        public virtual bool IsValidFor(CrewSoul crew)
        {
            if (crew == null) { throw new ArgumentNullException(nameof(crew)); }
            if (crew.Sim != Sim || crew.HomeShip != Ship) { return false; }
            if (crew.CarriedResource.Quantity > 0 && crew.CarriedResource.Type != GetDesiredResourceType()) { return false; }
            return true;
        }
        public virtual bool IsCrewmanSticky(CrewSoul crewman) => false;
        public virtual void UpdateDestinationOf(CrewSoul crewman, ref Destination destination)
        {
            if (crewman == null) { throw new ArgumentNullException(nameof(crewman)); }
        }
        public virtual void OnCrewArrived(CrewSoul crewman, Time dt, out Destination newDest)
        {
            if (crewman == null) { throw new ArgumentNullException(nameof(crewman)); }
            newDest = GetDestination(crewman);
        }
        public abstract int? GetBaseRolePriority(Ships.Roles.Role role);
        /// <summary>The resource type crew may carry into this job; none by default.</summary>
        protected virtual ID<ResourceRules> GetDesiredResourceType() => default;

        /// <summary>
        /// Role-based priority used to find the best priority any crewman could reach; the bonus
        /// applies when any crew source targets the part, whichever crewman that is.
        /// </summary>
        public int? GetPriority(Ships.Roles.Role role)
        {
            var baseNullable = GetBaseRolePriority(role);
            if (baseNullable is int basePriority)
            {
                // Example: base priority 5 on a targeted part gives 105.
                if (Part != null && Parts.Crew.CrewSource.IsPartTargeted(Part))
                {
                    return basePriority + TARGETED_PRIORITY_BONUS;
                }
                return basePriority;
            }
            return null;
        }
        public virtual int GetMaxPriorityBonus()
        {
            if (Part != null && Parts.Crew.CrewSource.IsPartTargeted(Part))
            {
                return TARGETED_PRIORITY_BONUS;
            }
            return 0;
        }
        /// <summary>
        /// Per-crewman priority: a crewman whose crew source has targeted parts gets the bonus only
        /// on those parts, and is refused (null) elsewhere unless OverrideExclusiveAssignment lets
        /// the base priority through.
        /// </summary>
        public virtual int? GetPriority(CrewSoul c, bool maybeBeingReplaced = false)
        {
            var basePriorityN = GetBaseRolePriority(c.Role);
            if (basePriorityN.HasValue)
            {
                var basePriority = basePriorityN.GetValueOrDefault();
                var crewSource = c.CrewSource;
                if (crewSource?.TargetedParts != null)
                {
                    if (crewSource.IsTargetingPart(Part))
                    {
                        return basePriority + TARGETED_PRIORITY_BONUS;
                    }
                    // Null here keeps a targeting crewman off every part outside its targets.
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
        protected virtual bool OverrideExclusiveAssignment() => false;
        /// <summary>
        /// Path left for crew aboard a ship, straight-line distance to the destination for crew
        /// in space, and float.MaxValue when neither is known.
        /// </summary>
        public virtual float GetRemainingDistance(CrewSoul crewman)
        {
            if (crewman.ShipCrew is { } shipCrew)
                return shipCrew.RemainingPathLength;
            if (crewman.Form != null && crewman.Destination.SpacePoint is Vector2 point)
                return crewman.Form.DetWorldLocation.DistanceTo(point);
            return float.MaxValue;
        }
        public interface ICrewSoulMembers
        {
            void OnAssignedToJob(Job job);
            void OnUnassignedFromJob();
        }
        /// <summary>
        /// The crewman must be free first; callers moving a crewman unassign it from its previous
        /// job before calling this.
        /// </summary>
        public virtual void AssignCrew(CrewSoul crewman)
        {
            if (crewman == null) { throw new ArgumentNullException(nameof(crewman)); }
            if (crewman.Job != null) { throw new InvalidOperationException("The specified crewman already has a job."); }
            _assignedCrew.Add(crewman);
            ((ICrewSoulMembers)crewman).OnAssignedToJob(this);
            OnCrewAssigned(crewman);
        }
        public virtual void UnassignCrew(CrewSoul crewman)
        {
            if (crewman == null) { throw new ArgumentNullException(nameof(crewman)); }
            if (!ReferenceEquals(crewman.Job, this)) { throw new InvalidOperationException("The specified crewman is not assigned to this job."); }
            _assignedCrew.Remove(crewman);
            ((ICrewSoulMembers)crewman).OnUnassignedFromJob();
            OnCrewUnassigned(crewman);
        }
        protected virtual void OnCrewAssigned(CrewSoul crew) { }
        protected virtual void OnCrewUnassigned(CrewSoul crew) { }
        protected void WriteAssignedCrew(GenericSerialWriter writer)
        {
            if (writer == null) { throw new ArgumentNullException(nameof(writer)); }
            writer.WriteToPath("AssignedCrew", _assignedCrew);
        }
        /// <summary>
        /// Saved crew are reassigned in saved order through AssignCrew, so a crewman already
        /// holding a job makes loading throw.
        /// </summary>
        protected void ReadAssignedCrew(GenericSerialReader reader)
        {
            if (reader == null) { throw new ArgumentNullException(nameof(reader)); }
            if (reader.HasValueAt("AssignedCrew"))
            {
                var assignedCrew = reader.ReadFromPath<CrewSoul[]>("AssignedCrew");
                for (var i = 0; i < assignedCrew.Length; i++)
                {
                    AssignCrew(assignedCrew[i]);
                }
            }
        }
        /// <summary>
        /// Adds to <paramref name="ships"/> the other ships in the sim whose crew may help build on
        /// <paramref name="ship"/>: those the mode allows, and near enough that their crew would
        /// not lose their home ship.
        /// </summary>
        public static void GetNearbyConstructionHelperShips(Ship ship, List<Ship> ships)
        {
            if (ship?.Sim == null || ships == null) { return; }
            var bounds = ship.DetWorldBoundingCircle;
            foreach (var other in ship.Sim.Ships)
            {
                if (other == ship || ships.Contains(other)) { continue; }
                if (!ship.Sim.Mode.CanShipHelpWithConstruction(other, ship)) { continue; }
                if (bounds.Center.DistanceTo(other.DetWorldBoundingCircle) - bounds.Radius > GameApp.Rules.Crew.LoseHomeShipWarningDistance) { continue; }
                ships.Add(other);
            }
        }
        protected virtual void OnAddedToShip() { }
        protected virtual void OnRemovingFromShip() { }
        protected virtual void OnAddedToSim(SimRoot sim) { }
        protected virtual void OnRemovingFromSim() { }
        public virtual string GetDebugText(CrewSoul crewman)
        {
            return $"{GetType().Name}\nPriority: {GetPriority(crewman)?.ToString() ?? "NULL"}";
        }

        public override string ToString()
        {
            return $"{GetType().Name}: {AssignedCrew.Count} crew assigned";
        }


        void JobManager.IJobMembers.OnAddedToShip(Ship ship)
        {
            Ship = ship;
            OnAddedToShip();
        }
        void JobManager.IJobMembers.OnRemovingFromShip()
        {
            OnRemovingFromShip();
            Ship = null;
        }
        void JobManager.IJobMembers.OnAddedToSim(SimRoot sim)
        {
            p_sim = sim;
            OnAddedToSim(sim);
        }
        void JobManager.IJobMembers.OnRemovingFromSim()
        {
            OnRemovingFromSim();
            p_sim = null;
        }
    }
}
