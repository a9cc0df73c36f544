/*
 * Paints the state's Role onto crew quarters while the tool button is held. Each frame, the
 * quarters under the cursor and its mirrored counterparts are gathered into one RoleUpdateInfo,
 * which is recorded in the ship's role history, sent as a network input and marks the ship
 * unsaved.
 */
using Garvetix.Game.Multiplayer.MPInputs;
using Garvetix.Gui;
using Garvetix.Input;
using Garvetix.Ships.Parts.Crew;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Roles;
using Halfling.Gui;
using Halfling.Input;
using Halfling.Geometry;
using static Halfling.App;

namespace Garvetix.Game.Gui.Crew;

class SetCrewRoleState : BaseCrewState
{
    /// <summary>
    /// Quarters already painted during the current hold; releasing the button clears it.
    /// </summary>
    readonly HashSet<CrewSource> _clickedSources = new();

    public Role Role { get; }

    public SetCrewRoleState(GameRoot game, Role role) : base(game)
    {
        Role = role ?? throw new ArgumentNullException(nameof(role));
    }

    public override void Input()
    {
        var ship = Sim.PlayerInput.GetSingleSelectedShip();
        if (ship is null) return;

        Game.Cursor = Rules.SetCrewRoleCursor;

        if (Inputs.Game.UseTool)
        {
            using var update = RoleUpdateInfo.Alloc(ship);
            foreach (var source in GetActionableCrewSources(ship))
            {
                // Add returns false for quarters already set during this hold, so resting the
                // cursor on one quarters does not send a new update every frame.
                if (_clickedSources.Add(source))
                    update.SetCrewSourceRole(source, Role);
            }

            if (update.HasModifications)
            {
                ship.RoleHistory.RegisterUpdate(update);
                Game.NetManager.EnqueueInput(new MPUpdateRoleInput(update));
                ship.Metadata.HasUnsavedChanges = true;
                Audio.Play(Rules.SetCrewRoleSound, AudioGroups.Interface);
            }
        }
        else
        {
            _clickedSources.Clear();
        }
    }

    private IEnumerable<CrewSource> GetActionableCrewSources(Ships.Ship ship)
    {
        var source = GetSourceUnderCursor(ship);
        if (source is not null)
        {
            yield return source;
            // Mirrored parts that carry no crew quarters yield nothing.
            foreach (var part in GetMirroredParts(source.Part, false))
            {
                var mirroredSource = CrewSource.GetOnPart(part);
                if (mirroredSource is not null)
                    yield return mirroredSource;
            }
        }
    }
}
