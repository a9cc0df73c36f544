/*
 * Hands out one particle system per pair of particle system definition and effect bucket, creating
 * it on first request and reusing it afterwards. The manager registers itself as a component of
 * the given simulation root. Each system renders in world space in its bucket's render bucket and
 * has emission turned off, so particles appear only when something else emits into it.
 */
using System;
using System.Collections.Generic;
using Halfling;
using Halfling.Particles;
using Halfling.Scene2D;
using Halfling.Scene2D.Particles;

namespace Garvetix.Simulation.Effects
{
	internal class SharedParticleSystemManager : SceneComponent
	{
		/// <summary>
		/// Definitions are compared by reference, so two separate definitions with equal content
		/// still get separate systems.
		/// </summary>
		struct SystemKey : IEquatable<SystemKey>
		{
			private readonly ParticleSystemDef _def;
			private readonly EffectBucket _bucket;

			public SystemKey(ParticleSystemDef def, EffectBucket bucket)
			{
				_def = def;
				_bucket = bucket;
			}

			public bool Equals(SystemKey other)
			{
				return ReferenceEquals(_def, other._def) && _bucket == other._bucket;
			}

			public override bool Equals(object obj)
			{
				return obj is SystemKey key && Equals(key);
			}

			public override int GetHashCode()
			{
				unchecked
				{
					// A null definition hashes as 0; Get rejects null, so keys built there always
					// have one.
					return ((_def != null ? _def.GetHashCode() : 0) * 397) ^ (int)_bucket;
				}
			}
		}

		private readonly Dictionary<SystemKey, SceneParticleSystem> _particleSystems = new Dictionary<SystemKey, SceneParticleSystem>();

		public SharedParticleSystemManager(SimRoot sim)
		{
			if (sim == null)
				throw new ArgumentNullException(nameof(sim));

			sim.Components.Add(this);
		}

		public SceneParticleSystem Get(ParticleSystemDef def, EffectBucket bucket)
		{
			if (def == null)
				throw new ArgumentNullException(nameof(def));

			var key = new SystemKey(def, bucket);
			if (!_particleSystems.TryGetValue(key, out var system))
			{
				_particleSystems.Add(key, system = CreateParticleSystem(def, bucket));
			}

			return system;
		}

		private SceneParticleSystem CreateParticleSystem(ParticleSystemDef def, EffectBucket bucket)
		{
			var particleSystem = new SceneParticleSystem(App.Graphics, def);
			particleSystem.RenderBucket = bucket.ToRenderBucket();
			particleSystem.UpdateBucket = 20;
			// Emission is off, so this shared system shows only particles that callers emit into
			// it.
			particleSystem.EnableEmission = false;
			particleSystem.RenderInWorldSpace = true;
			particleSystem.Node = Node;
			return particleSystem;
		}
	}
}
