/*
 * Previews and places roof decals on a ship while a paint tool is active, optionally copying them
 * across the ship's paint centerlines. DrawOverlayImpl and InputImpl both call Refresh first, and
 * only after it succeeds do they read the shared pooled fields `_decals`, `_pui`, `_bounds` and
 * `_valid`. Subclasses choose the decals through UpdateAddedDecals and tune when clicks apply
 * through the virtual hooks. Pooled collections live across frames and are returned to their pools
 * in OnDeselected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garvetix.Input;
using Garvetix.Ships;
using Garvetix.Ships.Paint;
using Halfling;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Pooling;

namespace Garvetix.Game.SelectionStates
{
    internal abstract partial class BaseAddDecalsState : BaseDecalState
    {
        /// <summary>
        /// Called once per drawn decal to tint its texture for the current ship; the constructor
        /// rejects null so drawing never has to check.
        /// </summary>
        private readonly Func<Ship, Color> _getDecalColor;
        private TempHashSet<Decal> _unmirroredDecals;
        private TempHashSet<Decal> _decals;
        private PaintUpdateInfo _pui;
        private TempList<IntRect> _bounds;
        private bool _valid;
        private bool _forceRefresh;
        private MirrorAxis _prevMirror;
        /// <summary>
        /// Rectangles applied during the current held click, used to stop a drag from overwriting
        /// decals it has just placed.
        /// </summary>
        private TempHashSet<IntRect> _decalsAddedThisClick;
        protected bool _isPressed;

        protected BaseAddDecalsState(GameRoot game, IPaintModeProvider paintModeProvider, Func<Ship, Color> getDecalColor, Func<DecalLayer> getLayer) : base(game, paintModeProvider, getLayer)
        {
            if (getDecalColor == null)
                throw new ArgumentNullException(nameof(getDecalColor));
            _getDecalColor = getDecalColor;
        }

        public sealed override void OnSelected()
        {
            // Only marks the preview stale; no collections are allocated here.
            _forceRefresh = true;
        }

        public sealed override void OnDeselected()
        {
            // Each field is nulled after release, so this tolerates being called before anything
            // was allocated or more than once.
            _unmirroredDecals?.Dispose();
            _unmirroredDecals = null;
            _decals?.Dispose();
            _decals = null;
            _pui?.Release();
            _pui = null;
            _bounds?.Dispose();
            _bounds = null;
            _decalsAddedThisClick?.Dispose();
            _decalsAddedThisClick = null;
            _isPressed = false;
        }

        protected override void DrawOverlayImpl()
        {
            // A false result skips all drawing, so the fields read below are used only after a
            // successful refresh.
            if (!Refresh(out var ship, false, out string cursorText))
                return;

            // The transform is popped when the method returns, so every rect below is in ship
            // space.
            using var shipTransform = App.Graphics.PushTransformMultiply(ship.WorldTransform);
            if (Settings.ShowAutoRemovedDecals)
            {
                // Auto-removed decals get an X marker before the new decals are drawn, so the new
                // decals appear on top.
                foreach (var d in _pui.DecalsToRemove)
                {
                    Rect rect = d.Decal.GetRect(ship.Rules);
                    DrawRemoveDecalXRect(rect);
                }
            }

            foreach (var decal in _decals)
            {
                Rect rect = decal.GetRect(ship.Rules);
                // The first pass draws only backgrounds: half-transparent black when the placement
                // is valid, red when it is not. The second pass then draws every texture over
                // every background.
                DrawRect(rect, Color.Zero, _valid ? new Color(0f, 0f, 0f, 0.5f) : new Color(1f, 0f, 0f, 0.5f));
            }

            foreach (var decal in _decals)
            {
                Rect rect = decal.GetRect(ship.Rules);
                var color = _getDecalColor(ship);
                // The decal ID selects both the UV rect within the atlas and which atlas sub-layer
                // texture to bind.
                var layerInfo = ship.Rules.Roofs.RoofDecals[decal.ID];

                var quad = new Quad(rect, color, layerInfo.UVRect);
                decal.FlipAndRotateUVs(ref quad);

                App.Graphics.SetToMaterial(ship.Rules.Roofs.AtlasTextures[layerInfo.SubLayerIndex]);
                App.Graphics.Draw(in quad);
            }

            if (!string.IsNullOrEmpty(cursorText))
                DrawTextUnderCursor(cursorText);
        }

        protected override void InputImpl()
        {
            // Once the button is no longer held, the next click starts with no protected
            // rectangles.
            if (_decalsAddedThisClick != null && _decalsAddedThisClick.Count > 0 && !Inputs.Game.UseTool)
            {
                _decalsAddedThisClick.Clear();
            }

            bool executedOnRelease = ExecuteOnRelease();
            // Entered on the press frame, on every held frame after a registered press, or on the
            // release frame for tools that execute on release.
            if (Inputs.Game.UseTool.WasPressed || (_isPressed && ((bool)Inputs.Game.UseTool || (executedOnRelease && Inputs.Game.UseTool.WasReleased))))
            {
                if (!Refresh(out Ship ship, true, out _))
                    return;

                // Release-executing tools only track the held state until the button comes up.
                if (executedOnRelease && !Inputs.Game.UseTool.WasReleased)
                {
                    _isPressed = Inputs.Game.UseTool;
                    return;
                }

                // Press-only tools ignore the held frames that follow the first one.
                if (ExecuteOnPressOnly() && !Inputs.Game.UseTool.WasPressed)
                {
                    _isPressed = Inputs.Game.UseTool;
                    return;
                }

                _decalsAddedThisClick ??= TempHashSet<IntRect>.Alloc();
                // Applies when the placement is valid and, if same-click protection is on, no new
                // bound touches any rect already placed in this click. For example, dragging a 2x2
                // decal one tile gives bounds that overlap the previous placement, so that frame
                // is skipped.
                if (_valid && 
                    (!PreventSameClickOverwrite() || !_decalsAddedThisClick.Any(r => _bounds.Any(ir => r.IntersectsWith(ir)))))
                {
                    ApplyUpdate(_pui);
                    _decalsAddedThisClick?.AddRange(_bounds);
                    _forceRefresh = true;
                }
                else if (_decalsAddedThisClick.Count == 0)
                {
                    PlayErrorSound();
                }

                _isPressed = Inputs.Game.UseTool;
                return;
            }

            // With no relevant input, the press is forgotten, so holding the button later does not
            // continue an old click.
            _isPressed = false;
        }

        private void MirrorDecals(Ship ship, HashSet<Decal> unmirroredDecals, IntRect unmirroredBounds, HashSet<Decal> mirroredDecals, List<IntRect> bounds, MirrorAxis mirror)
        {
            // The set is seeded with the originals' tiles, so any mirrored copy that overlaps an
            // original or an earlier copy is dropped.
            using var usedTiles = TempHashSet<IntVector2>.Alloc();
            foreach (var decal in unmirroredDecals)
            {
                CheckAndMarkTileUsed(decal, ship, usedTiles);
            }

            var mirroredBoundsX = MirrorBoundsX(unmirroredBounds, ship);
            // The X copy is tried first. The diagonal XY copy is tried only if the X copy was
            // accepted, and the Y copy is tried last. Unless overlapping mirrors are allowed, a
            // copy is refused when its bounds intersect any bound already in the list.
            if (mirror.HasFlag(MirrorAxis.Vertical) && (AllowOverlappingMirrors() || !bounds.Any(b => b.IntersectsWith(mirroredBoundsX))))
            {
                MirrorDecalsX(unmirroredDecals, mirroredDecals, ship, usedTiles);
                bounds.Add(mirroredBoundsX);

                var mirroredBoundsXY = MirrorBoundsY(mirroredBoundsX, ship);
                if (mirror.HasFlag(MirrorAxis.Horizontal) && (AllowOverlappingMirrors() || !bounds.Any(b => b.IntersectsWith(mirroredBoundsXY))))
                {
                    MirrorDecalsXY(unmirroredDecals, mirroredDecals, ship, usedTiles);
                    bounds.Add(mirroredBoundsXY);
                }
            }

            var mirroredBoundsY = MirrorBoundsY(unmirroredBounds, ship);
            if (mirror.HasFlag(MirrorAxis.Horizontal) && (AllowOverlappingMirrors() || !bounds.Any(b => b.IntersectsWith(mirroredBoundsY))))
            {
                MirrorDecalsY(unmirroredDecals, mirroredDecals, ship, usedTiles);
                bounds.Add(mirroredBoundsY);
            }
        }

        private static IntRect MirrorBoundsX(IntRect unmirroredBounds, Ship ship)
        {
            var paintCenterlineX = ship.Metadata.GetPaintCenterlineX();
            var mirroredBounds = unmirroredBounds;
            // Reflects across the centerline range. With Min=0, Max=10, X=2 and Width=3, the new X
            // is 0+(10-2)-3=5, so columns 2..4 map to 5..7.
            mirroredBounds.X = paintCenterlineX.Min + (paintCenterlineX.Max - unmirroredBounds.X) - unmirroredBounds.Width;
            return mirroredBounds;
        }

        private static IntRect MirrorBoundsY(IntRect unmirroredBounds, Ship ship)
        {
            var paintCenterlineY = ship.Metadata.GetPaintCenterlineY();
            var mirroredBounds = unmirroredBounds;
            // Same reflection on the Y axis, with Height in place of Width.
            mirroredBounds.Y = paintCenterlineY.Min + (paintCenterlineY.Max - unmirroredBounds.Y) - unmirroredBounds.Height;
            return mirroredBounds;
        }

        private static void MirrorDecalsX(HashSet<Decal> unmirroredDecals, HashSet<Decal> mirroredDecals, Ship ship, HashSet<IntVector2> usedTiles)
        {
            var paintCenterlineX = ship.Metadata.GetPaintCenterlineX();

            foreach (var unmirroredDecal in unmirroredDecals)
            {
                var mirroredDecal = unmirroredDecal.MirrorX(ship.Rules, paintCenterlineX);
                // Copies are filtered one by one, so some copies of a group can be kept while
                // others are dropped.
                if (CheckAndMarkTileUsed(mirroredDecal, ship, usedTiles))
                    mirroredDecals.Add(mirroredDecal);
            }
        }

        private static void MirrorDecalsY(HashSet<Decal> unmirroredDecals, HashSet<Decal> mirroredDecals, Ship ship, HashSet<IntVector2> usedTiles)
        {
            var paintCenterlineY = ship.Metadata.GetPaintCenterlineY();

            foreach (var unmirroredDecal in unmirroredDecals)
            {
                var mirroredDecal = unmirroredDecal.MirrorY(ship.Rules, paintCenterlineY);
                if (CheckAndMarkTileUsed(mirroredDecal, ship, usedTiles))
                    mirroredDecals.Add(mirroredDecal);
            }
        }

        private static void MirrorDecalsXY(HashSet<Decal> unmirroredDecals, HashSet<Decal> mirroredDecals, Ship ship, HashSet<IntVector2> usedTiles)
        {
            var paintCenterlineX = ship.Metadata.GetPaintCenterlineX();
            var paintCenterlineY = ship.Metadata.GetPaintCenterlineY();

            foreach (var unmirroredDecal in unmirroredDecals)
            {
                // The diagonal copy reflects across both centerlines in turn.
                var mirroredDecal = unmirroredDecal.MirrorX(ship.Rules, paintCenterlineX).MirrorY(ship.Rules, paintCenterlineY);
                if (CheckAndMarkTileUsed(mirroredDecal, ship, usedTiles))
                    mirroredDecals.Add(mirroredDecal);
            }
        }

        /// <summary>
        /// Checks every tile before marking any, so a rejected decal leaves the set unchanged. Left
        /// and Top are inclusive, Right and Bottom exclusive. An empty rect returns true and marks
        /// nothing.
        /// </summary>
        private static bool CheckAndMarkTileUsed(Decal decal, Ship ship, HashSet<IntVector2> tiles)
        {
            var rect = decal.GetRect(ship.Rules);
            for (int y = rect.Top; y < rect.Bottom; y++)
                for (int x = rect.Left; x < rect.Right; x++)
                    if (tiles.Contains(new IntVector2(x, y)))
                        return false;

            for (int y = rect.Top; y < rect.Bottom; y++)
                for (int x = rect.Left; x < rect.Right; x++)
                    tiles.Add(new IntVector2(x, y));
            return true;
        }

        protected virtual bool CanEdit(Ship ship) => true;

        protected virtual bool ForceAllowOverwrite() => false;

        /// <summary>
        /// When true, InputImpl refuses to apply bounds that touch rectangles already placed during
        /// the same held click.
        /// </summary>
        protected virtual bool PreventSameClickOverwrite() => true;

        /// <summary>
        /// When true, mirrored copies are added even if their bounds intersect earlier bounds;
        /// tile-level overlap is still filtered by CheckAndMarkTileUsed.
        /// </summary>
        protected virtual bool AllowOverlappingMirrors() => false;

        /// <summary>
        /// When true, InputImpl applies on the release frame instead of while the button is held.
        /// </summary>
        protected virtual bool ExecuteOnRelease() => false;

        /// <summary>
        /// When true, only the press frame applies; held frames just update `_isPressed`.
        /// </summary>
        protected virtual bool ExecuteOnPressOnly() => false;

        /// <summary>
        /// Fills `decals` for the mouse position given in ship space and reports cursor text. The
        /// `force` argument lets callers request a recompute.
        /// </summary>
        protected abstract bool UpdateAddedDecals(Ship ship, Vector2 shipMouseLoc, HashSet<Decal> decals, bool force, out string cursorText);
    }
}
