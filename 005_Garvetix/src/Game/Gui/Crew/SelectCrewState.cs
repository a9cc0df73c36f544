/*
 * Lets the player pick crew of the single selected ship by clicking or dragging a rectangle, and
 * send the picked crew to the quarters under the cursor. Input runs the selection: it grows
 * _frSelectionRect while the Selection button is held, and on release OnSelectionFinished resolves
 * it through GetCrewToSelect. CullSelectedCrew drops crew whose home is not that ship. Each frame
 * DrawUnderlay fills the _draw queues with hover (tentative) and selected highlights and hands
 * DrawCrewUnderlays to the ship renderer, which draws and empties them beneath the crew;
 * DrawOverlay then names the hovered crew. Hotkeys select all, focus the camera and ask to fire
 * the selected crew.
 */
using Garvetix.Crew;
using Garvetix.Game.Multiplayer.MPInputs;
using Garvetix.Gui;
using Garvetix.Input;
using Garvetix.Localization;
using Garvetix.Ships.Parts.Crew;
using Garvetix.Ships.Parts;
using Garvetix.Simulation.Cameras;
using Garvetix.Simulation.Overlays;
using Halfling;
using Halfling.Collections;
using Halfling.Graphics;
using Halfling.Gui.Dialogs;
using Halfling.Geometry;
using Halfling.Input;
using Halfling.Scene2D;
using System.Collections.Generic;
using System.Linq;
using static Halfling.App;
using static Halfling.Mathx;

namespace Garvetix.Game.Gui.Crew;

partial class SelectCrewState : BaseCrewState
{
    /// <summary>
    /// Crew picked by the player. It is emptied by OnDeselected and pruned by CullSelectedCrew at
    /// the start of Input, NoInput and DrawUnderlay, so crew of a previously selected ship are
    /// dropped at the next of those calls.
    /// </summary>
    public HashSet<CrewSoul> SelectedCrew { get; } = new();

    /// <summary>
    /// Raised once for each crew member newly added by OnSelectionFinished; crew that were already
    /// selected, or that an append click removes, raise nothing.
    /// </summary>
    public event EventHandler<CrewSoul>? CrewSelected;

    public override bool ClearOnEscape => false;

    /// <summary>
    /// Per-frame draw queues, filled by DrawUnderlay and emptied by DrawCrewUnderlays (the text by
    /// DrawOverlay). Keys make each crew or part appear once, and since the selected pass runs
    /// after the hover pass, a selected style overwrites a tentative one for the same key.
    /// </summary>
    readonly Dictionary<CrewSoul, CircleRenderer> _drawSelectionCircles = new();
    readonly Dictionary<Part, NineSlice> _drawSourceRects = new();
    /// <summary>
    /// Per crew: its circle in ship space, its quarters part and the line style, so
    /// DrawCrewUnderlays can join the crew to its quarters' rect.
    /// </summary>
    readonly Dictionary<CrewSoul, (Circle, Part, CappedLine)> _drawSourceLines = new();
    readonly Dictionary<CrewSoul, CappedLine> _drawPathLines = new();
    readonly HashSet<CrewSoul> _drawCrewText = new();
    /// <summary>
    /// Once false, it turns true again only on a frame when Selection is not held, so no rectangle
    /// can start partway through that hold.
    /// </summary>
    bool _canSelect = true;
    /// <summary>
    /// Drag rectangle anchored at the press point, which GetCrewToSelect treats as a shape in the
    /// ship's local space. Between drags it is a zero-size rect at the cursor, so hover and click
    /// pick whatever lies under that point. It is null when the GUI took the input or selection is
    /// blocked.
    /// </summary>
    protected RotRect? _frSelectionRect;

    public SelectCrewState(GameRoot game) : base(game)
    {
    }

    public override void OnDeselected()
    {
        SelectedCrew.Clear();
        _drawSelectionCircles.Clear();
        _drawSourceRects.Clear();
        _drawSourceLines.Clear();
        _drawPathLines.Clear();
        _drawCrewText.Clear();
    }

    public override void DrawUnderlay()
    {
        // Cull first so that no highlight is queued for crew of another ship.
        CullSelectedCrew();
        var ship = Sim.PlayerInput.GetSingleSelectedShip();
        if (ship is null) return;

        // Draw selection state for hovering
        if (!Game.Gui.Reacted)
        {
            using var crewToSelect = Halfling.Pooling.TempHashSet<CrewSoul>.Alloc();
            // Outside a drag the rect has zero size, so this yields the crew under the cursor or,
            // over empty quarters, that quarters' assigned crew with selectedHomeQuarters set.
            GetCrewToSelect(ship, crewToSelect, out var selectedHomeQuarters);
            foreach (var c in crewToSelect)
            {
                _drawSelectionCircles[c] = Rules.TentativeCrewCircle;
                if (Settings.ShowCrewPaths)
                    _drawPathLines[c] = Rules.TentativeCrewPathLine;
                // Hovering empty quarters links its crew to it even when crew homes are hidden in
                // Settings.
                if (Settings.ShowCrewHomes || selectedHomeQuarters)
                {
                    var src = c.CrewSource?.Part;
                    if (src is not null)
                    {
                        var loc = c.Form.GetVisualLocationOnShip(ship);
                        var circle = new Circle(loc, c.Rules.Radius);
                        _drawSourceLines[c] = (circle, src, Rules.TentativeCrewLine);
                        _drawSourceRects[src] = Rules.TentativeSquadNineSlice;
                    }
                }
                // Crew found through their quarters get no text; DrawOverlay names only crew that
                // were hit directly.
                if (!selectedHomeQuarters)
                    _drawCrewText.Add(c);
            }
        }
        // Draw selection state for selected

        if (SelectedCrew.Count > 0)
        {
            // Selected highlights are hidden during a plain drag, because its release will replace
            // the selection. They stay visible while appending or when the GUI took the input.
            if (!Inputs.Game.Selection || Inputs.Game.AppendSelection || Game.Gui.Reacted)
            {
                foreach (var c in SelectedCrew)
                {
                    _drawSelectionCircles[c] = Rules.SelectedCrewCircle;
                    if (Settings.ShowCrewPaths)
                        _drawPathLines[c] = Rules.SelectedCrewPathLine;
                    if (Settings.ShowCrewHomes)
                    {
                        var src = c.CrewSource?.Part;
                        if (src is not null)
                        {
                            var loc = c.Form.GetVisualLocationOnShip(ship);
                            var circle = new Circle(loc, c.Rules.Radius);
                            _drawSourceLines[c] = (circle, src, Rules.SelectedCrewLine);
                            _drawSourceRects[src] = Rules.SelectedSquadNineSlice;
                        }
                    }
                }
            }
        }

        if (SelectedCrew.Count > 0 && !Game.Gui.Reacted)
        {
            // With crew selected, the quarters under the cursor gets a tentative frame as a
            // possible target, unless a frame is already queued for it.
            var src = GetSourceUnderCursor(ship)?.Part;
            if (src is not null && !_drawSourceRects.ContainsKey(src))
                _drawSourceRects[src] = Rules.TentativeSquadNineSlice;
        }

        // Queued again every frame. The renderer runs it once, in ship space before the crew, and
        // it consumes the queues filled above.
        ship.Renderer.EnqueueOneTimePreCrewDrawCallback(DrawCrewUnderlays);
    }

    /// <summary>
    /// Runs just before the ship's crew are drawn, in the ship's space, so everything lies beneath
    /// the crew: the crew's paths, the lines from crew to their quarters, the quarters' frames and
    /// the crew circles in the player's colour. The queues are emptied for the next frame; the
    /// crew text is left for DrawOverlay, which comes later in the frame.
    /// </summary>
    void DrawCrewUnderlays()
    {
        var ship = Sim.PlayerInput.GetSingleSelectedShip();
        if (ship is not null)
        {
            foreach (var (crew, line) in _drawPathLines)
            {
                // Crew aboard follow their path on the ship; crew in space fly to their next
                // destination.
                switch (crew.Form)
                {
                    case Ships.Crew.ShipCrew shipCrew:
                        DrawPath(ship, shipCrew, line);
                        break;
                    case SpaceCrew spaceCrew:
                        DrawPath(ship, spaceCrew, line);
                        break;
                }
            }
            foreach (var (circle, source, line) in _drawSourceLines.Values)
                DrawLine(circle, source.Rect, line);
            foreach (var (part, nineSlice) in _drawSourceRects)
                DrawRect(ship, part.Rect, nineSlice, Color.White);
            var playerColor = Settings.GetCurrentPlayerColor();
            foreach (var (crew, circle) in _drawSelectionCircles)
                DrawCrewCircle(crew, circle, playerColor);
        }
        // Cleared even when no ship is selected, so entries from this frame don't carry over.
        _drawSourceLines.Clear();
        _drawSourceRects.Clear();
        _drawSelectionCircles.Clear();
        _drawPathLines.Clear();
    }

    /// <summary>
    /// Names the crew under the cursor beside it: one crew member by name and job, several by the
    /// job they share (nothing when their jobs differ). The queue is emptied for the next frame.
    /// </summary>
    public override void DrawOverlay()
    {
        string? text = null;
        if (_drawCrewText.Count == 1)
        {
            var c = _drawCrewText.First();
            text = c.Name.EscapeForXml();
            if (c.Job is { } job)
                text += "\n" + job.GetJobName(c).EscapeForXml();
        }
        else if (_drawCrewText.Count > 1)
        {
            // Crew without a job are skipped. For example, jobs X, X and none give "X", while X
            // and Y give null, so nothing is drawn.
            foreach (var c in _drawCrewText)
            {
                if (c.Job is not { } job)
                    continue;
                var jobName = job.GetJobName(c);
                if (text is null)
                    text = jobName;
                else if (text != jobName)
                {
                    text = null;
                    break;
                }
            }
            // Escaped only after the loop, because the job names are compared unescaped.
            text = text?.EscapeForXml();
        }
        _drawCrewText.Clear();

        if (text is not null)
            DrawTextUnderCursor(text);
        base.DrawOverlay();
    }

    public override void Input()
    {
        CullSelectedCrew();
        var ship = Sim.PlayerInput.GetSingleSelectedShip();
        if (ship is null) return;

        // Set first; the assignment checks below may replace it.
        Game.Cursor = Rules.SelectCrewCursor;

        HandleHotkeys(ship);

        if (!_canSelect)
            _canSelect = !Inputs.Game.Selection;

        // If the player is selecting
        if (_frSelectionRect.HasValue && Inputs.Game.Selection && !Inputs.Game.Selection.WasPressed)
        {
            // Update rectangle
            var rect = _frSelectionRect.Value;
            // Reached only on frames after the press. The press frame itself falls to the else
            // branch, which placed the zero-size rect at the press point.
            rect.Rotation = Sim.Camera.ViewController.FRRotation;
            var locEnd = Sim.Camera.ViewController.FRMouseLoc;
            var locBegin = rect.Location;
            // Rotating the cursor back by the rect's rotation puts it in the rect's unrotated
            // frame, so Right and Bottom follow the cursor along the rect's own axes. Dragging up
            // or left leaves them below the start, which is why GetCrewToSelect regularizes the
            // rect before testing it.
            var locDiff = locEnd.RotateAround(locBegin, -(float) rect.Rotation);
            rect.Right = locDiff.X;
            rect.Bottom = locDiff.Y;
            _frSelectionRect = rect;
        }
        else
        {
            // The release is resolved before the rect is replaced below.
            if (Inputs.Game.Selection.WasReleased && _frSelectionRect.HasValue)
                OnSelectionFinished(ship);

            // The fresh zero-size rect serves as the hover point for DrawUnderlay and as the
            // anchor of the next drag.
            if (!Game.Gui.Reacted && _canSelect)
                _frSelectionRect = new RotRect(Sim.Camera.ViewController.FRMouseLoc, Vector2.Zero, Sim.Camera.ViewController.FRRotation);
            else
                _frSelectionRect = null;
        }

        if (SelectedCrew.Count > 0)
        {
            var sourceUnderCursor = GetSourceUnderCursor(ship);
            if (sourceUnderCursor is not null)
            {
                // Only crew with a path to the quarters count. For example, with three crew
                // selected and one unable to reach, the cursor offers assignment and the command
                // sends just the two.
                var selectedCrewCount = SelectedCrew.Count(c => c.HasPathTo(sourceUnderCursor));
                if (selectedCrewCount > 0)
                {
                    Game.Cursor = Rules.AssignToSquadCursor;
                    if (Inputs.Game.Command.WasPressed)
                    {
                        var source = sourceUnderCursor;
                        var crews = new List<CrewSoul>(SelectedCrew.Where(c => c.HasPathTo(source)));
                        Game.NetManager.EnqueueInput(new MPSetCrewSourceInput(crews, source));
                        Audio.Play(Rules.AssignToSquadSound, AudioGroups.Interface);
                    }
                }
                else
                {
                    // None of the selected crew can reach these quarters.
                    Game.Cursor = WidgetRules.Instance.InvalidCursor;
                    if (Inputs.Game.Command.WasPressed)
                        Game.Gui.PlayErrorSound();
                }
            }
        }
    }

    public override void NoInput()
    {
        // Same culling and hotkeys as Input, without the cursor, rectangle or assignment handling.
        CullSelectedCrew();
        var ship = Sim.PlayerInput.GetSingleSelectedShip();
        if (ship is null) return;
        HandleHotkeys(ship);
    }

    public void CullSelectedCrew()
    {
        // Cull selected crew that no longer live on the ship, also if the player selected another ship
        var ship = Sim.PlayerInput.GetSingleSelectedShip();
        if (ship is not null)
        {
            SelectedCrew.RemoveWhere(c => c.HomeShip != ship);
        }
        else
        {
            SelectedCrew.Clear();
        }
    }

    /// <summary>
    /// async void: the dialog is awaited, and SelectedCrew is read for firing only after the answer
    /// comes.
    /// </summary>
    public async void PromptToDeleteSelectedCrew()
    {
        var ship = Sim.PlayerInput.GetSingleSelectedShip();
        if (ship is null)
            return;

        // Holding SuppressConfirmation skips the dialog.
        if (!Inputs.General.SuppressConfirmation)
        {
            var response = await TwoButtonDialog.Show(
                Strings.FormatText("CrewBox/RemoveSelectedConfirmFmt", SelectedCrew.Count),
                null,
                null);
            if (response == TwoButtonDialog.DialogResponse.Cancel) return;
        }

        // The pooled update is released at the end of the scope. Firing is requested by unique ID
        // through a Build update flagged ManualCrewUpdate.
        using var update = Ships.ShipUpdateInfo.Alloc(ship);
        update.CrewIDsToFire.AddRange(SelectedCrew.Select(c => c.UniqueID));
        Game.NetManager.EnqueueInput(new MPUpdateShipInput(update, UpdateShipFlags.Build | UpdateShipFlags.ManualCrewUpdate));
    }

    /// <summary>
    /// Keeps the hue, lifts brightness to at least 0.75 and caps saturation at 0.5. For example, H
    /// 240, S 1, V 0.3 becomes H 240, S 0.5, V 0.75, while a pale, bright colour passes unchanged.
    /// </summary>
    public static Color GetReadableTextColor(Color color)
    {
        color.ToHSV(out float hue, out float saturation, out float brightness);
        brightness = Mathx.Max(brightness, 0.75F);
        saturation = Mathx.Min(saturation, 0.5F);
        return Color.FromHSV(hue, saturation, brightness);
    }

    private void HandleHotkeys(Ships.Ship ship)
    {
        // SelectAll
        if (Inputs.Crew.SelectAll)
        {
            // The sound plays only when the set grew.
            int before = SelectedCrew.Count;
            // SelectAll is tested as held, not pressed, so the union repeats every frame while it
            // is held; repeating the union adds nothing new.
            SelectedCrew.UnionWith(ship.Crew.Assigned);
            if (SelectedCrew.Count > before)
                Audio.Play(Rules.CrewSelectSound, AudioGroups.Interface);
        }

        // FocusSelected
        if (Inputs.View.FocusSelected.WasPressed && SelectedCrew.Count > 0)
            Sim.Camera.ViewController.FocusOn(SelectedCrew, Inputs.Game.AppendSelection);

        // RemoveSelected
        if (SelectedCrew.Count > 0 && Inputs.Crew.RemoveSelected.WasPressed && Sim.Mode.AllowRemoveCrew(ship, false, out _))
            PromptToDeleteSelectedCrew();
    }

    /// <summary>
    /// Applies the finished rectangle. It replaces the selection, or adds to it under
    /// AppendSelection, raising CrewSelected for each crew newly added and playing one sound if any
    /// was added. A plain click on empty space empties the selection.
    /// </summary>
    private void OnSelectionFinished(Ships.Ship ship)
    {
        var didSelect = false;
        using var crewToSelect = Halfling.Pooling.TempHashSet<CrewSoul>.Alloc();
        // selectedHomeQuarters matters only for drawing and is ignored here.
        GetCrewToSelect(ship, crewToSelect, out var selectedHomeQuarters);

        if (Inputs.Game.SelectSameTypedParts.WasReleased)
        {
            // Widens the pick to every assigned crew sharing a role with any crew found; clicking
            // one crew selects all assigned crew of its role.
            using var roles = Halfling.Pooling.TempHashSet<Ships.Roles.Role>.Alloc(crewToSelect.Select(c => c.Role));
            crewToSelect.AddRange(ship.Crew.Assigned.Where(c => roles.Contains(c.Role)));
        }

        if (Inputs.Game.AppendSelection)
        {
            // When appending selection, if only one (already selected) crew is found, then remove it
            if (crewToSelect.Count == 1 && SelectedCrew.Contains(crewToSelect.First()))
            {
                SelectedCrew.Remove(crewToSelect.First());
            }
            else
            {
                foreach (var crew in crewToSelect)
                {
                    if (SelectedCrew.Add(crew))
                    {
                        didSelect = true;
                        CrewSelected?.Invoke(this, crew);
                    }
                }
            }
        }
        else
        {
            SelectedCrew.Clear();
            foreach (var crew in crewToSelect)
            {
                if (SelectedCrew.Add(crew))
                {
                    didSelect = true;
                    CrewSelected?.Invoke(this, crew);
                }
            }
        }

        if (didSelect)
            Audio.Play(Rules.CrewSelectSound, AudioGroups.Interface);
    }

    /// <summary>
    /// Fills crew with the crew touched by the rect: first crew on parts near it, then crew in
    /// space, in both cases only those whose home is this ship. A click (size under 0.01) takes
    /// only the first crew found on a part, and if nothing is hit it falls back to the clicked
    /// quarters' assigned crew and sets selectedHomeQuarters.
    /// </summary>
    private void GetCrewToSelect(Ships.Ship ship, HashSet<CrewSoul> crew, out bool selectedHomeQuarters)
    {
        selectedHomeQuarters = false;
        if (!_frSelectionRect.HasValue)
            return;

        var selectRegRect = _frSelectionRect.Value.Regularize();

        using var parts = Halfling.Pooling.TempList<Part>.Alloc();
        // Inflated by a crew diameter so that crew whose circle reaches into the rect from a part
        // just outside it are still tested.
        ship.Parts.FindIntersectsWithLocalShape(
            selectRegRect.Inflate(GameApp.Rules.Crew.Radius * 2, GameApp.Rules.Crew.Radius * 2), parts, null);
        foreach (var p in parts)
        {
            if (p.CrewPresent is null)
                continue;

            foreach (var c in p.CrewPresent)
            {
                if (c.Soul.HomeShip != ship)
                    continue;

                var loc = c.VisualLocation;
                var circle = new Circle(loc, c.Rules.Radius);
                if (selectRegRect.IntersectsWith(circle))
                {
                    crew.Add(c.Soul);
                    // If we have more than one space / click point (size not 0), then we continue, else return
                    if (selectRegRect.Size.Length < 0.01f)
                        return;
                }
            }
        }

        // Reached by drags, and by clicks that hit no crew on a part. The rect is moved to world
        // space because space crew are searched there.
        using var spaceCrew = Halfling.Pooling.TempList<SpaceCrew>.Alloc();
        Sim.Crew.FindSpaceCrewIntersectingWith(ship.TransformShapeToWorld(selectRegRect), spaceCrew);
        foreach (var c in spaceCrew)
        {
            if (c.Soul.HomeShip != ship)
                continue;

            crew.Add(c.Soul);
        }

        // If we didn't select any crew manually, we try select a room we were clicking on, in case we clicked on an empty quarters
        if (crew.Count == 0)
        {
            if (selectRegRect.Size.Length < 0.01F) // Only do this if single clicking the location
            {
                var part = ship.Parts.GetPartUnderShipPoint(selectRegRect.Location);
                if (part is not null)
                {
                    var source = CrewSource.GetOnPart(part);
                    if (source is not null)
                    {
                        crew.AddRange(source.AssignedCrew);
                        selectedHomeQuarters = true;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Draws the remaining path from the crew's current visual location, merging runs of points
    /// that lie within 0.01 of one straight line into single segments. Segments are drawn from the
    /// path's end backwards and length adds up their lengths, so the texture offset is measured
    /// from the destination and then scrolled by Clock.Time.
    /// </summary>
    private void DrawPath(Ships.Ship ship, Ships.Crew.ShipCrew c, CappedLine line)
    {
        if (!c.HasPath)
            return;

        using var points = Halfling.Pooling.TempList<Vector2>.Alloc();
        c.GetRemainingPath(points);
        points.Insert(0, c.VisualLocation);
        var lastPoint = points[^1];
        var length = 0F; // For texture coordinate, since Y goes down the line

        void _DrawPath(Segment seg)
        {
            length = length + seg.Length;
            // Line scale follows the square root of the camera scale; a 4x scale gives 2x.
            var lineGlobals = (float) Sqrt(Sim.Camera.UniformScale);
            // The points are in the crew's own ship's space and are moved into this ship's space.
            line.Draw(
                ship.TransformPointFrom(seg.Point1, c.Ship), ship.TransformPointFrom(seg.Point2, c.Ship), Color.White,
                lineGlobals, -length - (float) Clock.Time * Rules.CrewPathLineUSpeed * lineGlobals, true, true, true);
        }

        Vector2? lastPushed = null;
        // Example: for points A, B, C, D with B, C, D collinear, C starts a run from D, B extends
        // it, and A breaks it. So B to D is drawn as one segment, then A to B is drawn after the
        // loop.
        for (var i = points.Count - 2; i >= 0; i--)
        {
            var p = points[i];
            if (lastPushed is null || new Line(lastPoint, lastPushed.Value).DistanceTo(p) < 0.01F)
            {
                lastPushed = p;
                continue;
            }

            _DrawPath(new Segment(lastPushed.Value, lastPoint));
            lastPoint = lastPushed.Value;
            lastPushed = p;
        }

        // Draws the last run. With no remaining path the list holds only the crew's location,
        // lastPushed stays null and nothing is drawn.
        if (lastPushed is not null)
            _DrawPath(new Segment(lastPushed.Value, lastPoint));
    }

    /// <summary>
    /// Crew in space get one straight line from their world location to the next visual
    /// destination; its texture offset scrolls with time alone.
    /// </summary>
    private void DrawPath(Ships.Ship ship, SpaceCrew c, CappedLine line)
    {
        if (c.NextVisualDestination is not { } dst)
            return;

        var lineGlobals = (float) Sqrt(Sim.Camera.UniformScale);
        line.Draw(
            ship.TransformPointFromWorld(c.WorldLocation), ship.TransformPointFromWorld(dst), Color.White, lineGlobals,
            (float) -Clock.Time * Rules.CrewPathLineUSpeed * lineGlobals, true, true, true);
    }
}
