using System;
using Garvetix.Data;
using Halfling.PortableHashing;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Timing;
using Garvetix.Ships.Buffs;

#pragma warning disable 1591

namespace Garvetix.Ships.Parts.Logic
{
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "RepeatingTrigger")]
	[ReflectivePortableHashing(Explicit = true)]
	internal class PartRepeatingTriggerRules : OperationalPartComponentRules
	{
		#region Properties
		/// <summary>Interval between triggerings. (Time &gt;= 0)</summary>
		[Serialize]
		[PortableHash]
		public BuffableTime Interval;
		/// <summary>[optional] Amount of time before the first Trigger. (Time &gt;= 0)</summary>
		[Serialize(Optional = true)]
		[PortableHash]
		public BuffableTime? InitialDelay;
		/// <summary>[optional] The name of the PartComponent which, when it triggers, will delay the DelayTrigger timer. (string, nullable)</summary>
		[Serialize(Optional = true)]
		[PortableHash]
		public ID<PartComponentRules>? DelayTrigger;
		/// <summary>[optional] Amount of time to delay the next trigger each time DelayTrigger triggers. (Time &gt;= 0)</summary>
		[Serialize(Optional = true)]
		[PortableHash]
		public BuffableTime DelayAfterTrigger;
		#endregion

		public override PartComponent CreateComponent()
		{
			return new PartRepeatingTrigger(this);
		}
	}
	/// <summary>Every so often, triggers!</summary>
	internal class PartRepeatingTrigger : OperationalPartComponent, IPartComponentTrigger
	{
		/// <summary>
		/// Set only while DelayTrigger is configured and this component is on a part.
		/// </summary>
		IPartComponentTrigger _delayTrigger;

		[Serialize(Alias = "CumulativeTime", Optional = true)]
		private Time _cumulativeTime;

		public event EventHandler<EventArgs> Triggered;

		public PartRepeatingTriggerRules Rules { get; }

		public override bool HasSaveState
		{
			get { return true; }
		}

		public PartRepeatingTrigger(PartRepeatingTriggerRules rules)
			: base(rules)
		{
			Rules = rules;
		}

		public override void GetIntegrityHash(Garvetix.Game.Multiplayer.IntegrityHash iHash)
		{
			this._cumulativeTime.GetIntegrityHash(iHash);
		}

		protected override void OnAddedToPart2(Part part)
		{
			if (Rules.DelayTrigger != null)
			{
				// A missing or mismatched component named by DelayTrigger shows up here as a
				// failed subscription.
				_delayTrigger = Part.GetComponent<IPartComponentTrigger>(Rules.DelayTrigger.Value);
				_delayTrigger.Triggered += OnDelayTriggered;
			}
		}
		protected override void OnRemovedFromPart2(Part part)
		{
			if (_delayTrigger != null)
			{
				_delayTrigger.Triggered -= OnDelayTriggered;
				_delayTrigger = null;
			}
		}

		protected override void OnOperational()
		{
			Ship.Parts.BeforeFixedUpdate += OnOperationalFixedUpdate;
			// Negative time counts up towards zero. Without InitialDelay, the first trigger fires
			// one full Interval after the part becomes operational. This resets on every return to
			// operational, overwriting any loaded value.
			_cumulativeTime = -(Rules.InitialDelay?.GetValue(Part) ?? Rules.Interval.GetValue(Part));
		}
		protected override void OnNonOperational()
		{
			Ship.Parts.BeforeFixedUpdate -= OnOperationalFixedUpdate;
		}
		private void OnOperationalFixedUpdate(object sender, FixedUpdateEventArgs args)
		{
			_cumulativeTime += args.FixedUpdater.Interval;
			// Several triggers can fire in one update when the step exceeds Interval. A
			// non-positive Interval fires at most once per update.
			while (_cumulativeTime >= Time.Zero)
			{
				// Re-reads the interval each time, so a buff change takes effect on the next
				// cycle.
				Time interval = Rules.Interval.GetValue(Part);
				// A non-positive Interval carries nothing over, so a later positive one fires no
				// burst.
				_cumulativeTime = interval > Time.Zero ? _cumulativeTime - interval : Time.Zero;
				Triggered?.Invoke(this, EventArgs.Empty);
				if (Time.Zero >= interval)
					break;
			}
		}

		private void OnDelayTriggered(object sender, EventArgs e)
		{
			if (Part == null)
				return;
			// Replaces the countdown rather than adding to it, so the next trigger comes
			// DelayAfterTrigger after the delay trigger fired.
			_cumulativeTime = -Rules.DelayAfterTrigger.GetValue(Part);
		}
	}
}

#pragma warning restore 1591
#pragma warning restore 169
#pragma warning restore 219
