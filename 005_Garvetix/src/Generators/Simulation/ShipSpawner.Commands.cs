using Garvetix.Ships;
using Garvetix.Ships.Commands;
using Halfling.Geometry;

namespace Garvetix.Generators.Simulation
{
    internal partial class ShipSpawner
    {
        /// <summary>
        /// Gives a freshly spawned ship its first order toward <paramref name="target"/>: to follow
        /// or attack it, or to move to its place. A target with no ship yet (still in stasis) is
        /// headed for by a move that waits on its ID, and becomes a follow of the ship once one
        /// holds that ID. With an initial speed the ship starts already moving toward the target.
        /// </summary>
        private void ApplyCommandToShip(Ship ship, ShipCommand command, SpawnedObject target)
        {
            var targetLoc = target.Location.Center;
            Command order;
            switch (command.Type)
            {
                case ShipCommandType.Follow when target.Ship != null && target.Ship != ship:
                    order = new FollowCommand(ship, ship.Commands.AllocGlobalCommandID(), target.Ship, CollisionAvoidanceFlags.All);
                    break;
                case ShipCommandType.Attack when target.Ship != null && target.Ship != ship:
                    order = new AttackCommand(ship, ship.Commands.AllocGlobalCommandID(), target.Ship);
                    break;
                case ShipCommandType.MoveToLocation:
                    order = new MoveCommand(ship, ship.Commands.AllocGlobalCommandID(), targetLoc);
                    break;
                default:
                    order = new MoveCommand(ship, ship.Commands.AllocGlobalCommandID(), targetLoc)
                    {
                        TargetObjectID = target.UniqueID
                    };
                    break;
            }
            ship.Commands.EnqueueCommand(order);

            if (command.InitialSpeed != 0 && targetLoc != ship.Physics.WorldCenter)
            {
                var dir = ship.Physics.WorldCenter.DirectionTo(targetLoc);
                ship.Physics.PhysicsWrapper.LinearVelocity = Vector2.FromAngle(dir) * command.InitialSpeed;
            }
        }
    }
}
