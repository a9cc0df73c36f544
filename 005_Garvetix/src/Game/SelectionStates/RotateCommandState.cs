/*
 * Builds and aims a pending rotation order for a ship while the rotate input is in use. On each
 * update the pending command is either kept or rebuilt: the ship's displayed move or follow order
 * is cloned, or a plain move order is created if there is none. The command is then pointed at a
 * ship or part under the cursor, or at the mouse world point. A weak table ties each pending
 * command to the displayed command it came from, so a change in the ship's orders forces a
 * rebuild.
 */
using Garvetix.Input;
using Garvetix.Ships;
using Garvetix.Ships.Commands;
using Garvetix.Simulation;
using Halfling;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Pooling;
using Halfling.Windows;
using System.Runtime.CompilerServices;

namespace Garvetix.Game.SelectionStates
{
	class RotateCommandState : BaseCommandState<Command>
	{
		/// <summary>
		/// Keys are held weakly, so an entry goes away once its pending command is no longer
		/// referenced.
		/// </summary>
		private readonly ConditionalWeakTable<Command, Command> _correspondingCommands = new ConditionalWeakTable<Command, Command>();

		public RotateCommandState(GameRoot game) : base(game)
		{
		}

		protected override void UpdatePendingCommand(Ship ship, ref Command command)
		{
			// While a UI click is held, the pending command is left as it was.
			if (Inputs.General.UIEitherClick.WasDown)
				return;

			// Rebuild when there is no pending command, when it has no recorded source, or when
			// the ship's displayed command is no longer the one it was cloned from.
			if (command == null || !_correspondingCommands.TryGetValue(command, out var previousTopCommand)
				|| previousTopCommand != ship.Commands.CurDisplayedCommand)
			{
				previousTopCommand = ship.Commands.CurDisplayedCommand;
				if ((previousTopCommand is not MoveCommand) && (previousTopCommand is not BaseFollowCommand))
					previousTopCommand = null;
				else if (!previousTopCommand.IsValid())
					previousTopCommand = null;
				// Only a valid move or follow order is cloned; anything else gives a fresh move
				// order with a new local ID.
				command = previousTopCommand?.Clone(Game.AllocLocalCommandID()) ?? new MoveCommand(ship, Game.AllocLocalCommandID(), null, null, false, true, false);
				_correspondingCommands.AddOrUpdate(command, ship.Commands.CurDisplayedCommand);
				command.AdjustingSince = App.Clock.Time;
			}

			switch (command)
			{
				case MoveCommand cmd:
					{
						var rotationTarget = GetRotationTarget(ship);
						cmd.RotationTarget = rotationTarget;
						// The aim point falls back from the target's center to the minimap mouse
						// point, then to the world mouse point.
						cmd.PointAt(rotationTarget?.InterpolatedWorldCenter ?? Game.Gui.GlobalGui.Minimap.WorldMouseLoc ?? Sim.WorldMouseLoc);
						break;
					}

				case BaseFollowCommand cmd:
					{
						var rotationTarget = GetRotationTarget(ship);
						if (rotationTarget != null && rotationTarget != cmd.Target)
						{
							// A target other than the one being followed switches the order to
							// angle-relative rotation toward it.
							cmd.RotationMode = FollowRotationMode.FollowAngleRelative;
							cmd.RotationTarget = rotationTarget;
						}
						else
						{
							// The cast holds because a follow command can only reach this branch
							// as a clone of the displayed follow order, which is the value held in
							// previousTopCommand.
							cmd.RotationMode = ((BaseFollowCommand)previousTopCommand).RotationMode;
							cmd.RotationTarget = null;
						}

						cmd.PointAt(rotationTarget?.InterpolatedWorldCenter ?? Game.Gui.GlobalGui.Minimap.WorldMouseLoc ?? Sim.WorldMouseLoc);
						break;
					}
			}
		}

		protected override void HoldClickAdjustCommand(Command cmd, Vector2 worldMouseLoc, Vector2 screenMouseLoc, Vector2 originScreenMouseLoc)
		{
			switch (cmd)
			{
				case MoveCommand mnv:
					// Comparing squared distances skips a square root: with a threshold of 8 at UI
					// scale 1.5, the pointer must be 12 pixels away, which is 144 squared.
					if (screenMouseLoc.DistanceSquaredTo(originScreenMouseLoc) >= (mnv.Rules.RightClickAdjustPixelThreshold * GuiRoot.GlobalUIScale).Squared())
						mnv.PointAt(worldMouseLoc);
					break;

				case BaseFollowCommand flw:
					if (screenMouseLoc.DistanceSquaredTo(originScreenMouseLoc) >= (flw.Rules.RightClickAdjustPixelThreshold * GuiRoot.GlobalUIScale).Squared())
						flw.PointAt(worldMouseLoc);
					break;
			}
		}

		private ITarget GetRotationTarget(Ship sourceShip)
		{
			if (Inputs.Game.SelectParts)
			{
				var part = Sim.PlayerInput.GetPartUnderCursor();
				// Neither the ship's own parts nor the ship itself can become a rotation target.
				return part != null && part.Ship != sourceShip ? part : null;
			}
			else
			{
				var cmdCtx = Game.Gui.UICommandContext ?? Sim.PlayerInput.GetCommandContext();
				var targetShip = (cmdCtx as CommandContext.ShipContext)?.Target;
				return targetShip != null && targetShip != sourceShip ? targetShip : null;
			}
		}

		protected override bool UseUpdateMode(Ship ship)
		{
			return true;
		}

		protected override bool SeparateMoveCommands()
		{
			return false;
		}

		protected override Cursor GetCursor()
		{
			return Game.Gui.Rules.RotateCursor;
		}

		/// <summary>
		/// The state also stays active while the rotate input is held.
		/// </summary>
		protected override bool ShouldKeepStateActive()
		{
			return base.ShouldKeepStateActive() || Inputs.Game.Rotate;
		}
	}
}
