/*
 * Runs one circular capture point in the simulated scene. Each fixed update it collects the teams
 * of significant, command-capable ships inside the circle. It then raises or lowers capture
 * progress at the rule rates, switches ownership at 0 or 1, and records the times of those events.
 * For the local player's team it also plays a sound. Drawing reads the interpolated progress and
 * the recorded times to render a progress disc, an outline whose color fades between owners, and
 * an income label that fades with zoom. Only `_team`, `_isCaptured` and the current progress enter
 * the integrity hash, and `Reset` clears all three.
 */
using System;
using System.Collections.Generic;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Graphics;
using Garvetix.Ships;
using Garvetix.Simulation;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Graphics.Text;
using Halfling.Pooling;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Timing;
using Garvetix.Gui;
using Garvetix.Localization;

namespace Garvetix.Modes.Pvp.BuildBattle;

[ReflectiveSerialization(Explicit = true)]
internal partial class BuildBattleCapturePoint : SceneComponent
{
    public CapturePointRules Rules { get; }

    public BuildBattleModeRules ModeRules => GameApp.Rules.BuildBattleMode;

    /// <summary>
    /// Null whenever Sim is null, that is, when the root node is not a SimRoot.
    /// </summary>
    public GameRoot Game => Sim?.Game;

    public SimRoot Sim => RootNode as SimRoot;

    public BuildBattleGameModeManager GameMode => (BuildBattleGameModeManager) Game.Mode;

    public BuildBattleSimModeManager SimMode => (BuildBattleSimModeManager) Sim.Mode;

    public Vector2 Location { get; }

    public Circle Circle
    {
        get
        {
            var center = Location;
            return new Circle(ref center, Rules.Radius);
        }
    }

    /// <summary>
    /// Can name a team while `_isCaptured` is false, marking whose partial progress is building or
    /// decaying; `Team` hides that case as -1.
    /// </summary>
    [Serialize] private int _team;

    /// <summary>
    /// Team number, or <c>-1</c> if none.
    /// </summary>
    public int Team => _isCaptured ? _team : -1;

    /// <summary>
    /// For example, a point owned by team 0 with only team 1 inside gives 1 != 0, so it is
    /// contested. With both teams inside the value is -1, which is also != 0. With only team 0
    /// inside it is not contested.
    /// </summary>
    public bool IsContested =>
        _occupyingTeam.HasValue
            && (_team < 0 || _occupyingTeam != _team);

    public int Income { get; }

    /// <summary>
    /// Kept in 0..1 by the clamp at the end of FixedUpdate; drawing lerps between fixed ticks.
    /// </summary>
    [Serialize] private Interpolated<float> _captureProgress;

    [Serialize] private bool _isCaptured;

    /// <summary>
    /// Team number of occupying team, <c>-1</c> if contested while the owning
    /// team is present, <c>-2</c> if contested without it, or null if none.
    /// </summary>
    [Serialize] private int? _occupyingTeam;

    /// <summary>
    /// Render-only timestamps that start the ring and color transitions; they are neither
    /// serialized nor hashed.
    /// </summary>
    private Time _fullCaptureTime;
    private Time _teamChangeTime;

    /// <summary>
    /// Owner the outline fades from; set on loss, and set to -1 on recapture so the fade starts
    /// from the neutral color.
    /// </summary>
    private int _prevCapturedTeam = -1;

    /// <summary>
    /// Starts null so the first DrawText always builds the income text.
    /// </summary>
    private float? _clockScale;

    private readonly TextRenderer _tr;

    public BuildBattleCapturePoint(
        CapturePointRules rules,
        Vector2 location,
        int startingTeam,
        BuildBattleInit init,
        int nameIndex
    )
    {
        Rules = rules ?? throw new ArgumentNullException(nameof(rules));
        Location = location;
        // Truncated toward zero, e.g. 100 * 0.333 gives 33.
        Income = (int) (init.CapturePointIncome * rules.IncomeRate);
        FixedUpdateBucket = 19;
        RenderBucket = -1030;
        RenderLayer = 4;
        _team = startingTeam;
        // A starting team of 0 or more begins fully captured; -1 begins neutral with no progress.
        _isCaptured = startingTeam >= 0;
        _captureProgress.Set(_isCaptured ? 1 : 0);

        // Empty until DrawText fills it in on the first draw.
        _tr = new TextRenderer(
            "",
            IntRect.Zero
        );
        _tr.Font = WidgetRules.Instance.ShadowFont;
        _tr.HAlignment = HAlignment.Center;
        _tr.VAlignment = VAlignment.Top;
        _tr.XmlFormatting = true;
        _tr.Clip = false;
        _tr.UseOrthographicTransforms = false;
    }

    /// <summary>
    /// `_occupyingTeam` is left out because FixedUpdate recomputes it from the ships before using
    /// it.
    /// </summary>
    public void GetIntegrityHash(IntegrityHash iHash)
    {
        _team.GetIntegrityHash(iHash);
        _isCaptured.GetIntegrityHash(iHash);
        _captureProgress.Current.GetIntegrityHash(iHash);
    }

    /// <summary>
    /// Uses the same point drawing without the label, with the outline thickness scaled for the
    /// minimap.
    /// </summary>
    public void DrawForMinimap(float pixelScale) =>
        DrawPoint(Rules.MinimapThicknessScale * pixelScale);

    public void Reset()
    {
        _team = -1;
        _isCaptured = false;
        _captureProgress.Set(0);
    }

    protected override void FixedUpdate(FixedUpdater fixedUpdater, SceneRoot root)
    {
        // Recomputed from the ships on every tick, so the serialized value only reflects the last
        // tick.
        _occupyingTeam = GetOccupyingTeam();
        int thisTeam = Game.LocalPlayerState.Team;
        // Kept so that crossings of 1 can be detected after progress is changed.
        float oldProgress = _captureProgress;
        float progress = _captureProgress;

        if (_isCaptured)
        {
            // While captured, the owner alone refills progress. The following branch drains it
            // only when one other team is alone (0 or more) or several teams are inside without
            // the owner (-2). The values -1 (owner among others) and null (empty) leave progress
            // unchanged.
            if (_occupyingTeam == _team)
            {
                // Full friendly capture. Recover to full.
                progress += fixedUpdater.Interval / Rules.TimeToUncapture;
                // Marks the moment the disc reaches full, which starts the ring thinning in
                // DrawPoint.
                if (oldProgress < 1 && progress >= 1)
                {
                    _fullCaptureTime = App.Clock.Time;
                }
            }
            else if (_occupyingTeam is not null and not (< 0 and not -2))
            {
                // Capture loss in progress.
                progress -= fixedUpdater.Interval / Rules.TimeToUncapture;
                // For example, with an interval of 0.05 and TimeToUncapture of 5, each tick
                // removes 0.01, so a full point is lost after 100 ticks.
                if (progress <= 0)
                {
                    _isCaptured = false;
                    _prevCapturedTeam = _team;
                    _team = -1;
                    _teamChangeTime = App.Clock.Time;
                    if (_prevCapturedTeam == thisTeam)
                        App.Audio.Play(Rules.DeactivateSound, AudioGroups.Interface);
                }
                else
                {
                    // The first drop below full restarts the transition time, so DrawPoint refills
                    // the disc with (1 - t).
                    if (oldProgress >= 1)
                    {
                        _fullCaptureTime = App.Clock.Time;
                        if (_team == thisTeam)
                            App.Audio.Play(Rules.AlertSound, AudioGroups.Interface);
                    }
                }
            }
        }
        else
        {
            // Partial progress by one team: only that team alone advances it; any other occupant,
            // a contest or an empty circle wears it down.
            if (_team >= 0)
            {
                // We previously had at least some capture progress.
                // Someone else may retake this point.
                if (_team == _occupyingTeam)
                {
                    // Recapture in progress.
                    progress += fixedUpdater.Interval / Rules.TimeToCapture;
                    // Compares the unclamped value, so overshooting 1 still captures.
                    if (progress >= 1)
                    {
                        _isCaptured = true;
                        _prevCapturedTeam = -1;
                        _teamChangeTime = App.Clock.Time;
                        _fullCaptureTime = App.Clock.Time;
                        if (_team == thisTeam)
                            App.Audio.Play(Rules.ActivateSound, AudioGroups.Interface);
                    }
                }
                else
                {
                    // Whittle capture progress to zero.
                    progress -= fixedUpdater.Interval / Rules.TimeToCapture;
                    // Once `_team` is cleared, the base case below lets any single team start
                    // fresh on the next tick.
                    if (progress <= 0)
                        _team = -1;
                }
            }
            else
            {
                // The base case -- previously unoccupied.
                // Transition to a captured state by teams.
                if (_occupyingTeam >= 0)
                {
                    // Only a single team can start progress; -1, -2 and null all fail this lifted
                    // comparison.
                    progress += fixedUpdater.Interval / Rules.TimeToCapture;
                    _team = _occupyingTeam.Value;
                }
            }
        }

        // Clamped after the threshold checks above, which read the raw value.
        _captureProgress.Update(progress.Clamp01());
    }

    /// <returns>
    /// Team number of occupying team, <c>-1</c> if contested while the owning
    /// team is present, <c>-2</c> if contested without it, or null if none.
    /// </returns>
    private int? GetOccupyingTeam()
    {
        int? result = null;
        bool recoveringThisTeam = false;
        using (var list = TempList<Ship>.Alloc())
        {
            // Only ships with a team that are significant and able to take commands count as
            // occupants.
            Sim.Ships.DetFindIntersectingWith(
                Circle,
                list,
                false,
                false,
                s => s.Metadata.Team >= 0
                    && s.IsSignificant
                    && s.Commands.CanExecuteCommands
            );
            foreach (var s in (List<Ship>) list)
            {
                int shipTeam = s.Metadata.Team;
                // The first ship sets the team, and any ship of a different team turns the result
                // into -1. That -1 then sticks, because ship teams are never negative.
                if (result is {} occupyingTeam)
                {
                    if (occupyingTeam != shipTeam)
                        result = -1;
                }
                else
                    result = shipTeam;

                // Notes whether the current owner is among the ships, which matters only when
                // there is a contest.
                if (_isCaptured && _team == shipTeam)
                    recoveringThisTeam = true;
            }
        }

        // Splits a contest into -1 (owner present) and -2 (owner absent); a single team or null
        // passes through unchanged.
        return result is < 0 ? recoveringThisTeam ? -1 : -2 : result;
    }

    protected override void Draw(
        SceneViewport viewport,
        SceneCamera camera,
        SceneRoot root,
        RotRect viewRect
    )
    {
        // Scales the outline thickness by the camera's world scale.
        DrawPoint(camera.Node.WorldUniformScale);
        DrawText();
    }

    private void DrawPoint(float thicknessScale)
    {
        // Blends the previous and current tick progress using the fixed updater's fraction between
        // ticks.
        float fraction = _captureProgress.Lerp(Sim.FixedUpdater.TValue);

        // The progress disc grows with the capture; once full it thins into a ring over the
        // transition, and fills back while the point is being taken away.
        if (fraction > 0)
        {
            var pc = Rules.ProgressCircle;
            float radius = Rules.Radius * fraction;
            // Moves from 0 to 1 over the transition duration after `_fullCaptureTime`.
            float t = Mathx.InverseLerp((float)_fullCaptureTime, (float)(_fullCaptureTime + Rules.ProgressCircleTransitionDuration), (float)App.Clock.Time);
            // For example, with radius 50, full progress and t 0.25, the inner radius is 12.5 and
            // the thickness 37.5. A partial capture that never reached full has t at 1 here, so
            // the inner radius is 0 and a solid disc is drawn.
            pc.InnerRadius = radius * ((_captureProgress >= 1) ? t : (1 - t));
            float thickness = pc.Thickness;
            pc.Thickness = radius - pc.InnerRadius;
            pc.Draw(App.Graphics, Location, GameMode.GetTeamUIColor(_team));
            // The rules' renderer is shared, so its thickness goes back.
            pc.Thickness = thickness;
        }

        // The outline fades from the previous owner's color to the current one, with a pulse of
        // the transition tint midway.
        float t2 = Mathx.InverseLerp((float)_teamChangeTime, (float)(_teamChangeTime + Rules.ColorTransitionDuration), (float)App.Clock.Time);
        // `Team` is -1 while uncaptured, so partial progress shows only in the disc, not in the
        // outline.
        Color color = Color.Lerp(GameMode.GetTeamUIColor(_prevCapturedTeam), GameMode.GetTeamUIColor(Team), t2);
        color *= Color.Lerp(Color.White, Rules.TransitionColorMultiply, Mathx.Wave(t2, 1));

        var circle = Rules.Circle;
        float circleThickness = circle.Thickness;
        circle.InnerRadius = Rules.Radius;
        // Same shared-renderer pattern as above: the scaled thickness is undone after drawing.
        circle.Thickness *= thicknessScale;
        circle.Draw(App.Graphics, Location, color);
        circle.Thickness = circleThickness;
    }

    private void DrawText()
    {
        // The income text follows the sim speed, so it is rebuilt when the clock scale changes.
        float clockScale = Sim.ClockScale.Confirmed;
        if (_clockScale != clockScale)
        {
            _clockScale = clockScale;
            // Divides the interval by the sim speed, so an interval of 10 at a clock scale of 2 is
            // shown as 5.
            _tr.Text = Strings.FormatText("BuildBattleMode/IncomeFmt", Income, ModeRules.CapturePointIncomeInterval / (Time)clockScale);
        }

        // The text fades out as the camera zooms out through TextFadeZoomRange.
        float zoom = Sim.Camera.UniformScale;
        // At the range's Min the text is fully opaque, and at its Max it is gone and skipped.
        float alpha = 1 - Mathx.InverseLerp(Rules.TextFadeZoomRange.Min, Rules.TextFadeZoomRange.Max, zoom);
        if (alpha <= 0)
            return;
        _tr.Color = Color.White * alpha;

        // Drawn in screen space below the circle, at UI scale whatever the zoom.
        Vector2 textPos = Sim.Viewport.TransformScreenPointFromWorld(Location + new Vector2(0, Rules.Radius + Rules.TextYOffset * zoom));
        // The text sits below the circle, and the gap grows with zoom through TextYOffset.
        using (App.Graphics.PushTransform(Matrix.ProjectionOrthographic(App.Graphics) * Matrix.Translation(textPos)))
        {
            // Set on each draw so that changes to the global UI scale take effect.
            _tr.FontScale = Halfling.Gui.GuiRoot.GlobalUIScale;
            _tr.Draw();
        }
    }

    /// <summary>
    /// Covers the circle only, not the label drawn below it.
    /// </summary>
    protected override Rect? GetRenderBounds(
        SceneViewport viewport,
        SceneCamera camera,
        SceneRoot root,
        RotRect viewRect
    ) => Circle.BoundingRect;

    private int GetNameIndex()
    {
        // Returns this point's position in the mode's list and throws if the point is not in that
        // list.
        for (int i = 0; i < SimMode.CapturePoints.Count; i++)
        {
            if (SimMode.CapturePoints[i] == this)
            {
                return i;
            }
        }

        throw new Exception("Internal error.");
    }
}
