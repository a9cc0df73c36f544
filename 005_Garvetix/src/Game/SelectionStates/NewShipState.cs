/*
 * Places a new ship where the player releases the tool, if the game mode allows a start there for
 * the local player, by queuing a network input.
 */
using Garvetix.Localization;
using Halfling.Geometry;
using Garvetix.Ships;
using static Garvetix.Input.Inputs.Game;
using static Garvetix.Ships.Roles.Role;

namespace Garvetix.Game.SelectionStates;

internal class NewShipState : BaseSelectionState
{
    private readonly Func<ShipRules> _getShipClass;

    public NewShipState(GameRoot game, Func<ShipRules> getShipClass)
        : base(game)
    {
#pragma warning disable IDE0016 // Use 'throw' expression
        // A null delegate fails here rather than at the first click. The class is read through the
        // delegate at click time, not at construction.
        if (getShipClass == null)
        {
            throw new ArgumentNullException(nameof(getShipClass));
        }
#pragma warning restore IDE0016 // Use 'throw' expression
        _getShipClass = getShipClass;
    }

    public override void Input()
    {
        if (UseTool.WasReleased)
        {
            Vector2 Loc = base.Sim.WorldMouseLoc;
            if (base.Sim.Mode.AllowStartNewShip(base.Game.LocalPlayerIndex, Loc, out var _))
            {
                // A negative local player index is sent as 0. The name is the localized default,
                // and roles and paint come from Settings.
                Multiplayer.MPInputs.MPNewShipInput Input = new Multiplayer.MPInputs.MPNewShipInput(_getShipClass().ID, Strings.GetText("Misc/DefaultShipName"), (base.Game.LocalPlayerIndex >= 0) ? base.Game.LocalPlayerIndex : 0, Loc, Settings.DefaultRoles, Settings.DefaultPaintScheme);
                base.Game.NetManager.EnqueueInput(Input);
            }
            else
            {
                PlayErrorSound();
            }
        }
    }
}
