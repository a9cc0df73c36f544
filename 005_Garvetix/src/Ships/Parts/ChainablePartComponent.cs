using System;
using Garvetix.Data;
using Halfling.Geometry;

namespace Garvetix.Ships.Parts {
  abstract partial class ChainablePartComponent : PartComponent {
    public new ChainablePartComponentRules Rules { get; }

    public event EventHandler<EventArgs> LocationChanged;
    public event EventHandler<EventArgs> RotationChanged;

    public ChainablePartComponent ChainedComponent { get; private set; }

    /// <summary>
    /// Cached until InvalidateLocation clears it, so the chain is only walked when something has
    /// changed.
    /// </summary>
    public sealed override Vector2 Location {
      get {
        if (!_loc.HasValue) {
          _loc = GetLocation();
        }
        return _loc.Value;
      }
    }

    public sealed override Direction Rotation {
      get {
        if (!_rot.HasValue) {
          _rot = GetRotation();
        }
        return _rot.Value;
      }
    }

    /// <summary>
    /// Null means stale. Each is recomputed on the next read of Location or Rotation.
    /// </summary>
    private Vector2? _loc;
    private Direction? _rot;

    protected ChainablePartComponent(ChainablePartComponentRules rules) : base(rules) {
      Rules = rules;
    }

    /// <summary>
    /// Sealed so that subclasses cannot skip the chaining setup. Subclasses should extend
    /// OnAddedToPart2 instead.
    /// </summary>
    protected sealed override void OnAddedToPart(Part part) {
      if (Rules.ChainedTo.HasValue) {
        ChainedComponent = part.GetComponent<ChainablePartComponent>(Rules.ChainedTo.Value);
        // We subscribe before invalidating. Any value cached before chaining was computed without
        // the parent, so it must be dropped.
        ChainedComponent.LocationChanged += OnAttachedLocationChanged;
        ChainedComponent.RotationChanged += OnAttachedRotationChanged;
        InvalidateLocation();
        InvalidateRotation();
      }
      OnAddedToPart2(part);
    }

    protected virtual void OnAddedToPart2(Part part) { }

    /// <summary>
    /// Unsubscribes from the same component that OnAddedToPart subscribed to. This stops a removed
    /// child from staying alive through the parent's events.
    /// </summary>
    protected sealed override void OnRemovedFromPart(Part part) {
      if (Rules.ChainedTo.HasValue) {
        ChainedComponent.LocationChanged -= OnAttachedLocationChanged;
        ChainedComponent.RotationChanged -= OnAttachedRotationChanged;
        ChainedComponent = null;
      }
      OnRemovedFromPart2(part);
    }

    protected virtual void OnRemovedFromPart2(Part part) { }

    /// <summary>
    /// The cache is cleared before the events are raised. Handlers that read Location therefore get
    /// a fresh value, and each chained child invalidates its own children in turn.
    /// </summary>
    protected void InvalidateLocation() {
      _loc = null;
      OnLocationChanged();
      LocationChanged?.Invoke(this, EventArgs.Empty);
    }

    protected void InvalidateRotation() {
      _rot = null;
      OnRotationChanged();
      RotationChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// A chained component adds its own rules rotation to whatever rotation its parent exposes for
    /// it. An unchained component is transformed by the part itself.
    /// </summary>
    protected virtual Direction GetRotation() {
      if (ChainedComponent != null) {
        return ChainedComponent.GetParentRotationForChild(this) + (float) (Angle) GetRulesRotation();
      }
      return Part.TransformRotationFromRules(GetRulesRotation());
    }

    /// <summary>
    /// A chained component sits at its rules location turned with its parent, from the place its
    /// parent gives it. An unchained component is placed by the part itself.
    /// </summary>
    protected virtual Vector2 GetLocation() {
      if (ChainedComponent != null) {
        return ChainedComponent.GetParentLocationForChild(this)
          + GetRulesLocation().RotateAroundOrigin((float) ChainedComponent.GetParentRotationForChild(this));
      }
      return Part.TransformPointFromRules(GetRulesLocation());
    }

    /// <summary>
    /// Where the component sits and how it is turned in its part's (or parent's) frame: as its
    /// rules say, unless a subclass moves it.
    /// </summary>
    protected virtual Vector2 GetRulesLocation() => Rules.Location;
    protected virtual Direction GetRulesRotation() => Rules.Rotation;

    public override Vector2 RulesLocation => GetRulesLocation();
    public override Direction RulesRotation => GetRulesRotation();

    protected virtual void OnAttachedLocationChanged(object sender, EventArgs e) => InvalidateLocation();

    /// <summary>
    /// Turning the parent turns this component and moves it around the parent.
    /// </summary>
    protected virtual void OnAttachedRotationChanged(object sender, EventArgs e) {
      InvalidateRotation();
      InvalidateLocation();
    }

    /// <summary>
    /// Location and Rotation are in ship space already.
    /// </summary>
    public Vector2 ShipLocation => Location;
    public Direction ShipAngle => Rotation;

    protected virtual void OnLocationChanged() { }
    protected virtual void OnRotationChanged() { }

    /// <summary>
    /// Parents can override these to give a child a different frame than their own Location and
    /// Rotation.
    /// </summary>
    protected virtual Vector2 GetParentLocationForChild(ChainablePartComponent child) => Location;
    protected virtual Direction GetParentRotationForChild(ChainablePartComponent child) => Rotation;
  }
}
