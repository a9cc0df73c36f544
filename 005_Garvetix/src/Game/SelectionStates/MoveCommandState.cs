/*
 * Runs the move tool for the selected ships. Each pending command becomes a FollowCommand when
 * collision avoidance is active and the command context names another ship. Otherwise it is a
 * MoveCommand toward the cursor, or toward the minimap point when one exists. The underlay draws
 * one tentative follow circle around each distinct target. Avoidance is active when the invert
 * input's state differs from the setting; for example, with the setting on and the input up, it is
 * active.
 */
using Garvetix.Ships;
using Garvetix.Ships.Commands;
using Halfling;
using Halfling.Geometry;
using Halfling.Pooling;
using Halfling.Windows;
using System.Linq;
using Inputs = Garvetix.Input.Inputs;

namespace Garvetix.Game.SelectionStates;

class MoveCommandState : BaseCommandState<Command>
{
    public MoveCommandState(GameRoot game)
        : base(game)
    {

    }

    public override void DrawUnderlay()
    {
        base.DrawUnderlay();
        // Draw follow circles if follow is enabled
        if (Inputs.Game.InvertCollisionAvoidance.IsDown == Settings.EnableCollisionAvoidance)
            return;
        // The set gives each target a single circle, even when several selected ships follow it.
        using var targetShipsSet = TempHashSet<Ship>.Alloc();
        foreach (var ship in Sim.PlayerInput.SelectedShips)
        {
            var target = GetTargetShip(ship);
            if (target != null)
                targetShipsSet.Add(target);
        }
        foreach (var target in targetShipsSet)
        {
            // Thickness is saved, scaled by the camera for this draw, then restored, because the
            // circle is shared rules data. Without the restore, the scaling would compound every
            // frame. InnerRadius is set per target and is not restored.
            var transparency = Sim.Rules.SimGui.TentativeFollowCommandCircle.Thickness;
            Sim.Rules.SimGui.TentativeFollowCommandCircle.InnerRadius = target.Parts.BoundingRadius + 1;
            Sim.Rules.SimGui.TentativeFollowCommandCircle.Thickness *= Sim.Camera.UniformScale;
            Sim.Rules.SimGui.TentativeFollowCommandCircle.Draw(App.Graphics, target.WorldCenter,
                Settings.GetCurrentPlayerColor());
            Sim.Rules.SimGui.TentativeFollowCommandCircle.Thickness = transparency;
        }
    }

    protected override void UpdatePendingCommand(Ship ship, ref Command command)
    {
        var collisionAvoidance = !(Inputs.Game.InvertCollisionAvoidance.IsDown == Settings.EnableCollisionAvoidance);
        var target = collisionAvoidance ? GetTargetShip(ship) : null;
        if (target != null)
        {
            // A follow of the same target is kept, so no new command ID is allocated each frame.
            if (!(command is FollowCommand follow && follow.Target == target))
                command = new FollowCommand(ship, Game.AllocLocalCommandID(), target, true, true);
        }
        else
        {
            // An existing MoveCommand is reused, and only its location and avoidance flag are
            // updated.
            if (!(command is MoveCommand move))
                command = move = new MoveCommand(ship, Game.AllocLocalCommandID(), null, null, false, true, false);
            // The minimap's point is used when it has one; otherwise the world cursor.
            var loc = Game.Gui.GlobalGui.Minimap.WorldMouseLoc ?? Sim.WorldMouseLoc;
            move.Location = loc;
            move.OriginalLocation = loc;
            move.CollisionAvoidance = collisionAvoidance;
            // Set only on the first frame it is missing, then kept.
            if (!move.AdjustingSince.HasValue)
                move.AdjustingSince = App.Clock.Time;
        }
    }

    protected override Cursor GetCursor() => Game.Gui.Rules.MoveCursor;

    Ship GetTargetShip(Ship sourceShip)
    {
        // The GUI's context comes first. Only a ShipContext yields a target.
        var ctx = Game.Gui.UICommandContext ?? Sim.PlayerInput.GetCommandContext();
        var context = ctx as CommandContext.ShipContext;
        var targetShip = context?.Target;
        if (targetShip is null || targetShip == sourceShip)
            return null;
        // A target that already shows a FollowCommand for which IsFollowingDisplayed(sourceShip)
        // holds is refused, and the source gets a plain move instead.
        if (targetShip.Commands.DisplayedCommands.Any(c => c is FollowCommand fc &&
                fc.IsFollowingDisplayed(sourceShip)))
            return null;
        return targetShip;
    }

    /// <summary>
    /// The Move input held down also keeps the tool active.
    /// </summary>
    protected override bool ShouldKeepStateActive() =>
        base.ShouldKeepStateActive() || Inputs.Game.Move.IsDown;
}
