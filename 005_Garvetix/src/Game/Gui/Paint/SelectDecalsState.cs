/*
 * Paint-mode tool state that lets the player pick decals on the single selected ship's current
 * decal layer, then copy, cut, delete or paste them. InputImpl builds a frame-space rotated box
 * while the selection input is held and resolves it on release through GetDecalsToSelect.
 * DrawOverlayImpl shows the committed selection, the decals the current box would select, and the
 * box itself. While a grabbed sub-state such as the paste state is set, it takes over input,
 * drawing and context buttons. The clipboard is static, so copied decals outlive this instance.
 * CullSelectedDecals runs before most uses of the selection to drop decals that are no longer on
 * the layer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garvetix.Game.Gui.Brushes;
using Garvetix.Game.SelectionStates;
using Garvetix.Gui;
using Garvetix.Localization;
using Garvetix.Ships;
using Garvetix.Ships.Paint;
using Garvetix.Simulation.Overlays;
using Halfling;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.Input;
using Halfling.Pooling;

namespace Garvetix.Game.Gui.Paint;

internal class SelectDecalsState : BaseDecalState, TileBrush.IBrushable
{
    /// <summary>
    /// Clipboard shared by every instance; CopySelectedDecals fills it and SwitchToPasteMode hands
    /// it to the paste state.
    /// </summary>
    private static readonly List<Decal> s_copiedDecals = new List<Decal>();

    /// <summary>
    /// Rules of the ship the clipboard came from; paste is enabled only when the current ship's
    /// Rules is this same object.
    /// </summary>
    private static ShipRules s_copiedShipRules;
    /// <summary>
    /// Committed selection; it can hold decals that were since removed or changed until
    /// CullSelectedDecals runs.
    /// </summary>
    private readonly HashSet<Decal> _selectedDecals = new HashSet<Decal>();
    private readonly Func<bool> _clearOnEscape;
    private readonly Func<Ship, Color> _getDecalColor;
    /// <summary>
    /// Goes false while a grabbed state handles input, and becomes true again only on a frame when
    /// the selection input is not held, so the click that ends a grab does not also start a box.
    /// </summary>
    private bool _canSelect = true;
    /// <summary>
    /// Selection box in frame space: Location is the press point and Right/Bottom follow the mouse
    /// while dragging; null means no box.
    /// </summary>
    private RotRect? _frSelectionRect;

    /// <summary>
    /// Used only for contiguous-click selection, with this class supplying the IBrushable callbacks
    /// that bound the fill.
    /// </summary>
    private readonly FillTileBrush _fillBrush = new FillTileBrush();

    private readonly ImageButton _cancelBtn;
    private readonly ImageButton _copyBtn;
    private readonly ImageButton _cutBtn;
    private readonly ImageButton _deleteBtn;
    private readonly ImageButton _pasteBtn;

    /// <summary>
    /// Overlay renderers are created lazily on first use in DrawOverlayImpl and disposed and nulled
    /// in OnDeselected.
    /// </summary>
    private BatchedNineSliceRenderer<Decal> _nineSliceOverlays;
    private BatchedNineSliceRenderer<Decal> _mirroredNineSliceOverlays;
    private BatchedNineSliceRenderer<Decal> _tentativeNineSliceOverlays;
    private BatchedNineSliceRenderer<Decal> _tentativeMirroredNineSliceOverlays;

    public override bool ClearOnEscape => _clearOnEscape();
    /// <summary>
    /// The setter deselects the old state and unhooks its Executed event before selecting and
    /// hooking the new one; assigning the current value does nothing.
    /// </summary>
    public BaseDecalState GrabbedState
    {
        get => p_grabbedState;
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
    private BaseDecalState p_grabbedState;
    
    /// <summary>
    /// Throws ArgumentNullException for a null clearOnEscape or getDecalColor; the five context
    /// buttons are built once here and reused on each GetContextButtons call.
    /// </summary>
    public SelectDecalsState(GameRoot game, IPaintModeProvider paintModeProvider, Func<DecalLayer> getLayer,
        Func<bool> clearOnEscape, Func<Ship, Color> getDecalColor) : base(game, paintModeProvider, getLayer)
    {
        if (clearOnEscape == null)
        {
            throw new ArgumentNullException(nameof(clearOnEscape));
        }
        if (getDecalColor == null)
        {
            throw new ArgumentNullException(nameof(getDecalColor));
        }
        _clearOnEscape = clearOnEscape;
        _getDecalColor = getDecalColor;
        _cancelBtn = new ImageButton(Rules.CancelPasteDecalsSprite);
        _cancelBtn.CopySettingsFrom(WidgetRules.Instance.SquareButton);
        _cancelBtn.Size = new(50f, 50f);
        _cancelBtn.ToolTips.TextProvider = Strings.KeyString("PaintBox/CancelPasteTip");
        _cancelBtn.Clicked += OnCancelClicked;

        _copyBtn = new ImageButton(Rules.CopyDecalsSprite);
        _copyBtn.CopySettingsFrom(WidgetRules.Instance.SquareButton);
        _copyBtn.Size = new(50f, 50f);
        _copyBtn.ToolTips.TextProvider = Strings.KeyString("PaintBox/CopyTip");
        _copyBtn.ToolTips.InputDisabledTextProvider = Strings.KeyString("PaintBox/NoDecalsSelected");
        _copyBtn.Hotkey = Garvetix.Input.Inputs.Design.CopySelected;
        _copyBtn.Clicked += OnCopyClicked;

        _cutBtn = new ImageButton(Rules.CutDecalsSprite);
        _cutBtn.CopySettingsFrom(WidgetRules.Instance.SquareButton);
        _cutBtn.Size = new(50f, 50f);
        _cutBtn.ToolTips.TextProvider = Strings.KeyString("PaintBox/CutTip");
        _cutBtn.ToolTips.InputDisabledTextProvider = Strings.KeyString("PaintBox/NoDecalsSelected");
        _cutBtn.Hotkey = Garvetix.Input.Inputs.Design.CutSelected;
        _cutBtn.Clicked += OnCutClicked;

        _deleteBtn = new ImageButton(Rules.DeleteDecalsSprite);
        _deleteBtn.CopySettingsFrom(WidgetRules.Instance.SquareButton);
        _deleteBtn.Size = new(50f, 50f);
        _deleteBtn.ToolTips.TextProvider = Strings.KeyString("PaintBox/DeleteTip");
        _deleteBtn.ToolTips.InputDisabledTextProvider = Strings.KeyString("PaintBox/NoDecalsSelected");
        _deleteBtn.Hotkey = Garvetix.Input.Inputs.Design.Delete;
        _deleteBtn.Clicked += OnDeleteClicked;

        _pasteBtn = new ImageButton(Rules.PasteDecalsSprite);
        _pasteBtn.CopySettingsFrom(WidgetRules.Instance.SquareButton);
        _pasteBtn.Size = new(50f, 50f);
        _pasteBtn.ToolTips.TextProvider = Strings.KeyString("PaintBox/PasteTip");
        _pasteBtn.ToolTips.InputDisabledTextProvider = Strings.KeyString("PaintBox/NoDecalsCopied");
        _pasteBtn.Clicked += OnPasteClicked;
    }

    /// <summary>
    /// Drops the grab, the selection and the box, and frees the overlay renderers; a later draw
    /// recreates them when needed.
    /// </summary>
    public override void OnDeselected()
    {
        GrabbedState = null;
        _selectedDecals.Clear();
        _frSelectionRect = null;
        _nineSliceOverlays?.Dispose();
        _nineSliceOverlays = null;
        _mirroredNineSliceOverlays?.Dispose();
        _mirroredNineSliceOverlays = null;
        _tentativeNineSliceOverlays?.Dispose();
        _tentativeNineSliceOverlays = null;
        _tentativeMirroredNineSliceOverlays?.Dispose();
        _tentativeMirroredNineSliceOverlays = null;
    }

    /// <summary>
    /// Returns true only when a grab was cancelled; the decal selection itself is kept.
    /// </summary>
    public override bool TryReset()
    {
        // Cancel grabbing
        if (GrabbedState != null)
        {
            GrabbedState = null;
            _frSelectionRect = null;
            return true;
        }
        return false;
    }

    /// <summary>
    /// While grabbing, the cancel button plus the grabbed state's own buttons replace copy, cut,
    /// delete and paste. Otherwise the enabled flags are recomputed on every call, and disabled
    /// buttons get the disabled icon shader.
    /// </summary>
    public override void GetContextButtons(List<Widget> btns)
    {
        base.GetContextButtons(btns);
        if (GrabbedState != null)
        {
            btns.Add(_cancelBtn);
            GrabbedState.GetContextButtons(btns);
            return;
        }
        var ship = Sim.PlayerInput.GetSingleSelectedShip(true);
        CullSelectedDecals();
        btns.Add(_copyBtn);
        btns.Add(_cutBtn);
        btns.Add(_deleteBtn);
        btns.Add(_pasteBtn);
        _copyBtn.SelfInputActive = _selectedDecals.Count > 0;
        _cutBtn.SelfInputActive = _selectedDecals.Count > 0;
        _deleteBtn.SelfInputActive = _selectedDecals.Count > 0;
        // Example: decals copied from a ship with rules R, then a ship whose Rules is another
        // object selected, leaves paste disabled even with a non-empty clipboard.
        _pasteBtn.SelfInputActive = ship != null && ship.Rules == s_copiedShipRules && s_copiedDecals.Count > 0;
        _copyBtn.ImageSprite.Shader = _copyBtn.SelfInputActive ? null : WidgetRules.Instance.DisabledIconShader;
        _cutBtn.ImageSprite.Shader = _cutBtn.SelfInputActive ? null : WidgetRules.Instance.DisabledIconShader;
        _deleteBtn.ImageSprite.Shader = _deleteBtn.SelfInputActive ? null : WidgetRules.Instance.DisabledIconShader;
        _pasteBtn.ImageSprite.Shader = _pasteBtn.SelfInputActive ? null : WidgetRules.Instance.DisabledIconShader;
    }

    /// <summary>
    /// Adds every decal on the current layer to the existing selection without clearing it; with no
    /// single selected ship only the grab is dropped.
    /// </summary>
    public void SelectAll()
    {
        var ship = Sim.PlayerInput.GetSingleSelectedShip(true);
        if (ship != null)
        {
            foreach (var d in ship.DecalLayers[_getLayer()])
            {
                _selectedDecals.Add(d);
            }
        }
        GrabbedState = null;
    }

    /// <summary>
    /// With an empty clipboard it returns false and leaves any grab as it was; otherwise the
    /// selection and box are cleared so the paste preview is the only thing shown.
    /// </summary>
    public bool SwitchToPasteMode(Vector2 mouseLocOffset = default)
    {
        if (s_copiedDecals.Count > 0)
        {
            GrabbedState = new PasteDecalsState(Game, s_copiedShipRules, _paintModeProvider, _getDecalColor, _getLayer, s_copiedDecals,
                mouseLocOffset);
            _selectedDecals.Clear();
            _frSelectionRect = null;
            return true;
        }
        return false;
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
        CullSelectedDecals();
        var ship = Sim.PlayerInput.GetSingleSelectedShip(true);
        if (ship == null)
        {
            return;
        }
        // The committed highlight is hidden during a plain drag so only the tentative set shows.
        // It stays visible while appending, or when the GUI took the input.
        if (_selectedDecals.Count > 0 && (!Garvetix.Input.Inputs.Game.Selection || Garvetix.Input.Inputs.Game.AppendSelection || Game.Gui.Reacted))
        {
            using (App.Graphics.PushTransformMultiply(ship.WorldTransform))
            {
                foreach (var d in _selectedDecals)
                {
                    _nineSliceOverlays ??= new BatchedNineSliceRenderer<Decal>(Rules.SelectedDecalNineSlice);
                    _nineSliceOverlays.QueueNineSlice(d, d.GetRect(ship.Rules));
                    // Mirrored counterparts that are not themselves selected are drawn in a
                    // separate style, so the user sees which extra decals an edit will also touch.
                    foreach (var mirror in GetMirroredDecals(ship, d, false))
                    {
                        if (!_selectedDecals.Contains(mirror))
                        {
                            _mirroredNineSliceOverlays ??= new BatchedNineSliceRenderer<Decal>(Rules.SelectedMirroredDecalNineSlice);
                            _mirroredNineSliceOverlays.QueueNineSlice(mirror, mirror.GetRect(ship.Rules));
                        }
                    }
                }
                _nineSliceOverlays?.Draw(Sim);
                _mirroredNineSliceOverlays?.Draw(Sim);
            }
        }
        // When the GUI took the input, neither the tentative set nor the box is drawn.
        if (Game.Gui.Reacted)
        {
            return;
        }
        if (_frSelectionRect != null)
        {
            using (App.Graphics.PushTransformMultiply(ship.WorldTransform))
            {
                // Pooled set, returned to the pool when the using scope ends.
                using var tentativeDecals = TempHashSet<Decal>.Alloc();
                GetDecalsToSelect(ship, tentativeDecals);
                foreach (var d in tentativeDecals)
                {
                    _tentativeNineSliceOverlays ??= new BatchedNineSliceRenderer<Decal>(Rules.TentativeSelectedDecalNineSlice);
                    _tentativeNineSliceOverlays.QueueNineSlice(d, d.GetRect(ship.Rules));
                    foreach (var mirror in GetMirroredDecals(ship, d, false))
                    {
                        if (!tentativeDecals.Contains(mirror))
                        {
                            _tentativeMirroredNineSliceOverlays ??= new BatchedNineSliceRenderer<Decal>(Rules.TentativeSelectedMirroredDecalNineSlice);
                            _tentativeMirroredNineSliceOverlays.QueueNineSlice(mirror, mirror.GetRect(ship.Rules));
                        }
                    }
                }
                _tentativeNineSliceOverlays?.Draw(Sim);
                _tentativeMirroredNineSliceOverlays?.Draw(Sim);
            }
        }
        // A box under 0.01 long, a plain click, is not drawn, though it is still used for
        // selection.
        if (_frSelectionRect is { Size.Length: >= 0.01f })
        {
            // The box is converted from frame space to world space, and it is drawn without the
            // ship transform pushed.
            var worldTransformedRect = Sim.Camera.ViewController.TransformFrameShapeToWorld(_frSelectionRect.Value.Regularize());
            App.Graphics.SetToMaterial(Rules.DecalSelectionFillSprite);
            App.Graphics.Draw(new Quad(worldTransformedRect, Rules.DecalSelectionFillSprite));
            App.Graphics.SetToMaterial(Rules.DecalSelectionOutlineSprite);
            // Each edge is drawn as a segment using the matching edge of the outline sprite's UV
            // rectangle.
            App.Graphics.Draw(new Seg(worldTransformedRect.Edge1, Rules.DecalSelectionOutlineSprite.VertexColor, Rules.DecalSelectionOutlineSprite.UVRect.LeftEdge));
            App.Graphics.Draw(new Seg(worldTransformedRect.Edge2, Rules.DecalSelectionOutlineSprite.VertexColor, Rules.DecalSelectionOutlineSprite.UVRect.TopEdge));
            App.Graphics.Draw(new Seg(worldTransformedRect.Edge3, Rules.DecalSelectionOutlineSprite.VertexColor, Rules.DecalSelectionOutlineSprite.UVRect.RightEdge));
            App.Graphics.Draw(new Seg(worldTransformedRect.Edge4, Rules.DecalSelectionOutlineSprite.VertexColor, Rules.DecalSelectionOutlineSprite.UVRect.BottomEdge));
        }
    }

    /// <summary>
    /// Hands the input to the grabbed state while there is one. Otherwise a held selection drags
    /// the box's far corner with the mouse, its release selects the decals under the box (an
    /// append-click on one selected decal deselects it), and each frame without a drag starts a
    /// zero-size box at the mouse unless the GUI took the input or a grab just ended.
    /// </summary>
    protected override void InputImpl()
    {
        if (GrabbedState != null)
        {
            GrabbedState.Input();
            _canSelect = false;
            return;
        }

        CullSelectedDecals();
        if (!_canSelect)
            _canSelect = !Garvetix.Input.Inputs.Game.Selection;
        Game.Cursor = Rules.SelectDecalsCursor;
        var ship = Sim.PlayerInput.GetSingleSelectedShip(true);
        if (ship == null)
            return;

        var viewController = Sim.Camera.ViewController;
        // Drag in progress: held, but not pressed this frame. The rotation follows the current
        // camera, and the mouse is rotated back around the press point by minus that rotation, so
        // Right and Bottom are set along the box's own unrotated axes.
        if (_frSelectionRect.HasValue && Garvetix.Input.Inputs.Game.Selection && !Garvetix.Input.Inputs.Game.Selection.WasPressed)
        {
            var rr = _frSelectionRect.Value;
            rr.Rotation = viewController.FRRotation;
            var rightBottom = viewController.FRMouseLoc.RotateAround(rr.Location, -rr.Rotation);
            rr.Right = rightBottom.X;
            rr.Bottom = rightBottom.Y;
            _frSelectionRect = rr;
            return;
        }
        // On release, an append-click that hits exactly one already-selected decal toggles it off.
        // Any other release replaces the selection, or adds to it when appending.
        if (Garvetix.Input.Inputs.Game.Selection.WasReleased && _frSelectionRect.HasValue)
        {
            using var decals = TempHashSet<Decal>.Alloc();
            GetDecalsToSelect(ship, decals);
            if (Garvetix.Input.Inputs.Game.AppendSelection && decals.Count == 1 && _selectedDecals.Contains(decals.GetAnyItem()))
                _selectedDecals.Remove(decals.GetAnyItem());
            else
            {
                if (!Garvetix.Input.Inputs.Game.AppendSelection)
                    _selectedDecals.Clear();
                _selectedDecals.AddRange(decals);
            }
        }

        // Runs on every frame that is not a drag, the release frame included. It starts a fresh
        // zero-size box at the mouse, which the next held frame grows. The box is null when the
        // GUI reacted or selection is blocked after a grab.
        _frSelectionRect = !Game.Gui.Reacted && _canSelect
            ? new RotRect(viewController.FRMouseLoc, Vector2.Zero, viewController.FRRotation)
            : null;
    }

    /// <summary>
    /// Requires _frSelectionRect to be set, since it reads its Value. Adds to the given set without
    /// clearing it.
    /// </summary>
    private void GetDecalsToSelect(Ship ship, HashSet<Decal> decals)
    {
        var worldTransformedRect = Sim.Camera.ViewController.TransformFrameShapeToWorld(_frSelectionRect.Value.Regularize());
        var layer = ship.DecalLayers[_getLayer()];
        // A click in contiguous mode floods out from the clicked tile. This instance is passed as
        // the IBrushable, which reports tiles with no decal as prohibited and a decal's ID as the
        // tile type.
        if (worldTransformedRect.Size.Length < 0.01f && Garvetix.Input.Inputs.Design.ContiguousSelectionMode)
        {
            var worldPoint = ship.TransformPointFromWorld(worldTransformedRect.Location);
            var partLoc = BaseSelectionState.GetPartLoc(worldPoint);
            using (var tempTiles = TempList<IntVector2>.Alloc())
            {
                _fillBrush.GetTiles(partLoc, partLoc, tempTiles, ship, this, null);
                for (var i = 0; i < tempTiles.Count; i++)
                {
                    // The layer indexer yields a nullable decal, so tiles in the fill that have no
                    // decal are skipped.
                    var d = layer[tempTiles[i]];
                    if (d != null)
                    {
                        decals.Add(d.Value);
                    }
                }

            }
        }
        else
        {
            // Any drag, or a click outside contiguous mode, selects every decal whose shape
            // intersects the world box.
            layer.FindIntersectsWithWorldShape(worldTransformedRect, decals);
            // Releasing the same-type input on an append-click over an already-selected decal also
            // adds the layer's matching decals. The ignore-rotation input controls whether
            // rotation must match.
            if (worldTransformedRect.Size.Length < 0.01f && Garvetix.Input.Inputs.Game.SelectSameTypedParts.WasReleased &&
                Garvetix.Input.Inputs.Game.AppendSelection && decals.Count >= 1 && _selectedDecals.Contains(decals.GetAnyItem()))
            {
                decals.AddRange(layer.GetDecalsMatchingSelection(decals.First(), Garvetix.Input.Inputs.Game.SelectSameTypedPartsIgnoreRotation.WasReleased));
            }
        }
    }

    /// <summary>
    /// Keeps only decals that still exist exactly on the current layer; with no single selected
    /// ship the whole selection is cleared.
    /// </summary>
    private void CullSelectedDecals()
    {
        var ship = Sim.PlayerInput.GetSingleSelectedShip(true);
        if (ship != null)
        {
            _selectedDecals.RemoveWhere(d => !ship.DecalLayers[_getLayer()].HasExactDecal(d));
        }
        else
        {
            _selectedDecals.Clear();
        }
    }

    /// <summary>
    /// Replaces the clipboard with the selection as it stands; callers cull first so stale decals
    /// are not copied. With no ship the clipboard is left untouched.
    /// </summary>
    private void CopySelectedDecals()
    {
        var ship = Sim.PlayerInput.GetSingleSelectedShip(true);
        if (ship == null)
        {
            return;
        }
        s_copiedDecals.Clear();
        s_copiedDecals.AddRange(_selectedDecals);
        s_copiedShipRules = ship.Rules;
    }

    /// <summary>
    /// Removes the selection and each unselected mirror counterpart in one PaintUpdateInfo batch,
    /// applied once, then clears the selection.
    /// </summary>
    private void DeleteSelectedDecals()
    {
        var ship = Sim.PlayerInput.GetSingleSelectedShip(true);
        if (ship == null)
        {
            return;
        }
        using (var info = PaintUpdateInfo.Alloc(ship))
        {
            foreach (var d in _selectedDecals)
            {
                var layer = _getLayer();
                info.TryRemoveDecal(layer, d);
                foreach (var mirror in GetMirroredDecals(info.Ship, d, false))
                {
                    // Selected mirrors are skipped here because their own loop pass removes them.
                    if (!_selectedDecals.Contains(mirror))
                    {
                        info.TryRemoveDecal(layer, mirror);
                    }
                }
            }
            ApplyUpdate(info);
            _selectedDecals.Clear();
        }
    }

    #region event handlers

    private void OnCancelClicked(object sender, EventArgs e)
    {
        GrabbedState = null;
        _frSelectionRect = null;
    }

    private void OnCopyClicked(object sender, EventArgs e)
    {
        CullSelectedDecals();
        CopySelectedDecals();
        _frSelectionRect = null;
    }

    /// <summary>
    /// Copies, deletes, then enters paste mode with the copied decals, so the cut set follows the
    /// mouse until it is placed or cancelled.
    /// </summary>
    private void OnCutClicked(object sender, EventArgs e)
    {
        CullSelectedDecals();
        CopySelectedDecals();
        DeleteSelectedDecals();
        SwitchToPasteMode();
    }

    private void OnDeleteClicked(object sender, EventArgs e)
    {
        CullSelectedDecals();
        DeleteSelectedDecals();
        _frSelectionRect = null;
    }

    private void OnPasteClicked(object sender, EventArgs e)
    {
        SwitchToPasteMode();
    }

    /// <summary>
    /// After the grabbed state executes, for example a paste being placed, the grab ends; holding
    /// append keeps it active for repeated placements.
    /// </summary>
    private void OnGrabStateExecuted(object sender, EventArgs e)
    {
        // If we're in append selection mode, don't replace selection, just append
        if (!Garvetix.Input.Inputs.Game.AppendSelection)
        {
            GrabbedState = null;
        }
    }

    /// <summary>
    /// Union of the selected decals' rectangles; with an empty selection bounds stays null and
    /// reading Value throws InvalidOperationException.
    /// </summary>
    private IntRect GetBounds(Ship ship)
    {
        IntRect? bounds = null;
        foreach (var d in _selectedDecals)
        {
            var rect = d.GetRect(ship.Rules);
            if (bounds == null)
            {
                bounds = rect;
            }
            else
            {
                bounds = IntRect.BoundRects(bounds.Value, rect);
            }
        }
        return bounds.Value;
    }

    #endregion

    #region implementation of IBrushable

    /// <summary>
    /// inBounds is always true; only tiles without a decal on the current layer count as
    /// prohibited.
    /// </summary>
    bool TileBrush.IBrushable.IsProhibitedTile(Ship ship, IntVector2 tile, out bool inBounds)
    {
        inBounds = true;
        return !ship.DecalLayers[_getLayer()].HasDecalAt(tile);
    }

    /// <summary>
    /// An empty tile yields null; otherwise the decal's ID is the tile type.
    /// </summary>
    object TileBrush.IBrushable.GetTileType(Ship ship, IntVector2 tile)
    {
        return ship.DecalLayers[_getLayer()][tile]?.ID;
    }

    #endregion
}
