/*
 * Hands out one SimParticleSystem per combination of particle definition, media-effect bucket,
 * real-time flag and back-buffer flag, creating it on the first request and reusing it afterwards.
 * Each system is attached to this component's node with emission switched off and world-space
 * rendering on. Nothing here removes cached entries.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.CompilerServices;
using Halfling;
using static Halfling.App;
using Halfling.Graphics;
using Halfling.Particles;
using Halfling.Scene2D;
using Halfling.Scene2D.Particles;

namespace Garvetix.Simulation.MediaEffects
{
	internal class SharedParticleSystemManager : SceneComponent
	{
		private readonly Dictionary<SystemKey, SimParticleSystem> _particleSystems = new Dictionary<SystemKey, SimParticleSystem>();

		public SharedParticleSystemManager(SimRoot sim)
		{
			if (sim == null)
			{
				throw new ArgumentNullException("sim");
			}
			// Joining the sim's components in the constructor means creating the manager is enough
			// to attach it.
			sim.Components.Add(this);
		}

		public SimParticleSystem Get(ParticleSystemDef def, MediaEffectBucket bucket, bool useRealTime, bool captureBackBuffer)
		{
			if (def == null)
			{
				throw new ArgumentNullException("def");
			}
			// Example: the same def requested with useRealTime true and with useRealTime false
			// yields two separate systems.
			SystemKey key = new SystemKey(def, bucket, useRealTime, captureBackBuffer);
			if (!_particleSystems.TryGetValue(key, out var value))
			{
				// The assignment inside Add stores the new system in value, so the new instance is
				// also what gets returned.
				_particleSystems.Add(key, value = CreateParticleSystem(def, bucket, useRealTime, captureBackBuffer));
			}
			return value;
		}

		private SimParticleSystem CreateParticleSystem(ParticleSystemDef def, MediaEffectBucket bucket, bool useRealTime, bool captureBackBuffer)
		{
			return new SimParticleSystem(App.Graphics, def, captureBackBuffer)
			{
				RenderBucket = bucket.ToRenderBucket(),
				UpdateBucket = 6,
				EnableEmission = false,
				RenderInWorldSpace = true,
				UpdateInRealTime = useRealTime,
				Node = base.Node
			};
		}

		private readonly struct SystemKey : IEquatable<SystemKey>
		{
			private readonly ParticleSystemDef _def;

			private readonly MediaEffectBucket _bucket;

			private readonly bool _useRealTime;

			private readonly bool _captureBackBuffer;

			public SystemKey(ParticleSystemDef def, MediaEffectBucket bucket, bool useRealTime, bool captureBackBuffer)
			{
				this._def = def;
				this._bucket = bucket;
				this._useRealTime = useRealTime;
				this._captureBackBuffer = captureBackBuffer;
			}

			public bool Equals(SystemKey other)
			{
				// The definition is compared by reference, so two separately loaded definitions
				// with equal content still get different systems.
				return ReferenceEquals(this._def, other._def) && this._bucket == other._bucket && this._useRealTime == other._useRealTime && this._captureBackBuffer == other._captureBackBuffer;
			}

			public override bool Equals(object obj)
			{
				if (obj is SystemKey)
				{
					SystemKey other = (SystemKey)obj;
					return Equals(other);
				}
				return false;
			}

			public override int GetHashCode()
			{
				// Fields are combined by multiplying by 397 and xoring; a null def hashes as 0.
				int hash = ((this._def != null) ? this._def.GetHashCode() : 0);
				hash = (hash * 397) ^ (int)this._bucket;
				hash = (hash * 397) ^ this._useRealTime.GetHashCode();
				return (hash * 397) ^ this._captureBackBuffer.GetHashCode();
			}
		}
	}
}
