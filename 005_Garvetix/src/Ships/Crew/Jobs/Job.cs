using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Halfling.Geometry;
using Halfling.Random;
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
        public SimRoot Sim => Ship.Sim;
        public Rand Rand => Ship.Rand;

        public ReadOnlyCollection<Crewman> AssignedCrew { get; }

        public abstract Part Part { get; }
        public abstract int DesiredCrew { get; }
        public virtual int MinAssignedCrew => 0;

        public abstract Destination GetDestination(Crewman crewman);
        public abstract bool GetSearchOrigin(out IntRect? origin, out float distanceToOrigin);

        public abstract string GetJobName(Crewman c);


        readonly List<Crewman> _assignedCrew = new List<Crewman>();

        protected Job()
        {
            AssignedCrew = _assignedCrew.AsReadOnly();
        }

        public void GetIntegrityHash(IntegrityHash iHash)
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
        public virtual bool IsCurrentlyValidFor(Crewman crewman) => true;
        public virtual bool CanAssignCrewman(Crewman crewman) => true;
        public virtual bool IsCrewmanSticky(Crewman crewman) => false;
        public virtual void UpdateDestinationOf(Crewman crewman, ref Destination destination)
        {
            if (crewman == null) { throw new ArgumentNullException(nameof(crewman)); }
        }
        public virtual void OnCrewmanArrived(Crewman crewman, out Destination newDest)
        {
            if (crewman == null) { throw new ArgumentNullException(nameof(crewman)); }
            newDest = GetDestination(crewman);
        }
        public abstract int? GetBaseRolePriority(Ships.Roles.Role role);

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
        public virtual int? GetPriority(Crewman c)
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
        public virtual float GetRemainingDistance(Crewman crewman) => crewman.RemainingPathLength;
        public event Action<Job,Crewman> CrewmanAssigned;
        public event Action<Job,Crewman> CrewmanUnassigned;
        public interface ICrewmanMembers
        {
            void OnAssignedToJob(Job job);
            void OnUnassignedFromJob();
        }
        /// <summary>
        /// The crewman must be free first; callers moving a crewman unassign it from its previous
        /// job before calling this.
        /// </summary>
        public void AssignCrewman(Crewman crewman)
        {
            if (crewman == null) { throw new ArgumentNullException(nameof(crewman)); }
            if (crewman.Job != null) { throw new InvalidOperationException("The specified crewman already has a job."); }
            _assignedCrew.Add(crewman);
            ((ICrewmanMembers)crewman).OnAssignedToJob(this);
            CrewmanAssigned?.Invoke(this, crewman);
        }
        public void UnassignCrewman(Crewman crewman)
        {
            if (crewman == null) { throw new ArgumentNullException(nameof(crewman)); }
            if (!ReferenceEquals(crewman.Job, this)) { throw new InvalidOperationException("The specified crewman is not assigned to this job."); }
            _assignedCrew.Remove(crewman);
            ((ICrewmanMembers)crewman).OnUnassignedFromJob();
            CrewmanUnassigned?.Invoke(this, crewman);
        }
        public virtual void WriteTo(GenericSerialWriter writer)
        {
            if (writer == null) { throw new ArgumentNullException(nameof(writer)); }
            writer.WriteToPath("AssignedCrew", _assignedCrew);
        }
        /// <summary>
        /// Saved crew are reassigned in saved order through AssignCrewman, so a crewman already
        /// holding a job makes loading throw.
        /// </summary>
        public virtual void ReadFrom(GenericSerialReader reader)
        {
            if (reader == null) { throw new ArgumentNullException(nameof(reader)); }
            if (reader.HasValueAt("AssignedCrew"))
            {
                var assignedCrew = reader.ReadFromPath<Crewman[]>("AssignedCrew");
                for (var i = 0; i < assignedCrew.Length; i++)
                {
                    AssignCrewman(assignedCrew[i]);
                }
            }
        }
        public virtual string GetDebugText(Crewman crewman)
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
        }
        void JobManager.IJobMembers.OnRemovingFromShip()
        {
            Ship = null;
        }
    }
}
