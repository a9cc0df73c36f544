/*
 * Runs a ship generator against an empty ship a few commands at a time, so generation can be
 * spread across several calls. The constructor builds one lazy command stream over every enabled
 * stage and primes it. Each Generate call executes the current command through the private
 * executor, which edits the ship's blueprints and syncs its physical parts, and then advances the
 * stream. Advancing runs stage code up to its next command, so each stage sees the ship as changed
 * by all earlier commands.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garvetix.Ships;
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Doors;
using Garvetix.Ships.Parts;
using Halfling.Geometry;
using Halfling.Random;

namespace Garvetix.Generators.Ships
{
    class GeneratorProgress
    {
        #region Subclasses

        private class CommandExecutor : GeneratorCommand.ICommandExecutor
        {
            #region Fields

            private readonly Ship _ship;

            #endregion
            #region Constructors

            public CommandExecutor(Ship ship)
            {
                _ship = ship;
            }

            #endregion
            #region ICommandExecutor interface

            public void ExecuteCommand(GeneratorCommand.AddPart cmd)
            {
                // The update info is disposed when the method ends. The blueprint change is
                // applied and the physical parts synced only if the add succeeds; otherwise the
                // returned reasons go unused here.
                using var info = ShipUpdateInfo.Alloc(_ship);
                if (info.TryAddBlueprintPart(cmd.Part, cmd.Location, cmd.Rotation, false, cmd.ReplaceExisting,
                    cmd.AutoDoors, false, out InvalidReasons reasons, cmd.NoError))
                {
                    info.Apply(false, null, null);
                    _ship.MatchPhysicalToBlueprints(true);
                }
            }

            public void ExecuteCommand(GeneratorCommand.RemovePart cmd)
            {
                // The part is found by the location stored in the command, looked up with the
                // normal part rect.
                var part = _ship.BlueprintParts[cmd.PartLoc, PartRectType.Normal];
                _ship.BlueprintParts.RemoveBlueprintPart(part);
                _ship.MatchPhysicalToBlueprints(true);
            }

            public void ExecuteCommand(GeneratorCommand.AddDoor cmd)
            {
                _ship.BlueprintDoors.CreateBlueprintDoor(cmd.Door, cmd.DoorLoc, false);
                _ship.MatchPhysicalToBlueprints(true);
            }

            public void ExecuteCommand(GeneratorCommand.RemoveDoor cmd)
            {
                var door = _ship.BlueprintDoors[cmd.DoorLoc];
                _ship.BlueprintDoors.RemoveBlueprintDoor(door);
                _ship.MatchPhysicalToBlueprints(true);
            }

            #endregion
        }

        #endregion
        #region Fields

        private readonly IEnumerator<GeneratorCommand> _commands;
        private readonly CommandExecutor _executor;
        private readonly bool _initToMax;
        /// <summary>
        /// True while the enumerator's Current holds a command that has not yet been executed.
        /// </summary>
        private bool _hasMoreCommands;

        #endregion

        public Ship Ship { get; }
		
		public int StepsPerformed { get; private set; } = 0;
		
		public bool IsFinished => !_hasMoreCommands;

		#region Constructors

		public GeneratorProgress(ShipGenerator generator, Ship ship, Rand rand, bool initializeToMax)
        {
			if (generator == null)
                throw new ArgumentNullException(nameof(generator));
            if (ship == null)
                throw new ArgumentNullException(nameof(ship));
            if (rand == null)
                throw new ArgumentNullException(nameof(rand));
            // Generation assumes a blank ship, so any existing part or door is rejected.
            if (ship.Parts.Count > 0 || ship.Doors.Count > 0)
                throw new ArgumentException("Can only generate a ship from an empty Ship object.", nameof(ship));

            Ship = ship;
            _initToMax = initializeToMax;

            _commands = GetCommands(generator, ship, rand);
			// Priming the enumerator runs the first enabled stage's code up to its first command,
			// so stage side effects on the ship's grid start here, before any Generate call.
			_hasMoreCommands = _commands.MoveNext();

            _executor = new CommandExecutor(ship);
        }

		#endregion
		#region Public interface

        /// <summary>
        /// Performs at most "steps" steps in the generation process.
        /// </summary>
        /// <param name="steps">Number of steps to perform.</param>
        /// <returns>true if there are more steps remaining on the process; or false, if we've reached the end of it.</returns>
		public bool Generate(int steps)
		{
			// Example: with five commands, Generate(3) runs three and returns true, and the next
			// Generate(3) runs two, leaves StepsPerformed at 5 and returns false. Zero or negative
			// steps run nothing. Once the commands run out, every call, later ones included,
			// initializes the ship when initializeToMax was set.
			for (int i = 0; i < steps && _hasMoreCommands; i++)
			{
				if (_commands.Current == null)
					throw new Exception("A null GeneratorCommand was returned.");

				_commands.Current.Execute(_executor);
				StepsPerformed++;
                // Advancing only after executing lets the stage code that produces the next
                // command see the ship with this command applied.
                _hasMoreCommands = _commands.MoveNext();
			}

			// initialize ship if we're supposed to
			if (!_hasMoreCommands && _initToMax)
				Ship.InitializeToReady(false);

			// if there's no more commands remaining, we're done with the generation!
			return _hasMoreCommands;
		}
		
		public void GenerateToFinish()
		{
			// Int32.MaxValue serves as an unbounded step count, and the loop stops as soon as the
			// stream ends.
			Generate(Int32.MaxValue);
		}
		
		#endregion
		#region Helpers

		private static IEnumerator<GeneratorCommand> GetCommands(
			ShipGenerator generator,
			Ship ship,
			Rand rand)
		{
			// Where is lazy, so IsEnabled is checked when the stream reaches each stage. Stages
			// run in list order and share the same ship and random source.
			foreach (GeneratorStage stage in generator.Stages.Where(s => s.IsEnabled))
			{
				foreach (var cmd in stage.Generate(ship, rand))
				{
					// Each stage command is flattened so that every yielded entry is one
					// executable step.
					foreach (var subcmd in cmd.GetAllCommands())
						yield return subcmd;
				}
			}
		}

		#endregion
	}
}
