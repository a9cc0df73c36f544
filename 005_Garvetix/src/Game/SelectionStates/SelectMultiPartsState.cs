/*
 * Lets the player select blueprint parts on the single selected ship and then copy, cut, delete or
 * paste them. A frame-space rectangle is re-anchored at the mouse each frame, grows while the
 * selection input is held, and on release adds its intersecting parts to a set. That set is culled
 * to the current ship before most uses. Copied parts, doors and the source ship's rules sit in
 * static lists, so every instance shares one clipboard. Pasting installs a grabbed sub-state:
 * input, drawing and context buttons are forwarded to it, and rectangle selection is suspended
 * until it is dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garvetix.Ships;
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Doors;
using Garvetix.Input;
using Garvetix.Game.Gui;
using Halfling.Gui.Components.Text;
using Halfling.Gui;
using Halfling.Geometry;
using Halfling.Pooling;
using static Halfling.App;
using Halfling.Collections;
using Halfling.Input;
using Halfling.Graphics;
using Garvetix.Localization;
using Garvetix.Sounds;

namespace Garvetix.Game.SelectionStates
{
    class SelectMultiPartsState : BaseBuildState
    {
        /// <summary>
        /// Rules of the ship the clipboard came from; paste is enabled only while the selected
        /// ship's rules compare equal to this.
        /// </summary>
        static Ships.ShipRules s_copiedShipRules;

        /// <summary>
        /// Filled by CopySelectedParts and handed to the paste sub-state; being static, it is
        /// shared by every instance of this state.
        /// </summary>
        static readonly List<PartInfo> s_copiedParts = new List<PartInfo>();
        static readonly List<DoorInfo> s_copiedDoors = new List<DoorInfo>();
        /// <summary>
        /// Evaluated on every read of ClearOnEscape, so the answer can change over time.
        /// </summary>
        readonly Func<bool> _clearOnEscape;

        /// <summary>
        /// Can briefly hold parts of a previously selected ship; CullSelectedParts removes them
        /// before they are drawn, counted or acted on.
        /// </summary>
        readonly HashSet<BlueprintPart> _selectedParts = new HashSet<BlueprintPart>();
        /// <summary>
        /// Location is the anchor point, and Right/Bottom follow the mouse; null while the GUI has
        /// the mouse or selection is blocked.
        /// </summary>
        RotRect? _frSelectionRect;
        /// <summary>
        /// Cleared while a grabbed state handles input, and restored only after the selection input
        /// is released. The click that finishes a paste therefore can't start a selection
        /// rectangle.
        /// </summary>
        bool _canSelect = true;

        readonly ImageButton _cancelBtn;
        readonly ImageButton _copyBtn;
        readonly ImageButton _cutBtn;
        readonly ImageButton _deleteBtn;
        readonly ImageButton _pasteBtn;

        public override bool ClearOnEscape
        {
            get { return _clearOnEscape(); }
        }

        /// <summary>
        /// The setter calls OnDeselected on the outgoing state and unsubscribes from it, then calls
        /// OnSelected on the new one and subscribes. Assigning the same state again does nothing,
        /// so OnSelected isn't fired twice.
        /// </summary>
        public BaseBuildState GrabbedState
        {
            get { return p_grabbedState; }
            private set
            {
                if (value != p_grabbedState)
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
        BaseBuildState p_grabbedState;

        /// <summary>
        /// Throws ArgumentNullException for a null clearOnEscape, then builds five 50x50 HUD
        /// buttons; paste gets no hotkey here.
        /// </summary>
        public SelectMultiPartsState(GameRoot game, IBuildModeProvider buildModeProvider, Func<bool> clearOnEscape)
            : base(game, buildModeProvider)
        {
            if (clearOnEscape == null) { throw new ArgumentNullException("clearOnEscape"); }

            this._clearOnEscape = clearOnEscape;

            this._cancelBtn = new ImageButton(
                this.Rules.CancelPastePartsSprite,
                WidgetRules.Instance.HudImageButton
                );

            _cancelBtn.Size = new Vector2D(50.0f, 50.0f);
            _cancelBtn.ToolTips.TextProvider = Strings.KeyString("BuildBox/CancelPasteTip");
            _cancelBtn.Clicked += OnCancelClicked;

            this._copyBtn = new ImageButton(
                this.Rules.CopyPartsSprite,
                WidgetRules.Instance.HudImageButton
                );

            _copyBtn.Size = new Vector2D(50.0f, 50.0f);
            _copyBtn.ToolTips.TextProvider = Strings.KeyString("BuildBox/CopyTip");
            // Copy's disabled tooltip never changes; cut and delete get theirs in
            // GetContextButtons because their disabled reason varies.
            _copyBtn.ToolTips.InputDisabledTextProvider = Strings.KeyString("BuildBox/NoPartsSelected");
            _copyBtn.Hotkey = Inputs.Design.CopySelected;
            _copyBtn.Clicked += OnCopyClicked;

            this._cutBtn = new ImageButton(
                this.Rules.CutPartsSprite,
                WidgetRules.Instance.HudImageButton
                );

            _cutBtn.Size = new Vector2D(50.0f, 50.0f);
            _cutBtn.ToolTips.TextProvider = Strings.KeyString("BuildBox/CutTip");
            _cutBtn.Hotkey = Inputs.Design.CutSelected;
            _cutBtn.Clicked += OnCutClicked;

            this._deleteBtn = new ImageButton(
                this.Rules.DeletePartsSprite,
                WidgetRules.Instance.HudImageButton
                );

            _deleteBtn.Size = new Vector2D(50.0f, 50.0f);
            _deleteBtn.ToolTips.TextProvider = Strings.KeyString("BuildBox/DeleteTip");
            _deleteBtn.Hotkey = Inputs.Design.Delete;
            _deleteBtn.Clicked += OnDeleteClicked;

            this._pasteBtn = new ImageButton(
                this.Rules.PastePartsSprite,
                WidgetRules.Instance.HudImageButton
                );

            _pasteBtn.Size = new Vector2D(50.0f, 50.0f);
            _pasteBtn.ToolTips.TextProvider = Strings.KeyString("BuildBox/PasteTip");
            _pasteBtn.ToolTips.InputDisabledTextProvider = Strings.KeyString("BuildBox/NoPartsCopied");
            _pasteBtn.Clicked += OnPasteClicked;
        }

        /// <summary>
        /// Drops the grabbed state, which triggers its own OnDeselected, and empties the selection;
        /// the rectangle is left as it is.
        /// </summary>
        public override void OnDeselected()
        {
            GrabbedState = null;

            _selectedParts.Clear();
        }

        /// <summary>
        /// Returns true only when there was a grabbed state to drop; the part selection is kept
        /// either way.
        /// </summary>
        public override bool TryReset()
        {
            if (GrabbedState != null)
            {
                GrabbedState = null;
                _frSelectionRect = null;

                return true;
            }
            else { return false; }
        }

        /// <summary>
        /// Besides listing buttons, this sets each button's enabled state, tooltip and shader every
        /// time it is called.
        /// </summary>
        public override void GetContextButtons(List<Widget> btns)
        {
            base.GetContextButtons(btns);

            if (GrabbedState != null)
            {
                btns.Add(_cancelBtn);

                GrabbedState.GetContextButtons(btns);
            }
            else
            {
                // Read before culling; with no ship, culling empties the selection, so only the
                // paste check depends on this value.
                var ship = Sim.PlayerInput.GetSingleSelectedShip();

                CullSelectedParts();

                btns.Add(_copyBtn);
                btns.Add(_cutBtn);
                btns.Add(_deleteBtn);

                if (_selectedParts.Count > 0)
                {
                    _copyBtn.SelfInputActive = true;

                    // Cut shares delete's check because cutting removes the same parts.
                    bool shouldEnableDelete = CanDeleteSelectedParts();

                    _deleteBtn.SelfInputActive = shouldEnableDelete;
                    _cutBtn.SelfInputActive = shouldEnableDelete;

                    if (!shouldEnableDelete)
                    {
                        _deleteBtn.ToolTips.InputDisabledTextProvider = Strings.KeyString("BuildBox/CantRemoveSelected");
                        _cutBtn.ToolTips.InputDisabledTextProvider = Strings.KeyString("BuildBox/CantRemoveSelected");
                    }
                }
                else
                {
                    _copyBtn.SelfInputActive = false;
                    _deleteBtn.SelfInputActive = false;
                    _cutBtn.SelfInputActive = false;

                    _deleteBtn.ToolTips.InputDisabledTextProvider = Strings.KeyString("BuildBox/NoPartsSelected");
                    _cutBtn.ToolTips.InputDisabledTextProvider = Strings.KeyString("BuildBox/NoPartsSelected");
                }

                btns.Add(_pasteBtn);

                // Example: copy from a ship, then select a ship whose rules differ, and paste
                // stays disabled even though the clipboard is full.
                _pasteBtn.SelfInputActive =
                    (ship != null) && (ship.Rules == s_copiedShipRules) &&
                    ((s_copiedParts.Count > 0) || (s_copiedDoors.Count > 0));

                // Disabled buttons are drawn with the disabled icon shader; enabled ones get a
                // null shader.
                _copyBtn.ImageSprite.Shader = _copyBtn.SelfInputActive ? null : this.Game.Rules.GameGui.DisabledIconShader;
                _cutBtn.ImageSprite.Shader = _cutBtn.SelfInputActive ? null : this.Game.Rules.GameGui.DisabledIconShader;
                _deleteBtn.ImageSprite.Shader = _deleteBtn.SelfInputActive ? null : this.Game.Rules.GameGui.DisabledIconShader;
                _pasteBtn.ImageSprite.Shader = _pasteBtn.SelfInputActive ? null : this.Game.Rules.GameGui.DisabledIconShader;
            }
        }

        public override void DrawUnderlay()
        {
            if (GrabbedState != null)
            {
                GrabbedState.DrawUnderlay();
            }
        }

        /// <summary>
        /// Outlines are drawn in ship-local space under the ship's world transform. A mirrored
        /// counterpart that isn't itself selected gets its own nine-slice, so it isn't drawn twice.
        /// </summary>
        public override void DrawOverlay()
        {
            if (GrabbedState != null)
            {
                GrabbedState.DrawOverlay();
            }
            else
            {
                CullSelectedParts();

                var ship = Sim.PlayerInput.GetSingleSelectedShip();

                if (ship == null) { return; }

                if (_selectedParts.Count > 0)
                {
                    // Hides the committed highlights during a fresh, non-append drag outside the
                    // GUI, since release will replace them; the tentative set shows instead.
                    if (!Inputs.Game.Selection || Inputs.Game.AppendSelection || this.Game.Gui.Reacted)
                    {
                        using (Graphics.PushTransformMultiply(ship.WorldTransform))
                        {
                            foreach (BlueprintPart part in _selectedParts)
                            {
                                this.Rules.SelectedPartNineSlice.Draw(part.Rect, Direction.Zero, Color.White);

                                BlueprintPart mirrored = GetMirroredPart(part);

                                if (mirrored != null && !_selectedParts.Contains(mirrored))
                                {
                                    this.Rules.SelectedMirroredPartNineSlice.Draw(mirrored.Rect, Direction.Zero, Color.White);
                                }
                            }
                        }
                    }
                }

                // Previews the parts the rectangle would select if released now, using the same
                // intersection query as the commit in Input.
                if (_frSelectionRect.HasValue)
                {
                    using (Graphics.PushTransformMultiply(ship.WorldTransform))
                    using (var pooledParts = TempHashSet<BlueprintPart>.Alloc())
                    {
                        var worldRect = Sim.Camera.ViewController.TransformFrameShapeToWorld(_frSelectionRect.Value.Regularize());

                        ship.BlueprintParts.FindIntersectsWithWorldShape(worldRect, pooledParts);

                        foreach (BlueprintPart part in pooledParts)
                        {
                            this.Rules.TentativeSelectedPartNineSlice.Draw(part.Rect, Direction.Zero, Color.White);

                            BlueprintPart mirrored = GetMirroredPart(part);

                            if (mirrored != null && !pooledParts.Contains(mirrored))
                            {
                                this.Rules.TentativeSelectedMirroredPartNineSlice.Draw(mirrored.Rect, Direction.Zero, Color.White);
                            }
                        }
                    }
                }

                // Drawn in world space outside the ship transform. A zero-size rectangle, as from
                // a click without a drag, draws no box. Each outline edge uses the matching edge
                // of the sprite's UV rectangle.
                if (_frSelectionRect.HasValue)
                {
                    if (_frSelectionRect.Value.Size != Vector2D.Zero)
                    {
                        var worldRect = Sim.Camera.ViewController.TransformFrameShapeToWorld(_frSelectionRect.Value.Regularize());

                        Graphics.SetToMaterial(this.Rules.PartSelectionFillSprite);
                        var fillQuad = new Quad(worldRect, this.Rules.PartSelectionFillSprite);
                        Graphics.Draw(ref fillQuad);

                        Graphics.SetToMaterial(this.Rules.PartSelectionOutlineSprite);

                        var edge = new Seg(worldRect.Edge1, this.Rules.PartSelectionOutlineSprite.VertexColor, this.Rules.PartSelectionOutlineSprite.UVRect.LeftEdge);
                        Graphics.Draw(ref edge);
                        edge = new Seg(worldRect.Edge2, this.Rules.PartSelectionOutlineSprite.VertexColor, this.Rules.PartSelectionOutlineSprite.UVRect.TopEdge);
                        Graphics.Draw(ref edge);
                        edge = new Seg(worldRect.Edge3, this.Rules.PartSelectionOutlineSprite.VertexColor, this.Rules.PartSelectionOutlineSprite.UVRect.RightEdge);
                        Graphics.Draw(ref edge);
                        edge = new Seg(worldRect.Edge4, this.Rules.PartSelectionOutlineSprite.VertexColor, this.Rules.PartSelectionOutlineSprite.UVRect.BottomEdge);
                        Graphics.Draw(ref edge);
                    }
                }
            }
        }

        public override void Input()
        {
            // While pasting, the sub-state gets all input and no rectangle is built or committed.
            if (GrabbedState != null)
            {
                GrabbedState.Input();

                _canSelect = false;
            }
            else
            {
                CullSelectedParts();

                if (!_canSelect)
                {
                    _canSelect = !Inputs.Game.Selection;
                }

                Halfling.App.Window.Cursors.CurrentCursor = this.Rules.SelectPartsCursor;

                var ship = Sim.PlayerInput.GetSingleSelectedShip();

                if (ship == null) { return; }

                // A door under the mouse takes priority, and the part lookup runs only when there
                // is no door.
                if (Settings.PartToolTips)
                {
                    var door = ship.BlueprintDoors.GetDoorUnderWorldPoint(Sim.WorldMouseLoc);
                    var part = door == null ? ship.BlueprintParts.GetPartUnderWorldPoint(Sim.WorldMouseLoc, PartRectType.Selection) : null;

                    this.Game.Gui.GameObjectForToolTip = (IGameObjectToolTip)(door) ?? (IGameObjectToolTip)part;
                }

                // Each frame of a drag after the press frame refreshes the rectangle's rotation to
                // the camera's. The mouse is rotated around the anchor by the negative rotation
                // into the rectangle's unrotated frame and becomes its right-bottom corner.
                // Returning here skips rectangle recreation and the door hotkey for this frame.
                if (_frSelectionRect.HasValue && Inputs.Game.Selection && !Inputs.Game.Selection.WasPressed)
                {
                    var rr = _frSelectionRect.Value;
                    rr.Rotation = Sim.Camera.ViewController.FRRotation;

                    var newRightBottom = Sim.Camera.ViewController.FRMouseLoc.RotateAround(rr.Location, -rr.Rotation);

                    rr.Right = newRightBottom.X;
                    rr.Bottom = newRightBottom.Y;

                    _frSelectionRect = rr;

                    return;
                }
                else if (Inputs.Game.Selection.WasReleased && _frSelectionRect.HasValue)
                {
                    using (var pooledParts = TempList<BlueprintPart>.Alloc())
                    {
                        var rr = Sim.Camera.ViewController.TransformFrameShapeToWorld(_frSelectionRect.Value.Regularize());

                        ship.BlueprintParts.FindIntersectsWithWorldShape(rr, pooledParts);

                        if (Inputs.Game.AppendSelection)
                        {
                            if (pooledParts.Count == 1 && _selectedParts.Contains(pooledParts[0]))
                            {
                                _selectedParts.Remove(pooledParts[0]);
                            }
                            else
                            {
                                _selectedParts.AddRange(pooledParts);
                            }
                        }
                        else
                        {
                            _selectedParts.Clear();
                            _selectedParts.AddRange(pooledParts);
                        }
                    }
                }

                // Recreating a zero-size rectangle at the mouse every frame is what anchors a drag
                // at the press location. On the press frame the drag branch above is skipped
                // because WasPressed is true.
                if (!this.Game.Gui.Reacted && _canSelect)
                {
                    _frSelectionRect = new RotRect(Sim.Camera.ViewController.FRMouseLoc, Vector2D.Zero, Sim.Camera.ViewController.FRRotation);
                }
                else
                {
                    _frSelectionRect = null;
                }

                if (Inputs.Design.DeleteDoors.WasPressed) // Delete Doors
                {
                    // Removes the doors of every selected part and of each mirrored counterpart
                    // not itself selected. This happens whether or not mirror mode is on. An empty
                    // selection gives an update centred on the ship origin.
                    using (var updates = ShipUpdateInfo.Alloc(ship))
                    {
                        foreach (var part in _selectedParts.ToList())
                        {
                            foreach (var door in part.GetBlueprintDoors())
                            {
                                updates.RemoveBlueprintDoor(door, !IsEditingBlueprints);
                            }

                            BlueprintPart mirroredPart = GetMirroredPart(part);

                            if (mirroredPart != null && !_selectedParts.Contains(mirroredPart))
                            {
                                foreach (var door in mirroredPart.GetBlueprintDoors())
                                {
                                    updates.RemoveBlueprintDoor(door, !IsEditingBlueprints);
                                }
                            }
                        }

                        TryApplyUpdate(updates, GetSelectedPartsCenter());
                    }
                }
            }
        }

        /// <summary>
        /// Adds to the current selection without clearing it; does nothing when no single ship is
        /// selected.
        /// </summary>
        public void SelectAll()
        {
            var ship = Sim.PlayerInput.GetSingleSelectedShip();

            if (ship != null)
            {
                foreach (BlueprintPart part in ship.BlueprintParts)
                {
                    _selectedParts.Add(part);
                }
            }
        }

        /// <summary>
        /// Returns false and changes nothing on an empty clipboard. Otherwise the sub-state
        /// receives the static lists and rules, and the selection and rectangle are cleared.
        /// </summary>
        public bool SwitchToPasteMode()
        {
            if (s_copiedParts.Count > 0 || s_copiedDoors.Count > 0)
            {
                this.GrabbedState = new AddMultiPartsState(this.Game, _buildModeProvider, s_copiedShipRules, s_copiedParts, s_copiedDoors);
                _selectedParts.Clear();
                _frSelectionRect = null;

                return true;
            }
            else { return false; }
        }

        /// <summary>
        /// Keeps only parts whose Ship is the currently selected ship, or clears everything when
        /// none is selected.
        /// </summary>
        void CullSelectedParts()
        {
            var ship = Sim.PlayerInput.GetSingleSelectedShip();

            if (ship != null)
            {
                _selectedParts.RemoveWhere(p => p.Ship != ship);
            }
            else
            {
                _selectedParts.Clear();
            }
        }

        /// <summary>
        /// A dry run: removal is attempted on a throwaway update that is disposed without being
        /// applied. Callers check that the culled selection is non-empty first, which implies a
        /// selected ship. In mirror mode, counterparts not already selected are added once.
        /// </summary>
        bool CanDeleteSelectedParts()
        {
            using (var updates = ShipUpdateInfo.Alloc(Sim.PlayerInput.GetSingleSelectedShip()))
            using (var pooledParts = TempList<BlueprintPart>.Alloc())
            {
                pooledParts.AddRange(_selectedParts);

                if (Settings.BuildMirrorMode)
                {
                    foreach (var part in _selectedParts)
                    {
                        var mirroredPart = GetMirroredPart(part);

                        if (mirroredPart != null && !_selectedParts.Contains(mirroredPart))
                        {
                            pooledParts.Add(mirroredPart);
                        }
                    }
                }

                InvalidReasons reasons;

                return updates.TryRemoveBlueprintParts(
                    pooledParts,
                    !IsEditingBlueprints,
                    out reasons
                    );
            }
        }

        /// <summary>
        /// Replaces the clipboard. A door returned by more than one selected part is stored once,
        /// and mirrored counterparts are not copied.
        /// </summary>
        void CopySelectedParts()
        {
            s_copiedParts.Clear();
            s_copiedDoors.Clear();

            foreach (var part in _selectedParts)
            {
                s_copiedParts.Add(part);

                foreach (var door in part.GetBlueprintDoors())
                {
                    if (!s_copiedDoors.Contains(door))
                    {
                        s_copiedDoors.Add(door);
                    }
                }
            }

            s_copiedShipRules = Sim.PlayerInput.GetSingleSelectedShip().Rules;
        }

        void DeleteSelectedParts()
        {
            // Builds the same part list as CanDeleteSelectedParts, so the check and the removal
            // agree. The center is computed before the selection is cleared.
            using (var updates = ShipUpdateInfo.Alloc(Sim.PlayerInput.GetSingleSelectedShip()))
            using (var pooledParts = TempList<BlueprintPart>.Alloc())
            {
                pooledParts.AddRange(_selectedParts);

                if (Settings.BuildMirrorMode)
                {
                    foreach (var part in _selectedParts)
                    {
                        var mirroredPart = GetMirroredPart(part);

                        if (mirroredPart != null && !_selectedParts.Contains(mirroredPart))
                        {
                            pooledParts.Add(mirroredPart);
                        }
                    }
                }

                InvalidReasons reasons;

                if (updates.TryRemoveBlueprintParts(
                    pooledParts,
                    !IsEditingBlueprints,
                    out reasons
                    ))
                {
                    // If the removal is valid but applying it fails, an error sound plays and the
                    // selection is kept; an invalid removal does nothing.
                    if (TryApplyUpdate(updates, GetSelectedPartsCenter()))
                    {
                        _selectedParts.Clear();
                    }
                    else { PlayErrorSound(); }
                }
            }
        }

        private void OnCancelClicked(object sender, EventArgs e)
        {
            GrabbedState = null;
            _frSelectionRect = null;
        }

        void OnCopyClicked(object sender, EventArgs e)
        {
            CullSelectedParts();

            CopySelectedParts();

            _frSelectionRect = null;
        }

        /// <summary>
        /// Copies before deleting so the clipboard holds the parts. It then enters paste mode, so
        /// the removed parts can be placed again at once.
        /// </summary>
        void OnCutClicked(object sender, EventArgs e)
        {
            CullSelectedParts();

            if (_selectedParts.Count > 0 && CanDeleteSelectedParts())
            {
                CopySelectedParts();
                DeleteSelectedParts();
                SwitchToPasteMode();
            }
        }

        /// <summary>
        /// Re-checks what the button state already showed, because the hotkey or a stale button
        /// could fire after the selection changed.
        /// </summary>
        void OnDeleteClicked(object sender, EventArgs e)
        {
            CullSelectedParts();

            if (_selectedParts.Count > 0 && CanDeleteSelectedParts())
            {
                DeleteSelectedParts();

                _frSelectionRect = null;
            }
        }

        void OnPasteClicked(object sender, EventArgs e)
        {
            SwitchToPasteMode();
        }

        /// <summary>
        /// Unions the part rectangles in ship-local space and converts the center to world space.
        /// Example: rectangles (0,0)-(2,2) and (4,0)-(6,2) give the box (0,0)-(6,2) with center
        /// (3,1). An empty selection yields the ship's origin.
        /// </summary>
        Vector2D GetSelectedPartsCenter()
        {
            Rect? bbox = null;

            foreach (var part in _selectedParts)
            {
                if (bbox == null)
                {
                    bbox = part.Rect;
                }
                else
                {
                    bbox = Rect.BoundRects(bbox.Value, part.Rect);
                }
            }

            return (Sim.PlayerInput.GetSingleSelectedShip().TransformPointToWorld((bbox != null) ? bbox.Value.Center : Vector2D.Zero));
        }

        /// <summary>
        /// After the sub-state executes, paste mode ends unless append is held, which lets the
        /// player keep placing copies.
        /// </summary>
        void OnGrabStateExecuted(object sender, EventArgs e)
        {
            if (!Inputs.Game.AppendSelection)
            {
                GrabbedState = null;
            }
        }
    }
}
