/*
 * Base for crew selection modes: it tracks a drag rectangle in the camera's FR space and hands off
 * to subclasses through OnSelectionFinished when the Selection input is released. Helpers find the
 * crew source on the part under the mouse and draw crew circles, linking lines and nine-slice
 * rectangles, all scaled by the camera's zoom.
 */
using Garvetix.Input;
using Garvetix.Ships;
using Garvetix.Ships.Crew;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Crew;
using Garvetix.Simulation;
using Garvetix.Simulation.Overlays;
using Halfling;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Graphics;
using Halfling.Input;
using Halfling.Pooling;
using Halfling.Timing;

namespace Garvetix.Game.SelectionStates;

internal abstract class BaseCrewState : BaseSelectionState
{
    /// <summary>
    /// Drag rectangle in FR coordinates whose location stays at the press point while Right and
    /// Bottom follow the mouse; null when no rectangle may start.
    /// </summary>
    protected RotRect? _frSelectionRect;

    public CrewGuiRules Rules => GameApp.Rules.Game.GameGui.Crew;

    public override bool ClearOnEscape => false;

    /// <summary>
    /// While false no new rectangle is started; it turns true on the first frame where Selection is
    /// not held.
    /// </summary>
    private bool _canSelect = true;

    protected BaseCrewState(GameRoot game) : base(game)
    {
    }

    public override void Input()
    {
        if(!this._canSelect)
        {
            this._canSelect = !Inputs.Game.Selection;
        }

        // The press frame is excluded, so growth starts only on the frames after the anchor was
        // set.
        if(_frSelectionRect.HasValue && Inputs.Game.Selection && !Inputs.Game.Selection.WasPressed)
        {
            var selectionRect = _frSelectionRect.Value;    // It's a struct; copy it
            selectionRect.Rotation = this.Sim.Camera.ViewController.FRRotation;
            var v = this.Sim.Camera.ViewController.FRMouseLoc;
            var loc = selectionRect.Location;
            // Rotating the mouse by the negative rotation around the anchor expresses it in the
            // rectangle's unrotated frame, where Right and Bottom are plain coordinates.
            var vr = v.RotateAround(ref loc, -selectionRect.Rotation);
            selectionRect.Right = vr.X;
            selectionRect.Bottom = vr.Y;
            _frSelectionRect = selectionRect;
        }
        else if(Inputs.Game.Selection.WasReleased && _frSelectionRect.HasValue)
        {
            this.OnSelectionFinished();
        }
        else if (!this.Game.Gui.Reacted && _canSelect)
        {
            var v = this.Sim.Camera.ViewController.FRMouseLoc;
            _frSelectionRect = new RotRect(ref v, ref Vector2.Zero, Sim.Camera.ViewController.FRRotation);
        }
        else
        {
            // When the GUI took the input or selecting is blocked, no rectangle exists and a
            // release does nothing.
            _frSelectionRect = null;
        }
    }

    protected abstract void OnSelectionFinished();

    protected CrewSource? GetSourceUnderCursor(Ship ship)
    {
        // Only parts under the mouse using the Normal part rect are considered; no part gives
        // null.
        Part? part = ship.Parts.GetPartUnderWorldPoint(this.Sim.WorldMouseLoc, PartRectType.Normal);
        if (part != null)
        {
            return CrewSource.GetOnPart(part);
        }
        return null;
    }

    protected void DrawCrewCircle(Crewman c, CircleRenderer cr, Color color)
    {
        float thickness = cr.Thickness;
        // Thickness is scaled for zoom only for this draw and then restored, so the shared
        // renderer keeps its base value.
        cr.Thickness *= this.Sim.Camera.UniformScale;
        cr.Draw(App.Graphics, c.VisualLocation, color);
        cr.Thickness = thickness;
    }

    /// <summary>
    /// p1 is where the segment from the rectangle center to the crew center crosses the rectangle
    /// edge, and p2 is the rectangle center clamped to the crew circle.
    /// </summary>
    protected void DrawLine(Circle crewCircle, Rect rect, CappedLine line, float speed = 0f)
    {
        Vector2 p1;
        Vector2 p2;
        {
            Vector2 center = rect.Center;
            Segment seg = new Segment(ref center, ref crewCircle.Center);
            p1 = rect.FindIntersection(ref seg).Value.Point2;
        }
        {
            Vector2 center = rect.Center;
            p2 = crewCircle.ClampPoint(ref center);
        }

        // The line is skipped when either endpoint lies inside the other shape, so overlapping
        // shapes get no line.
        if (!crewCircle.Contains(ref p1) && !rect.Contains(ref p2))
        {
            // The square root softens zoom scaling, e.g. zoom 4 gives scale 2, and the time-based
            // offset makes the line's pattern move at the given speed.
            float lineScale = Mathx.Sqrt(this.Sim.Camera.UniformScale);
            line.Draw(
                p1, p2,
                Color.White,
                0,
                lineScale,
                (float)App.Clock.Time * speed * lineScale
            );
        }
    }
    /// <summary>
    /// Each endpoint lies on the edge of its rectangle facing the other rectangle's center, and the
    /// line is drawn only when neither endpoint lies inside the other rectangle.
    /// </summary>
    protected void DrawLine(Rect rect1, Rect rect2, CappedLine line, float speed = 0f)
    {
        Vector2 p1;
        Vector2 p2;
        {
            Vector2 center1 = rect2.Center;
            Vector2 center2 = rect1.Center;
            Segment seg = new Segment(ref center1, ref center2);
            p1 = rect2.FindIntersection(ref seg).Value.Point2;
        }
        {
            Vector2 center1 = rect1.Center;
            Vector2 center2 = rect2.Center;
            Segment seg = new Segment(ref center1, ref center2);
            p2 = rect1.FindIntersection(ref seg).Value.Point2;
        }

        if (!rect1.Contains(ref p1) && !rect2.Contains(ref p2))
        {
            float lineScale = Mathx.Sqrt(this.Sim.Camera.UniformScale);
            line.Draw(
                p1, p2,
                Color.White,
                0,
                lineScale,
                (float)App.Clock.Time * speed * lineScale
            );
        }
    }
    /// <summary>
    /// Draws unconditionally, with flags choosing whether the line body and each cap appear.
    /// </summary>
    protected void DrawLine(Vector2 p1, Vector2 p2, CappedLine line, float speed = 0f, bool drawLine = true, bool drawBeginCap = true, bool drawEndCap = true)
    {
        float lineScale = Mathx.Sqrt(this.Sim.Camera.UniformScale);
        line.Draw(
            p1, p2,
            Color.White,
            0,
            lineScale,
            (float)App.Clock.Time * speed * lineScale,
            drawLine, drawBeginCap, drawEndCap
        );
    }

    protected void DrawRect(Rect rect, NineSlice nineSlice, Color color)
    {
        nineSlice.Draw(rect, Direction.Zero, color, 0, Mathx.Sqrt(Sim.Camera.UniformScale));
    }
}
