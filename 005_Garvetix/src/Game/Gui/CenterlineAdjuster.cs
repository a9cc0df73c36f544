/*
 * Draws one of a ship's eight centerlines (build or paint; X, Y or either diagonal) as a segment
 * across the ship, with a draggable handle at each end. Dragging a handle snaps the line to the
 * nearest half unit in ship space and writes it back to the ship's metadata. A centerline is
 * stored as an integer Range whose midpoint is the line's position. GetUISegment builds the
 * segment in ship space and carries it to world, screen pixels and UI, and ToShipLoc undoes that
 * path while dragging. The ship is fetched again through the delegate at every draw, update and
 * drag step, and a null ship hides everything.
 */
using Garvetix.Ships;
using Garvetix.Game.SelectionStates;
using Garvetix.Ships.Parts;
using Halfling;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.Gui.Components;
using Halfling.Gui.Components.Children;
using Halfling.Gui.Components.Graphics;
using Halfling.Gui.Components.Input;
using Halfling.Gui.Components.Rects;
using Halfling.Serialization;
using Halfling.Windows;
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Garvetix.Game.Gui;

internal partial class CenterlineAdjuster : Widget
{
    /// <summary>
    /// The eight resize cursors, one per compass direction; GetCursor picks the entry whose
    /// direction is nearest a given angle.
    /// </summary>
    private static readonly List<(Direction Rot, Cursor Cursor)> CURSORS = new()
    {
        (Direction.Right, WindowBox.Default.ResizeController.ResizeRightCursor),
        (Direction.DownRight, WindowBox.Default.ResizeController.ResizeBottomRightCursor),
        (Direction.Down, WindowBox.Default.ResizeController.ResizeBottomCursor),
        (Direction.DownLeft, WindowBox.Default.ResizeController.ResizeBottomLeftCursor),
        (Direction.Left, WindowBox.Default.ResizeController.ResizeLeftCursor),
        (Direction.UpLeft, WindowBox.Default.ResizeController.ResizeTopLeftCursor),
        (Direction.Up, WindowBox.Default.ResizeController.ResizeTopCursor),
        (Direction.UpRight, WindowBox.Default.ResizeController.ResizeTopRightCursor),
    };

    private readonly GameGui _gameGui;
    private readonly Centerline _centerline;
    /// <summary>
    /// Called fresh each time, so the adjuster follows whichever ship is current; a null result
    /// means there is no ship to show.
    /// </summary>
    private readonly Func<Ship> _getShip;
    private readonly Image _handle1;
    private readonly Image _handle2;
    /// <summary>
    /// One drag controller per handle; both move the same centerline, so either end can be dragged.
    /// </summary>
    private readonly HandleDragController _dragController1, _dragController2;

    public MirrorLineRules Rules { get; }

    public CenterlineAdjuster(GameGui gameGui, MirrorLineRules rules, Centerline centerline, Func<Ship> getShip)
    {
        if (gameGui == null)
            throw new ArgumentNullException(nameof(gameGui));
        // The enum is checked up front because every switch below throws on an unknown kind.
        if (!Enum.IsDefined(typeof(Centerline), centerline))
            throw new InvalidEnumArgumentException(nameof(centerline), (int)centerline, typeof(Centerline));
        if (getShip == null)
            throw new ArgumentNullException(nameof(getShip));

        Rules = rules;
        _gameGui = gameGui;
        _centerline = centerline;
        _getShip = getShip;

        Components.Add(new WidgetDelegatedRenderer(OnDrawCenterline, this));

        // Both handles share the same sprite and size from the rules and differ only in which end
        // of the line they are placed at.
        _handle1 = new Image(Rules.HandleSprite) { Size = Rules.HandleSize };
        _handle1.Sprite.ScaleMode = SpriteScaleMode.AspectFitIntegerRatio;
        _dragController1 = new HandleDragController(this);
        _handle1.Components.Add(_dragController1);
        Components.Add(new WidgetSingleChild<Image>(this, _handle1));

        _handle2 = new Image(Rules.HandleSprite) { Size = Rules.HandleSize };
        _handle2.Sprite.ScaleMode = SpriteScaleMode.AspectFitIntegerRatio;
        _dragController2 = new HandleDragController(this);
        _handle2.Components.Add(_dragController2);
        Components.Add(new WidgetSingleChild<Image>(this, _handle2));

        this.BeforeDrawWhileActive(OnUpdateHandles);
    }

    private void OnDrawCenterline(GraphicsManager gfx, IntRect pixelRect, Rect uiScreenRect, Color colorScale)
    {
        Ship ship = _getShip.Invoke();
        if (ship == null)
            return;

        Segment uiSeg = GetUISegment(ship);

        // The material is reset before the segment is drawn in the rules' mirror-line colour.
        gfx.SetToMaterial(null);
        Seg seg = new Seg(uiSeg, Rules.MirrorLineColor);
        gfx.Draw(ref seg);
    }

    /// <summary>
    /// Puts a handle at each end of the line before it is drawn, turned along it; the handles are
    /// hidden while there is no ship. The resize cursor across the line shows while a handle is
    /// hovered or dragged.
    /// </summary>
    private void OnUpdateHandles(object sender, EventArgs e)
    {
        Ship ship = _getShip.Invoke();
        _handle1.SelfActive = ship != null;
        _handle2.SelfActive = ship != null;
        if (ship == null)
            return;

        Segment uiSeg = GetUISegment(ship);
        Direction rot = uiSeg.Point1.DirectionTo(uiSeg.Point2);
        Cursor cursor = GetCursor(rot);
        _handle1.ScreenRect = Rect.CenteredOn(uiSeg.Point1, Rules.HandleSize);
        _handle2.ScreenRect = Rect.CenteredOn(uiSeg.Point2, Rules.HandleSize);
        _dragController1.DragCursor = cursor;
        _dragController2.DragCursor = cursor;
        if (_handle1.IsMouseOver || _handle2.IsMouseOver || _dragController1.IsDragging || _dragController2.IsDragging)
            _gameGui.Game.Cursor = cursor;
    }

    private static Cursor GetCursor(Direction rot)
    {
        // The line's direction is turned a quarter turn so the cursor points across the line,
        // which is the way a drag moves it.
        rot -= Angle.Ninety;

        // Starting at float.MaxValue makes the first entry win at once, so with a non-empty list
        // the result is never null; on a tie the earlier entry stays, because the test is strict.
        Angle closestAngularDistance = new(float.MaxValue);
        Cursor closestCursor = null;
        foreach ((Direction Rot, Cursor Cursor) x in CURSORS)
        {
            Direction cursorRot = x.Rot;
            Cursor cursor = x.Cursor;

            Angle angularDist = cursorRot.AngularDistanceTo(rot);
            if (angularDist < closestAngularDistance)
            {
                closestAngularDistance = angularDist;
                closestCursor = cursor;
            }
        }
        return closestCursor;
    }

    private Segment GetUISegment(Ship ship)
    {
        float centerlineValue = GetShipCenterlineValue(ship);
        // Inflating by 4 makes the drawn line, and so its handles, stand 4 units past the ship on
        // each side.
        IntRect bounds = GetShipBounds(ship).Inflate(4);
        Segment shipSeg;

        switch (_centerline)
        {
            case Centerline.BuildX:
            case Centerline.PaintX:
                {
                    shipSeg.Point1 = new Vector2(centerlineValue, bounds.Top);
                    shipSeg.Point2 = new Vector2(centerlineValue, bounds.Bottom);
                }
                break;

            case Centerline.BuildY:
            case Centerline.PaintY:
                {
                    shipSeg.Point1 = new Vector2(bounds.Left, centerlineValue);
                    shipSeg.Point2 = new Vector2(bounds.Right, centerlineValue);
                }
                break;

            case Centerline.BuildNESW:
            case Centerline.PaintNESW:
                {
                    // The line X + Y = value, cut to the part of it inside the bounds (or across the
                    // bounds' X span when it misses them).
                    float x1 = Mathx.Max(bounds.Left, centerlineValue - bounds.Bottom);
                    float x2 = Mathx.Min(bounds.Right, centerlineValue - bounds.Top);
                    // An empty span means the line misses the bounds; the full X span is used
                    // instead, so the segment still exists but lies outside the bounds.
                    if (x1 > x2)
                    {
                        x1 = bounds.Left;
                        x2 = bounds.Right;
                    }
                    shipSeg.Point1 = new Vector2(x1, centerlineValue - x1);
                    shipSeg.Point2 = new Vector2(x2, centerlineValue - x2);
                }
                break;

            case Centerline.BuildNWSE:
            case Centerline.PaintNWSE:
                {
                    // The line X - Y = value, cut the same way.
                    float x1 = Mathx.Max(bounds.Left, bounds.Top + centerlineValue);
                    float x2 = Mathx.Min(bounds.Right, bounds.Bottom + centerlineValue);
                    if (x1 > x2)
                    {
                        x1 = bounds.Left;
                        x2 = bounds.Right;
                    }
                    shipSeg.Point1 = new Vector2(x1, x1 - centerlineValue);
                    shipSeg.Point2 = new Vector2(x2, x2 - centerlineValue);
                }
                break;

            default: throw new ArgumentOutOfRangeException();
        }

        // The order matters: ship space to world, world to screen pixels, then pixels to UI units.
        shipSeg = ship.TransformShapeToWorld(shipSeg);
        shipSeg = _gameGui.Sim.Viewport.TransformScreenShapeFromWorld(shipSeg);
        return Root.PixelToUIMatrix.TransformSegment(ref shipSeg);
    }

    private Range<int> GetShipCenterline(Ship ship)
    {
        switch (_centerline)
        {
            case Centerline.BuildX: return ship.Metadata.GetBuildCenterlineX();
            case Centerline.BuildY: return ship.Metadata.GetBuildCenterlineY();
            case Centerline.PaintX: return ship.Metadata.GetPaintCenterlineX();
            case Centerline.PaintY: return ship.Metadata.GetPaintCenterlineY();
            case Centerline.BuildNESW: return ship.Metadata.GetBuildCenterlineNESW();
            case Centerline.BuildNWSE: return ship.Metadata.GetBuildCenterlineNWSE();
            case Centerline.PaintNESW: return ship.Metadata.GetPaintCenterlineNESW();
            case Centerline.PaintNWSE: return ship.Metadata.GetPaintCenterlineNWSE();
            default: throw new ArgumentOutOfRangeException();
        }
    }

    private float GetShipCenterlineValue(Ship ship)
    {
        Range<int> center = GetShipCenterline(ship);
        // A range of 3..4 gives 3.5 and 3..3 gives 3, so a range of width 0 or 1 encodes whole and
        // half positions.
        return (center.Min + center.Max) / 2f;
    }

    private IntRect GetShipBounds(Ship ship)
    {
        IntRect bounds;
        switch (_centerline)
        {
            case Centerline.BuildX:
            case Centerline.BuildY:
            case Centerline.BuildNESW:
            case Centerline.BuildNWSE:
                // Build lines span the blueprint parts, or the maximum borders when there is no
                // bounding rect; a build selection state may widen them further.
                bounds = ship.BlueprintParts.BoundingRect ?? ship.Rules.MaxBorders;
                if (_gameGui.GetSelectionState() is BaseBuildState bbs)
                    bbs.ExtendShipBounds(ref bounds);
                return bounds;

            case Centerline.PaintX:
            case Centerline.PaintY:
            case Centerline.PaintNESW:
            case Centerline.PaintNWSE:
                // Paint lines span the ship's current parts instead of its blueprint.
                return ship.Parts.BoundingRect ?? ship.Rules.MaxBorders;

            default: throw new ArgumentOutOfRangeException();
        }
    }

    private Range<int> GetCenterlineFromShipLoc(Ship ship, Vector2 shipLoc)
    {
        switch (_centerline)
        {
            case Centerline.BuildX:
            case Centerline.PaintX:
                float x = shipLoc.X;
                Range<int> xMaxBorders = ship.Rules.MaxBorders.XRange;

                // Doubling and rounding snaps to the nearest half unit. For x = 3.3: 6.6 rounds to
                // 7, Min = floor(3.5) = 3, Max = floor(4) = 4, midpoint 3.5. For x = 2.9: 5.8
                // rounds to 6, and Min = Max = 3. Floor keeps negatives right: -1.3 gives -3, so
                // -2..-1.
                float expandX = Mathx.Round(x * 2);
                // Each end is clamped on its own, so near a border the two ends can collapse to
                // the same value.
                return new Range<int>(
                    Mathx.Clamp((int)Mathx.Floor(expandX / 2), xMaxBorders),
                    Mathx.Clamp((int)Mathx.Floor((expandX + 1) / 2), xMaxBorders)
                );

            case Centerline.BuildY:
            case Centerline.PaintY:
                float y = shipLoc.Y;
                Range<int> yMaxBorders = ship.Rules.MaxBorders.YRange;

                float expandY = Mathx.Round(y * 2);
                return new Range<int>(
                    Mathx.Clamp((int)Mathx.Floor(expandY / 2), yMaxBorders),
                    Mathx.Clamp((int)Mathx.Floor((expandY + 1) / 2), yMaxBorders)
                );

            case Centerline.BuildNESW:
            case Centerline.PaintNESW:
            case Centerline.BuildNWSE:
            case Centerline.PaintNWSE:
                {
                    // The diagonals snap the same way, on X + Y or X - Y, clamped to the span that
                    // sum or difference has over the maximum borders.
                    bool nesw = _centerline == Centerline.BuildNESW || _centerline == Centerline.PaintNESW;
                    IntRect mb = ship.Rules.MaxBorders;
                    // X + Y over the maximum borders runs from Left+Top to Right+Bottom, and X - Y
                    // runs from Left-Bottom to Right-Top.
                    Range<int> maxRange = nesw
                        ? new Range<int>(mb.Left + mb.Top, mb.Right + mb.Bottom)
                        : new Range<int>(mb.Left - mb.Bottom, mb.Right - mb.Top);
                    float d = nesw ? shipLoc.X + shipLoc.Y : shipLoc.X - shipLoc.Y;
                    float expandD = Mathx.Round(d * 2);
                    return new Range<int>(
                        Mathx.Clamp((int)Mathx.Floor(expandD / 2), maxRange),
                        Mathx.Clamp((int)Mathx.Floor((expandD + 1) / 2), maxRange)
                    );
                }

            default: throw new ArgumentOutOfRangeException();
        }
    }

    /// <summary>
    /// Inverse of GetShipCenterline: writes the range to the metadata property for this adjuster's
    /// kind.
    /// </summary>
    private void SetShipCenterline(Ship ship, Range<int> centerline)
    {
        switch (_centerline)
        {
            case Centerline.BuildX: ship.Metadata.BuildCenterlineX = centerline; break;
            case Centerline.BuildY: ship.Metadata.BuildCenterlineY = centerline; break;
            case Centerline.PaintX: ship.Metadata.PaintCenterlineX = centerline; break;
            case Centerline.PaintY: ship.Metadata.PaintCenterlineY = centerline; break;
            case Centerline.BuildNESW: ship.Metadata.BuildCenterlineNESW = centerline; break;
            case Centerline.BuildNWSE: ship.Metadata.BuildCenterlineNWSE = centerline; break;
            case Centerline.PaintNESW: ship.Metadata.PaintCenterlineNESW = centerline; break;
            case Centerline.PaintNWSE: ship.Metadata.PaintCenterlineNWSE = centerline; break;
            default: throw new ArgumentOutOfRangeException();
        }
    }

    /// <summary>
    /// Each kind chooses which metadata property is read and written, which bounds the line spans
    /// and which axis or diagonal it follows.
    /// </summary>
    public enum Centerline
    {
        BuildX,
        BuildY,
        PaintX,
        PaintY,
        BuildNESW,
        BuildNWSE,
        PaintNESW,
        PaintNWSE,
    }

    private class HandleDragController : BaseWidgetDragController
    {
        private readonly CenterlineAdjuster _ca;
        /// <summary>
        /// Ship-space offset from the cursor to the handle's centre, taken at drag start and added
        /// at every step.
        /// </summary>
        private Vector2 _shipOffset;

        public HandleDragController(CenterlineAdjuster ca)
        {
            if (ca == null)
                throw new ArgumentNullException(nameof(ca));
            _ca = ca;
        }

        /// <summary>
        /// Reverses the chain in GetUISegment: UI to pixels, pixels to world through the viewport,
        /// world to ship.
        /// </summary>
        private Vector2 ToShipLoc(Ship ship, Vector2 uiLoc)
        {
            Vector2 pixelLoc = Widget.Root.TransformToPixels(uiLoc);
            Vector2 worldLoc = ship.Sim.Viewport.TransformScreenPointToWorld(pixelLoc);
            return ship.TransformPointFromWorld(worldLoc);
        }

        /// <summary>
        /// Keeps how far the handle's centre lies from the cursor, in ship space, so the line does
        /// not jump to the cursor when the drag starts.
        /// </summary>
        protected override void OnDragStarted(Vector2 cursorStartLoc)
        {
            Ship ship = _ca._getShip.Invoke();
            // With no ship, the offset from an earlier drag is left in place.
            if (ship == null)
                return;
            _shipOffset = ToShipLoc(ship, Widget.ScreenRect.Center) - ToShipLoc(ship, cursorStartLoc);
        }

        /// <summary>
        /// Moves the centreline to the half tile nearest the dragged point; the drag ends when the
        /// ship goes away.
        /// </summary>
        protected override bool OnDragContinued(Vector2 cursorStartLoc, Vector2 totalCursorDelta)
        {
            Ship ship = _ca._getShip.Invoke();
            if (ship == null)
                return false;
            // Start location plus total delta is the cursor's current UI position; adding the
            // offset gives where the handle's centre would be. Moving along the line changes
            // nothing, since only the coordinate across it (or the sum or difference on a
            // diagonal) is used.
            Vector2 shipLoc = ToShipLoc(ship, cursorStartLoc + totalCursorDelta) + _shipOffset;
            Range<int> centerline = _ca.GetCenterlineFromShipLoc(ship, shipLoc);
            // The metadata is written only when the snapped range differs, not on every mouse move
            // within the same half unit.
            if (!centerline.Equals(_ca.GetShipCenterline(ship)))
                _ca.SetShipCenterline(ship, centerline);
            // The drag cursor is set at every step so it stays shown even when the pointer leaves
            // the handle.
            _ca._gameGui.Game.Cursor = DragCursor;
            return true;
        }
    }
}
