/*
 * Emits particles for one rule, either into a particle system it owns or into one shared per
 * definition and bucket. One-shot play checks intensity, the fancy-particle setting, screen
 * visibility and delay, then emits a single burst. Continuous play creates an emitter that Update
 * drives each frame under the same checks. With an owned system, the effect finishes once no
 * emitter remains and the particle count reaches zero; with a shared one, it finishes at once on
 * EndContinuous.
 */
using System;
using Garvetix.Simulation.Effects;
using Halfling;
using Halfling.Geometry;
using Halfling.Particles;
using Halfling.Scene2D;
using Halfling.Scene2D.Particles;

namespace Garvetix.Simulation.Effects
{
	class ParticleEffect : SimEffect, IDisposable
	{
		public ParticleEffectRules Rules { get; }

		private SceneParticleSystem _sps;
		private ParticleEmitter _pe;

		public ParticleEffect(ParticleEffectRules rules, EffectParameters parameters) : base(rules, parameters)
		{
			if (rules == null) throw new ArgumentNullException(nameof(rules));
			Rules = rules;
			UpdateBucket = 21;
		}

		public void Dispose()
		{
			// Only a system this effect created is disposed; a shared one is left in place.
			if (_sps != null && Rules.Sharing == ParticleEffectSharing.None)
			{
				_sps.Dispose();
				_sps = null;
			}
		}

		public override bool PlayOneShot(bool suppressDelay = false)
		{
			if (Parameters.Intensity < Rules.MinIntensity)
				return false;
			if (!Settings.FancyParticles && Rules.IsFancy) return false;

			if (!IsOnScreenForEmission())
				return false;

			// A positive delay returns true now and replays this method later with the delay
			// suppressed.
			if (ConfigureOneShotDelay(Rules.Delay, suppressDelay))
				return true;

			// Example: intensity 0.5 with beam length 200 and both scaling flags set gives a scale
			// of 100.
			var intensityScale = 1f;
			if (Rules.ScaleEmissionWithIntensity)
			{
				intensityScale *= Parameters.Intensity;
			}
			if (Rules.ScaleEmissionWithBeamLength)
			{
				intensityScale *= Parameters.BeamLength;
			}

			// Node and Parameters are set on DataStack only within this frame, around the
			// emission.
			using (DataStack.PushStackFrame())
			{
				DataStack.Set(Node);
				DataStack.Set(Parameters);

				switch (Rules.Sharing)
				{
					case ParticleEffectSharing.None:
						this._sps = new SceneParticleSystem(App.Graphics, Rules.Def);
						this._sps.EnableEmission = false;
						this._sps.UpdateBucket = 20;
						this._sps.RenderBucket = Rules.GetBucket(Parameters.Flags).ToRenderBucket();
						this._sps.Node = Node;
						// Owned one-shot systems render in node-local space, unlike the continuous
						// case below.
						this._sps.RenderInWorldSpace = false;
						// Finishes the effect once the burst's particles have all died, since no
						// emitter exists in one-shot play.
						this._sps.AfterUpdate += OnAfterUpdateParticles;
						Rules.EmitterDef.EmitOneShot(this._sps, RootNode.Clock.DeltaTime, intensityScale);
						return true;
					case ParticleEffectSharing.Global:
						var sharedSps = Sim.SharedParticleSystems.Get(Rules.Def, Rules.GetBucket(Parameters.Flags));
						Rules.EmitterDef.EmitOneShot(sharedSps, RootNode.Clock.DeltaTime, intensityScale);
						// False marks the effect as not playing, so the owning node detaches it
						// and expects no Finished.
						return false;
					default:
						throw new ArgumentOutOfRangeException();
				}
			}
		}

		public override void PlayContinuous()
		{
			switch (Rules.Sharing)
			{
				case ParticleEffectSharing.None:
					this._sps = new SceneParticleSystem(App.Graphics, Rules.Def);
					this._sps.EnableEmission = false;
					this._sps.UpdateBucket = 20;
					this._sps.RenderBucket = Rules.GetBucket(Parameters.Flags).ToRenderBucket();
					this._sps.Node = Node;
					this._sps.RenderInWorldSpace = true;
					break;
				case ParticleEffectSharing.Global:
					this._sps = Sim.SharedParticleSystems.Get(Rules.Def, Rules.GetBucket(Parameters.Flags));
					break;
				default:
					throw new ArgumentOutOfRangeException();
			}
			this._pe = new ParticleEmitter(Rules.EmitterDef, this._sps);
		}

		public override void EndContinuous()
		{
			this._pe = null;
			if (Rules.Sharing == ParticleEffectSharing.None)
			{
				// Subscribing here lets the effect finish after the remaining particles die out.
				this._sps.AfterUpdate += OnAfterUpdateParticles;
			}
			else
			{
				this._sps = null;
				OnFinished();
			}
		}

		protected override void Update(SceneRoot root)
		{
			if (_pe == null) return;

			// A NaN intensity also fails this test and skips emission.
			if (!(Parameters.Intensity >= Rules.MinIntensity)) return;
			if (!Settings.FancyParticles && Rules.IsFancy) return;

			if (!IsOnScreenForEmission())
				return;

			var intensityScale = 1f;
			if (Rules.ScaleEmissionWithIntensity)
			{
				intensityScale *= Parameters.Intensity;
			}
			if (Rules.ScaleEmissionWithBeamLength)
			{
				intensityScale *= Parameters.BeamLength;
			}
			_pe.EmissionScale = intensityScale;

			using (DataStack.PushStackFrame())
			{
				DataStack.Set(Node);
				DataStack.Set(Parameters);
				_pe.Update(root.Clock.DeltaTime);
			}
		}

		private bool IsOnScreenForEmission()
		{
			if (Rules.DontEmitWhenOffScreen)
			{
				var inflatedScreenRect =
					Sim.WorldViewRect.Inflate(Rules.DontEmitWhenOffScreenSizeInflate, Rules.DontEmitWhenOffScreenSizeInflate);
				var inflatedMinimapRect =
					Sim.WorldMiniviewRect
						?.Inflate(Rules.DontEmitWhenOffScreenSizeInflate, Rules.DontEmitWhenOffScreenSizeInflate);

				if (Rules.UseBeamForOffScreenCheck)
				{
					// The beam runs from the node along its local x axis for BeamLength units.
					var beam = new Segment(Node.WorldLocation, Node.TransformPointToWorld(new Vector2D(Parameters.BeamLength, 0f)));
					if (!inflatedScreenRect.IntersectsWith(beam) &&
					    !(inflatedMinimapRect.HasValue && inflatedMinimapRect.Value.IntersectsWith(beam)))
						return false;

					if (!Sim.Ships.LocalPlayerSightCirclesIntersectWith(beam))
						return false;
				}
				else
				{
					if (!inflatedScreenRect.Contains(Node.WorldLocation) &&
					    !(inflatedMinimapRect.HasValue && inflatedMinimapRect.Value.IntersectsWith(Node.WorldLocation)))
						return false;

					if (!Sim.Ships.LocalPlayerSightCirclesIntersectWith(new Circle(Node.WorldLocation, Rules.DontEmitWhenOffScreenSizeInflate)))
						return false;
				}
			}

			// The zoom limit applies even when off-screen checks are disabled.
			if (Sim.Camera.UniformScale > Rules.MaxEmissionZoom)
				return false;

			return true;
		}

		private void OnAfterUpdateParticles(object sender, UpdateEventArgs e)
		{
			if (_pe == null && _sps.ParticleCount == 0)
			{
				_sps.AfterUpdate -= OnAfterUpdateParticles;
				OnFinished();
			}
		}
	}
}
