/*
 * Builds a move command that keeps the ship's current facing. Each update re-aims the command at
 * the mouse location, and finalizing fills in the rotation from the ship's physics only if no
 * rotation was already set.
 */
using Garvetix.Input;
using Halfling;
using Garvetix.Ships;
using Garvetix.Ships.Commands;
using Halfling.Timing;
using Halfling.Windows;

namespace Garvetix.Game.SelectionStates;

class StrafeCommandState : BaseCommandState<MoveCommand>
{
    public StrafeCommandState(GameRoot game) : base(game)
    {
    }

    protected override void UpdatePendingCommand(Ship ship, ref MoveCommand command)
    {
        command ??= new MoveCommand(ship, Game.AllocLocalCommandID());

        // When the cursor is over the minimap, its world location takes precedence.
        var mousePos = Game.Gui.GlobalGui.Minimap.WorldMouseLoc ?? Sim.WorldMouseLoc;
        command.Location = command.OriginalLocation = mousePos;
        // Holding the invert input flips whatever the settings choose.
        command.CollisionAvoidance = Inputs.Game.InvertCollisionAvoidance != Settings.EnableCollisionAvoidance;
        command.AdjustingSince ??= App.Clock.Time;
    }

    protected override void FinalizeCommand(ref MoveCommand command)
    {
        command.Rotation ??= command.Ship.Physics.Rotation;
    }

    protected override Cursor GetCursor()
        => Game.Gui.Rules.StrafeCursor;

    protected override bool ShouldKeepStateActive()
        => base.ShouldKeepStateActive() || Inputs.Game.Strafe;
}
