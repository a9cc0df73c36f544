/*
 * Scene component that drives a wrapped ParticleEmitter, forwarding Def, target and emission scale
 * to it. Every emit and update call runs inside a DataStack frame for the owning node, so updaters
 * such as the world-space setters can look that node up.
 */
using Halfling.Particles;
using Halfling.Timing;
using System;
using System.Numerics;

namespace Halfling.Scene2D.Particles
{
    public partial class SceneParticleEmitter : SceneComponent
    {
        public ParticleEmitterDef Def { get => _pe.Def; set => _pe.Def = value; }

        public IParticleEmitterTarget EmitsTo { get => _pe.EmitsTo; set => _pe.EmitsTo = value; }

        public float EmissionScale { get => _pe.EmissionScale; set => _pe.EmissionScale = value; }

        public new int UpdateBucket { get => base.UpdateBucket; set => base.UpdateBucket = value; }

        public SceneParticleEmitter(ParticleEmitterDef def, IParticleEmitterTarget emitsTo)
        {
            // Only def is checked; emitsTo is passed through as given.
            if (def == null)
                throw new ArgumentNullException(nameof(def));

            _pe = new ParticleEmitter(def, emitsTo);
        }

        public void EmitOneShot(Time dt, bool useEmissionScale = true)
        {
            using (DataStack.PushStackFrame(Node))
            {
                _pe.EmitOneShot(dt, useEmissionScale);
            }
        }

        public void EmitOneShot(int count, Time dt, bool useEmissionScale = true)
        {
            using (DataStack.PushStackFrame(Node))
            {
                _pe.EmitOneShot(count, dt, useEmissionScale);
            }
        }

        protected override void Update(SceneRoot root)
        {
            using(DataStack.PushStackFrame(Node))
            {
                // EmitInRealTime selects the application clock's delta time instead of the scene
                // root's.
                _pe.Update(EmitInRealTime ? App.Clock.DeltaTime : root.Clock.DeltaTime);
            }
        }
    }
}
