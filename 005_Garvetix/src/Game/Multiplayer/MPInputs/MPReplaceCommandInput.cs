/*
 * Replaces one queued ship command with another across multiplayer. The new command carries its
 * own ship, and the command being replaced is named only by its CommandID. ExecuteLocalImmediate
 * gives the issuing player an instant preview: it hides the old command, inserts the new one
 * unconfirmed right after it, and can play the issue sound. Execute then applies the shared
 * result. When it is allowed, it confirms or inserts the replacement, moves arrival-time links
 * over to it and removes the old command. When it is refused, it shows the old command again and
 * drops any preview copy.
 */
using System;
using Garvetix.Ships;
using Garvetix.Ships.Commands;
using Halfling;
using Halfling.Collections;
using Halfling.Network;
using Halfling.Serialization;

namespace Garvetix.Game.Multiplayer.MPInputs
{
    
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "ReplaceCommand")]
    internal class MPReplaceCommandInput : MPInput
    {
        /// <summary>
        /// Both execute paths look this ID up in the ship's command list, so a command that is
        /// already gone is never touched.
        /// </summary>
        [Serialize]
        public CommandID ReplaceCommandID { get; private set; }

        /// <summary>
        /// Its Ship property is the ship that both execute paths act on.
        /// </summary>
        [Serialize]
        public Command ReplaceWithCommand { get; private set; }

        public MPReplaceCommandInput(CommandID replaceCommandID, Command replaceWithCommand, bool playLocalSound)
        {
            if (replaceWithCommand == null)
            {
                throw new ArgumentNullException("replaceWithCommand");
            }
            ReplaceCommandID = replaceCommandID;
            ReplaceWithCommand = replaceWithCommand;
            PlayLocalSound = playLocalSound;
        }

        /// <summary>
        /// This overload takes the old command itself but stores only its UniqueID.
        /// </summary>
        public MPReplaceCommandInput(Command replaceCommand, Command replaceWithCommand, bool playLocalSound)
        {
            if (replaceCommand == null)
            {
                throw new ArgumentNullException("replaceCommand");
            }
            if (replaceWithCommand == null)
            {
                throw new ArgumentNullException("replaceWithCommand");
            }
            ReplaceCommandID = replaceCommand.UniqueID;
            ReplaceWithCommand = replaceWithCommand;
            PlayLocalSound = playLocalSound;
        }

        /// <summary>
        /// Only the constructors set this, and only ExecuteLocalImmediate reads it.
        /// </summary>
        public bool PlayLocalSound { get; }

        public override void ExecuteLocalImmediate(GameRoot game)
        {
            var ship = ReplaceWithCommand.Ship;
            if (ship != null && ship.ExistsInSim(game.Sim))
            {
                Command command = ship.Commands[ReplaceCommandID];
                if (command != null)
                {
                    // Stamps the new command with the local clock time at which the player issued
                    // it.
                    ReplaceWithCommand.PlayerTimeGiven = App.Clock.Time;
                    // The old command is hidden rather than removed, so the refused branch of
                    // Execute can restore it with SetDisplayed(true).
                    ship.Commands.SetDisplayed(command, false);
                    // Passing false leaves the preview unconfirmed; Execute later confirms it or
                    // removes it.
                    ship.Commands.InsertCommandAfter(ReplaceWithCommand, command, false);
                    if (PlayLocalSound)
                    {
                        // When Rules is null, the null-conditional passes null as the sound.
                        App.Audio.Play(ReplaceWithCommand.Rules?.IssueSound, AudioGroups.Interface, false);
                    }
                }
            }
        }

        public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
        {
            Ship ship = ReplaceWithCommand.Ship;
            // With force, the ship, permission and existence checks are all skipped.
            if (force || (ship != null && ship.Commands.CanExecuteCommandsFrom(playerIndex) && ship.ExistsInSim(game.Sim)))
            {
                Command existing = ship.Commands[ReplaceCommandID];

                // Re-points arrival-time links. Every confirmed command on another ship that
                // matched the old command by this ship's ID and ReplaceCommandID is changed to
                // match newCommand. newCommand then takes over the old command's whole match
                // table. The helper captures existing, so it is only called after existing has
                // been found.
                void _UpdateArrivalTimeMatches(Command newCommand)
                {
                    foreach ((ObjectID shipID, CommandID replaceWithCommandID) in existing.MatchArrivalTimesOf)
                    {
                        var anotherShip = game.Sim.Ships.GetShipByID(shipID);
                        var anotherCmd = anotherShip?.Commands.GetConfirmedCommand(replaceWithCommandID);
                        if (anotherCmd != null && anotherCmd.MatchArrivalTimesOf.TryGetValue(ship.UniqueID, out var commandID) && commandID == ReplaceCommandID)
                        {
                            anotherCmd.MatchArrivalTimesOf[ship.UniqueID] = newCommand.UniqueID;
                        }
                    }
                    newCommand.MatchArrivalTimesOf.Clear();
                    newCommand.MatchArrivalTimesOf.AddRange(existing.MatchArrivalTimesOf);
                }

                // Finds a copy of the replacement that is already in the list, such as the
                // unconfirmed one that ExecuteLocalImmediate leaves on the issuing machine.
                var replaceCommand = ship.Commands[ReplaceWithCommand.UniqueID];
                if (existing != null)
                {
                    if (replaceCommand != null)
                    {
                        // A preview copy that is still valid is confirmed, and an invalid one is
                        // removed. The arrival-link helper runs in both cases.
                        if (replaceCommand.IsValid())
                        {
                            ship.Commands.SetConfirmed(replaceCommand, true);
                        }
                        else
                        {
                            ship.Commands.RemoveCommand(replaceCommand);
                        }
                        _UpdateArrivalTimeMatches(replaceCommand);
                    }
                    else if (ReplaceWithCommand.IsValid())
                    {
                        // With no preview copy, the old command is hidden and unconfirmed, and the
                        // replacement is inserted after it already confirmed.
                        ship.Commands.SetDisplayed(existing, false);
                        ship.Commands.SetConfirmed(existing, false);
                        ship.Commands.InsertCommandAfter(ReplaceWithCommand, existing, true);
                        _UpdateArrivalTimeMatches(ReplaceWithCommand);
                    }
                    // The old command is removed whenever it existed, even when the replacement
                    // was invalid and never inserted.
                    ship.Commands.RemoveCommand(existing);
                }
                else if (replaceCommand != null)
                {
                    // If the old command is already gone, any preview copy is thrown away instead
                    // of confirmed.
                    ship.Commands.RemoveCommand(replaceCommand);
                }
            }
            else if (ship != null)
            {
                // Refused input: the old command is shown again and the unconfirmed replacement is
                // removed, which undoes the local preview.
                Command command = ship.Commands[ReplaceCommandID];
                if (command != null)
                {
                    ship.Commands.SetDisplayed(command, true);
                }
                Command replaceCommand = ship.Commands[ReplaceWithCommand.UniqueID];
                if (replaceCommand != null)
                {
                    ship.Commands.RemoveCommand(replaceCommand);
                }
            }
        }
    }
}
