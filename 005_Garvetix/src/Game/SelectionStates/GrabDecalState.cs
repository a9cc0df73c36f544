/*
 * Runs the decal grab tool. With nothing grabbed, it outlines the decal in the cell under the
 * cursor along with its mirror copies. With a sub-state held in GrabbedState, drawing and context
 * buttons are forwarded to it. The GrabbedState setter deselects and unhooks the old sub-state
 * before selecting and hooking the new one. When that sub-state fires Executed, the grab ends
 * unless AppendSelection is held. The trashcan button, TryReset and deselection also drop it.
 */
using Garvetix.Ships;
using Garvetix.Ships.Paint;
using Garvetix.Ships.Parts;
using Garvetix.Simulation;
using Garvetix.Simulation.Overlays;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.Gui.Components.Text;
using Halfling.Input;
using System;
using System.Collections.Generic;
using EventHandler = System.EventHandler;
using Input = Garvetix.Input.Inputs;
using Strings = Garvetix.Localization.Strings;

namespace Garvetix.Game.SelectionStates;

class GrabDecalState : BaseDecalState
{
    readonly Func<bool> _clearOnEscape;
    readonly Func<Ship, Color> _getDecalColor;
    readonly Button _trashcanBtn;
    BaseDecalState p_grabbedState;

    /// <summary>
    /// The caller decides Escape behaviour, and is asked on each read.
    /// </summary>
    public override bool ClearOnEscape => _clearOnEscape();

    public BaseDecalState GrabbedState
    {
        get => p_grabbedState;
        set
        {
            // Assigning the current value again does nothing, so it neither reselects nor
            // subscribes twice.
            if (value != p_grabbedState)
            {
                if (p_grabbedState != null)
                {
                    // The old state is unhooked before the swap, so its later Executed events
                    // can't clear the new one.
                    p_grabbedState.OnDeselected();
                    p_grabbedState.Executed -= OnGrabStateExecuted;
                }
                p_grabbedState = value;
                if (p_grabbedState != null)
                {
                    p_grabbedState.OnSelected();
                    p_grabbedState.Executed += OnGrabStateExecuted;
                }
            }
        }
    }

    public GrabDecalState(
        GameRoot game,
        IPaintModeProvider paintModeProvider,
        Func<Ship, Color> getDecalColor,
        Func<DecalLayer> getLayer,
        Func<bool> clearOnEscape)
        : base(game, paintModeProvider, getLayer)
    {
        _getDecalColor = getDecalColor;
        _clearOnEscape = clearOnEscape;
        _trashcanBtn = new ImageButton(Rules.TrashcanSprite, Gui.WidgetRules.Instance.HudImageButton);
        _trashcanBtn.Size = new Vector2(50, 50);
        _trashcanBtn.ToolTips.TextProvider = Strings.KeyString("PaintBox/DeleteDecalTip");
        _trashcanBtn.Hotkey = Input.Design.Delete;
        // Looks up the current selection state rather than using this instance, and acts only when
        // a GrabDecalState is current.
        _trashcanBtn.Clicked += (_, _) =>
        {
            if (Game.Gui.GetSelectionState() is GrabDecalState grab)
                grab.GrabbedState = null;
        };
    }

    public override bool TryReset()
    {
        // Returns true only when there was a grab to drop.
        if (GrabbedState != null)
        {
            GrabbedState = null;
            return true;
        }
        return false;
    }

    public override void GetContextButtons(List<Widget> btns)
    {
        base.GetContextButtons(btns);
        // The trashcan is offered only while something is grabbed, after the sub-state's own
        // buttons.
        if (GrabbedState != null)
        {
            GrabbedState.GetContextButtons(btns);
            btns.Add(_trashcanBtn);
        }
    }

    public override void OnDeselected()
    {
        // Going through the setter also deselects and unhooks the sub-state.
        GrabbedState = null;
    }

    protected override void DrawUnderlayImpl()
    {
        GrabbedState?.DrawUnderlay();
    }

    protected override void DrawOverlayImpl()
    {
        if (GrabbedState != null)
        {
            GrabbedState.DrawOverlay();
            return;
        }

        var ship = Sim.PlayerInput.GetSingleSelectedShip();
        if (ship is null)
            return;
        using var updater = PaintUpdateInfo.Alloc(ship);
        var shipLoc = ship.TransformPointFromWorld(Sim.WorldMouseLoc);
        var cell = Ship.GetCellFromShipLoc(shipLoc);
        // The pooled update is used here only to find the decal in the cell; it is disposed at
        // scope end without being applied. With no decal there, nothing is drawn.
        if (!updater.TryRemoveDecal(_getLayer(), cell, out var decal, false))
            return;
        // Decal rects are in ship space, so they are drawn under the ship's transform.
        using var _ = App.Graphics.PushTransformMultiply(ship.WorldTransform);
        {
            var rect1 = (Rect)decal.GetRect(ship.Rules);
            DrawRect(rect1, Rules.GrabDecalLineColor, Rules.GrabDecalColor);
            foreach (var otherDecal in GetMirroredDecals(ship, decal, false))
            {
                var rect = (Rect)otherDecal.GetRect(ship.Rules);
                DrawRect(rect, Rules.GrabDecalLineColor, Rules.GrabDecalColor);
            }
        }
    }

    void OnGrabStateExecuted(object sender, EventArgs e)
    {
        // Holding AppendSelection keeps the grab, so more copies can be placed.
        if (!Input.Game.AppendSelection.IsDown)
            GrabbedState = null;
    }
}
