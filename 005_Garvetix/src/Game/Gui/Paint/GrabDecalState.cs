/*
 * Lets the player pick up a roof decal from the current layer of the selected ship and move it.
 * While nothing is held, it frames the decal under the cursor and that decal's mirrored copies,
 * and a click creates a DecalBrushState posed like that decal. The inner state is kept in
 * GrabbedState, which takes over input, drawing and the extra context buttons while it is set.
 * Changing GrabbedState deselects the old state and selects the new one, and it moves the Executed
 * subscription too, so placing the decal drops it unless append selection is held. The trashcan
 * button, TryReset and OnDeselected all clear it.
 */
using System;
using System.Collections.Generic;
using Garvetix.Input;
using Garvetix.Ships;
using Garvetix.Ships.Paint;
using Garvetix.Ships.Parts;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui;

namespace Garvetix.Game.Gui.Paint
{
    internal class GrabDecalState : BaseDecalState
    {
        /// <summary>
        /// Called each time ClearOnEscape is read, so the owner decides its value live.
        /// </summary>
        private readonly Func<bool> _clearOnEscape;

        private readonly Func<Ship, Halfling.Graphics.Color> _getDecalColor;

        /// <summary>
        /// Built once in the constructor and offered only while a decal is held.
        /// </summary>
        private readonly Button _trashcanBtn;

        public override bool ClearOnEscape => _clearOnEscape();

        /// <summary>
        /// Only written through GrabbedState, so the select, deselect and event wiring always
        /// happen together.
        /// </summary>
        private BaseDecalState p_grabbedState;
        
        public BaseDecalState GrabbedState
        {
            get => p_grabbedState;
            set
            {
                // Setting the same state again does nothing, so it is never selected twice or
                // subscribed twice.
                if (!ReferenceEquals(value, p_grabbedState))
                {
                    if (p_grabbedState != null)
                    {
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

        public GrabDecalState(GameRoot game, IPaintModeProvider paintModeProvider,
            Func<Ship, Halfling.Graphics.Color> getDecalColor, Func<DecalLayer> getLayer, Func<bool> clearOnEscape) : base(game, paintModeProvider, getLayer)
        {
            _getDecalColor = getDecalColor;
            _clearOnEscape = clearOnEscape;
            _trashcanBtn = new ImageButton(Rules.TrashcanSprite);
            _trashcanBtn.CopySettingsFrom(Garvetix.Gui.WidgetRules.Instance.SquareButton);
            _trashcanBtn.Size = new Vector2(50, 50);
            _trashcanBtn.ToolTips.TextProvider = Localization.Strings.KeyString("PaintBox/DeleteDecalTip");
            _trashcanBtn.Hotkey = Inputs.Design.Delete;
            _trashcanBtn.Clicked += (a, b) =>
            {
                // Clears the held decal of whatever grab state the GUI currently reports as
                // selected, and only if that state is a GrabDecalState.
                if (Game.Gui.GetSelectionState(false) is GrabDecalState s)
                {
                    s.GrabbedState = null;
                }
            };
        }

        public override bool TryReset()
        {
            // Returns whether a held decal was dropped. False means there was nothing here to
            // reset.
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
            // The held state's rotate and flip buttons and the trashcan appear only while a decal
            // is held.
            if (GrabbedState != null)
            {
                GrabbedState.GetContextButtons(btns);
                btns.Add(_trashcanBtn);
            }
        }

        public override void OnDeselected()
        {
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
            }
            else
            {
                // Nothing is framed while Game.Gui.Reacted is set or while no single ship is
                // selected.
                if (Game.Gui.Reacted) return;
                Ship ship = Sim.PlayerInput.GetSingleSelectedShip(true);
                if (ship == null) return;
                // A pooled PaintUpdateInfo for the ship looks up the decal at the cursor cell on
                // the current layer, and it is released when the using block ends.
                using (var updateInfo = PaintUpdateInfo.Alloc(ship))
                {
                    IntVector2 cell = Ship.GetCellFromShipLoc(ship.TransformPointFromWorld(Sim.WorldMouseLoc));
                    if (updateInfo.TryRemoveDecal(_getLayer(), cell, out Decal dec, false))
                    {
                        // The ship's world transform is pushed for the block and popped on
                        // dispose, so decal rects are drawn in ship space without conversion.
                        using (var xfPopper = App.Graphics.PushTransformMultiply(ship.WorldTransform))
                        {
                            Rules.GrabDecalNineSlice.Draw(dec.GetRect(ship.Rules), Direction.Zero, Halfling.Graphics.Color.White, 1f);
                            // The mirrored copies of the decal get the same frame.
                            foreach (Decal mirrored in GetMirroredDecals(ship, dec, false))
                            {
                                Rules.GrabDecalNineSlice.Draw(mirrored.GetRect(ship.Rules), Direction.Zero, Halfling.Graphics.Color.White, 1f);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// With a decal held, input goes to its placing state. Otherwise a click picks up the
        /// decal under the cursor on the current layer: a placing state gets the decal's pose and
        /// the cursor's offset from its centre, and takes the decal off where it was once it is
        /// placed.
        /// </summary>
        protected override void InputImpl()
        {
            if (GrabbedState != null)
            {
                GrabbedState.Input();
                return;
            }

            Game.Cursor = Rules.GrabDecalCursor;
            if (!Inputs.Game.UseTool.WasPressed || Game.Gui.Reacted)
                return;
            Ship ship = Sim.PlayerInput.GetSingleSelectedShip(true);
            if (ship == null)
                return;

            Vector2 shipMouseLoc = ship.TransformPointFromWorld(Sim.WorldMouseLoc);
            // The pattern both checks for a decal at the cell and unwraps the nullable. On an
            // empty cell the click grabs nothing.
            if (ship.DecalLayers[_getLayer()][Ship.GetCellFromShipLoc(shipMouseLoc)] is not Decal decal)
                return;

            // The placing state keeps flips as an X flip plus a turn, as its flip buttons do: a Y
            // flip is an X flip with rotations 0 and 2 swapped.
            int rotation = decal.Rotation;
            bool flipX = decal.FlipX;
            if (decal.FlipY)
            {
                flipX = !flipX;
                rotation = rotation switch { 0 => 2, 2 => 0, _ => rotation };
            }
            // The offset runs from the cursor to the decal centre, so the held decal keeps its
            // place under the cursor instead of jumping to centre on it. For example, a centre at
            // (5, 3) and a cursor at (4.2, 2.5) give an offset of (0.8, 0.5).
            Vector2 offset = ((Rect)decal.GetRect(ship.Rules)).Center - shipMouseLoc;
            // Brushes are turned off so the grab moves exactly one decal, and the old location
            // lets the placing state remove the original.
            GrabbedState = new DecalBrushState(Game, ship.Rules, decal.ID, _paintModeProvider, _getDecalColor, _getLayer,
                rotation, flipX, offset, allowBrushes: false, grabbedDecalLoc: decal.Location);
        }

        private void OnGrabStateExecuted(object sender, EventArgs e)
        {
            // While AppendSelection is held the decal stays held after placing. Later clicks add
            // copies, because the placing state forgets the old location after the first
            // placement.
            if (!Inputs.Game.AppendSelection)
            {
                GrabbedState = null;
            }
        }
    }
}
