/*
 * Converts ammo between storages on the same part on a timer. When a conversion is due, a fixed
 * amount is taken from each source storage and added to each destination storage. While
 * operational, the converter hooks the ship's pre-fixed-update. Each tick it either advances a
 * negative countdown and performs one conversion per elapsed interval, raising Triggered each
 * time, or, when conversion is not wanted, resets the countdown and turns its toggle off. An
 * optional trigger component on the part can push the countdown back. Rules may list several
 * sources and destinations, and may also give one of each through flat keys.
 */
using System;
using System.Collections.Generic;
using Garvetix.Data;
using Garvetix.Game.Multiplayer;
using Garvetix.Ships.Buffs;
using Garvetix.Ships.Parts.Logic;
using Halfling.PortableHashing;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;

namespace Garvetix.Ships.Parts.Ammo
{
	[ReflectivePortableHashing(Explicit = true)]
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "AmmoConverter")]
	internal class AmmoConverterRules : OperationalPartComponentRules
	{
		/// <summary>
		/// For a source, MinQuantityForConversion is the ready ammo required and defaults to
		/// Quantity. For a destination, it is the free room required and defaults to 1.
		/// </summary>
		[ReflectivePortableHashing(Explicit = true)]
		[ReflectiveSerialization(Explicit = true)]
		public class AmmoInfo
		{
			[SerializeAttribute]
			[PortableHashAttribute]
			public ID<PartComponentRules> Storage;
			[SerializeAttribute(Optional = true)]
			[PortableHashAttribute]
			public BuffableInt? MinQuantityForConversion;
			[SerializeAttribute(Optional = true)]
			[PortableHashAttribute]
			public BuffableInt Quantity = 1;
		}
		[SerializeAttribute(Optional = true)]
		[PortableHashAttribute]
		public BuffableTime Interval;
		/// <summary>
		/// Sets the first countdown after becoming operational; Interval is used when it is absent.
		/// </summary>
		[SerializeAttribute(Optional = true)]
		[PortableHashAttribute]
		public BuffableTime? InitialDelay;
		/// <summary>
		/// ID of a trigger component on the part. Each time it fires, the countdown is reset to
		/// DelayAfterTrigger.
		/// </summary>
		[SerializeAttribute(Optional = true)]
		[PortableHashAttribute]
		public ID<PartComponentRules>? DelayTrigger;
		[SerializeAttribute(Optional = true)]
		[PortableHashAttribute]
		public BuffableTime DelayAfterTrigger;
		[SerializeAttribute(Optional = true, ReadContentOnly = true)]
		[PortableHashAttribute]
		public List<AmmoInfo> From = new List<AmmoInfo>();
		[SerializeAttribute(Optional = true, ReadContentOnly = true)]
		[PortableHashAttribute]
		public List<AmmoInfo> To = new List<AmmoInfo>();
		[GenericConstructor]
		protected AmmoConverterRules(GenericSerialReader reader)
		{
			reader.ReflectiveRead(this, false, null, null);
			// The flat keys append one more entry after the list entries. For example,
			// "FromStorage" without "FromQuantity" gives Quantity 1.
			if (reader.HasValueAt("FromStorage"))
			{
				From.Add(new AmmoInfo
				{
					Storage = reader.ReadFromPath<ID<PartComponentRules>>("FromStorage"),
					Quantity = reader.ReadOptionalFromPath<BuffableInt>("FromQuantity", 1),
					MinQuantityForConversion = reader.ReadOptionalFromPath<BuffableInt?>("MinFromQuantityForConversion", null)
				});
			}
			if (reader.HasValueAt("ToStorage"))
			{
				To.Add(new AmmoInfo
				{
					Storage = reader.ReadFromPath<ID<PartComponentRules>>("ToStorage"),
					Quantity = reader.ReadOptionalFromPath<BuffableInt>("ToQuantity", 1),
					MinQuantityForConversion = reader.ReadOptionalFromPath<BuffableInt?>("MinToQuantityForConversion", null)
				});
			}
		}
		public override PartComponent CreateComponent()
		{
			return new AmmoConverter(this);
		}
	}
	internal class AmmoConverter : OperationalPartComponent, IPartComponentToggle, IPartComponentTrigger, IPartComponentValue
	{
		/// <summary>
		/// Parallel by index to Rules.From and Rules.To, and filled in OnAddedToPart2.
		/// </summary>
		private readonly IAmmoStorage[] _fromStorages;
		private readonly IAmmoStorage[] _toStorages;
		private IPartComponentTrigger _delayTrigger;
		private bool p_isToggledOn;
		[SerializeAttribute(Alias = "CumulativeTime", Optional = true)]
		private Time _cumulativeTime = Time.NegativeInfinity;
		public AmmoConverterRules Rules
		{
			get;
		}
		public override bool HasSaveState => true;
		public bool IsToggleOn
		{
			get
			{
				return p_isToggledOn;
			}
			private set
			{
				if (value != p_isToggledOn)
				{
					p_isToggledOn = value;
					this.ToggleChanged?.Invoke(this, EventArgs.Empty);
				}
			}
		}
		bool IPartComponentToggle.IsToggleOnAnticipated => IsToggleOn;
		/// <summary>
		/// Progress toward the next conversion. With Interval 4s and _cumulativeTime -1s, the value
		/// is 1 - 1/4 = 0.75.
		/// </summary>
		float IPartComponentValue.Value => 1f - -_cumulativeTime / Rules.Interval.GetValue(Part);
		public event EventHandler<EventArgs> ToggleChanged;
		/// <summary>
		/// Shares the ToggleChanged handlers, so value listeners are notified only when the toggle
		/// changes.
		/// </summary>
		event EventHandler<EventArgs> IPartComponentValue.ValueChanged
		{
			add
			{
				ToggleChanged += value;
			}
			remove
			{
				ToggleChanged -= value;
			}
		}
		public event EventHandler<EventArgs> Triggered;
		public AmmoConverter(AmmoConverterRules rules)
			: base(rules)
		{
			Rules = rules;
			_fromStorages = new IAmmoStorage[rules.From.Count];
			_toStorages = new IAmmoStorage[rules.To.Count];
		}
		/// <summary>
		/// Only the countdown goes into the integrity hash.
		/// </summary>
		public override void GetIntegrityHash(IntegrityHash iHash)
		{
			_cumulativeTime.GetIntegrityHash(iHash);
		}
		protected sealed override void OnAddedToPart2(Part part)
		{
			for (int i = 0; i < _fromStorages.Length; i++)
			{
				_fromStorages[i] = Part.GetComponent<IAmmoStorage>(Rules.From[i].Storage);
			}
			for (int j = 0; j < _toStorages.Length; j++)
			{
				_toStorages[j] = Part.GetComponent<IAmmoStorage>(Rules.To[j].Storage);
			}
			if (Rules.DelayTrigger.HasValue)
			{
				_delayTrigger = Part.GetComponent<IPartComponentTrigger>(Rules.DelayTrigger.Value);
				// Stays subscribed from part add to part remove, so a trigger resets the countdown
				// whether or not the converter is operational.
				_delayTrigger.Triggered += OnDelayTriggered;
			}
		}
		protected sealed override void OnRemovedFromPart2(Part part)
		{
			for (int i = 0; i < _fromStorages.Length; i++)
			{
				_fromStorages[i] = null;
			}
			for (int j = 0; j < _toStorages.Length; j++)
			{
				_toStorages[j] = null;
			}
			if (_delayTrigger != null)
			{
				_delayTrigger.Triggered -= OnDelayTriggered;
				_delayTrigger = null;
			}
		}
		protected sealed override void OnOperational()
		{
			Ship.Parts.BeforeFixedUpdate += OnOperationalFixedUpdate;
			// When loading with a saved countdown, that countdown is kept. Otherwise it starts at
			// InitialDelay, or at Interval.
			if (!IsLoading() || _cumulativeTime == Time.NegativeInfinity)
			{
				AmmoConverter ammoConverter = this;
				BuffableTime? initialDelay = Rules.InitialDelay;
				Time time = ((!initialDelay.HasValue) ? Rules.Interval.GetValue(Part) : initialDelay.GetValueOrDefault().GetValue(Part));
				ammoConverter._cumulativeTime = -time;
			}
		}
		protected sealed override void OnNonOperational()
		{
			Ship.Parts.BeforeFixedUpdate -= OnOperationalFixedUpdate;
			// Leaves _cumulativeTime unchanged.
			IsToggleOn = false;
		}
		private void OnOperationalFixedUpdate(object sender, FixedUpdateEventArgs args)
		{
			if (Sim == null)
			{
				return;
			}
			if (WantsAmmoConversion())
			{
				_cumulativeTime += args.FixedUpdater.Interval;
				// Several conversions can happen in one tick. With Interval 2s, countdown -0.5s
				// and a 3s tick, the time rises to 2.5, the first conversion brings it to 0.5, and
				// the second brings it to -1.5. The check is repeated each time, so storages can
				// stop the loop early.
				while (_cumulativeTime >= (Time)0f && WantsAmmoConversion())
				{
					_cumulativeTime -= Rules.Interval.GetValue(Part);
					for (int i = 0; i < _fromStorages.Length; i++)
					{
						IAmmoStorage ammoStorage = _fromStorages[i];
						AmmoConverterRules.AmmoInfo ammoInfo = Rules.From[i];
						BuffableInt quantity = ammoInfo.Quantity;
						ammoStorage.AddAmmo(-quantity.GetValue(Part));
					}
					for (int j = 0; j < _toStorages.Length; j++)
					{
						IAmmoStorage ammoStorage = _toStorages[j];
						AmmoConverterRules.AmmoInfo ammoInfo = Rules.To[j];
						BuffableInt quantity = ammoInfo.Quantity;
						ammoStorage.AddAmmo(quantity.GetValue(Part));
					}
					this.Triggered?.Invoke(this, EventArgs.Empty);
				}
				// The toggle is only turned on if the component is still operational after the
				// conversions.
				if (IsOperational)
				{
					IsToggleOn = true;
				}
			}
			else
			{
				// Restarts from a full Interval, not InitialDelay, so the next conversion comes
				// one interval after conditions allow it.
				_cumulativeTime = -Rules.Interval.GetValue(Part);
				IsToggleOn = false;
			}
		}
		/// <summary>
		/// Every source must hold enough ready ammo. With no destinations that is enough; otherwise
		/// at least one destination needs room. For example, MaxAmmo 10 with the default room 1
		/// needs Ammo at 9 or less.
		/// </summary>
		private bool WantsAmmoConversion()
		{
			for (int i = 0; i < _fromStorages.Length; i++)
			{
				BuffableInt? minQuantityForConversion = Rules.From[i].MinQuantityForConversion;
				int required = (minQuantityForConversion.HasValue ? minQuantityForConversion.GetValueOrDefault().GetValue(Part) : Rules.From[i].Quantity.GetValue(Part));
				if (_fromStorages[i].AmmoReadyToUse < required)
				{
					return false;
				}
			}
			if (_toStorages.Length == 0)
			{
				return true;
			}
			for (int j = 0; j < _toStorages.Length; j++)
			{
				BuffableInt? minQuantityForConversion = Rules.To[j].MinQuantityForConversion;
				int requiredRoom = (minQuantityForConversion.HasValue ? minQuantityForConversion.GetValueOrDefault().GetValue(Part) : 1);
				if (_toStorages[j].Ammo <= _toStorages[j].MaxAmmo - requiredRoom)
				{
					return true;
				}
			}
			return false;
		}
		private void OnDelayTriggered(object sender, EventArgs e)
		{
			// Discards any progress and waits DelayAfterTrigger from now.
			_cumulativeTime = -Rules.DelayAfterTrigger.GetValue(Part);
		}
	}
}
