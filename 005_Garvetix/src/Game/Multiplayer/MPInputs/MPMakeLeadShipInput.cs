/*
 * For one ship the sender controls, removes formation-follow fallbacks from its confirmed
 * commands. Any confirmed command whose RevertToCommand is a formation FollowCommand has that
 * revert target set to null, and nothing else about the ship is changed.
 */
using Garvetix.Ships;
using Garvetix.Ships.Commands;
using Halfling.Network;
using Halfling.Serialization;
using System;

namespace Garvetix.Game.Multiplayer.MPInputs
{
    [ReflectiveSerialization(Explicit = true), SerialDerivedType(TypeName = "MakeLeadShip")]
    internal class MPMakeLeadShipInput : MPInput
    {
        [Serialize]
        public Ship Ship { get; private set; }

        public override bool IsEmpty => Ship == null;

        /// <summary>
        /// Null is rejected here, so an input built through this constructor is never empty.
        /// </summary>
        public MPMakeLeadShipInput(Ship ship)
        {
            if (ship == null)
                throw new ArgumentNullException(nameof(ship));
            Ship = ship;
        }

        public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
        {
            if (force || (Ship != null && Ship.Commands.CanExecuteCommandsFrom(playerIndex) && Ship.ExistsInSim(game.Sim)))
            {
                foreach (Command cmd in Ship.Commands.ConfirmedCommands)
                {
                    // Revert targets that are non-formation FollowCommands, or other command
                    // types, are left as they are.
                    if (cmd.RevertToCommand is FollowCommand followCommand && followCommand.IsFormation)
                    {
                        cmd.RevertToCommand = null;
                    }
                }
            }
        }
    }
}
