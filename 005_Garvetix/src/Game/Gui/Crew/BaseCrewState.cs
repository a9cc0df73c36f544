/*
 * Shared base for crew selection states. It finds the crew source on the part under the mouse,
 * draws crew circles, linking lines and nine-slice frames, and gets mirrored parts. Line widths
 * and nine-slice scales are the square root of the camera's uniform scale. Line dash offsets move
 * with the app clock times a speed. A small struct keeps a crew member's name and appearance seed.
 */
using Garvetix.Crew;
using Garvetix.Game.SelectionStates;
using Garvetix.Ships;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Crew;
using Garvetix.Simulation;
using Garvetix.Simulation.Overlays;
using Halfling;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Graphics;
using Halfling.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
namespace Garvetix.Game.Gui.Crew {
  internal abstract class BaseCrewState : BaseSelectionState {
    public CrewGuiRules Rules {
      get {
        return global::Garvetix.GameApp.Rules.Game.GameGui.Crew;
      }
    }
    protected BaseCrewState(GameRoot game)
    : base(game) {
    }
    /// <summary>
    /// The base version only rejects a null list and adds no buttons of its own.
    /// </summary>
    public virtual void GetContextButtons(List<Widget> btns) {
      if (btns == null) {
        throw new ArgumentNullException("btns");
      }
    }
    protected Garvetix.Ships.Parts.Crew.CrewSource GetSourceUnderCursor(Ship ship) {
      // Hit-tests the world mouse location against each part's Normal rect. With no part there the
      // method returns null.
      Part part = ship.Parts.GetPartUnderWorldPoint(Sim.WorldMouseLoc, Garvetix.Ships.Parts.PartRectType.Normal);
      if (part != null) {
        return global::Garvetix.Ships.Parts.Crew.CrewSource.GetOnPart(part);
      }
      return null;
    }
    protected void DrawCrewCircle(Garvetix.Crew.CrewSoul c, CircleRenderer cr, Halfling.Graphics.Color color) {
      global::Garvetix.Simulation.Overlays.CircleRendererCache.Draw(cr, c.Form.GetVisualLocationOnShip(c.HomeShip), c.Rules.Radius, Sim.Camera.UniformScale, new Halfling.Graphics.Color?(color), new Halfling.Geometry.Arc?());
    }
    protected void DrawLine(Circle crewCircle, Rect rect, CappedLine line, float speed = 0f) {
      Vector2 start, end;
      float scale;
      Vector2 rectCenter = rect.Center;
      // Runs from the rect's center toward the circle's center, so the rect crossing gives the
      // start point on the rect's edge facing the crew.
      Segment segment = new Segment(ref rectCenter, ref crewCircle.Center);
      start = rect.FindIntersection(ref segment).Value.Point2;
      rectCenter = rect.Center;
      // The end is the circle point nearest the rect's center, so the line stops at the circle's
      // rim.
      end = crewCircle.ClampPoint(ref rectCenter);
      // When the shapes overlap, an edge point falls inside the other shape and no line is drawn.
      if (crewCircle.Contains(ref start) || rect.Contains(ref end)) {
        return;
      }
      // Square-root scaling makes lines grow slower than zoom: at a uniform scale of 4 the width
      // factor is 2.
      scale = global::Halfling.Mathx.Sqrt(Sim.Camera.UniformScale);
      // The dash offset is clock time × speed × scale, so the default speed of 0 leaves the
      // pattern still.
      line.Draw(start, end, global::Halfling.Graphics.Color.White, scale, (float)global::Halfling.App.Clock.Time * speed * scale, true, true, true);
    }
    protected void DrawLine(Rect rect1, Rect rect2, CappedLine line, float speed = 0f) {
      Vector2 start, end;
      float scale;
      Vector2 from = rect2.Center;
      Vector2 to = rect1.Center;
      // Each rect's edge point comes from a segment between the two centers, so the line spans
      // only the gap between the rects.
      Segment segment = new Segment(ref from, ref to);
      start = rect2.FindIntersection(ref segment).Value.Point2;
      from = rect1.Center;
      to = rect2.Center;
      segment = new Segment(ref from, ref to);
      end = rect1.FindIntersection(ref segment).Value.Point2;
      if (rect1.Contains(ref start) || rect2.Contains(ref end)) {
        return;
      }
      scale = global::Halfling.Mathx.Sqrt(Sim.Camera.UniformScale);
      line.Draw(start, end, global::Halfling.Graphics.Color.White, scale, (float)global::Halfling.App.Clock.Time * speed * scale, true, true, true);
    }
    protected void DrawLine(Vector2 p1, Vector2 p2, CappedLine line, float speed = 0f, bool drawLine = true, bool drawBeginCap = true, bool drawEndCap = true) {
      float scale = global::Halfling.Mathx.Sqrt(Sim.Camera.UniformScale);
      line.Draw(p1, p2, global::Halfling.Graphics.Color.White, scale, (float)global::Halfling.App.Clock.Time * speed * scale, drawLine, drawBeginCap, drawEndCap);
    }
    protected void DrawRect(Ship ship, Rect rect, NineSlice nineSlice, Halfling.Graphics.Color color) {
      nineSlice.Draw(rect, Direction.Zero, color, global::Halfling.Mathx.Sqrt(Sim.Camera.UniformScale));
    }
    protected static IEnumerable<Part> GetMirroredParts(Part part, bool allowDuplicates = false) {
      // Gives an empty sequence for a part with no ship; otherwise it asks for the part's mirrors
      // under the Build mirror class.
      return part.Ship?.Parts.GetMirroredParts(part, MirrorClass.Build, allowDuplicates) ?? Enumerable.Empty<Part>();
    }
  }
  /// <summary>
  /// Keeps only a crew member's name and appearance seed, with no reference to the CrewSoul itself.
  /// </summary>
  internal readonly struct CopiedCrew {
    public readonly string Name;
    public readonly uint AppearanceSeed;
    public CopiedCrew(CrewSoul c) {
      if (c == null) {
        throw new ArgumentNullException("c");
      }
      Name = c.Name;
      AppearanceSeed = c.AppearanceSeed;
    }
  }
}
