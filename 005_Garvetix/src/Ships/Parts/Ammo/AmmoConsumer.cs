/*
 * Manages a part component that asks crew to bring one ammo type to a storage on the same part and
 * accepts the ammo they carry. AmmoConsumerRules is read from serialized rules and, while it is
 * read, adds a fetch-priority entry to the owning part's rules if none with its key exists yet.
 * When added to a part, an AmmoConsumer registers in a static per-ammo-type, per-part table, binds
 * its storage, and reports its fetch job's expected delivery to that storage. The fetch job sits
 * on the ship's job list either from attach to detach or only while operational. Supplier targets
 * are kept both in the instance and in a static reverse table, and are restored from ship metadata
 * on attach.
 */
using Halfling.Geometry;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Garvetix.Crew;
using Garvetix.Data;
using Garvetix.Game.Multiplayer;
using Garvetix.Localization;
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Crew;
using Garvetix.Ships.Crew.Jobs;
using Garvetix.Ships.Parts.Ammo;
using Garvetix.Ships.Roles;
using Garvetix.Simulation.MediaEffects;
using Halfling;
using Halfling.Collections;
using Halfling.PortableHashing;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;

namespace Garvetix.Ships.Parts.Ammo
{
	[ReflectivePortableHashing(Explicit = true)]
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "AmmoConsumer")]
	internal class AmmoConsumerRules : OperationalPartComponentRules
	{
		[SerializeAttribute(Optional = true)]
		[PortableHashAttribute]
		public int ResupplyThreshold = 1;
		/// <summary>
		/// Decides when the fetch job is on the ship's job list: true means from OnPartAttached to
		/// OnPartDetaching, false means only between OnOperational and OnNonOperational.
		/// </summary>
		[SerializeAttribute(Optional = true)]
		[PortableHashAttribute]
		public bool AllowNonOperationalMinPriorityDelivery = true;
		[SerializeAttribute]
		[PortableHashAttribute]
		public ID<AmmoRules> AmmoType;
		[SerializeAttribute]
		[PortableHashAttribute]
		public ID<PartComponentRules> Storage;
		[SerializeAttribute]
		[PortableHashAttribute]
		public int DefaultPriority;
		[SerializeAttribute(Optional = true)]
		[PortableHashAttribute]
		public ID<PartComponentRules>? OverridePriorityKey;
		[SerializeAttribute(Optional = true)]
		[PortableHashAttribute]
		public KeyString OverridePriorityName;
		[SerializeAttribute(Optional = true)]
		[PortableHashAttribute]
		public ID<PartComponentRules>[] AdditionalStorageForJobPriority;
		[SerializeAttribute(Optional = true)]
		[PortableHashAttribute]
		public Vector2? DeliveryLocation;
		[SerializeAttribute(Optional = true)]
		public MultiMediaEffectRules ReceiveAmmoMediaEffects;
		public readonly PriorityKey PriorityKey;
		public override bool CanBeCrewSourceTarget => true;
		/// <summary>
		/// Offers only this consumer's own ammo type.
		/// </summary>
		public override IEnumerable<ID<AmmoRules>> CanBeAmmoSupplierTargetForTypes
		{
			get
			{
				yield return this.AmmoType;
			}
		}
		[GenericConstructor]
		public AmmoConsumerRules(GenericSerialReader reader)
		{
			// Fields must be read first, because AmmoType and OverridePriorityKey feed the key and
			// the name below.
			reader.ReflectiveRead(this, false, null, null);
			this.PriorityKey = new PriorityKey(base.PartRules.ID, this.OverridePriorityKey ?? base.ID);
			// The part rules being read in the current serialization operation. An entry is added
			// only when no entry with this key exists, so for consumers sharing a key the first
			// one read sets the name and default priority.
			PartRules customObject = SerialState.CurrentOperation.GetCustomObject<PartRules>();
			if (customObject.PriorityInfos.All((PriorityInfo pi) => pi.Key != this.PriorityKey))
			{
				AmmoRules ammoRules = GameApp.Rules.GetAmmoRules(this.AmmoType);
				// The cast lets the override name and the formatted "JobNames/AmmoFetchFmt" text,
				// filled with the ammo's name key, share one type for the ?? fallback.
				customObject.PriorityInfos.Add(new PriorityInfo(this.PriorityKey, (Halfling.Gui.Components.Text.ITextProvider)this.OverridePriorityName ?? Strings.KeyStringFmt("JobNames/AmmoFetchFmt", new object[]
				{
					ammoRules.NameKey
				}), this.DefaultPriority, 1));
			}
		}
		public override PartComponent CreateComponent()
		{
			return new AmmoConsumer(this);
		}
	}
	internal class AmmoConsumer : OperationalPartComponent, IAnticipatedAmmoSource
	{
		/// <summary>
		/// Ammo type, then part, then the consumers of that type on that part. ConditionalWeakTable
		/// keys do not keep parts alive.
		/// </summary>
		private static readonly ConcurrentDictionary<ID<AmmoRules>, ConditionalWeakTable<Part, List<AmmoConsumer>>> s_partAmmoConsumers = new ConcurrentDictionary<ID<AmmoRules>, ConditionalWeakTable<Part, List<AmmoConsumer>>>();
		/// <summary>
		/// Reverse index of _targetedSuppliers: supplier part to the consumers targeting it.
		/// </summary>
		private static readonly ConditionalWeakTable<Part, List<AmmoConsumer>> s_supplierTargets = new ConditionalWeakTable<Part, List<AmmoConsumer>>();
		private readonly AmmoConsumerFetchJob _ammoConsumerFetchJob;
		/// <summary>
		/// Created lazily and set back to null when its last entry is removed.
		/// </summary>
		private HashSet<Part> _targetedSuppliers;
		public AmmoConsumerRules Rules
		{
			get;
		}
		public ID<AmmoRules> AmmoType => Rules.AmmoType;
		public AmmoRules AmmoTypeRules => GameApp.Rules.GetAmmoRules(this.AmmoType);
		public IAmmoStorage Storage
		{
			get;
			private set;
		}
		/// <summary>
		/// Reads Storage, which is only set between OnAddedToPart2 and OnRemovedFromPart2.
		/// </summary>
		public bool CanReceiveAmmo => Storage.Ammo < Storage.MaxAmmo;

		public IReadOnlyCollection<IAmmoStorage> AdditionalStorageForJobPriority
		{
			get;
			private set;
		}
		public IReadOnlyCollection<Part> TargetedSuppliers => _targetedSuppliers;
		public override bool HasSaveState => true;

		public Vector2? DeliveryLocation
		{
			get
			{
				Vector2? deliveryLocation = Rules.DeliveryLocation;
				if (deliveryLocation == null)
				{
					return null;
				}
				return Part.TransformPointFromRules(deliveryLocation.GetValueOrDefault());
			}
		}
		public AmmoConsumer(AmmoConsumerRules rules)
			: base(rules)
		{
			Rules = rules;
			// Created once per consumer; the same instance is added to and removed from the ship's
			// job list.
			_ammoConsumerFetchJob = new AmmoConsumerFetchJob(this);
		}
		public int ReceiveAmmo(CrewSoul crewman, int maxToReceive = int.MaxValue)
		{
			if (crewman == null)
			{
				throw new ArgumentNullException("crewman");
			}
			// Accepts nothing unless there is room and the crewman carries some of this consumer's
			// ammo type.
			if (CanReceiveAmmo && crewman.CarriedAmmo.QuantityOfType(Rules.AmmoType) > 0)
			{
				int room = Storage.MaxAmmo - Storage.Ammo;
				// The amount is capped by room, by the crewman's whole carried quantity and by
				// maxToReceive. For example, storage 7 of 10 gives room 3, and a crewman carrying
				// 5 with the default limit gives received 3.
				int received = Mathx.Min(room, Mathx.Min(crewman.CarriedAmmo.Quantity, maxToReceive));
				// Only the accepted amount leaves the carried load, so in the example above the
				// other 2 stay with the crewman.
				crewman.CarriedAmmo = crewman.CarriedAmmo.UpdateQuantity(crewman.CarriedAmmo.Quantity - received);
				Storage.AddAmmo(received);
				// Effects play only when something actually moved, for example not when
				// maxToReceive is 0.
				if (received > 0)
				{
					PlayOneShotMediaEffects(Rules.ReceiveAmmoMediaEffects);
				}
				return received;
			}
			return 0;
		}
		public override void WriteTo(GenericSerialWriter writer)
		{
			base.WriteTo(writer);
			// Fetch-job state is kept under the "AmmoFetchJob" path, which ReadFrom reads back.
			_ammoConsumerFetchJob.WriteTo(writer.GetWriterAtPath("AmmoFetchJob"));
		}
		public override void ReadFrom(GenericSerialReader reader)
		{
			base.ReadFrom(reader);
			_ammoConsumerFetchJob.ReadFrom(reader.GetReaderAtPath("AmmoFetchJob"));
		}
		public override IEnumerable<Job> GetJobs()
		{
			yield return _ammoConsumerFetchJob;
		}
		/// <summary>
		/// Keeps both indexes in step. A duplicate throws before the static table is touched.
		/// </summary>
		public void AddSupplierTarget(Part supplierPart)
		{
			if (supplierPart == null)
			{
				throw new ArgumentNullException("supplierPart");
			}
			if (_targetedSuppliers == null)
			{
				_targetedSuppliers = new HashSet<Part>();
			}
			if (!_targetedSuppliers.Add(supplierPart))
			{
				throw new InvalidOperationException("The specified supplier part was already targeted.");
			}
			List<AmmoConsumer> orCreateValue = s_supplierTargets.GetOrCreateValue(supplierPart);
			orCreateValue.Add(this);
		}
		/// <summary>
		/// The supplier must have been added before. Dropping the empty set and the empty static
		/// entry lets IsTargetingSupplier and DoesSupplierHaveTarget report false.
		/// </summary>
		public void RemoveSupplierTarget(Part supplierPart)
		{
			if (supplierPart == null)
			{
				throw new ArgumentNullException("supplierPart");
			}
			if (!_targetedSuppliers.Remove(supplierPart))
			{
				throw new InvalidOperationException("The specified supplier part was not being targeted.");
			}
			if (_targetedSuppliers.Count == 0)
			{
				_targetedSuppliers = null;
			}
			if (!s_supplierTargets.TryGetValue(supplierPart, out var consumers))
			{
				throw new InvalidOperationException("Internal error.");
			}
			consumers.Remove(this);
			if (consumers.Count == 0)
			{
				s_supplierTargets.Remove(supplierPart);
			}
		}
		public bool IsTargetingSupplier(Part supplierPart)
		{
			return _targetedSuppliers?.Contains(supplierPart) ?? false;
		}
		/// <summary>
		/// Reports the fetch job's expected delivery, whatever storage is asked about.
		/// </summary>
		int IAnticipatedAmmoSource.GetAnticipatedAmmoFor(IAmmoStorage storage)
		{
			return _ammoConsumerFetchJob.AnticipatedAmmoDelivery;
		}
		/// <summary>
		/// Returns the live registration list, or an empty sequence when there is none.
		/// </summary>
		public static IEnumerable<AmmoConsumer> GetAllOfTypeOnPart(ID<AmmoRules> ammoType, Part part)
		{
			if (part == null)
			{
				throw new ArgumentNullException("part");
			}
			if (s_partAmmoConsumers.TryGetValue(ammoType, out var consumersByPart) && consumersByPart.TryGetValue(part, out var consumers))
			{
				return consumers;
			}
			return Enumerable.Empty<AmmoConsumer>();
		}
		/// <summary>
		/// Appends to the caller's collection without clearing it.
		/// </summary>
		public static void GetSupplierTargets(Part supplier, ICollection<AmmoConsumer> targets)
		{
			if (supplier == null)
			{
				throw new ArgumentNullException("supplier");
			}
			if (targets == null)
			{
				throw new ArgumentNullException("targets");
			}
			if (s_supplierTargets.TryGetValue(supplier, out var consumers))
			{
				targets.AddRange(consumers);
			}
		}
		public static bool IsSupplierTargetingPart(Part supplier, Part target)
		{
			if (supplier == null)
			{
				throw new ArgumentNullException("supplier");
			}
			if (target == null)
			{
				throw new ArgumentNullException("target");
			}
			if (s_supplierTargets.TryGetValue(supplier, out var consumers))
			{
				return consumers.Any((AmmoConsumer ac) => ac.Part == target);
			}
			return false;
		}
		public static bool DoesSupplierHaveTarget(Part supplier)
		{
			if (supplier == null)
			{
				throw new ArgumentNullException("supplier");
			}
			// Correct because RemoveSupplierTarget deletes a supplier's entry when its last
			// consumer leaves.
			return s_supplierTargets.TryGetValue(supplier, out _);
		}
		protected sealed override void OnAddedToPart2(Part part)
		{
			// Registers this consumer under its ammo type and part, creating both table levels on
			// first use.
			ConditionalWeakTable<Part, List<AmmoConsumer>> consumersByPart = s_partAmmoConsumers.GetOrAdd(AmmoType, (ID<AmmoRules> _) => new ConditionalWeakTable<Part, List<AmmoConsumer>>());
			List<AmmoConsumer> consumers = consumersByPart.GetValue(part, (Part _) => new List<AmmoConsumer>());
			consumers.Add(this);
			// The storage must exist on the part. Registering as an expected source lets the
			// storage count ammo that is on its way.
			Storage = part.GetComponent<IAmmoStorage>(Rules.Storage);
			Storage.AddAnticipatedAmmoSource(this);
			if (Rules.AdditionalStorageForJobPriority != null)
			{
				// Keeps the order of the rules' ID array.
				List<IAmmoStorage> additionalStorages = new List<IAmmoStorage>(Rules.AdditionalStorageForJobPriority.Length);
				for (int i = 0; i < Rules.AdditionalStorageForJobPriority.Length; i++)
				{
					additionalStorages.Add(Part.GetComponent<IAmmoStorage>(Rules.AdditionalStorageForJobPriority[i]));
				}
				AdditionalStorageForJobPriority = additionalStorages.AsReadOnly();
			}
		}
		protected sealed override void OnRemovedFromPart2(Part part)
		{
			// Throws if the consumer was never registered for this part and ammo type.
			if (!s_partAmmoConsumers.TryGetValue(AmmoType, out var consumersByPart) || !consumersByPart.TryGetValue(part, out var consumers) || !consumers.Remove(this))
			{
				throw new InvalidOperationException("Was not associated with part.");
			}
			Storage.RemoveAnticipatedAmmoSource(this);
			// After this, CanReceiveAmmo and ReceiveAmmo cannot be used until the component is
			// added to a part again.
			Storage = null;
			AdditionalStorageForJobPriority = null;
		}
		protected sealed override void OnPartAttached()
		{
			if (Rules.AllowNonOperationalMinPriorityDelivery)
			{
				Ship.Jobs.AddJob(_ammoConsumerFetchJob);
			}
			// Restores targets saved under this part's key. Suppliers that are gone, or can no
			// longer supply this ammo type, are skipped.
			PartSaveData key = new PartSaveData(Part);
			if (!Ship.Metadata.AmmoSupplierTargets.TryGetKeys(key, out var keys))
			{
				return;
			}
			foreach (PartSaveData supplierKey in keys)
			{
				Part exactPart = Ship.Parts.GetExactPart(supplierKey);
				if (exactPart != null && exactPart.Rules.CanBeAmmoSupplierForType(Rules.AmmoType))
				{
					AddSupplierTarget(exactPart);
				}
			}
		}
		protected sealed override void OnPartDetaching()
		{
			if (Rules.AllowNonOperationalMinPriorityDelivery)
			{
				Ship.Jobs.RemoveJob(_ammoConsumerFetchJob);
			}
			// Each removal shrinks the set and sets it to null when it is empty, which ends the
			// loop.
			while (_targetedSuppliers != null && _targetedSuppliers.Count > 0)
			{
				RemoveSupplierTarget(_targetedSuppliers.GetAnyItem());
			}
		}
		protected sealed override void OnOperational()
		{
			// With the flag false, the job's presence follows the operational state.
			if (!Rules.AllowNonOperationalMinPriorityDelivery)
			{
				Ship.Jobs.AddJob(_ammoConsumerFetchJob);
			}
		}
		protected sealed override void OnNonOperational()
		{
			if (!Rules.AllowNonOperationalMinPriorityDelivery)
			{
				Ship.Jobs.RemoveJob(_ammoConsumerFetchJob);
			}
		}
	}
}
