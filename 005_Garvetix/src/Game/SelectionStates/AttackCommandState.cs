using Garvetix.Input;
using Garvetix.Ships;
using Garvetix.Ships.Commands;
using Halfling;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Pooling;
using Halfling.Windows;

namespace Garvetix.Game.SelectionStates
{
	internal class AttackCommandState : BaseCommandState<AttackCommand>
	{
		private bool _adjustingCurrentCommand;

		public AttackCommandState(GameRoot game) : base(game)
		{
		}

		public override void DrawUnderlay()
		{
			base.DrawUnderlay();

			// We want to use a hashet instead of a list so that we don't draw duplicates
			using TempHashSet<Ship> uniqueEnemyShips = TempHashSet<Ship>.Alloc();

			// Draw target circles
			foreach (Ship ship in Sim.PlayerInput.SelectedShips)
			{
				Ship? targetShip = GetTargetShip(ship);

				if (targetShip != null)
				{
					uniqueEnemyShips.Add(targetShip);
				}
			}

			foreach (Ship enemyShip in uniqueEnemyShips)
			{
				if (enemyShip.IsWithinSightOfLocalPlayer)
				{
					// The circle is shared rules data, so its thickness is scaled for the camera
					// only while drawing and then put back.
					float oldThickness = Sim.Rules.SimGui.TentativeAttackCommandCircle.Thickness;

					Sim.Rules.SimGui.TentativeAttackCommandCircle.InnerRadius = enemyShip.Parts.BoundingRadius + 1;
					Sim.Rules.SimGui.TentativeAttackCommandCircle.Thickness *= Sim.Camera.UniformScale;

					Sim.Rules.SimGui.TentativeAttackCommandCircle.Draw(
						App.Graphics,
						enemyShip.WorldCenter,
						Settings.GetCurrentEnemyColor());

					Sim.Rules.SimGui.TentativeAttackCommandCircle.Thickness = oldThickness;
				}
			}
		}

		protected override void UpdatePendingCommand(Ship ship, ref AttackCommand? command)
		{
			// The collision avoidance setting will be the inverse if its configured that way, so set it here now
			bool shouldCommandCollisionAvoidance = Inputs.Game.InvertCollisionAvoidance != Settings.EnableCollisionAvoidance;

			Ship? targetShip = GetTargetShip(ship);

			if (targetShip != null)
			{
				// Create a new attack command
				if (command == null || command.Target != targetShip || _adjustingCurrentCommand)
				{
					command = new AttackCommand(ship, Game.AllocLocalCommandID(), targetShip, collisionAvoidance: shouldCommandCollisionAvoidance, isTentative: true, walkInPerfectFormation: true);
					_adjustingCurrentCommand = false;
				}

				command!.CollisionAvoidance = shouldCommandCollisionAvoidance;
			}
			else
			{
				// Left-click the same ship AT that position, should be able to adjust position
				if (ship.Commands.CurDisplayedCommand is AttackCommand attackComm && attackComm.IsValid())
				{
					// The current command is cloned once per adjust session; later updates keep
					// moving that clone.
					if (command == null || !_adjustingCurrentCommand)
					{
						command = (AttackCommand)attackComm.Clone(Game.AllocLocalCommandID());
						_adjustingCurrentCommand = true;
					}

					Vector2 worldMouseLoc = Game.Gui.GlobalGui.Minimap.WorldMouseLoc ?? Sim.WorldMouseLoc;
					command.HoldClickAdjust(worldMouseLoc, (Vector2)App.Mouse.Location, Sim.Viewport.TransformScreenPointFromWorld(command.Target!.WorldCenter));
					command.CollisionAvoidance = shouldCommandCollisionAvoidance;
				}
				else
				{
					// No target and no valid attack command to adjust means nothing is pending.
					command = null;
				}
			}
		}

		protected override bool UseUpdateMode(Ship ship)
		{
			// Do we have an AttackCommand and should we therefore adjust?
			return ship.Commands.CurDisplayedCommand is AttackCommand attackComm && attackComm.IsValid();
		}

		protected override void HoldClickAdjustCommand(AttackCommand cmd, Vector2 worldMouseLoc, Vector2 screenMouseLoc, Vector2 originScreenMouseLoc)
		{
			if (_adjustingCurrentCommand)
			{
				// Use this check here because we need the world mouse loc, otherwise the `Sim.Viewport.TransformScreenPointFromWorld`
				// doesn't really work
				if (screenMouseLoc.DistanceSquaredTo(originScreenMouseLoc!) >= (cmd.Rules.RightClickAdjustPixelThreshold * GuiRoot.GlobalUIScale).Squared())
				{
					cmd.PointAt(Sim.WorldMouseLoc);
				}
			}
			else
			{
				base.HoldClickAdjustCommand(cmd, worldMouseLoc, screenMouseLoc, originScreenMouseLoc);
			}
		}

		private Ship? GetTargetShip(Ship sourceShip)
		{
			CommandContext commandContext = Game.Gui.UICommandContext ?? Sim.PlayerInput.GetCommandContext();
			Ship? targetShip = (commandContext as CommandContext.ShipContext)?.Target;

			// Targets that are absent, the ship itself, or not attackable by it give null, which
			// switches to adjust mode.
			if (targetShip == null || targetShip == sourceShip || !targetShip.CanBeAttackedBy(sourceShip))
			{
				return null;
			}

			return targetShip;
		}

		protected override Cursor GetCursor() => Game.Gui.Rules.AttackCursor;

		protected override bool ShouldKeepStateActive()
			=> base.ShouldKeepStateActive()
			|| Inputs.Game.Attack;
	}
}
