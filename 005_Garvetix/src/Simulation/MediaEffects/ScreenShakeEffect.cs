/*
 * Shakes the camera for a media effect by registering with the camera's screen-shake controller
 * and recomputing, on each update, the amount the controller reads through IScreenShaker. A
 * one-shot waits out an optional delay, then fades from full strength to zero over Duration. A
 * continuous shake holds full strength until it is ended; it then either stops at once or fades
 * like a one-shot started at that moment. The rules supply amounts, timing, the filter and a
 * distance lookup table.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Garvetix.Ships.Buffs;
using static Halfling.App;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using Garvetix.Simulation.Cameras;
using Halfling.Scene2D;
using Halfling.Performance;
using Halfling;

namespace Garvetix.Simulation.MediaEffects
{
	internal class ScreenShakeEffect : MediaEffect, IScreenShaker
	{
		public ScreenShakeEffectRules Rules { get; }

		private float _shakeAmount;

		/// <summary>
		/// Null when idle and Time.MaxValue for a continuous shake. Otherwise it holds the time the
		/// fade starts, which may lie in the future while a delay runs.
		/// </summary>
		private Time? _shakingSince;

		float IScreenShaker.ScreenShakeAmount
		{
			get
			{
				return this._shakeAmount;
			}
		}

		/// <summary>
		/// Updating stays off until a play call registers the shaker.
		/// </summary>
		public ScreenShakeEffect(ScreenShakeEffectRules rules)
			: base(rules)
		{
			if (rules == null)
			{
				throw new ArgumentNullException("rules");
			}
			this.Rules = rules;
			base.UpdateBucket = 5;
			base.UpdatingEnabled = false;
		}

		public override bool PlayOneShot(bool suppressDelay = false)
		{
			if (!Rules.Filter.ValidateMediaEffect(this.Parameters))
			{
				return false;
			}
			// Example: at clock time 10 with a delay of 0.5, the fade starts at 10.5, and Update
			// reports zero until then.
			this._shakingSince = base.RootNode.Clock.Time + (suppressDelay ? (Time)0f : this.Rules.Delay.GetValue(this.Parameters));
			base.Sim.Camera.ScreenShakeController.AddScreenShaker(this);
			base.UpdatingEnabled = true;
			return true;
		}

		public override void PlayContinuous()
		{
			this._shakingSince = Time.MaxValue;
			base.Sim.Camera.ScreenShakeController.AddScreenShaker(this);
			base.UpdatingEnabled = true;
		}

		public override void EndContinuous(bool immediate)
		{
			// Time.MinValue puts the end time in the past, so the next Update ends the shake. The
			// current time instead starts a normal fade from full strength.
			this._shakingSince = (immediate ? Time.MinValue : base.RootNode.Clock.Time);
		}

		protected override void Update(SceneRoot root)
		{
			if (this._shakingSince.HasValue)
			{
				Time value = this._shakingSince.Value + this.Rules.Duration.GetValue(this.Parameters);
				// Once the end time is reached, the amount is zeroed and the shaker is
				// unregistered and disabled before OnFinished is raised.
				if (root.Clock.Time >= value)
				{
					this._shakeAmount = 0f;
					this._shakingSince = default(Time?);
					base.Sim.Camera.ScreenShakeController.RemoveScreenShaker(this);
					base.UpdatingEnabled = false;
					base.OnFinished();
					return;
				}
				// A rejected filter mutes the shake for this frame but keeps it registered, so the
				// shake resumes if the filter passes again.
				if (!Rules.Filter.ValidateMediaEffect(this.Parameters))
				{
					this._shakeAmount = 0f;
					return;
				}
				bool isContinuous = this._shakingSince == Time.MaxValue;
				if (!(root.Clock.Time >= this._shakingSince.Value) && !isContinuous)
				{
					this._shakeAmount = 0f;
					return;
				}
				float viewScaledDistanceFactor = base.GetViewScaledDistanceFactor(this.Rules.DistanceLookupTable, false, false);
				// The inverse lerp runs from 1 at the start to 0 at the end and is raised to
				// DurationFalloff. Halfway through with a falloff of 2, this gives 0.25.
				float falloffFactor = (isContinuous ? 1f : Mathx.Pow(Mathx.InverseLerp((float)value, (float)this._shakingSince.Value, (float)root.Clock.Time), this.Rules.DurationFalloff.GetValue(this.Parameters)));
				this._shakeAmount = viewScaledDistanceFactor * falloffFactor * this.Parameters.Intensity * this.Rules.ShakeAmount.GetValue(this.Parameters);
			}
		}
	}

	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "ScreenShake")]
	internal class ScreenShakeEffectRules : MediaEffectRules
	{
		[Serialize(Optional = true)]
		public BuffableFloat ShakeAmount = (BuffableFloat)1f;

		[Serialize(Optional = true)]
		public BuffableTime Duration = (BuffableTime)1f;

		[Serialize(Optional = true)]
		public BuffableFloat DurationFalloff = (BuffableFloat)1f;

		[Serialize(Optional = true)]
		public float MaxDistance = float.MaxValue;

		[Serialize(Optional = true)]
		public float MinDistance = float.MaxValue;

		[Serialize(Optional = true)]
		public float DistanceFalloff = 1f;

		public readonly FloatLookupTable DistanceLookupTable;

		[Serialize(Optional = true, ReadContentOnly = true)]
		public readonly EffectFilter Filter = new EffectFilter(EffectFilter.Defaults.All);

		[GenericConstructor]
		private ScreenShakeEffectRules(GenericSerialReader reader, ProgressTracker pt)
		{
			// Must run before the table is built, because the table uses the freshly read
			// MinDistance, MaxDistance and DistanceFalloff.
			reader.ReflectiveRead(this, false, pt, null);
			// For normalized t the table holds (1 - t)^DistanceFalloff, sampled 100 times; with a
			// falloff of 1 it gives 0.5 halfway.
			this.DistanceLookupTable = new FloatLookupTable(this.MinDistance, this.MaxDistance, 100, (float t) => Mathx.Pow(1f - t, this.DistanceFalloff));
		}

		public override MediaEffect CreateEffect(MultiMediaEffectNode node)
		{
			return new ScreenShakeEffect(this)
			{
				Node = node
			};
		}
	}
}
