/*
 * Registers a blueprint part as a provider of one buff type with the ship's blueprint buff manager
 * while the part is attached, and withdraws it on detaching. The manager asks it, per receiving
 * part, whether to buff and by how much, and reports receivers added or removed, which are
 * re-raised as public events. When the buff amount can itself be buffed, the provider watches its
 * own part's buffs and signals that its value changed, so the manager can recompute what it hands
 * out.
 */
using Garvetix.Ships.Buffs;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Buffs;
using System;
using System.Collections.Generic;

using Garvetix.Game;
using Halfling;
using Halfling.Geometry;

namespace Garvetix.Ships.Blueprints.Buffs
{
	class BlueprintPartBuffProvider : BlueprintPartComponent, IBuffProvider<BlueprintPartBuffProvider, BlueprintPart>
	{
		public BasePartBuffProviderRules Rules { get; }

		event EventHandler<EventArgs> IBuffProvider<BlueprintPartBuffProvider, BlueprintPart>.BuffValueChanged
		{
			add
			{
				e_buffValueChanged += value;
			}
			remove
			{
				e_buffValueChanged -= value;
			}
		}
		event EventHandler<EventArgs> e_buffValueChanged;

		public event Action<BlueprintPart> BuffReceiverAdded;
		public event Action<BlueprintPart> BuffReceiverRemoved;

		IntRect IBuffProvider<BlueprintPartBuffProvider, BlueprintPart>.ApproximateArea => Rules.GetApproximateArea(Part);
		PartInfo IBuffProvider<BlueprintPartBuffProvider, BlueprintPart>.PartInfo => Part;

		public BlueprintPartBuffProvider(BasePartBuffProviderRules rules) : base(rules)
		{
			Rules = rules;
		}

		public void GetBuffReceivers(IList<ValueTuple<BlueprintPart, float>> receivers)
		{
			// Fills the caller's list with (receiver, value) pairs through the manager for this
			// provider's buff type.
			Ship.BlueprintParts.GetBuffManager(Rules.BuffType).GetBuffReceivers(this, receivers);
		}

		bool IBuffProvider<BlueprintPartBuffProvider, BlueprintPart>.ShouldBuff(PartInfo receiver)
		{
			return Rules.ShouldBuff(Part, receiver);
		}

		float IBuffProvider<BlueprintPartBuffProvider, BlueprintPart>.GetBuffValue(PartInfo receiver)
		{
			// Base amount scaled per receiver, e.g. amount 10 with a factor of 0.5 yields 5.
			return Rules.BuffAmount.GetValue(Part) * Rules.GetBuffValueFactor(Part, receiver);
		}

		void IBuffProvider<BlueprintPartBuffProvider, BlueprintPart>.OnBuffReceiverAdded(BlueprintPart receiver)
		{
			BuffReceiverAdded?.Invoke(receiver);
		}

		void IBuffProvider<BlueprintPartBuffProvider, BlueprintPart>.OnBuffReceiverRemoved(BlueprintPart receiver)
		{
			BuffReceiverRemoved?.Invoke(receiver);
		}

		protected override void OnPartAttached()
		{
			Ship.BlueprintParts.GetBuffManager(Rules.BuffType).AddBuffProvider(this);

			// Subscriptions are made only when the amount is buffable; OnPartDetaching repeats the
			// same test so every handler added here is removed there.
			if (Rules.BuffAmount.IsBuffable)
			{
				Part.BuffAdded += OnPartBuffsChanged;
				Part.BuffUpdated += OnPartBuffsChanged;
				Part.BuffRemoved += OnPartBuffsChanged;
			}

		}

		protected override void OnPartDetaching()
		{
			if (Rules.BuffAmount.IsBuffable)
			{
				Part.BuffAdded -= OnPartBuffsChanged;
				Part.BuffUpdated -= OnPartBuffsChanged;
				Part.BuffRemoved -= OnPartBuffsChanged;
			}

			// Unhooking the part events comes first, then removal from the manager, the reverse of
			// the attach order.
			Ship.BlueprintParts.GetBuffManager(Rules.BuffType).RemoveBuffProvider(this);
		}

		void OnPartBuffsChanged(BuffType buffType, float buffValue)
		{
			// Only changes to the buff type feeding BuffAmount matter; the flag stops a
			// BuffValueChanged handler that alters this part's buffs from re-raising the event
			// recursively.
			if (buffType == Rules.BuffAmount.BuffType && !_isUpdatingBuffValue)
			{
				_isUpdatingBuffValue = true;
				e_buffValueChanged?.Invoke(this, EventArgs.Empty);
				_isUpdatingBuffValue = false;
			}
		}

		bool _isUpdatingBuffValue = false;
	}
}
