/*
 * Applies ship commands from one player in two phases. ExecuteLocalImmediate adds each command to
 * its ship's queue right away and may play the issue sound. Execute later looks up the same
 * command by UniqueID: it confirms the command, removes it if invalid, or enqueues it if absent.
 * It takes back commands the sender may not control. The two helper methods prepare a batch before
 * it is sent: one links commands given together so they arrive together, and one builds removals
 * for a double-click's earlier command.
 */
using Garvetix.Ships.Commands;
using Halfling;
using Halfling.Network;
using Halfling.Serialization;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Garvetix.Game.Multiplayer.MPInputs
{
    [ReflectiveSerialization(Explicit = true), SerialDerivedType(TypeName = "EnqueueCommands")]
    internal class MPEnqueueCommandsInput : MPInput
    {
        /// <summary>
        /// Append is serialized but PlayLocalSound is not, so the sound setting only has effect on
        /// the client that built the input.
        /// </summary>
        [Serialize]
        public bool Append { get; private set; }

        public bool PlayLocalSound { get; }

        public override bool IsEmpty => Commands.Count == 0;

        [Serialize(ReadContentOnly = true)]
        public List<Command> Commands { get; } = new List<Command>();

        MPEnqueueCommandsInput() { }

        public MPEnqueueCommandsInput(bool append, bool playLocalSound)
        {
            Append = append;
            PlayLocalSound = playLocalSound;
        }

        public MPEnqueueCommandsInput(Command command, bool append = false, bool playLocalSound = false) : this(append, playLocalSound)
        {
            Commands.Add(command);
        }

        public MPEnqueueCommandsInput(IEnumerable<Command> commands, bool append, bool playLocalSound) : this(append, playLocalSound)
        {
            Commands.AddRange(commands);
        }

        public override void ExecuteLocalImmediate(GameRoot game)
        {
            for(int i = 0; i < Commands.Count; ++i)
            {
                Command cmd = Commands[i];
                if(cmd.Ship != null && cmd.Ship.ExistsInSim(game.Sim))
                {
                    // The stamp records when the player gave the command;
                    // CreateRemovePreviousDoubleClickCommandsInput compares it against the
                    // double-click interval.
                    cmd.PlayerTimeGiven = App.Clock.Time;
                    cmd.Ship.Commands.EnqueueCommand(cmd, Append, false);
                }
            }

            // The first command's rules supply the sound, so a batch plays one sound however many
            // commands it holds.
            if (PlayLocalSound)
                App.Audio.Play(Commands[0].Rules?.IssueSound, AudioGroups.Interface);
        }

        public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
        {
            for (int i = 0; i < Commands.Count; i++)
            {
                Command cmd = Commands[i];
                if (force || (cmd.Ship != null && cmd.Ship.Commands.CanExecuteCommandsFrom(playerIndex) && cmd.Ship.ExistsInSim(game.Sim)))
                {
                    // Without Append, the ship's confirmed commands are cleared first, so this
                    // command replaces them instead of queuing after them.
                    if (!Append)
                    {
                        cmd.Ship.Commands.ClearConfirmed();
                    }

                    // If the ship already has a command with this UniqueID, for example one added
                    // by ExecuteLocalImmediate, that command is confirmed when it and the incoming
                    // copy are both valid, and removed otherwise.
                    Command existingCmd = cmd.Ship.Commands[cmd.UniqueID];
                    if (existingCmd != null)
                    {
                        if (force || (existingCmd.IsValid() && cmd.IsValid()))
                        {
                            cmd.Ship.Commands.SetConfirmed(existingCmd, true);
                        }
                        else
                        {
                            cmd.Ship.Commands.RemoveCommand(existingCmd);
                        }
                    }
                    else if (force || cmd.IsValid())
                    {
                        cmd.Ship.Commands.EnqueueCommand(cmd, true, true);
                    }
                }
                else
                {
                    // A rejected command is taken back out, which undoes any copy the local phase
                    // queued. The null-conditional covers a missing ship.
                    Command existingCmd = cmd.Ship?.Commands[cmd.UniqueID];
                    if (existingCmd != null)
                    {
                        cmd.Ship.Commands.RemoveCommand(existingCmd);
                    }
                }
            }
        }

        /// <summary>
        /// For every pair of commands at the same queue position, each command records the other
        /// ship's command ID, and every command is flagged to match its formation followers.
        /// Example with Append: ships A and B each get two commands, A1, A2, B1 and B2. A1 and B1
        /// share index 0 and link to each other, and A2 and B2 share index 1. Without Append every
        /// command has index 0, so every command links to all the others.
        /// </summary>
        public void MatchArrivalTimes()
        {
            int _GetQueueIndex(Command cmd)
            {
                if (!Append)
                    return 0;

                // Counts the earlier commands for the same ship in list order and returns that
                // count on reaching cmd itself. The throw is reached only for a command that is
                // not in the list.
                int queueIndex = 0;
                foreach (Command otherCmd in Commands)
                {
                    if (otherCmd.Ship == cmd.Ship)
                    {
                        if (otherCmd == cmd)
                            return queueIndex;

                        ++queueIndex;
                    }
                }
                throw new Exception("Internal error: Command was not in queue.");
            }

            foreach (Command cmdA in Commands)
            {
                foreach (Command cmdB in Commands)
                {
                    if (cmdA != cmdB && _GetQueueIndex(cmdA) == _GetQueueIndex(cmdB))
                        cmdA.MatchArrivalTimesOf[cmdB.Ship.UniqueID] = cmdB.UniqueID;
                }
                cmdA.MatchArrivalTimesOfFormationFollowers = true;
            }
        }

        /// <summary>
        /// Adds one removal for each command whose ship's last displayed command came from the same
        /// player within the double-click interval. If no command qualifies, the result has no
        /// sub-inputs and IsEmpty keeps it from running.
        /// </summary>
        public MPInput CreateRemovePreviousDoubleClickCommandsInput()
        {
            MPMultiInput input = new MPMultiInput();
            foreach (Command cmd in Commands)
            {
                Command prevCmd = cmd.Ship.Commands.DisplayedCommands.LastOrDefault();
                // Example: with an interval of 0.3 and the clock at 10.0, an earlier command given
                // at 9.8 qualifies and one given at 9.6 does not.
                if (prevCmd != null && prevCmd.UniqueID.PlayerID == cmd.UniqueID.PlayerID &&
                    prevCmd.PlayerTimeGiven >= App.Clock.Time - Garvetix.Input.Inputs.Game.CommandDoubleClick.MaxPressInterval)
                {
                    input.SubInputs.Add(new MPRemoveCommandInput(prevCmd));
                }
            }
            return input;
        }
    }
}
