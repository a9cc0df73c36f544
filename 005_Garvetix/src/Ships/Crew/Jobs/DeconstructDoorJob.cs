/*
 * Crew job that salvages a door, one resource pickup per crew visit. The first arrival turns an
 * intact door into an under-construction door at the same location and prepares its tracker for
 * deconstruction. Each arrival takes resources from the tracker, reports what the crew then
 * carries through ResourcesRemoved, and unassigns that crew. DesiredCrew counts the pickups still
 * needed. Only the assigned crew are serialized.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Garvetix.Crew;
using Garvetix.Data;
using Garvetix.Resources;
using Garvetix.Ships.Doors;
using Garvetix.Simulation;
using Halfling;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;

namespace Garvetix.Ships.Crew.Jobs
{
    internal class DeconstructDoorJob : Job, IGenericSerializable, IGenericContentDeserializable
    {
        public Doors.Door Door { get; private set; }
        public override Parts.Part Part => null;
        
        public override int DesiredCrew
        {
            get
            {
                // An intact door asks for one crew per nugget its resources would fill.
                if (Door.IsUnderConstruction)
                {
                    var constructionTracker = DoorConstructionTracker.GetConstructionTracker(Door);
                    // It's 0 if no more resources must be picked up, even if there's still construction to undo.
                    // Also no matter which kind of resources must be picked up, since for now the assumption is that
                    // crew carry only one single Resource type at a time.
                    return constructionTracker.GetRemainingDeconstructionPickups();
                }
                else
                {
                    var desired = 0;
                    foreach (var (resID, quantity) in Door.Rules.Resources)
                    {
                        if (quantity > 0)
                        {
                            var rules = resID.GetResourceRules();
                            // Ceiling division. Example: quantity 25 with MaxPerNugget 10 gives
                            // (25 + 9) / 10 = 3 crew.
                            var workers = (quantity + rules.MaxPerNugget - 1) / rules.MaxPerNugget;
                            desired += workers;
                        }
                    }
                    return desired;
                }
            }
        }

        public override NonContiguousCrewSearchMode AllowNonContiguousCrewSearch => NonContiguousCrewSearchMode.EnabledWithoutAirlock;

        /// <summary>
        /// Raised after each pickup with the type and quantity the crew is then carrying.
        /// </summary>
        public event Action<ID<ResourceRules>, int> ResourcesRemoved;

        private bool _doorSideToggle;

        public DeconstructDoorJob(Door door)
        {
            // A null door throws ArgumentNullException.
            Door = door ?? throw new ArgumentNullException(nameof(door));
        }

        public override bool IsValidFor(CrewSoul crew)
        {
            // Crew of another ship qualify only if the sim mode lets their home ship help; crew
            // with no home ship qualify only when Ship is also null.
            if (crew.HomeShip != Ship)
                if (crew.HomeShip == null || !Sim.Mode.CanShipHelpWithConstruction(crew.HomeShip, Ship))
                    return false;

            // Crew already carrying something cannot take a pickup.
            if (crew.CarriedResource.Quantity > 0)
                return false;

            var crewHomeShip = crew.HomeShip;
            if (crewHomeShip != null)
            {
                if (crewHomeShip.Ftl.IsPreparingToJump)
                    return false;

                var worldCenter = Door.DetWorldCenter;
                var homeShipCircle = crewHomeShip.DetWorldBoundingCircle;

                if (worldCenter.DistanceTo(homeShipCircle) > GameApp.Rules.Crew.LoseHomeShipWarningDistance)
                    // It's too far!
                    return false;
            }

            return true;
        }

        public override Destination GetDestination(CrewSoul crew)
        {
            // Unlike GetSearchOrigin, this does not check for a door with no ship.
            return new Destination(Door.Ship, Door.LocalCenter);
        }

        /// <summary>
        /// The search starts at the door; crew of nearby ships that may help with construction are
        /// searched too. A door no longer on a ship has no origin.
        /// </summary>
        public override bool GetSearchOrigin(out Destination? origin, out float distanceToOrigin, List<Ship> additionalSearchShips)
        {
            distanceToOrigin = 0f;
            if (Door.Ship == null)
            {
                origin = null;
                return false;
            }
            origin = new Destination(Door.Ship, Door.LocalCenter);
            GetNearbyConstructionHelperShips(Door.Ship, additionalSearchShips);
            return true;
        }

        public override void OnCrewArrived(CrewSoul crew, Time dt, out Destination newDest)
        {
            var showConstructionEffect = false;

            if (!Door.IsUnderConstruction)
            {
                // The ship is read before the door is removed, so the replacement is created on
                // the same ship.
                var ship = Door.Ship;
                Door.Flags |= DoorFlags.ConvertingToUnderConstruction;
                ship.Doors.RemoveDoor(Door, false);
                // Door.Rules, Location and Flags are read from the old door before Door is
                // reassigned. The BuiltByPlayer flag carries over and the new door is made under
                // construction.
                Door = ship.Doors.CreateDoor(Door.Rules, Door.Location, (Door.Flags & DoorFlags.BuiltByPlayer) != 0, true);
                showConstructionEffect = true;
            }

            var constructionTracker = DoorConstructionTracker.GetConstructionTracker(Door);

            // Only a door converted on this visit gets its tracker initialised for deconstruction.
            if (showConstructionEffect)
                constructionTracker.InitForDeconstruction();

            constructionTracker.TakeResources(crew, true);

            ResourcesRemoved?.Invoke(crew.CarriedResource.Type, crew.CarriedResource.Quantity);

            // Each crew makes a single pickup and leaves the job with an empty destination.
            UnassignCrew(crew);

            newDest = new Destination();
        }

        public override int? GetBaseRolePriority(Ships.Roles.Role role)
        {
            int priority;
            // Same lookup as for construction, keyed by SalvageJob's fake deconstruct component
            // and using the deconstruct default. A value of 0 or below gives null. Ship must not
            // be null here.
            if (Ship.Rules.AssociateDeconstructJobWithPart != null)
            {
                var priorityKey = new Ships.Roles.PriorityKey(Ship.Rules.AssociateDeconstructJobWithPart.Value, SalvageJob.FakeDeconstructComponentID);
                if (role == null || !role.Priorities.TryGetValue(priorityKey, out priority))
                    priority = Ship.Rules.DefaultDeconstructPriority;
            }
            else
                priority = Ship.Rules.DefaultDeconstructPriority;

            return priority <= 0 ? null : priority;
        }

        public override string GetJobName(CrewSoul c) => Localization.Strings.FormatText("Jobs/SalvageFmt", StringTools.EscapeForXml(Door.Rules.NameKey.Text));

        protected override int GetTypeIntegrityHash() => 6548351;

        void IGenericSerializable.WriteTo(GenericSerialWriter writer, ProgressTracker progressTracker, MemberInfo member)
        {
            WriteAssignedCrew(writer);
        }

        void IGenericContentDeserializable.ReadContentFrom(GenericSerialReader reader, ProgressTracker progressTracker, MemberInfo member)
        {
            ReadAssignedCrew(reader);
        }

        protected override bool OverrideExclusiveAssignment() => true;
    }
}
