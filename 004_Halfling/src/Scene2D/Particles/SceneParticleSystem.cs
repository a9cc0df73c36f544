/*
 * Scene component that owns a ParticleSystem, simulating it during the scene update and drawing it
 * either in world coordinates or under the owning node's world transform. Update runs the system
 * inside a DataStack frame for the node, then refreshes geometry if asked, then recomputes whether
 * the component still needs updating and rendering. While particles live in node-local space, the
 * component listens to the node's world transform so that its render bounds are recomputed as the
 * node moves. Bounds are also invalidated whenever the system raises BoundingRectInvalidated, and
 * Dispose releases the wrapped system.
 */
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Particles;
using Halfling.Timing;
using System;
using System.Collections.Generic;

namespace Halfling.Scene2D.Particles
{
    public partial class SceneParticleSystem : SceneComponent, IDisposable
    {
        /// <summary>
        /// Gets or sets the particle def used to implement the particles in this object.
        /// </summary>
        /// <remarks>
        /// This property is not time-safe. Be careful when changing the def when particles
        /// are actively being simulated / interpolated.
        /// </remarks>
        public ParticleSystemDef Def { get => _ps.Def; set => _ps.Def = value; }

        /// <summary>
        /// Gets the current particle count of the object.
        /// </summary>
        public int ParticleCount => _ps.ParticleCount;

        public new int UpdateBucket { get => base.UpdateBucket; set => base.UpdateBucket = value; }

        public new int RenderBucket { get => base.RenderBucket; set => base.RenderBucket = value; }

        /// <summary>
        /// Switching spaces changes both how Draw transforms and how bounds are computed, so bounds
        /// are always invalidated. The node subscription follows the same rule as
        /// OnComponentAttached: it is subscribed only while rendering locally.
        /// </summary>
        public bool RenderInWorldSpace
        {
            get => p_renderInWorldSpace;
            set
            {
                // Acting only on an actual change keeps the += and -= balanced, so setting the
                // same value twice never adds a second handler.
                if (value != p_renderInWorldSpace)
                {
                    p_renderInWorldSpace = value;
                    SetNeedsReBound();

                    if (Node != null)
                    {
                        if (value)
                        {
                            Node.WorldTransformChanged -= OnWorldTransformChanged;
                        }
                        else
                        {
                            Node.WorldTransformChanged += OnWorldTransformChanged;
                        }
                    }
                }
            }
        }

        public bool EnableEmission
        {
            get => _ps.EnableEmission;
            set
            {
                if (value != _ps.EnableEmission)
                {
                    _ps.EnableEmission = value;

                    // Turning emission off with no live particles lets RefreshEnabled disable
                    // updating; turning it on enables updating again.
                    RefreshEnabled();
                }
            }
        }

        public float EmissionScale { get => _ps.EmissionScale; set => _ps.EmissionScale = value; }

        public SceneParticleSystem(GraphicsManager gfx, ParticleSystemDef def)
        {
            if (def == null)
                throw new ArgumentNullException(nameof(def));

            _ps = new ParticleSystem(gfx, def);
            _ps.BoundingRectInvalidated += OnBoundingRectInvalidated;

            // A new system has no particles, so updating follows the emission flag and rendering
            // stays off until particles exist.
            UpdatingEnabled = EnableEmission;
            RenderingEnabled = false;
        }

        public void Dispose()
        {
            _ps.Dispose();
        }

        public void EmitOneShot(
            Time dt,
            List<IParticleDataUpdater> preInitializers = null,
            List<IParticleDataUpdater> postInitializers = null,
            bool useEmissionScale = true)
        {
            // Uses the def's per-one-shot count, read at call time, so a def swapped in later is
            // used.
            _ps.EmitOneShot(Def.EmitPerOneShot, dt, preInitializers, postInitializers, useEmissionScale);

            // Emitting may add the first particles, so the enabled flags are refreshed at once
            // instead of waiting for the next Update.
            RefreshEnabled();
        }

        public void EmitOneShot(
            int count,
            Time dt,
            List<IParticleDataUpdater> preInitializers = null,
            List<IParticleDataUpdater> postInitializers = null,
            bool useEmissionScale = true)
        {
            _ps.EmitOneShot(count, dt, preInitializers, postInitializers, useEmissionScale);

            RefreshEnabled();
        }

        public void Clear()
        {
            _ps.Clear();

            RefreshEnabled();
        }

        protected override void Update(SceneRoot root)
        {
            using (DataStack.PushStackFrame(Node))
            {
                // UpdateInRealTime selects the application clock's delta time instead of the scene
                // root's.
                _ps.Update(UpdateInRealTime ? App.Clock.DeltaTime : root.Clock.DeltaTime, DeallocUnusedData);
            }

            if (RefreshGeometryInUpdate)
            {
                _ps.RefreshGeometry();
            }

            // Runs last, so a system whose particles all expired in this step stops rendering and,
            // with emission off, also stops updating.
            RefreshEnabled();
        }

        protected override void Draw(SceneViewport viewport, SceneCamera camera, SceneRoot root, RotRect viewRect)
        {
            if (RenderInWorldSpace)
            {
                _ps.Draw();
            }
            else
            {
                // Particles are in node-local coordinates here, so the node's world transform is
                // pushed for the draw and popped when the using block ends.
                using (App.Graphics.PushTransformMultiply(Node.WorldTransform))
                {
                    _ps.Draw();
                }
            }
        }

        protected override Rect? GetRenderBounds(SceneViewport viewport, SceneCamera camera, SceneRoot root, RotRect viewRect)
        {
            Rect? bounds = _ps.GetBoundingRect();
            if (RenderInWorldSpace)
            {
                return bounds;
            }
            else
            {
                // With no bounds, null is returned in both modes; local bounds are mapped through
                // the node's world transform to reach world space.
                if (bounds.HasValue)
                {
                    return Node.WorldTransform.TransformRect(bounds.Value);
                }
            }

            return null;
        }

        private void OnBoundingRectInvalidated(object sender, EventArgs e)
        {
            SetNeedsReBound();
        }

        protected override void OnComponentAttached(SceneNode node)
        {
            if (!RenderInWorldSpace)
            {
                // Local-space bounds depend on where the node is, so attaching needs both a
                // subscription and an immediate rebound.
                node.WorldTransformChanged += OnWorldTransformChanged;

                SetNeedsReBound();
            }
        }

        protected override void OnComponentDetached(SceneNode node)
        {
            if (!RenderInWorldSpace)
            {
                node.WorldTransformChanged -= OnWorldTransformChanged;
            }
        }

        private void OnWorldTransformChanged(object sender, EventArgs e)
        {
            SetNeedsReBound();
        }

        private void RefreshEnabled()
        {
            // Updating continues while emission can still add particles or some remain, and
            // rendering needs at least one live particle; for example, emission off with 0
            // particles turns both off.
            bool hasMore = EnableEmission || _ps.ParticleCount > 0;
            bool hasSome = _ps.ParticleCount > 0;

            if (hasMore != UpdatingEnabled || hasSome != RenderingEnabled)
            {
                // The "enabled" state is only used in the scene thread.
                // It can only possibly need changes in the main thread, but in that case execute it
                // on the scene thread.
                ExecuteOnSceneThread(() =>
                {
                    // The flags are recomputed inside the action instead of reusing hasMore and
                    // hasSome, so they stay correct if an override runs the action later, after
                    // the particle count has changed.
                    UpdatingEnabled = EnableEmission || _ps.ParticleCount > 0;
                    RenderingEnabled = _ps.ParticleCount > 0;
                });
            }
        }

        protected virtual void ExecuteOnSceneThread(Action action)
        {
            // The base version runs the action inline on the calling thread.
            action();
        }
    }
}
