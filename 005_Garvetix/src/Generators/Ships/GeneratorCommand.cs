/*
 * Defines the commands that generator stages emit to build a ship, and the visitor interface that
 * applies them. Each concrete command's Execute hands itself to the matching ICommandExecutor
 * overload, so the executor picks the action by command type. GetAllCommands flattens Multiple
 * groups into single commands unless a group asks to run as one, letting a consumer treat each
 * flattened entry as one step. Commands hold only the data needed to act later; the ship changes
 * only when Execute runs.
 */
using System;
using System.Collections.Generic;
using Halfling.Geometry;
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Doors;
using Garvetix.Ships.Parts;

namespace Garvetix.Generators.Ships
{
    abstract class GeneratorCommand
    {
        public interface ICommandExecutor
        {
            void ExecuteCommand(AddPart cmd);
            void ExecuteCommand(RemovePart cmd);
            void ExecuteCommand(AddDoor cmd);
            void ExecuteCommand(RemoveDoor cmd);
        }

        public abstract void Execute(ICommandExecutor executor);

        /// <summary>
        /// Being private, this constructor limits subclasses to the command types nested inside
        /// this class.
        /// </summary>
        private GeneratorCommand() { }

        /// <summary>
        /// A plain command is its own single step.
        /// </summary>
        public virtual IEnumerable<GeneratorCommand> GetAllCommands()
        {
            yield return this;
        }

        public class Multiple : GeneratorCommand
        {
            #region Fields

            /// <summary>
            /// The sequence is stored by reference and enumerated again by each GetAllCommands or
            /// Execute pass, so a lazy sequence reruns its code on every pass.
            /// </summary>
            private readonly IEnumerable<GeneratorCommand> _commands;
            private readonly bool _executeAsOne;

            #endregion
            #region Constructors

            public Multiple(IEnumerable<GeneratorCommand> commands, bool executeAsOne = false)
            {
                _commands = commands;
                _executeAsOne = executeAsOne;
            }

            #endregion
            #region GeneratorCommand overrides

            public override IEnumerable<GeneratorCommand> GetAllCommands()
            {
                // if we should be executed as one, we'll should handle executing the group of commands;
                // otherwise, return subcommands individually instead!
                if (_executeAsOne)
                {
                    // Yielding the group itself makes the consumer call Execute once, which runs
                    // every subcommand within one step.
                    yield return this;
                    yield break;
                }

                foreach (GeneratorCommand c in _commands)
                {
                    // Recursing flattens nested groups too, while a nested group marked to run as
                    // one still comes back whole.
                    foreach (GeneratorCommand cmd in c.GetAllCommands())
                        yield return cmd;
                }
            }

            public override void Execute(ICommandExecutor executor)
            {
                // Nested groups run their own children through their own Execute, so no flattening
                // is needed here.
                foreach (var cmd in _commands)
                    cmd.Execute(executor);
            }

            #endregion
        }

        public class AddPart : GeneratorCommand
        {
            #region Fields

            public readonly PartRules Part;
            public readonly IntVector2 Location;
            public readonly int Rotation;
            public readonly bool NoError;
            public readonly bool ReplaceExisting;
            public readonly bool AutoDoors;

            #endregion
            #region Constructors

            /// <summary>
            /// Only part is checked for null; location and flags are taken as given, and autoDoors
            /// defaults to true.
            /// </summary>
            public AddPart(PartRules part, IntVector2 location, int rotation, bool noError, bool replaceExisting, bool autoDoors = true)
            {
                if (part == null)
                    throw new ArgumentNullException(nameof(part));

                Part = part;
                Location = location;
                Rotation = rotation;
                NoError = noError;
                ReplaceExisting = replaceExisting;
                AutoDoors = autoDoors;
            }

            #endregion
            #region GeneratorCommand overrides

            public override void Execute(ICommandExecutor executor)
            {
                if (executor == null)
                    throw new ArgumentNullException(nameof(executor));

                // Passing this selects the AddPart overload at compile time; the same pattern in
                // each subclass routes its command to its own handler.
                executor.ExecuteCommand(this);
            }

            #endregion
        }

        public class RemovePart : GeneratorCommand
        {
            #region Fields

            public readonly IntVector2 PartLoc;

            #endregion
            #region Constructors

            public RemovePart(CommonBasePart part)
            {
                if (part == null)
                    throw new ArgumentNullException(nameof(part));

                // Only the location is kept, so the executor looks the part up again by that
                // location when the command runs.
                PartLoc = part.Location;
            }

            #endregion
            #region GeneratorCommand overrides

            public override void Execute(ICommandExecutor executor)
            {
                if (executor == null)
                    throw new ArgumentNullException(nameof(executor));

                executor.ExecuteCommand(this);
            }

            #endregion
        }

        public class AddDoor : GeneratorCommand
        {
            #region Fields
            
            public readonly DoorRules Door;
            public readonly DoorLocation DoorLoc;

            #endregion
            #region Constructors

            public AddDoor(DoorRules door, DoorLocation doorLoc)
            {
                Door = door;
                DoorLoc = doorLoc;
            }

            #endregion
            #region GeneratorCommand overrides

            public override void Execute(ICommandExecutor executor)
            {
                if (executor == null)
                    throw new ArgumentNullException(nameof(executor));

                executor.ExecuteCommand(this);
            }

            #endregion
        }

        public class RemoveDoor : GeneratorCommand
        {
            #region Fields

            public readonly DoorLocation DoorLoc;

            #endregion
            #region Constructors

            public RemoveDoor(DoorLocation doorLoc)
            {
                DoorLoc = doorLoc;
            }

            #endregion
            #region GeneratorCommand overrides

            public override void Execute(ICommandExecutor executor)
            {
                if (executor == null)
                    throw new ArgumentNullException(nameof(executor));

                executor.ExecuteCommand(this);
            }

            #endregion
        }
    }
}
