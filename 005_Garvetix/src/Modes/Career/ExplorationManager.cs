/*
 * Tracks which parts of a square sector grid centred on the world origin the player's side has
 * explored, and records a breadcrumb trail of past positions for each of the local player's
 * significant ships. The constructor sizes the grid from the rules' unexplored radius and sector
 * size. For a new game it marks every sector outside that radius as already explored. Each fixed
 * update marks sectors touched by team 0's radar circles as explored and fades their texels out.
 * It also prunes trails of ships whose IDs have been freed and appends points to moving ships'
 * trails. Drawing renders the whole grid as one textured quad and then the selected ships' trails.
 * After loading, the texture is rebuilt from the read flags.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using Garvetix.Game;
using Garvetix.Game.Gui;
using Garvetix.Game.Multiplayer;
using Garvetix.Graphics;
using Garvetix.Localization;
using Garvetix.Ships;
using Garvetix.Simulation;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Graphics.Text;
using Halfling.Gui;
using Halfling.Gui.Components.Text;
using Halfling.Performance;
using Halfling.Pooling;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;

namespace Garvetix.Modes.Career;

[ReflectiveSerialization(Explicit = true)]
partial class ExplorationManager : CareerSimComponent, IGenericContentDeserializable
{
  /// <summary>
  /// Tooltip for unexplored space, anchored at the world mouse location and reported as always
  /// valid.
  /// </summary>
  class ToolTipSource(SimRoot sim) : IGameObjectToolTip
  {
    readonly SimRoot _sim = sim;

    #region IGameObjectToolTip Members
    public ITextProvider ToolTipText => Strings.KeyString("CareerMode/UnexploredSpace");

    public RotRect WorldRect => new(_sim.WorldMouseLoc);

    public bool IsValid => true;
    #endregion
  }

  partial class BreadcrumbTrail : IGenericSerializable, IDisposable
  {
    /// <summary>
    /// Points in order from oldest at index 0 to newest, kept to at most Rules.BreadcrumbPoints
    /// entries by AddPoint.
    /// </summary>
    readonly List<Vector2> _trail;

    public static ExplorationRules Rules => GameApp.Rules.CareerMode.Exploration;

    /// <summary>
    /// One segment fewer than the maximum point count, since each segment joins two consecutive
    /// points.
    /// </summary>
    readonly GraphicsArray<Seg> _segs = App.Graphics.CreateGraphicsArray<Seg>(Rules.BreadcrumbPoints - 1, PerformanceMode.Burst);

    public BreadcrumbTrail()
    {
      _trail = new(Rules.BreadcrumbPoints);
    }

    [GenericConstructor]
    public BreadcrumbTrail(GenericSerialReader reader)
    {
      // Only the point list is serialized, so the segments are rebuilt right after reading.
      _trail = reader.Read<List<Vector2>>();
      RebuildSegs();
    }

    public void Dispose()
    {
      _segs.Dispose();
    }

    public void AddPoint(Vector2 point)
    {
      // Drops oldest points until one slot is free, so the count after adding never exceeds the
      // cap; a loop rather than one removal also trims a read list that holds more.
      while (_trail.Count >= Rules.BreadcrumbPoints)
        _trail.RemoveAt(0);
      _trail.Add(point);
      // Every segment is rebuilt, because removing the front point shifts all indices and
      // therefore all colors.
      RebuildSegs();
    }

    public void Draw()
    {
      // n points give n−1 segments, so a trail with zero or one point draws nothing.
      int count = _trail.Count - 1;
      if (count > 0)
        App.Graphics.Draw(_segs, 0, count);
    }

    #region IGenericSerializable Members
    public void WriteTo(GenericSerialWriter writer, ProgressTracker progressTracker, System.Reflection.MemberInfo member)
    {
      writer.Write(_trail);
    }

    public int Count => _trail.Count;

    public Vector2 this[int i] => _trail[i];
    #endregion

    /// <summary>
    /// Remakes the drawn segments from the points: each joins a point to the next, colored from
    /// the rules' begin color at the oldest point to the end color at the newest.
    /// </summary>
    void RebuildSegs()
    {
      // Capped at the array size so a trail with more points than segment slots cannot index past
      // it.
      int count = Math.Min(_trail.Count - 1, _segs.Size);
      for (int i = 0; i < count; i++)
      {
        // The color fraction runs from 0 at the oldest point to 1 at the newest; with 5 points,
        // segment 1 goes from 1/4 to 2/4 of the way between the rules' colors.
        Color color1 = Color.Lerp(Rules.BreadcrumbTrailBeginColor, Rules.BreadcrumbTrailEndColor, (float)i / Math.Max(_trail.Count - 1, 1));
        Color color2 = Color.Lerp(Rules.BreadcrumbTrailBeginColor, Rules.BreadcrumbTrailEndColor, (float)(i + 1) / Math.Max(_trail.Count - 1, 1));
        _segs[i] = new Seg(
          new Vert(new Vector3(_trail[i], 0), color1, Vector2.Zero),
          new Vert(new Vector3(_trail[i + 1], 0), color2, Vector2.Zero));
      }
    }
  }

  /// <summary>
  /// Side length of one square sector in world units.
  /// </summary>
  readonly float _sectorSize;
  /// <summary>
  /// The grid covers sector indices _minSector.._maxSector on both axes; a sector's array and texel
  /// index is its sector index minus _minSector.
  /// </summary>
  readonly int _minSector;
  readonly int _maxSector;

  /// <summary>
  /// True where a sector is explored; this is the only grid state that is saved.
  /// </summary>
  [Serialize]
  Fast2DArray<bool> _exploredSectors;
  /// <summary>
  /// One texel per sector: alpha 255 while unexplored, 0 once explored.
  /// </summary>
  readonly Texture _unexploredTex;

  /// <summary>
  /// Keyed by ship unique ID; a trail whose ID becomes free is disposed in UpdateBreadcrumbTrails.
  /// </summary>
  [Serialize(Optional = true, ReadContentOnly = true)]
  readonly Dictionary<ObjectID, BreadcrumbTrail> _breadcrumbTrails;

  ToolTipSource _toolTip1;
  ToolTipSource _toolTip2;
  IntVector2 _toolTipMouseLoc;

  public ExplorationManager(SimRoot sim)
    : base(sim)
  {
    _breadcrumbTrails = [];

    FixedUpdateBucket = 21;
    RenderBucket = -1010;
    InputBucket = 3;

    float unexploredRadius = Rules.Exploration.UnexploredRadius;
    _sectorSize = Rules.Exploration.SectorSize;
    // Example: radius 1000 and sector size 300 give floor(-3.33) = -4 and floor(3.33) = 3, so the
    // grid is 8×8 sectors spanning -1200..1200.
    _minSector = (int)Mathx.Floor(-unexploredRadius / _sectorSize);
    _maxSector = (int)Mathx.Floor(unexploredRadius / _sectorSize);
    int size = _maxSector - _minSector + 1;
    _exploredSectors = new(size, size);

    _unexploredTex = App.Graphics.Textures.Create(new IntVector2(size, size), sampleMode: TextureSampleMode.Linear, performanceMode: PerformanceMode.Dynamic);

    // Only a fresh game fills the grid here; during deserialization the flags and texture come
    // from ReadContentFrom instead.
    if (SerialState.CurrentOperation is null)
    {
      Circle radarCircle = new(Vector2.Zero, unexploredRadius);
      for (int x = _minSector; x <= _maxSector; x++)
      {
        int textureX = x - _minSector;
        for (int y = _minSector; y <= _maxSector; y++)
        {
          int textureY = y - _minSector;
          Rect sectorRect = new(x * _sectorSize, y * _sectorSize, _sectorSize, _sectorSize);
          // A sector the radar circle does not touch starts explored, so only sectors within the
          // unexplored radius begin hidden.
          bool containsCircle = !radarCircle.IntersectsWith(sectorRect);
          _exploredSectors[textureX, textureY] = containsCircle;
          byte alpha = containsCircle ? (byte)0 : byte.MaxValue;
          _unexploredTex[textureX, textureY, 0] = new(255, 255, 255, alpha);
        }
      }
    }

    _toolTip1 = new(sim);
    _toolTip2 = new(sim);
  }

  #region Disposable Members
  public void Dispose()
  {
    _unexploredTex.Dispose();
    foreach (BreadcrumbTrail trail in _breadcrumbTrails.Values)
      trail.Dispose();
  }
  #endregion

  #region IIntegrityHashable Members
  /// <summary>
  /// Only the explored flags feed the integrity hash, visited column by column.
  /// </summary>
  public void GetIntegrityHash(IntegrityHash iHash)
  {
    int width = _exploredSectors.Width;
    int height = _exploredSectors.Height;
    for (int x = 0; x < width; x++)
      for (int y = 0; y < height; y++)
        _exploredSectors[x, y].GetIntegrityHash(iHash);
  }
  #endregion

  public bool IsExplored(Vector2 worldPoint)
  {
    if (GameMode.DisableExploration.Confirmed)
      return true;

    int x = (int)Mathx.Floor(worldPoint.X / _sectorSize);
    // A point outside the grid counts as explored.
    if (x < _minSector || x > _maxSector)
      return true;
    int y = (int)Mathx.Floor(worldPoint.Y / _sectorSize);
    if (y < _minSector || y > _maxSector)
      return true;

    int textureX = x - _minSector;
    int textureY = y - _minSector;
    return _exploredSectors[textureX, textureY];
  }

  /// <summary>
  /// Whether any part of <paramref name="circle"/> is explored: it touches an explored sector, or
  /// reaches outside the grid.
  /// </summary>
  public bool IsExplored(Circle circle)
  {
    if (GameMode.DisableExploration.Confirmed)
      return true;

    // Scans the sectors under the circle's bounding box, skipping those the circle does not
    // actually touch.
    int x0 = (int)Mathx.Floor((circle.Center.X - circle.Radius) / _sectorSize);
    int x1 = (int)Mathx.Floor((circle.Center.X + circle.Radius) / _sectorSize);
    int y0 = (int)Mathx.Floor((circle.Center.Y - circle.Radius) / _sectorSize);
    int y1 = (int)Mathx.Floor((circle.Center.Y + circle.Radius) / _sectorSize);
    for (int x = x0; x <= x1; x++)
    {
      for (int y = y0; y <= y1; y++)
      {
        var sectorRect = new Rect(x * _sectorSize, y * _sectorSize, _sectorSize, _sectorSize);
        if (!circle.IntersectsWith(in sectorRect))
          continue;
        // A touched sector outside the grid also counts as explored, so false means every sector
        // the circle touches is inside the grid and unexplored.
        if (x < _minSector || x > _maxSector || y < _minSector || y > _maxSector
          || _exploredSectors[x - _minSector, y - _minSector])
          return true;
      }
    }
    return false;
  }

  #region  IGenericContentDeserializable Members
  void IGenericContentDeserializable.ReadContentFrom(GenericSerialReader reader, ProgressTracker progressTracker, System.Reflection.MemberInfo member)
  {
    // ReflectiveRead fills only serialized fields; the sector bounds still come from the
    // constructor's current rules.
    reader.ReflectiveRead(this);
    int size = _maxSector - _minSector + 1;
    // A saved grid whose size no longer matches the rules is replaced rather than indexed with the
    // wrong dimensions.
    if (_exploredSectors.Width != size || _exploredSectors.Height != size)
      _exploredSectors = new(size, size);
    for (int x = 0; x < _exploredSectors.Width; x++)
      for (int y = 0; y < _exploredSectors.Height; y++)
      {
        // Texels are set directly from the flags, without the fade used during play.
        byte alpha = _exploredSectors[x, y] ? (byte)0 : byte.MaxValue;
        _unexploredTex[x, y, 0] = new(255, 255, 255, alpha);
      }
  }
  #endregion

  /// <summary>
  /// Whether any sector within <paramref name="viewRect"/> is still unexplored.
  /// </summary>
  bool IsUnexplored(RotRect viewRect)
  {
    Rect rect = viewRect.BoundingRect;
    // Bounds are clamped to the grid, so a view entirely outside it is tested against the nearest
    // edge sectors.
    int minX = Mathx.Clamp((int)Mathx.Floor(rect.Left / _sectorSize), _minSector, _maxSector);
    int maxX = Mathx.Clamp((int)Mathx.Floor(rect.Right / _sectorSize), _minSector, _maxSector);
    int minY = Mathx.Clamp((int)Mathx.Floor(rect.Top / _sectorSize), _minSector, _maxSector);
    int maxY = Mathx.Clamp((int)Mathx.Floor(rect.Bottom / _sectorSize), _minSector, _maxSector);
    for (int x = minX; x <= maxX; x++)
      for (int y = minY; y <= maxY; y++)
        if (!_exploredSectors[x - _minSector, y - _minSector])
          return true;
    return false;
  }

  /// <summary>
  /// The texture of unexplored space (one texel per sector, opaque where unexplored) and the
  /// transform from world coordinates to its UV coordinates.
  /// </summary>
  public void GetUnexploredTexture(out Texture tex, out Matrix worldToUVTransform)
  {
    tex = _unexploredTex;
    float x = _minSector * _sectorSize;
    float y = _minSector * _sectorSize;
    // Scales by the inverse of the grid's world extent and translates by the negative grid origin,
    // relating world positions to the texture's 0..1 space.
    worldToUVTransform = Matrix.Scaling(1f / (_exploredSectors.Width * _sectorSize), 1f / (_exploredSectors.Height * _sectorSize))
      * Matrix.Translation(-x, -y);
  }

  /// <summary>
  /// Minimap drawing reuses the main draw path with the caller's tint.
  /// </summary>
  public void DrawOnMinimap(Color colorScale, RotRect viewRect)
  {
    Draw(colorScale, viewRect);
  }

  #region Overrides
  protected override void FixedUpdate(FixedUpdater fixedUpdater, SceneRoot root)
  {
    UpdateExploredSectors();
    UpdateBreadcrumbTrails();
  }

  void UpdateExploredSectors()
  {
    // Only sectors overlapping a radar circle's bounding box, clamped to the grid, are tested.
    foreach (SightCircle radarCircle in Sim.Ships.GetRadarCirclesForTeam(0, true))
    {
      Rect rect = radarCircle.Circle.BoundingRect;
      int minX = Mathx.Clamp((int)Mathx.Floor(rect.Left / _sectorSize), _minSector, _maxSector);
      int maxX = Mathx.Clamp((int)Mathx.Floor(rect.Right / _sectorSize), _minSector, _maxSector);
      int minY = Mathx.Clamp((int)Mathx.Floor(rect.Top / _sectorSize), _minSector, _maxSector);
      int maxY = Mathx.Clamp((int)Mathx.Floor(rect.Bottom / _sectorSize), _minSector, _maxSector);

      for (int x = minX; x <= maxX; x++)
      {
        int textureX = x - _minSector;
        for (int y = minY; y <= maxY; y++)
        {
          int textureY = y - _minSector;
          // Only unexplored sectors are tested, so each sector is marked and starts its fade at
          // most once.
          if (!_exploredSectors[textureX, textureY])
          {
            Rect sectorRect = new(x * _sectorSize, y * _sectorSize, _sectorSize, _sectorSize);
            if (radarCircle.Circle.IntersectsWith(sectorRect))
            {
              _exploredSectors[textureX, textureY] = true;
              IntColor color = _unexploredTex[textureX, textureY, 0];
              color.A = 0;
              // Fades the texel's alpha to 0 over half a time unit instead of hiding it at once.
              SetUnexploredTexColor(textureX, textureY, color, 0.5f);
            }
          }
        }
      }
    }
  }

  void UpdateBreadcrumbTrails()
  {
    TempList<ObjectID> idsToRemove = null;
    // Removals are collected first because a dictionary cannot be changed while it is being
    // enumerated.
    foreach ((ObjectID trailID, BreadcrumbTrail trail) in _breadcrumbTrails)
    {
      if (Sim.IsObjectIDAvailable(trailID))
      {
        trail.Dispose();
        // The temporary list is allocated only when at least one trail must go.
        idsToRemove ??= TempList<ObjectID>.Alloc();
        idsToRemove.Add(trailID);
      }
    }

    if (idsToRemove is not null)
    {
      foreach (ObjectID id in idsToRemove)
        _breadcrumbTrails.Remove(id);
      idsToRemove.Dispose();
    }

    foreach (Ship ship in Sim.Ships.LocalPlayerSignificantShips)
    {
      // A ship seen for the first time gets an empty trail, whose first point is always added.
      if (!_breadcrumbTrails.TryGetValue(ship.UniqueID, out BreadcrumbTrail trail))
        _breadcrumbTrails.Add(ship.UniqueID, trail = new());

      Vector2 newPoint = ship.DetWorldCenter;
      if (trail.Count > 0)
      {
        Vector2 lastPoint = trail[trail.Count - 1];
        // A new point is added only once the ship is farther than BreadcrumbPointDistance from the
        // last one; comparing squared distances avoids a square root.
        if (newPoint.DistanceSquaredTo(lastPoint) <= Rules.Exploration.BreadcrumbPointDistance.Squared())
          continue;
      }
      trail.AddPoint(newPoint);
    }
  }

  /// <summary>
  /// Runs as a fire-and-forget fade, stepping once per draw; it starts from the texel's current
  /// color and ends on exactly endColor.
  /// </summary>
  async void SetUnexploredTexColor(int i, int j, IntColor endColor, Time lerpDuration)
  {
    IntColor startColor = _unexploredTex[i, j, 0];
    Time startTime = App.Clock.Time;
    Time endTime = startTime + lerpDuration;
    while (App.Clock.Time < endTime)
    {
      // Example: halfway through the duration t is 0.5, so an alpha going from 255 to 0 is about
      // 127.
      float t = Mathx.InverseLerp(startTime, endTime, App.Clock.Time);
      _unexploredTex[i, j, 0] = IntColor.Lerp(startColor, endColor, t);
      await Sim.UntilDraw();
    }
    _unexploredTex[i, j, 0] = endColor;
  }

  protected override void Draw(SceneViewport viewport, SceneCamera camera, SceneRoot root, RotRect viewRect)
  {
    Draw(Color.White, viewRect);
  }

  void Draw(Color colorScale, RotRect viewRect)
  {
    DrawUnexplored(colorScale, viewRect);
    DrawBreadcrumbs(colorScale);
  }

  void DrawUnexplored(Color colorScale, RotRect viewRect)
  {
    // The full-grid quad is skipped when the view holds no unexplored sector.
    if (!GameMode.DisableExploration.Confirmed && IsUnexplored(viewRect))
    {
      App.Graphics.SetToMaterial(Rules.Exploration.UnexploredMaterial);
      App.Graphics.Texture = _unexploredTex;

      float x = _minSector * _sectorSize;
      float y = _minSector * _sectorSize;
      float width = _exploredSectors.Width * _sectorSize;
      float height = _exploredSectors.Height * _sectorSize;
      // The quad covers the whole grid's world rectangle, so each texel lands on its sector.
      Rect quadRect = new(x, y, width, height);
      Quad quad = new(quadRect, colorScale);
      App.Graphics.Draw(ref quad);
    }
  }

  void DrawBreadcrumbs(Color colorScale)
  {
    // Trails are drawn only when the player has enabled them in settings.
    if (!Settings.ShowBreadcrumbTrails)
      return;

    App.Graphics.SetToMaterial(null);
    App.Graphics.Color = colorScale;

    foreach (Ship ship in Sim.Ships.LocalPlayerSignificantShips)
    {
      // Only selected ships show their trails, although trails are recorded for all significant
      // ships.
      if (ship.IsSelected && _breadcrumbTrails.TryGetValue(ship.UniqueID, out BreadcrumbTrail trail))
        trail.Draw();
    }
  }

  #endregion
}
