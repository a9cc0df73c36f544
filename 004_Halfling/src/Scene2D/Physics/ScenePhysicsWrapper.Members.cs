using System;
using Halfling.Geometry;
using Halfling.Physics2D.Dynamics;
using Halfling.Timing;

namespace Halfling.Scene2D.Physics
{
    /// <summary>
    /// Ties a physics <see cref="Body"/> to the node: after each physics step the body's pose
    /// becomes the node's, interpolated between the last two steps when
    /// <see cref="Interpolate"/> is on, and moving the node moves the body.
    /// </summary>
    public partial class ScenePhysicsWrapper
    {
        private readonly Func<ScenePhysicsWrapper, Body>? _createBody;
        private Geometry.Vector2 _storedLocation;
        private Geometry.Direction _storedRotation;
        private Geometry.Vector2 _storedLinearVelocity;
        private Geometry.Angle _storedAngularVelocity;
        private Geometry.Vector2 _startLoc, _endLoc;
        private Geometry.Direction _startRot, _endRot;
        private bool _updating;

        /// <summary>
        /// A wrapper whose body is made by <paramref name="createBody"/> each time the component
        /// becomes active, and removed from the world when it goes inactive.
        /// </summary>
        public ScenePhysicsWrapper(Func<ScenePhysicsWrapper, Body> createBody)
        {
            _createBody = createBody ?? throw new ArgumentNullException(nameof(createBody));
        }

        /// <summary>
        /// A wrapper of a body that already exists; it is enabled while the component is active.
        /// </summary>
        public ScenePhysicsWrapper(Body body)
        {
            Body = body ?? throw new ArgumentNullException(nameof(body));
            Body.Enabled = false;
            _storedLocation = body.Position;
            _storedRotation = body.Rotation;
        }

        /// <summary>
        /// The body, or null while a created body does not exist (the component is inactive).
        /// </summary>
        public Body? Body { get; private set; }

        /// <summary>
        /// The highest speed the body keeps after a step; zero for no limit.
        /// </summary>
        public float MaxAbsLinearVelocity { get; set; }

        /// <summary>
        /// The highest turning speed (radians per second) the body keeps after a step; zero for no
        /// limit.
        /// </summary>
        public float MaxAbsAngularVelocity { get; set; }

        /// <summary>
        /// Maps a point in the body's frame (its location and rotation) to the world.
        /// </summary>
        public Geometry.Vector2 TransformPointToWorld(Geometry.Vector2 point) => Location + point.RotateAroundOrigin(Rotation);

        public Geometry.Vector2 TransformPointFromWorld(Geometry.Vector2 point) => (point - Location).RotateAroundOrigin(-(float)Rotation);

        public T TransformShapeToWorld<T>(T shape) where T : struct, IShape => (T)TransformShapeToWorld((IShape)shape);

        public T TransformShapeFromWorld<T>(T shape) where T : struct, IShape => (T)TransformShapeFromWorld((IShape)shape);

        public IShape TransformShapeToWorld(IShape shape)
        {
            return SceneNode.TransformShape(shape, TransformPointToWorld, TransformVectorToWorld, TransformRotationToWorld, 1f);
        }

        public IShape TransformShapeFromWorld(IShape shape)
        {
            return SceneNode.TransformShape(shape, TransformPointFromWorld, TransformVectorFromWorld, TransformRotationFromWorld, 1f);
        }

        /// <summary>
        /// Runs after the physics step (the wrapper's fixed-update bucket follows the physics
        /// bucket): limits the velocities, then takes the body's new pose as the end of the
        /// interpolation, or puts it on the node at once when not interpolating.
        /// </summary>
        protected override void FixedUpdate(FixedUpdater fixedUpdater, SceneRoot root)
        {
            if (Body == null)
                return;

            if (MaxAbsLinearVelocity > 0f)
            {
                Geometry.Vector2 v = Body.LinearVelocity;
                float speed = v.Length;
                if (speed > MaxAbsLinearVelocity)
                    Body.LinearVelocity = v * (MaxAbsLinearVelocity / speed);
            }
            if (MaxAbsAngularVelocity > 0f)
            {
                float w = Body.AngularVelocity;
                if (MathF.Abs(w) > MaxAbsAngularVelocity)
                    Body.AngularVelocity = MathF.CopySign(MaxAbsAngularVelocity, w);
            }

            _startLoc = _endLoc;
            _startRot = _endRot;
            _endLoc = Body.Position;
            _endRot = Body.Rotation;
            if (!Interpolate)
                SetNodeTransform(_endLoc, _endRot);
        }

        /// <summary>
        /// Places the node between the last two physics poses, by how far the scene is into the
        /// current fixed step.
        /// </summary>
        protected override void Update(SceneRoot root)
        {
            if (Body == null)
                return;
            float t = root.FixedUpdater.TValue;
            SetNodeTransform(Geometry.Vector2.Lerp(_startLoc, _endLoc, t), Geometry.Direction.Lerp(_startRot, _endRot, t));
        }

        private void SetNodeTransform(Geometry.Vector2 location, Geometry.Direction rotation)
        {
            _updating = true;
            try
            {
                Node!.Location = location;
                Node.Rotation = rotation;
            }
            finally
            {
                _updating = false;
            }
        }
    }
}
