using System.Collections.Generic;
using System.Linq;
using Garvetix.Crew;
using Garvetix.Localization;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Crew;
using Garvetix.Simulation;
using Halfling.Serialization.Generic;

namespace Garvetix.Ships.Crew.Jobs
{
    /// <summary>
    /// Sends crew floating in space whose oxygen is down to the warning level back to the nearest
    /// airlock of their home ship; boarding refills them, and crew aboard a ship no longer qualify.
    /// The sim holds one of these and hands it out directly (see CrewSoul's job update), ahead of
    /// any other job.
    /// </summary>
    internal class RefillO2Job : Job
    {
        private readonly SimRoot _sim;

        public override Part Part => null;

        /// <summary>
        /// This job is handed out directly and not through crew demand, so this member is never
        /// meant to be called.
        /// </summary>
        public override int DesiredCrew => throw new System.NotSupportedException();

        public RefillO2Job(SimRoot sim)
        {
            _sim = sim ?? throw new System.ArgumentNullException(nameof(sim));
        }

        public override bool ExistsInSim(SimRoot sim, bool allowNullSim = false)
        {
            if (sim == null && !allowNullSim)
                return false;

            return sim == _sim;
        }

        /// <summary>
        /// Crew in space running low on oxygen, with a home ship that has an airlock to go back to.
        /// </summary>
        public override bool IsValidFor(CrewSoul crew)
        {
            return crew.SpaceCrew is { } spaceCrew
                && spaceCrew.Oxygen <= GameApp.Rules.Crew.OxygenWarningLevel
                && crew.HomeShip != null
                && Airlock.GetAllOnShip(crew.HomeShip).Any();
        }

        public override Destination GetDestination(CrewSoul crew)
        {
            var homeShip = crew.HomeShip;
            var location = crew.SpaceCrew?.DetWorldLocation;
            if (homeShip == null || location == null)
                return default;

            var airlock = Airlock.GetNearestOnShip(homeShip, location.Value);
            return airlock != null ? new Destination(airlock.Part) : default;
        }

        public override bool GetSearchOrigin(out Destination? origin, out float distanceToOrigin, List<Ship> additionalSearchShips)
        {
            throw new System.NotSupportedException();
        }

        public override int? GetPriority(CrewSoul c, bool maybeBeingReplaced = false)
        {
            return GetBaseRolePriority(null);
        }

        public sealed override int? GetBaseRolePriority(Ships.Roles.Role role)
        {
            // Far above any real job's priority: breathing comes first.
            return 100000;
        }

        public override string GetJobName(CrewSoul c) => Strings.GetText("Jobs/IdleReturning");

        public void WriteTo(GenericSerialWriter writer)
        {
            WriteAssignedCrew(writer);
        }

        public void ReadFrom(GenericSerialReader reader)
        {
            ReadAssignedCrew(reader);
        }

        public override void AssignCrew(CrewSoul crew)
        {
            // Shared by all crew of the sim, so assignments are serialized like the homeless job's.
            lock (this)
                base.AssignCrew(crew);
        }

        public override void UnassignCrew(CrewSoul crew)
        {
            lock (this)
                base.UnassignCrew(crew);
        }

        protected override int GetTypeIntegrityHash() => 52718309;
    }
}
