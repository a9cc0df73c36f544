/*
 * Removes one command, identified by its ship and CommandID. ExecuteLocalImmediate only hides the
 * command. Execute removes it if the sender controls the ship, and otherwise shows it again, which
 * undoes the local hiding. ClearCommands builds a bundle with one removal for each of a ship's
 * commands.
 */
using Garvetix.Ships;
using Garvetix.Ships.Commands;
using Halfling.Network;
using Halfling.Serialization;
using System;

namespace Garvetix.Game.Multiplayer.MPInputs
{
    [ReflectiveSerialization(Explicit = true), SerialDerivedType(TypeName = "RemoveCommand")]
    internal class MPRemoveCommandInput : MPInput
    {
        [Serialize]
        public Ship Ship { get; private set; }

        [Serialize]
        public CommandID CommandID { get; private set; }

        public MPRemoveCommandInput(Ship ship, CommandID commandID)
        {
            if (ship == null)
                throw new ArgumentNullException(nameof(ship));
            Ship = ship;
            CommandID = commandID;
        }

        /// <summary>
        /// Copies the ship and the ID from the command, so only those two values are serialized,
        /// not the command object.
        /// </summary>
        public MPRemoveCommandInput(Command command)
        {
            if (command == null)
                throw new ArgumentNullException(nameof(command));
            Ship = command.Ship;
            CommandID = command.UniqueID;
        }

        /// <summary>
        /// Example: a ship with three commands yields an MPMultiInput of three removals. A ship
        /// with none yields an empty bundle, which IsEmpty filters out.
        /// </summary>
        public static MPInput ClearCommands(Ship ship)
        {
            if (ship == null)
                throw new ArgumentNullException(nameof(ship));

            MPMultiInput input = new MPMultiInput();
            foreach (Command cmd in ship.Commands)
            {
                input.SubInputs.Add(new MPRemoveCommandInput(cmd));
            }
            return input;
        }

        public override void ExecuteLocalImmediate(GameRoot game)
        {
            if (Ship != null && Ship.ExistsInSim(game.Sim))
            {
                // If no command with this ID exists, nothing happens, in this phase and in
                // Execute.
                Command command = Ship.Commands[CommandID];
                if (command != null)
                {
                    Ship.Commands.SetDisplayed(command, false);
                }
            }
        }

        public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
        {
            if (force || (Ship != null && Ship.Commands.CanExecuteCommandsFrom(playerIndex) && Ship.ExistsInSim(game.Sim)))
            {
                Command command = Ship.Commands[CommandID];
                if (command != null)
                {
                    Ship.Commands.RemoveCommand(command);
                }
            }
            else
            {
                // The null-conditional covers a null ship in the rejected branch. Displaying the
                // command again reverses the SetDisplayed(false) from the local phase.
                Command command = Ship?.Commands[CommandID];
                if (command != null)
                {
                    Ship.Commands.SetDisplayed(command, true);
                }
            }
        }
    }
}
