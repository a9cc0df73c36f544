/*
 * Fallback job for crew that have no home ship. Its very low priority lets other jobs take
 * precedence. Crew stranded in a part with no contiguous airlock are culled if the sim mode
 * allows; otherwise they are sent to a random reachable part. All other homeless crew wander at
 * random within a circle around the point where they were first seen. Assignment and the
 * wander-origin map are guarded by lock(this).
 */
using System.Collections.Generic;
using System.Linq;
using Garvetix.Crew;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Crew;
using Garvetix.Simulation;
using Halfling.Geometry;
using Halfling.Pooling;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;

namespace Garvetix.Ships.Crew.Jobs
{
    internal class HomelessJob : Job
    {
        private readonly SimRoot _sim;

        public override Parts.Part Part => null;

        /// <summary>
        /// DesiredCrew, GetSearchOrigin and GetJobName all throw NotSupportedException for this
        /// job.
        /// </summary>
        public override int DesiredCrew => throw new System.NotSupportedException();
        public override bool IsLowPriority => true;

        [Serialize(Optional = true, ReadContentOnly = true)]
        private readonly Dictionary<CrewSoul, Vector2> _wanderOrigins = new();

        public HomelessJob(SimRoot sim)
        {
            _sim = sim ?? throw new System.ArgumentNullException(nameof(sim));
        }

        public override bool ExistsInSim(SimRoot sim, bool allowNullSim = false)
        {
            if (sim == null && !allowNullSim)
                return false;

            // _sim is never null, so only the sim the job was built with matches; a null sim never
            // does.
            return sim == _sim;
        }

        public override bool IsValidFor(CrewSoul crew)
        {
            return crew.HomeShip == null;
        }

        public override Destination GetDestination(CrewSoul crew)
        {
            var currentPart = crew.ShipCrew?.CurrentPart;
            if (currentPart != null && !Airlock.HasContiguousWith(currentPart, crew.ShipCrew.CurrentCell))
            {
                if (crew.Sim.Mode.AllowCullHomelessCrew(crew))
                    crew.Sim.EnqueueDeterministic(crew.UniqueID, () => crew.Delete(true));
                else
                {
                    using var partContiguousWithPartWeAreIn = TempList<Part>.Alloc(currentPart.Ship.PathContiguity.SearchPartsFrom(currentPart).Select(t => t.Item1));
                    // Random pick among the parts contiguous with the one the crew stand in.
                    return new(_sim.Rand.SelectElement(partContiguousWithPartWeAreIn));
                }
            }

            Vector2 origin;
            lock (this)
            {
                // The first call records the crew's current world location, so later calls keep
                // wandering around that same point.
                if (!_wanderOrigins.TryGetValue(crew, out origin))
                    _wanderOrigins.Add(crew, origin = crew.Form.DetWorldLocation);
            }

            var wander = new Circle(ref origin, GameApp.Rules.Crew.HomelessWanderDistance);
            return new(_sim.Rand.PointInside(wander));
        }

        public override bool GetSearchOrigin(out Destination? origin, out float distanceToOrigin, List<Ship> additionalSearchShips)
        {
            throw new System.NotSupportedException();
        }

        public override int? GetPriority(CrewSoul c, bool maybeBeingReplaced = false)
        {
            // The priority ignores the crew and comes from the fixed base priority.
            return GetBaseRolePriority(null);
        }

        public sealed override int? GetBaseRolePriority(Ships.Roles.Role role)
        {
            return -100000; // So that no crew are ever unemployed!
        }

        public override string GetJobName(CrewSoul c) => throw new System.NotSupportedException();

        public void WriteTo(GenericSerialWriter writer)
        {
            // Writes the reflective fields, then the assigned crew; ReadFrom reads them back in
            // the same order.
            writer.ReflectiveWrite(this);
            WriteAssignedCrew(writer);
        }

        public void ReadFrom(GenericSerialReader reader)
        {
            reader.ReflectiveRead(this);
            ReadAssignedCrew(reader);
        }

        public override void AssignCrew(CrewSoul crew)
        {
            lock (this)
                base.AssignCrew(crew);
        }

        public override void UnassignCrew(CrewSoul crew)
        {
            lock (this)
                base.UnassignCrew(crew);
        }

        /// <summary>
        /// Drops the crew's wander origin, so a later assignment records a fresh one.
        /// </summary>
        protected sealed override void OnCrewUnassigned(CrewSoul crew) => _wanderOrigins.Remove(crew);
        protected override int GetTypeIntegrityHash() => 68768741;
    }
}
