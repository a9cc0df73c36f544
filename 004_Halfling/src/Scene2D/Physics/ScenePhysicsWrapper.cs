using Halfling.Geometry;
using Halfling.Physics2D;
using Halfling.Physics2D.Dynamics;
using Halfling.Timing;
using System;
using System.Collections.Generic;
using System.Numerics;

namespace Halfling.Scene2D.Physics
{
    public partial class ScenePhysicsWrapper : SceneComponent
    {
        public event EventHandler<EventArgs> CreatingBody;

        public event EventHandler<EventArgs> CreatedBody;

        public event EventHandler<EventArgs> DestroyingBody;

        public event EventHandler<EventArgs> DestroyedBody;

        /// <summary>
        /// Get or set whether or not to perform interpolation. Alias for <see cref="SceneComponent.UpdatingEnabled"/>
        /// </summary>
        public bool Interpolate { get => UpdatingEnabled; set => UpdatingEnabled = value; }

        /// <summary>
        /// Gets or sets the current physics location of this object. If the scene-thread hasn't instantiated the 
        /// <see cref="Body"/> yet, defaults to the stored location from the prefab, or an ultimate value of (0,0).
        /// </summary>
        public Geometry.Vector2 Location
        {
            // While no body exists, reads and writes go to the stored fields, which seed the body
            // when it is created on activation.
            get => Body!=null ? Body.Position : _storedLocation;
            set
            {
                if(Body != null)
                {
                    Body.Position = value;
                }
                else
                {
                    _storedLocation = value;
                }
            }
        }

        /// <summary>
        /// Gets or sets the current rotation of this object. If the scene-thread hasn't instantiated the
        /// <see cref="Body"/> yet, defaults to the stored rotation from the prefab, or an ultimate value of 0.
        /// </summary>
        public Geometry.Direction Rotation
        {
            get => Body!=null ? Body.Rotation : _storedRotation;
            set
            {
                if (Body != null)
                {
                    Body.Rotation = value;
                }
                else
                {
                    _storedRotation = value;
                }
            }
        }

        /// <summary>
        /// Same fallback as Location: before a body exists, the stored velocity is kept and applied
        /// on activation.
        /// </summary>
        public Geometry.Vector2 LinearVelocity
        {
            get => Body!=null ? Body.LinearVelocity : _storedLinearVelocity;
            set
            {
                if (Body != null)
                {
                    Body.LinearVelocity = value;
                }
                else
                {
                    _storedLinearVelocity = value;
                }
            }
        }

        public Geometry.Angle AngularVelocity
        {
            get => Body!=null ? Body.AngularVelocity : _storedAngularVelocity;
            set
            {
                if (Body != null)
                {
                    Body.AngularVelocity = value;
                }
                else
                {
                    _storedAngularVelocity = value;
                }
            }
        }

        public new int UpdateBucket { get => base.UpdateBucket; set => base.UpdateBucket = value; }

        public new int FixedUpdateBucket { get => base.FixedUpdateBucket; set => base.FixedUpdateBucket = value; }

        /// <summary>
        /// Store an extra point of interpolation-data that is not simply the current physics position.
        /// For example, if you instantiate a prefab that has a physics-component added by the prefab's <see cref="ScenePhysicsWrapper"/>,
        /// then you may want to move that physics-body to its errand position and then call this method to
        /// indicate that the component should move from that position / rotation, to that of its prefab,
        /// over the course of its regular interpolation timeframe.
        /// You can also just use this in-place, with a different point of data, to perform transitions, perhaps.
        /// </summary>
        /// <param name="fromLoc">"From" location. The destination location will be <see cref="Location"/>.</param>
        /// <param name="fromRot">"From" rotation. The destination rotation will be <see cref="Rotation"/>.</param>
        public void SetInterpolatingFrom(Geometry.Vector2 fromLoc, Geometry.Direction fromRot)
        {
            // The end point is the current physics state, so call this after moving the body to
            // its final place; calling it first makes start and end equal.
            _startLoc = fromLoc;
            _endLoc = Location;
            _startRot = fromRot;
            _endRot = Rotation;
        }

        /// <summary>
        /// Copy the interpolation data from one <see cref="ScenePhysicsWrapper"/> to another.
        /// </summary>
        /// <param name="other">Other wrapper to set the interpolation from.</param>
        public void CopyInterpolationFrom(ScenePhysicsWrapper other)
        {
            if(other == null)
                throw new ArgumentNullException(nameof(other));

            // Only the interpolation endpoints are copied; the body's own position, rotation and
            // velocities stay as they are.
            _startLoc = other._startLoc;
            _endLoc = other._endLoc;
            _startRot = other._startRot;
            _endRot = other._endRot;
        }

        /// <summary>
        /// A vector transform helper. The input vector will be rotated around zero by this object's current (or stored) rotation to give the world-value
        /// of the same vector. This transform does not include location.
        /// </summary>
        public Geometry.Vector2 TransformVectorToWorld(Geometry.Vector2 vector)
        {
            return vector.RotateAroundOrigin(Rotation);
        }

        /// <summary>
        /// The reverse vector transform helper. The input vector should be in worldspace and will be transformed into 
        /// a vector in terms of this object's current (or stored) rotation. This transform does not include location.
        /// </summary>
        /// <param name="vector">Vector whose values are in terms of world-space.</param>
        /// <returns>Vector whose values are in terms of this object's local-rotation-space.</returns>
        public Geometry.Vector2 TransformVectorFromWorld(Geometry.Vector2 vector)
        {
            // Negating the rotation undoes TransformVectorToWorld, so the two round-trip a vector
            // when Rotation does not change in between.
            return vector.RotateAroundOrigin(-Rotation);
        }

        /// <summary>
        /// A rotation transform helper. The global rotation that equates to the input local rotation in this object's current
        /// (or stored) rotation.
        /// </summary>
        /// <param name="rotation">Local rotation whose values are in terms of this object's local-space.</param>
        /// <returns>Rotation whose value are in terms of world-space.</returns>
        public Geometry.Direction TransformRotationToWorld(Geometry.Direction rotation)
        {
            return rotation + Rotation;
        }

        /// <summary>
        /// A rotation transform helper. The local rotation that equates to the input global rotation in this object's current
        /// (or stored) rotation.
        /// </summary>
        /// <param name="rotation">Global rotation whose values are in terms of world-space.</param>
        /// <returns>Rotation whose value are in terms of this object's local-space.</returns>
        public Geometry.Direction TransformRotationFromWorld(Geometry.Direction rotation)
        {
            return rotation - Rotation;
        }

        protected override void OnComponentAttached(SceneNode node)
        {
            Node.LocalTransformChanged += OnLocalTransformChanged;
            // Pushes the node's current transform into the body or stored fields at once, since no
            // change event fires for the state the node already has.
            OnLocalTransformChanged(null, null);
        }

        protected override void OnComponentDetaching(SceneNode node)
        {
            Node.LocalTransformChanged -= OnLocalTransformChanged;
        }

        protected override void OnComponentActivated()
        {
            // With no factory, the body was supplied up front and lives for the component's
            // lifetime, so activation only re-enables it.
            if (_createBody == null)
            {
                Body.Enabled = true;
            }
            else
            {
                CreatingBody?.Invoke(this, EventArgs.Empty);

                // A fresh body is made on each activation, so the state saved at deactivation is
                // reapplied here before CreatedBody fires.
                Body = _createBody(this);
                Body.Position = _storedLocation;
                Body.Rotation = _storedRotation;
                Body.LinearVelocity = _storedLinearVelocity;
                Body.AngularVelocity = _storedAngularVelocity;

                CreatedBody?.Invoke(this, EventArgs.Empty);
            }
        }

        protected override void OnComponentDeactivated()
        {
            if (_createBody == null)
            {
                Body.Enabled = false;
            }
            else
            {
                DestroyingBody?.Invoke(this, EventArgs.Empty);

                // State is saved before removal so a later reactivation recreates the body where
                // it left off.
                _storedLocation = Body.Position;
                _storedRotation = Body.Rotation;
                _storedLinearVelocity = Body.LinearVelocity;
                _storedAngularVelocity = Body.AngularVelocity;

                // Body is cleared right after the removal request, so from here on the Location
                // and velocity accessors fall back to the stored fields.
                RootNode.PhysicsWorld.RemoveAsync(Body);
                Body = null;

                DestroyedBody?.Invoke(this, EventArgs.Empty);
            }
        }

        private void OnLocalTransformChanged(object sender, EventArgs e)
        {
            // Set while this component writes physics results back to the node; without the guard
            // that write would loop back into the body and reset interpolation.
            if (_updating)
            {
                // The physics engine itself was updated, not the scene-node. Ignore.
            }
            else
            {
                if (Body != null)
                {
                    Body.Position = Node.Location;
                    Body.Rotation = Node.Rotation;
                }
                else
                {
                    _storedLocation = Node.Location;
                    _storedRotation = Node.Rotation;
                }

                // Start and end are both set to the new transform so interpolation does not blend
                // from the old pose toward a teleport.
                _startLoc = Node.Location;
                _endLoc = Node.Location;
                _startRot = Node.Rotation;
                _endRot = Node.Rotation;
            }
        }

        protected override SceneComponent GetClone(IDictionary<object, object> clones)
        {
            // A factory-built wrapper clones by sharing the factory; the clone's body is made on
            // its own activation. Otherwise the existing body is deep-cloned.
            if (_createBody != null)
            {
                return new ScenePhysicsWrapper(_createBody)
                {
                    Interpolate = this.Interpolate,
                    MaxAbsLinearVelocity = this.MaxAbsLinearVelocity,
                    MaxAbsAngularVelocity = this.MaxAbsAngularVelocity
                };
            }
            else
            {
                return new ScenePhysicsWrapper(Body.DeepClone(null))
                {
                    Interpolate = this.Interpolate,
                    MaxAbsLinearVelocity = this.MaxAbsLinearVelocity,
                    MaxAbsAngularVelocity = this.MaxAbsAngularVelocity
                };
            }
        }
    }
}
