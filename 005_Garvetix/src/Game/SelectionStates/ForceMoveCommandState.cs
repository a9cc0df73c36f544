/*
 * Builds a forced move command for a ship, aimed at the mouse's world position, while showing the
 * force-move cursor.
 */
using Garvetix.Ships;
using Garvetix.Ships.Commands;
using Halfling.Windows;

namespace Garvetix.Game.SelectionStates
{
	class ForceMoveCommandState : BaseCommandState<MoveCommand>
	{
		public ForceMoveCommandState(GameRoot game) : base(game)
		{
		}

		protected override void UpdatePendingCommand(Ship ship, ref MoveCommand command)
		{
			// The command is created once, with a fresh local ID, and then reused and retargeted
			// on each later update.
			if (command == null)
				command = new MoveCommand(ship, Sim.AllocLocalCommandID(), null, null, true, false, true);

			command.Location = Sim.WorldMouseLoc;
			command.OriginalLocation = Sim.WorldMouseLoc;
		}

		protected override Cursor GetCursor()
		{
			return Game.Gui.Rules.ForceMoveCursor;
		}
	}
}
