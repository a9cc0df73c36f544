/*
 * Spawns a short-lived physics body for a dead crewman. It is a sprite tinted with the crew
 * uniform color on a damped circle body, which flies off with the inherited velocity plus a random
 * kick and spin. Activation stamps the clock time, and each draw measures the node's age against
 * that stamp. The sprite's alpha fades between the two rule times, and the node then removes
 * itself from its parent.
 */
using System;
using Garvetix.Ships.Crew;
using Halfling;
using Halfling.Diagnostics.Profiling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Graphics.Debug;
using Halfling.ObjectText;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Serialization.ObjectText;
using Halfling.Timing;
using FarseerPhysics.Dynamics;
using FarseerPhysics.Factories;
using Node = Halfling.Scene.Dim2.Node;

namespace Garvetix.Doodads {
  /// <summary>
  /// Tuning values read from object text. Each spawn draws one value from each Min/Max pair, and
  /// both fade times are measured from activation.
  /// </summary>
  [SerializeContent(Explicit = true)]
  class DeadmanRules {
    [Serialize] public Single Radius;
    [Serialize] public Single Density;
    [Serialize] public Single MinInitVelocity;
    [Serialize] public Single MaxInitVelocity;
    [Serialize] public Angle MinInitAngularVelocity;
    [Serialize] public Angle MaxInitAngularVelocity;
    [Serialize] public Single LinearDamping;
    [Serialize] public Single AngularDamping;
    [Serialize] public Time FadeOutStartTime;
    [Serialize] public Time FadeOutEndTime;
    [Serialize] public ISprite Sprite;
  }

  class Deadman : Node {
    readonly SpriteRenderer _spriteRenderer;

    public DeadmanRules Rules { get; }

    public Deadman(DeadmanRules rules, Vector2D velocity, Color uniformColor) : base("unnamed node") {
      if(rules == null) {
        throw new ArgumentNullException(nameof(rules));
      }
      Rules = rules;

      _spriteRenderer = new SpriteRenderer(Rules.Sprite) {
        RenderBucket = (Int32)CosmteerRenderBucket.Doodads,
        VertexColor = uniformColor
        };
      Components.Add(_spriteRenderer);
      _spriteRenderer.BeforeDraw += OnDraw;

      // Body creation is handed over as a lambda, so Root.PhysicsWorld is read only when the
      // wrapper calls it, not in this constructor.
      var wrapper = new PhysicsWrapper(() => {
        Body body = BodyFactory.CreateCircle(Root.PhysicsWorld, Rules.Radius, Rules.Density);
        body.IsStatic = false;
        // With Cat6 as both category and mask, these bodies collide only with other Cat6 bodies,
        // such as other dead crewmen.
        body.CollisionCategories = Category.Cat6;
        body.CollidesWith = Category.Cat6;
        body.LinearDamping = Rules.LinearDamping;
        body.AngularDamping = Rules.AngularDamping;
        return body;
      }) {
        // Launch velocity is the given velocity plus a random direction times a speed in the
        // Min..Max range; e.g. (10, 0) plus a speed of 2 along +Y gives (10, 2).
        FixedUpdateBucket = (Int32)CosmteerFixedUpdateBucket.UpdatePosition,
        Interpolate = true,
        LinearVelocity = velocity + Vector2D.FromAngle((Single)App.Rand.Direction()) * App.Rand.Single(Rules.MinInitVelocity, Rules.MaxInitVelocity),
        AngularVelocity = (Angle)App.Rand.Single((Single)Rules.MinInitAngularVelocity, (Single)Rules.MaxInitAngularVelocity)
        };
      Components.Add(wrapper);

      Activated += OnActivated;
    }

    /// <summary>
    /// The ship body's velocity at the crewman's local point includes the ship's spin, so crew far
    /// from the center inherit more speed. The node is then placed at the crewman's world position
    /// and rotation.
    /// </summary>
    public Deadman(Crewman crewman) : this(crewman.Rules.Dead, crewman.Ship.Physics.Body.GetLinearVelocityFromLocalPoint(crewman.Location), crewman.Ship.Metadata.CrewUniformColor) {
      if(crewman == null) {
        throw new ArgumentNullException(nameof(crewman));
      }
      Location = crewman.Node.TransformPointToWorld(crewman.Location);
      Rotation = crewman.Node.TransformRotationToWorld(crewman.Rotation);
    }

    /// <summary>
    /// OnDraw measures the node's age from this stamp of the root clock.
    /// </summary>
    void OnActivated(Object sender, EventArgs e) {
      _startTime = Root.Clock.Time;
    }

    void OnDraw(Object sender, DrawEventArgs e) {
      Time t = Root.Clock.Time - _startTime;
      // Once fully faded, the alpha is zeroed and the node detaches itself from inside its own
      // draw callback.
      if(t >= Rules.FadeOutEndTime) {
        var c = _spriteRenderer.VertexColor;
        c.A = 0;
        _spriteRenderer.VertexColor = c;
        Parent.Children.Remove(this);
      } else if(t > Rules.FadeOutStartTime) {
        var c = _spriteRenderer.VertexColor;
        // The end time is passed as the first bound, so with the usual inverse-lerp meaning alpha
        // runs from 1 at FadeOutStartTime down to 0 at FadeOutEndTime; e.g. start 2, end 4 and t 3
        // give 0.5.
        c.A = Mathx.InverseLerp((Single)Rules.FadeOutEndTime, (Single)Rules.FadeOutStartTime, (Single)t);
        _spriteRenderer.VertexColor = c;
      }
    }

    Time _startTime;
  }
}
