/*
 * Drives the repair tool for the selected ships. Under the cursor it finds at most one target: a
 * destroyed part, a destroyed door, or a damaged part, searched ship by ship. The overlay
 * trial-builds a repair on a throwaway ShipUpdateInfo to show either its cost or the reasons it
 * cannot be done. Input builds the same repair and hands it to ApplyRepairs. ApplyRepairs waits
 * for the debt check and then sends the update as a multiplayer input. On a ship where
 * construction is not legal, the tool only shows the combat text.
 */
using Garvetix.Game.Multiplayer.MPInputs;
using Garvetix.Localization;
using Garvetix.Ships;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Repairs;
using Halfling;
using Halfling.Geometry;

namespace Garvetix.Game.SelectionStates;

internal class RepairPartState( GameRoot game ) : BaseSelectionState( game )
{
    public RepairGuiRules Rules => this.Game.Rules.GameGui.Repairs;
    public override bool ClearOnEscape => false;

    public override void DrawOverlay()
    {
        this.GetRepairableObjectUnderCursor(
            out var destroyedPart,
            out var destroyedDoor,
            out var damagedPart );

        string invalidReasonText;

        // GetRepairableObjectUnderCursor sets at most one of its three outputs, so exactly one
        // branch below runs, or none.
        if ( destroyedPart != null )
        {
            if ( destroyedPart.Ship.IsConstructionLegal )
            {
                if ( Settings.PartToolTips )
                {
                    this.Game.Gui.GameObjectForToolTip = destroyedPart;
                }

                using ( App.Graphics.PushTransformMultiply( destroyedPart.Ship.WorldTransform ) )
                    this.DrawRect( destroyedPart.Rect, Rules.PartBorderColor, Rules.PartFillColor );

                using var updateInfo = ShipUpdateInfo.Alloc( destroyedPart.Ship );

                // This trial rebuild only supplies the invalid reasons or the cost. The update is
                // disposed without being applied.
                updateInfo.TryRebuildPart( destroyedPart, Settings.RepairAutoDoors, Settings.AutoHireCrew, out var invalidReasons );
                if ( TryGetInvalidReasonText( invalidReasons, out invalidReasonText ) )
                {
                    this.DrawTextUnderCursor( invalidReasonText );
                }
                else
                {
                    // The second argument is true when the game mode does not allow repair debt
                    // for the local player.
                    this.DrawCostTextUnderCursor( updateInfo.GetTotalPhysicalCost(), !this.Sim.Mode.AllowRepairDebt( this.Game.LocalPlayerIndex ) );
                }
            }
            else
            {
                this.DrawCombatText();
            }
        }
        else if ( destroyedDoor != null )
        {
            if ( destroyedDoor.Ship.IsConstructionLegal )
            {
                if ( Settings.PartToolTips )
                {
                    this.Game.Gui.GameObjectForToolTip = destroyedDoor;
                }

                using ( App.Graphics.PushTransformMultiply( destroyedDoor.Ship.WorldTransform ) )
                {
                    var doorLocation = destroyedDoor.Location;
                    var rect = Rect.CenteredOn( doorLocation.Center, destroyedDoor.Rules.GetDoorSize( destroyedDoor.Location.Orientation ) );
                    this.DrawRect( rect, Rules.PartBorderColor, Rules.PartFillColor );
                }

                using var updateInfo = ShipUpdateInfo.Alloc( destroyedDoor.Ship );

                updateInfo.TryRebuildDoor( destroyedDoor, out var invalidReasons );
                if ( TryGetInvalidReasonText( invalidReasons, out invalidReasonText ) )
                {
                    this.DrawTextUnderCursor( invalidReasonText );
                }
                else
                {
                    this.DrawCostTextUnderCursor( updateInfo.GetTotalPhysicalCost(), !this.Sim.Mode.AllowRepairDebt( this.Game.LocalPlayerIndex ) );
                }
            }
            else
            {
                this.DrawCombatText();
            }
        }
        else if ( damagedPart != null )
        {
            if ( damagedPart.Ship.IsConstructionLegal )
            {
                if ( Settings.PartToolTips )
                {
                    this.Game.Gui.GameObjectForToolTip = damagedPart;
                }

                using ( App.Graphics.PushTransformMultiply( damagedPart.Ship.WorldTransform ) )
                    this.DrawRect( damagedPart.Rect, Rules.PartBorderColor, Rules.PartFillColor );
            }

            // Status bars are drawn for a damaged part even while construction is not legal; only
            // the outline and cost depend on legality.
            this.Sim.Overlays.DrawStatusBarsFor( damagedPart );

            if ( damagedPart.Ship.IsConstructionLegal )
            {
                using var updateInfo = ShipUpdateInfo.Alloc( damagedPart.Ship );
                updateInfo.RepairPart( damagedPart );

                var cost = updateInfo.GetTotalPhysicalCost();
                this.DrawCostTextUnderCursor( cost, !this.Sim.Mode.AllowRepairDebt( this.Game.LocalPlayerIndex ) );
            }
            else
            {
                this.DrawCombatText();
            }
        }
    }

    public override void Input()
    {
        this.Game.Cursor = Rules.Cursor;

        // The button is checked as held, so repairs are attempted on every frame while it is down.
        // A drag can therefore repair each object it passes over.
        if ( Garvetix.Input.Inputs.Game.UseTool )
        {
            this.GetRepairableObjectUnderCursor( out var destroyedPart, out var destroyedDoor, out var damagedPart );

            if ( destroyedPart != null
                 && destroyedPart.Ship.IsConstructionLegal )
            {
                using var updateInfo = ShipUpdateInfo.Alloc( destroyedPart.Ship );

                if ( updateInfo.TryRebuildPart( destroyedPart,
                                                Settings.RepairAutoDoors,
                                                Settings.AutoHireCrew,
                                                out var invalidReasons ) )
                {
                    this.ApplyRepairs( updateInfo, destroyedPart.WorldCenter );
                }
                else if ( Garvetix.Input.Inputs.Game.UseTool.WasPressed )
                {
                    this.PlayErrorSound();
                    this.FlashProhibitingPart( destroyedPart );
                }
            }
            else if ( destroyedDoor != null
                      && destroyedDoor.Ship.IsConstructionLegal )
            {
                using var updateInfo = ShipUpdateInfo.Alloc( destroyedDoor.Ship );

                if ( updateInfo.TryRebuildDoor( destroyedDoor, out var invalidReasons ) )
                {
                    this.ApplyRepairs( updateInfo, destroyedDoor.WorldCenter );
                }
                else if ( Garvetix.Input.Inputs.Game.UseTool.WasPressed )
                {
                    this.PlayErrorSound();
                    this.FlashProhibitingDoor( destroyedDoor );
                }
            }
            else if ( damagedPart != null
                      && damagedPart.Ship.IsConstructionLegal )
            {
                // A damaged part needs no validity check here. RepairPart is applied as is, with
                // the cost judged later in ApplyRepairs.
                using var updateInfo = ShipUpdateInfo.Alloc( damagedPart.Ship );

                updateInfo.RepairPart( damagedPart );
                this.ApplyRepairs( updateInfo, damagedPart.WorldCenter );
            }
        }
    }

    private void DrawCombatText()
    {
        this.DrawTextUnderCursor( Strings.GetText( "RepairBox/CantRepairInCombatCursor" ) );
    }

    /// <summary>
    /// Input's using block ends as soon as this method first yields at the await. The retained
    /// handle keeps the update usable until the debt check is answered.
    /// </summary>
    private async void ApplyRepairs( ShipUpdateInfo sui, Vector2 worldCenter )
    {
        using var _ = sui.Retain();

        var totalCost = sui.GetTotalPhysicalCost();
        // If the player declines the debt check, nothing is sent: no cost text appears and no
        // sound plays.
        var shouldRepair = await this.Game.Gui.ValidateRepairDebt( totalCost );
        if ( !shouldRepair )
            return;

        // The repair is not applied locally but queued through the net manager as a multiplayer
        // input, flagged as a repair and with DestroyBlocking.
        this.Game.NetManager.EnqueueInput( new MPUpdateShipInput( sui, UpdateShipFlags.Repair | UpdateShipFlags.DestroyBlocking ) );

        this.CreateFloatingCostText( totalCost, worldCenter );
        App.Audio.Play( Rules.RepairSound, AudioGroups.Effects );
    }

    /// <summary>
    /// Each ship is searched in turn, and the first ship with a hit ends the search. Later ships
    /// are never checked, even if they also have something under the cursor.
    /// </summary>
    private void GetRepairableObjectUnderCursor(
        out DestroyedPart? destroyedPart,
        out DestroyedDoor? destroyedDoor,
        out Part? damagedPart )
    {
        destroyedPart = null;
        destroyedDoor = null;
        damagedPart = null;

        foreach ( var ship in this.Sim.PlayerInput.SelectedShips )
        {
            var localMouseLoc = ship.TransformPointFromWorld( this.Sim.WorldMouseLoc );
            // With RepairAutoDoors on, a destroyed part wins over a destroyed door at the same
            // point; with it off, the door wins.
            if ( Settings.RepairAutoDoors )
            {
                destroyedPart = ship.DestroyedParts.GetPartUnderShipPoint( localMouseLoc );
                if ( destroyedPart != null ) return;

                destroyedDoor = ship.DestroyedDoors.GetDoorUnderShipPoint( localMouseLoc );
                if ( destroyedDoor != null ) return;
            }
            else
            {
                destroyedDoor = ship.DestroyedDoors.GetDoorUnderShipPoint( localMouseLoc );
                if ( destroyedDoor != null ) return;

                destroyedPart = ship.DestroyedParts.GetPartUnderShipPoint( localMouseLoc );
                if ( destroyedPart != null ) return;
            }

            var part = ship.Parts.GetPartUnderShipPoint( localMouseLoc );
            // A damaged part qualifies only if it has some damage and was not spawned from a
            // destroyed part.
            if ( part is { DamageFraction: > 0, SpawnedFromDestroyed: false } )
            {
                damagedPart = part;
                return;
            }
        }
    }
}
