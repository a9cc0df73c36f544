/*
 * Lets the player pick a ship part as an explicit target for the selected weapons. GetTarget, used
 * by both Input and DrawOverlay, yields the part under the cursor only when a selected weapon
 * passes IsWeaponValidForTarget. When a click is released, each qualifying weapon gets a target
 * with a fresh local ID, all of them go out as one networked input, and the selection is cleared.
 */
using Garvetix.Input;
using Garvetix.Game.Multiplayer.MPInputs;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Weapons;
using Halfling.Pooling;
using Halfling.Windows;

namespace Garvetix.Game.SelectionStates;

class TargetWeaponsState : BaseSelectionState
{
    public TargetWeaponsState(GameRoot game) : base(game)
    {
    }

    public override void Input()
    {
        Game.Cursor = Game.Gui.Rules.TargetCursor;

        if (Inputs.General.UIEitherClick.WasReleased)
        {
            var target = GetTarget();
            if (target != null)
            {
                // The pooled list is returned when the using scope ends.
                using var weapons = TempList<Weapon>.Alloc();
                Sim.PlayerInput.GetSelectedWeapons(weapons, w => IsWeaponValidForTarget(w, target));

                var eventData = new MPEnqueueTargetsInput(append: Inputs.Game.AppendSelection, playLocalSound: true);
                foreach (var weapon in weapons)
                    eventData.Targets.Add((weapon, new(weapon, target, Game.AllocLocalTargetID())));

                Game.NetManager.EnqueueInput(eventData);
                Game.Gui.StateSelectionManager.ClearSelected();
            }
        }
    }

    public override void DrawOverlay()
    {
        var target = GetTarget();
        if (target != null)
        {
            var boundingBox = Halfling.Geometry.Rect.CenteredOn(target.WorldCenter, target.Size);
            // The outline is drawn in the enemy color and rotated with the target's ship.
            GameApp.Rules.Commands.WeaponTarget.TentativeTargetNineSlice.Draw(boundingBox, target.Ship.Rotation, Settings.GetCurrentEnemyColor());
            target.Sim.Overlays.DrawStatusBarsFor(target, false, null);

            if (Settings.PartToolTips)
                Game.Gui.GameObjectForToolTip = target;
        }
    }

    private Part? GetTarget()
    {
        var target = Sim.PlayerInput.GetPartUnderCursor();
        if (target != null && Sim.PlayerInput.HasSelectedWeapons(w => IsWeaponValidForTarget(w, target)))
            return target;
        else
            return null;
    }

    /// <summary>
    /// Rejects weapons without explicit-target support or target buttons, a weapon aiming at its
    /// own part, and ships that its ship cannot attack.
    /// </summary>
    static bool IsWeaponValidForTarget(Weapon weapon, Part target)
        => weapon.Rules.CanBeGivenExplicitTarget
        && weapon.Rules.ShowTargetButtons
        && weapon.Part != target
        && target.Ship.CanBeAttackedBy(weapon.Ship, true);
}
