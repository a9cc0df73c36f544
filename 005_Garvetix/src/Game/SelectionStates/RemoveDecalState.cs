/*
 * Lets the player remove paint decals from the single selected ship, allies included. Each frame
 * the overlay previews the decals under the brush. It tries each one on a PaintUpdateInfo for the
 * layer that getLayer returns, and it outlines and crosses out only the decals that the update
 * accepts. Input builds the same set and applies it. In drag mode this happens when the button is
 * released; otherwise it happens on the press and on every frame the button is held. Through the
 * brush interface, a tile is prohibited only when it lies outside the ship's borders grown by one
 * tile and holds no decal, and a tile's type is its decal ID.
 */
using System;
using Garvetix.Game.Gui.Brushes;
using Garvetix.Ships;
using Garvetix.Ships.Paint;
using Halfling;
using Halfling.Geometry;
using Halfling.Pooling;

namespace Garvetix.Game.SelectionStates;

internal class RemoveDecalState(
    GameRoot game, IPaintModeProvider paintModeProvider, Func<DecalLayer> getLayer )
    :
    BaseDecalState(game, paintModeProvider, getLayer),
    TileBrush.IBrushable
{
    private bool _isPressed;
    private IntVector2 _startLoc;
    private IntVector2? _appendStartLoc;

    public override bool IsBrushCompatible => true;

    protected override void DrawOverlayImpl()
    {
        // Both this method and InputImpl pass includeAllies: true, so the preview and the action
        // resolve to the same ship.
        var ship = this.Sim.PlayerInput.GetSingleSelectedShip( includeAllies: true );
        if ( ship == null) return;

        using var shipScope = App.Graphics.PushTransformMultiply( ship.WorldTransform );
        using var decalsToRemove = TempHashSet<Decal>.Alloc();
        using var decalInfoScope = TempStringBuilder.Alloc(out var decalInfoText);

        GetDecalsToRemove(ship, decalsToRemove, decalInfoText);

        if ( decalsToRemove.Count > 0 )
        {
            using var updateInfo = PaintUpdateInfo.Alloc( ship );

            foreach ( var decal in decalsToRemove )
            {
                // Decals that the update refuses are skipped, so the preview shows only what an
                // apply would actually remove.
                if ( !updateInfo.TryRemoveDecal( this._getLayer(), decal ) ) continue;

                var decalRect = decal.GetRect( ship.Rules );
                this.DrawRect(
                    decalRect,
                    Rules.RemoveDecalLineColor,
                    Rules.RemoveDecalColor );

                this.DrawRemoveDecalXRect( decalRect );
            }
        }

        if ( decalInfoText.Length > 0 )
        {
            this.DrawTextUnderCursor( decalInfoText.ToString() );
        }
    }

    protected override void InputImpl()
    {
        this.Game.Cursor = Rules.RemoveDecalCursor;

        var ship = this.Sim.PlayerInput.GetSingleSelectedShip( includeAllies: true );
        if ( ship == null) return;

        var useDragMode = this._paintModeProvider.Brush?.UseDragMode == true;
        // In drag mode, the press frame and each held frame keep the action alive but only
        // preview. The release frame still qualifies through WasReleased, because _isPressed is
        // still true from the previous frame. Without drag mode, the press frame and every held
        // frame each remove the decals under the brush.
        var shouldPerformAction =
            Garvetix.Input.Inputs.Game.UseTool.WasPressed
            ||
            ( this._isPressed
              && ( Garvetix.Input.Inputs.Game.UseTool
                   || ( useDragMode
                        && Garvetix.Input.Inputs.Game.UseTool.WasReleased ) ) );

        if ( shouldPerformAction )
        {
            using var updateInfo = PaintUpdateInfo.Alloc( ship );
            using var decalsToRemove = TempHashSet<Decal>.Alloc();

            this.GetDecalsToRemove( ship, decalsToRemove );

            // In drag mode nothing is removed until release, so the whole dragged shape goes in a
            // single update.
            if ( decalsToRemove.Count > 0
                 && ( !useDragMode || Garvetix.Input.Inputs.Game.UseTool.WasReleased ) )
            {
                var layer = this._getLayer();
                foreach ( var decal in decalsToRemove )
                {
                    updateInfo.TryRemoveDecal( layer, decal );
                }

                this.ApplyUpdate( updateInfo );
            }

            // This copies the button state. On the release frame it becomes false after the final
            // removal, and the next frame falls through to the else branch.
            this._isPressed = Garvetix.Input.Inputs.Game.UseTool;
        }
        else
        {
            this._isPressed = false;
        }
    }

    bool TileBrush.IBrushable.IsProhibitedTile(
        Ship ship,
        IntVector2 tile,
        out bool inBounds )
    {
        inBounds = ship.Rules.MaxBorders.Inflate( 1 )
            .Contains( tile );

        // A tile outside the grown borders is still allowed when it carries a decal, so decals
        // that overhang the edge can be picked.
        return !inBounds
               && !ship.GetDecalsLayer(this._getLayer())
                   .HasDecalAt( tile );
    }

    object? TileBrush.IBrushable.GetTileType( Ship ship, IntVector2 tile )
        => ship.GetDecalsLayer( this._getLayer() )[ tile ]?.ID;
}
