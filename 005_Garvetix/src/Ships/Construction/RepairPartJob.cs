using System;
using System.Collections.Generic;
using Garvetix.Crew;
using Garvetix.Data;
using Garvetix.Ships.Crew.Jobs;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Construction;
using Halfling;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;

namespace Garvetix.Ships.Construction
{
    /// <summary>
    /// The crew work of a queued repair (see <see cref="QueuedPartRepair"/>): crew go to the
    /// damaged part and mend it as far as the resources delivered to its repair tracker pay for.
    /// </summary>
    internal class RepairPartJob : Job, IGenericSerializable, IGenericContentDeserializable
    {
        /// <summary>
        /// Stands for the repair work in a role's priorities, keyed with the part named by the
        /// ship rules' AssociateRepairJobWithPart.
        /// </summary>
        public static readonly ID<PartComponentRules> FakeComponentID =
            new ID<PartComponentRules>("RepairPartJob");

        private readonly Part _part;

        public override Part Part => _part;

        /// <summary>
        /// None while the delivered resources pay for no more health; otherwise one crewman per
        /// tile of the part, scaled by the share of health still missing (at least one).
        /// </summary>
        public override int DesiredCrew
        {
            get
            {
                var tracker = PartRepairTracker.GetRepairTracker(_part);
                if (tracker == null || tracker.MaxRepairHealth <= _part.Health)
                    return 0;

                var missing = 1f - (float)_part.Health / _part.Rules.MaxHealth;
                return Mathx.Max((int)Mathx.Ceiling(missing * _part.PhysicalRect.Area), 1);
            }
        }

        public override NonContiguousCrewSearchMode AllowNonContiguousCrewSearch => NonContiguousCrewSearchMode.EnabledWithoutAirlock;

        public RepairPartJob(Part part)
        {
            _part = part ?? throw new ArgumentNullException(nameof(part));
        }

        /// <summary>
        /// As for construction: crew of another ship help only where the mode lets their ship help
        /// this one, and crew carrying a resource must put it down first.
        /// </summary>
        public override bool IsValidFor(CrewSoul crew)
        {
            if (crew.HomeShip != Ship && (crew.HomeShip == null || !Sim.Mode.CanShipHelpWithConstruction(crew.HomeShip, Ship)))
                return false;
            if (crew.CarriedResource.Quantity > 0)
                return false;
            return true;
        }

        public override Destination GetDestination(CrewSoul crew)
        {
            return new(Ship, _part.LocalCenter, distance: crew.Rules.ConstructDistance);
        }

        public override bool GetSearchOrigin(out Destination? origin, out float distanceToOrigin, List<Ship> additionalSearchShips)
        {
            origin = new(Ship, _part.LocalCenter);
            distanceToOrigin = 0f;
            GetNearbyConstructionHelperShips(Ship, additionalSearchShips);
            return true;
        }

        /// <summary>
        /// Each visit repairs for the time spent; the crewman comes back while the delivered
        /// resources still pay for more health.
        /// </summary>
        public override void OnCrewArrived(CrewSoul crew, Time dt, out Destination newDest)
        {
            var tracker = PartRepairTracker.GetRepairTracker(_part);
            if (tracker == null || _part.Ship != Ship)
            {
                newDest = default;
                return;
            }

            using (Sim.PushCurrentActionSourcePlayer(crew.PlayerIndex))
            {
                tracker.DoRepair(dt);
                newDest = _part.Health < tracker.MaxRepairHealth ? GetDestination(crew) : new Destination();
                crew.SpaceCrew?.RenewConstructionBeams(_part);
            }
        }

        public override int? GetBaseRolePriority(Ships.Roles.Role role)
        {
            if (Ship == null)
                return default;

            int priority;
            if (Ship.Rules.AssociateRepairJobWithPart != null)
            {
                var priorityKey = new Ships.Roles.PriorityKey(Ship.Rules.AssociateRepairJobWithPart.Value, FakeComponentID);
                if (role == null || !role.Priorities.TryGetValue(priorityKey, out priority))
                    priority = Ship.Rules.DefaultRepairPriority;
            }
            else
                priority = Ship.Rules.DefaultRepairPriority;

            // A priority of zero or less turns the job off for this role.
            return priority <= 0 ? null : priority;
        }

        public override string GetJobName(CrewSoul c) => Localization.Strings.FormatText("Jobs/RepairFmt", StringTools.EscapeForXml(_part.Rules.NameKey.Text));

        protected override int GetTypeIntegrityHash() => 5129877;

        protected override bool OverrideExclusiveAssignment() => true;

        void IGenericSerializable.WriteTo(GenericSerialWriter writer, ProgressTracker progressTracker, System.Reflection.MemberInfo member)
        {
            WriteAssignedCrew(writer);
        }

        void IGenericContentDeserializable.ReadContentFrom(GenericSerialReader reader, ProgressTracker progressTracker, System.Reflection.MemberInfo member)
        {
            ReadAssignedCrew(reader);
        }
    }
}
