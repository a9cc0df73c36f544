/*
 * Places roof decals on the single selected ship whose rules match the given ShipRules, previewing
 * each placement in DrawOverlay and committing it in Input when ExecuteInteraction returns true.
 * While erase cursor mode is held, both drawing and input are handed to an embedded
 * RemoveDecalState instead. Rotation and flip values, changed by four context buttons, feed
 * GetDecalsToAdd, which builds the decal under the mouse and, in mirror mode, its mirrored twin;
 * preview and commit both read that same sequence. Rects placed during one held use of the tool
 * are remembered, so dragging does not stack overlapping decals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garvetix.Ships;
using Garvetix.Ships.Decals;
using Halfling;
using Halfling.Gui;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Input;

namespace Garvetix.Game.SelectionStates
{
    internal class AddDecalState : BaseDecalState
    {
        public ShipRules ShipRules { get; }
        public string DecalID { get; }
        /// <summary>
        /// Inner state used while erase cursor mode is active; it is built with the same layer
        /// provider, so adding and erasing act on the same layer.
        /// </summary>
        private readonly RemoveDecalState _removeDecalState;
        private readonly Func<Ship, Color> _getDecalColor;
        private readonly Vector2D _mouseLocOffset;
        /// <summary>
        /// Rects placed since UseTool was last released; Input clears it whenever the tool is not
        /// held, so one drag never places two overlapping decals.
        /// </summary>
        private readonly HashSet<IntRect> _addedDecals = new HashSet<IntRect>();

        private readonly ImageButton _rotateLeftBtn;
        private readonly ImageButton _rotateRightBtn;
        private readonly Button _flipXBtn;
        private readonly Button _flipYBtn;
        /// <summary>
        /// Quarter turns, kept in 0..3 by the wrapping rotate handlers.
        /// </summary>
        private int _decalRotation;
        private bool _decalFlipX;
        private bool _decalFlipY;

        public AddDecalState(GameRoot game, ShipRules shipRules, string decalID,
            Func<Ship, Color> getDecalColor, Func<DecalLayer> getLayer, int rotation = 0,
            bool flipX = false, bool flipY = false, Vector2D mouseLocOffset = default)
            : base(game, getLayer)
        {
            if (shipRules == null)
                throw new ArgumentNullException(nameof(shipRules));
            if (getDecalColor == null)
                throw new ArgumentNullException(nameof(getDecalColor));

            ShipRules = shipRules;
            DecalID = decalID;
            _getDecalColor = getDecalColor;
            _removeDecalState = new RemoveDecalState(game, getLayer);
            _mouseLocOffset = mouseLocOffset;

            _decalRotation = rotation;
            _decalFlipX = flipX;
            _decalFlipY = flipY;

            _rotateLeftBtn = new ImageButton(Rules.RotateLeftSprite, WidgetRules.Instance.HudImageButton)
            {
                Size = new IntVector2D(50, 50),
                ToolTips =
                {
                    TextProvider = Localization.Strings.KeyString("PaintBox/RotateLeftTip"),
                },
                Hotkey = Garvetix.Input.Inputs.Design.RotateLeft
            };
            _rotateLeftBtn.Clicked += delegate
            {
                // Rotating left from 0 wraps to 3, e.g. 1 -> 0 -> 3 -> 2.
                if (_decalRotation > 0)
                    _decalRotation--;
                else
                    _decalRotation = 3;
            };

            _rotateRightBtn = new ImageButton(Rules.RotateRightSprite, WidgetRules.Instance.HudImageButton)
            {
                Size = new IntVector2D(50, 50),
                ToolTips =
                {
                    TextProvider = Localization.Strings.KeyString("PaintBox/RotateRightTip"),
                },
                Hotkey = Garvetix.Input.Inputs.Design.RotateRight
            };
            _rotateRightBtn.Clicked += delegate
            {
                // Rotating right from 3 wraps back to 0.
                if (_decalRotation < 3)
                    _decalRotation++;
                else
                    _decalRotation = 0;
            };

            _flipXBtn = new Button(WidgetRules.Instance.HudButton)
            {
                Size = new IntVector2D(50, 50),
                Text = "↔"
            };
            // Doubles the glyph size in all four visual states, so the arrow keeps one size
            // whether the button is normal, highlighted, pressed or disabled.
            _flipXBtn.StateNormalTextRenderer.FontSize *= 2;
            _flipXBtn.StateHighlightedTextRenderer.FontSize *= 2;
            _flipXBtn.StatePressedTextRenderer.FontSize *= 2;
            _flipXBtn.StateDisabledTextRenderer.FontSize *= 2;
            _flipXBtn.ToolTips.TextProvider = Localization.Strings.KeyString("PaintBox/FlipXTip");
            _flipXBtn.Hotkey = Garvetix.Input.Inputs.Design.FlipX;
            _flipXBtn.Clicked += delegate
            {
                // At rotations 1 and 3 the decal's axes lie crossed on screen, so a horizontal
                // flip as the player sees it toggles the decal's own Y flip instead.
                if (_decalRotation == 0 || _decalRotation == 2)
                    _decalFlipX = !_decalFlipX;
                else
                    _decalFlipY = !_decalFlipY;
            };

            _flipYBtn = new Button(WidgetRules.Instance.HudButton)
            {
                Size = new IntVector2D(50, 50),
                Text = "↕"
            };
            _flipYBtn.StateNormalTextRenderer.FontSize *= 2;
            _flipYBtn.StateHighlightedTextRenderer.FontSize *= 2;
            _flipYBtn.StatePressedTextRenderer.FontSize *= 2;
            _flipYBtn.StateDisabledTextRenderer.FontSize *= 2;
            _flipYBtn.ToolTips.TextProvider = Localization.Strings.KeyString("PaintBox/FlipYTip");
            _flipYBtn.Hotkey = Garvetix.Input.Inputs.Design.FlipY;
            _flipYBtn.Clicked += delegate
            {
                // Same axis swap as the horizontal flip: at rotations 1 and 3 a vertical flip
                // toggles the X flag.
                if (_decalRotation == 0 || _decalRotation == 2)
                    _decalFlipY = !_decalFlipY;
                else
                    _decalFlipX = !_decalFlipX;
            };
        }

        public override void GetContextButtons(List<Widget> btns)
        {
            // The base buttons come first, followed by rotate left, rotate right, flip X and flip
            // Y in that order.
            base.GetContextButtons(btns);
            btns.Add(_rotateLeftBtn);
            btns.Add(_rotateRightBtn);
            btns.Add(_flipXBtn);
            btns.Add(_flipYBtn);
        }

        public override void DrawUnderlay()
        {
            // Outside erase mode this state draws no underlay.
            if (Garvetix.Input.Inputs.Design.EraseCursorMode)
                _removeDecalState.DrawUnderlay();
        }

        public override void DrawOverlay()
        {
            if (Garvetix.Input.Inputs.Design.EraseCursorMode)
            {
                _removeDecalState.DrawOverlay();
                return;
            }

            // The decal is looked up in ShipRules, so a ship with other rules, or no single
            // selection, gets no preview.
            var selShip = Sim.PlayerInput.GetSingleSelectedShip(true);
            if (selShip == null || selShip.Rules != ShipRules)
                return;

            var decalInfo = ShipRules.Roofs.RoofDecals[DecalID];
            using (App.Graphics.PushTransformMultiply(selShip.WorldTransform))
            {
                foreach (var d in GetDecalsToAdd(selShip))
                {
                    // A fresh update info per decal tests each placement alone, and it is disposed
                    // without ApplyUpdate, so the preview never changes the ship.
                    using (var info = ShipUpdateInfo.Alloc(selShip))
                    {
                        var rect = d.Decal.GetRect(selShip.Rules);
                        // Placeable decals get a dark translucent fill, the ship's decal color and
                        // a white outline; blocked ones get a red fill and red outline.
                        if (info.TryAddDecal(d.Layer, d.Decal, Settings.PaintAllowOverwrite, false, false))
                        {
                            DrawRect(rect, Color.Zero, new Color(0, 0, 0, 0.5f));
                            var color = _getDecalColor(selShip);
                            var quad = new Quad(rect, color, decalInfo.UVRect);
                            d.Decal.FlipAndRotateUVs(ref quad);
                            App.Graphics.SetToMaterial(ShipRules.Roofs.RoofDecalsAtlas);
                            App.Graphics.Draw(ref quad);
                            DrawRect(rect, Color.White, Color.Zero);
                        }
                        else
                        {
                            DrawRect(rect, Color.Zero, new Color(1, 0, 0, 0.5f));
                            // No ship is passed here, so the color delegate has to accept null.
                            var color = _getDecalColor(null);
                            var quad = new Quad(rect, color, decalInfo.UVRect);
                            d.Decal.FlipAndRotateUVs(ref quad);
                            App.Graphics.SetToMaterial(ShipRules.Roofs.RoofDecalsAtlas);
                            App.Graphics.Draw(ref quad);
                            DrawRect(rect, Color.Red, Color.Zero);
                        }
                    }
                }
            }
        }

        public override void Input()
        {
            if (Garvetix.Input.Inputs.Design.EraseCursorMode)
            {
                _removeDecalState.Input();
                return;
            }

            // Runs on every non-erase frame, so the remove state is told it is inactive as soon as
            // erase mode is released.
            _removeDecalState.OnDeselected();

            // Releasing the tool ends the drag, so the next press may place over any earlier spot
            // again.
            if (!Garvetix.Input.Inputs.Game.UseTool)
                _addedDecals.Clear();

            var selShip = Sim.PlayerInput.GetSingleSelectedShip(true);
            if (selShip == null || selShip.Rules != ShipRules)
                return;

            if (ExecuteInteraction())
            {
                // One update info collects the primary and mirrored decals, so both land through a
                // single ApplyUpdate.
                bool somethingHappened = false;
				using (var info = ShipUpdateInfo.Alloc(selShip))
				{
					foreach (var decal in GetDecalsToAdd(selShip))
					{
                        var rect = decal.Decal.GetRect(selShip.Rules);
                        // A decal overlapping any rect placed earlier in this drag is skipped,
                        // e.g. dragging a two-cell-wide decal one cell sideways is ignored until
                        // the mouse clears the last placement.
                        if (!_addedDecals.Any(r => r.IntersectsWith(rect)) &&
                            info.TryAddDecal(_getLayer(), decal.Decal, Settings.PaintAllowOverwrite, false, false))
                        {
                            _addedDecals.Add(rect);
                            somethingHappened = true;
                        }
					}

					// The error sound plays only when nothing was placed in this frame or earlier
					// in the drag, so dragging over one's own fresh decals stays silent.
					if (somethingHappened)
					    ApplyUpdate(info);
					else if (_addedDecals.Count == 0)
					    PlayErrorSound();
				}
            }
        }

        /// <summary>
        /// Yields the decal under the mouse, then, in mirror mode, its mirror across the blueprint
        /// bounds when that differs from it.
        /// </summary>
        private IEnumerable<DecalInfo> GetDecalsToAdd(Ship ship)
        {
            var decalInfo = ShipRules.Roofs.RoofDecals[DecalID];
            // The size depends on the rotation, so the footprint given to GetPartLoc matches the
            // turned decal.
            var size = decalInfo.GetSize(_decalRotation);
            // Converts the world mouse position into ship space before adding the offset, so
            // placement follows the ship's transform.
            var posn = ship.TransformPointFromWorld(Sim.WorldMouseLoc) + _mouseLocOffset;
            var loc = GetPartLoc(posn, size);
            var decal = new Decal(DecalID, loc, _decalRotation, _decalFlipX, _decalFlipY);
            var layer = _getLayer();
            yield return new DecalInfo(layer, decal);
            if (Settings.PaintMirrorMode)
            {
                var mirror = decal.MirrorX(ship.Rules, ship.BlueprintParts.BoundingRect);
                // An equal mirror would land on the same spot, so it is yielded only when it
                // differs from the original.
                if (mirror != decal)
                    yield return new DecalInfo(layer, mirror);
            }
        }
    }

}
