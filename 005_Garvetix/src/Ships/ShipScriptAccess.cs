/*
 * Gives scripts a read-only view of one ship, forwarding each property to the ship's metadata,
 * physics, parts, crew, commands and fire state. Every read is live, with nothing cached. Methods
 * that take another ShipScriptAccess unwrap its ship before calling the same check on the wrapped
 * ship.
 */
using Garvetix.Data;
using Garvetix.Ships.Commands;
using Garvetix.Ships.Parts;
using System;

namespace Garvetix.Ships
{
    public class ShipScriptAccess
    {
        private readonly Ship _ship;

        internal ShipScriptAccess(Ship ship)
        {
            // The null check here is what lets every property below read _ship without its own
            // check.
            _ship = ship ?? throw new ArgumentNullException(nameof(ship));
        }

        public string Name => _ship.Metadata.ShipName;
        public int PlayerIndex => _ship.Metadata.PlayerIndex;
        public Halfling.Geometry.Vector2 Location => _ship.Physics.WorldCenter;
        public Halfling.Geometry.Direction Rotation => _ship.Physics.Rotation;
        /// <summary>
        /// Adds the flight direction, converted to float, to the body rotation, giving the heading
        /// the ship moves toward.
        /// </summary>
        public Halfling.Geometry.Direction ForwardRotation => _ship.Physics.Rotation + (float)_ship.FlightDirection;
        public float Radius => _ship.Parts.BoundingRadius;
        public Halfling.Geometry.Vector2 LinearVelocity => _ship.Physics.Body.LinearVelocity;
        public float AngularVelocity => _ship.Physics.Body.AngularVelocity;

        public int Parts => _ship.Parts.Count;
        public bool HasParts(string partCategory)
            => _ship.Parts.HasPartsInCategory(new ID<PartCategory>(partCategory));
        public int Crew => _ship.Crew.Count;

        /// <summary>
        /// Passing null throws NullReferenceException when the other ship's field is read.
        /// </summary>
        public bool IsEnemiesWith(ShipScriptAccess ship) => _ship.IsEnemiesWith(ship._ship);
        public bool IsEnemiesWithLocalPlayer => _ship.IsEnemiesWithLocalPlayer;
        public bool CanBeAttackedBy(ShipScriptAccess ship) => _ship.CanBeAttackedBy(ship._ship);
        public bool CanBeAttackedByLocalPlayer => _ship.CanBeAttackedByLocalPlayer;
        public bool IsLocalPlayerShip => _ship.IsLocalPlayerShip;

        public bool IsSignificant => _ship.IsSignificant;
        public int Value => _ship.TotalPhysicalValue;

        /// <summary>
        /// Returns null unless the current confirmed command is an attack. FollowShip works the
        /// same way for follow commands.
        /// </summary>
        public ShipScriptAccess? TargetShip => (_ship.Commands.CurConfirmedCommand as AttackCommand)?.Target.ScriptAccess;
        public ShipScriptAccess? FollowShip => (_ship.Commands.CurConfirmedCommand as FollowCommand)?.Target.ScriptAccess;

        public bool NeedsRepairs => _ship.NeedsRepairs;

        public bool ConstructionAllowed => _ship.IsConstructionLegal;

        public bool IsOnFire => _ship.Fires.FireCount > 0;

        /// <summary>
        /// With no confirmed command, the destination is the ship's own location and
        /// DestinationRotation is null.
        /// </summary>
        public Halfling.Geometry.Vector2 Destination => _ship.Commands.CurConfirmedCommand?.GetDestination().Item1 ?? Location;
        public Halfling.Geometry.Direction? DestinationRotation => _ship.Commands.CurConfirmedCommand?.GetDestination().Item2;

        public string? CommandType
        {
            get
            {
                var command = _ship.Commands.CurConfirmedCommand;
                // A command that reports itself invalid yields null, the same as having no
                // command. Follow and other unlisted command types also yield null.
                if (command != null && !command.IsValid()) return null;

                return command switch
                {
                    MoveCommand => "move",
                    AttackCommand => "attack",
                    _ => null
                };
            }
        }

        public bool HasBlueprintPartsInCategory(string category) => _ship.BlueprintParts.HasPartsInCategory(new ID<PartCategory>(category));
    }
}
