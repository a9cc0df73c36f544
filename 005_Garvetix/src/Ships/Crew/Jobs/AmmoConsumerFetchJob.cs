using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Ammo;
using Garvetix.Ships.Roles;
using Halfling;
using Halfling.Geometry;
using Halfling.Serialization.Generic;
using JetBrains.Annotations;
using System;
using System.Linq;
using Garvetix.Data;
using Garvetix.Localization;
using static Halfling.Mathx;
using Garvetix.Crew;

namespace Garvetix.Ships.Crew.Jobs
{
	/// <summary>
	/// Fetch job that supplies one ammo consumer part; the job's Part is always the consumer's
	/// part.
	/// </summary>
	[MeansImplicitUse]
	[UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
	class AmmoConsumerFetchJob : BaseAmmoFetchJob
	{
		readonly AmmoConsumer _consumer;

		public override Part Part => _consumer.Part;

		/// <summary>
		/// consumer.AmmoType is read before the null check, so a null consumer fails there with a
		/// NullReferenceException rather than the ArgumentNullException below.
		/// </summary>
		public AmmoConsumerFetchJob(AmmoConsumer consumer) : base(consumer.AmmoType)
		{
			if (consumer == null)
				throw new ArgumentNullException(nameof(consumer));

			_consumer = consumer;
		}

		public override string GetDebugText(CrewSoul crewman)
		{
			return $"{base.GetDebugText(crewman)}" +
				$"\nPart: {_consumer.Part.Rules.ID}" +
				$"\nAmmo Type: {_consumer.Rules.AmmoType}";
		}

		public override string ToString()
			=> $"{base.ToString()} for {_consumer.Part}";

		public override string GetJobName(CrewSoul c)
		{
			if (Part == null)
				return "";

			return IsDeliveringAmmo(c) ?
				Strings.FormatText("Jobs/AmmoDeliverFmt", _consumer.AmmoTypeRules.NameKey.Text.EscapeForXml(), Part.Rules.NameKey.Text.EscapeForXml()) :
				Strings.FormatText("Jobs/AmmoGetFmt", _consumer.AmmoTypeRules.NameKey.Text.EscapeForXml(), Part.Rules.NameKey.Text.EscapeForXml());
		}

		protected override void OnAmmoDelivered(
			CrewSoul crewman,
			out Destination newDest,
			out int anticipatedAmmoDelta)
		{
			// The crewman is unassigned before the hand-off so that, if re-assigned below, the
			// assign handlers run again and schedule a fresh pickup.
			UnassignCrew(crewman);
			// Int32.MaxValue lets the consumer take as much of the carried ammo as it will accept.
			_consumer.ReceiveAmmo(crewman, Int32.MaxValue);

			// The crewman stays on this job only while the job still wants more crew; otherwise it
			// leaves with no destination.
			if (AssignedCrew.Count < DesiredCrew)
			{
				AssignCrew(crewman);
				newDest = GetDestination(crewman);
			}
			else
			{
				newDest = default;

				// It's not an error to not have a destination.
				// If there's no destination, it means the crewman will leave this job in the next cycle,
				// and presumably be assigned another job.
			}
			// The unassign handler has already subtracted the delivered ammo from the anticipated
			// total, so no further delta is reported here.
			anticipatedAmmoDelta = 0;
		}

		protected override int GetMaxDesiredCrew(int maxPickUp, out int ammoNeeded)
		{
			// Look at the entire pipeline, not just the part itself.
			// This way, we only ever assign one crewman to bring ammo to that pipeline at a time.
			int currentAmmo = _consumer.Storage.AnticipatedAmmo +
				(_consumer.AdditionalStorageForJobPriority?.Sum(s => s.Ammo) ?? 0);
			int maxAmmo = _consumer.Storage.MaxAmmo +
				(_consumer.AdditionalStorageForJobPriority?.Sum(s => s.MaxAmmo) ?? 0);
			// Ammo is wanted only once the pipeline is at least ResupplyThreshold below full.
			// Example: max 100, current 90, threshold 5 gives 100 - 90 - 4 = 6 needed.
			ammoNeeded = maxAmmo - currentAmmo - (_consumer.Rules.ResupplyThreshold - 1);

			// Example: 6 ammo needed with a pickup of 4 gives ceiling(1.5) = 2 extra crew. Zero or
			// negative need adds nothing beyond the crew already assigned.
			return AssignedCrew.Count + (int)Mathx.Ceiling(ammoNeeded / (double)maxPickUp);
		}

		protected override Destination GetDeliveryDestination()
			=> new(_consumer.Part, _consumer.DeliveryLocation);

		public override int? GetBaseRolePriority(Role role)
		{
			if (!role.Priorities.TryGetValue(_consumer.Rules.PriorityKey, out int priority))
				priority = _consumer.Rules.DefaultPriority;

			// A priority of zero or below means this role never takes the job.
			if (priority <= 0)
				return null;

			if (_consumer.IsOperational)
				return priority;
			else
				// This makes sure that all offline jobs are always lower priority than online jobs.
				return priority - 1000;
		}

		/// <summary>
		/// Fixed per-type value; changing it makes this job's saved state not match.
		/// </summary>
		protected override int GetTypeIntegrityHash()
			=> 49264;

		/// <summary>
		/// True only if some targeted supplier is reachable by path from the consumer and has a
		/// storage of this ammo type that can give ammo.
		/// </summary>
		protected override bool HasTargetedSuppliers()
		{
			if (_consumer.TargetedSuppliers == null)
				return false;

			foreach (var supplierPart in _consumer.TargetedSuppliers)
			{
				if (!supplierPart.IsPathContiguousWith(Part))
					continue;

				foreach (var storage in BaseAmmoStorage.GetAllOfTypeOnPart(AmmoType, supplierPart))
				{
					if (!storage.CanGiveAmmoAnticipated)
						continue;

					return true;
				}
			}
			return false;
		}

		protected override bool IsSupplierTargetingThisJob(Part supplier)
			=> _consumer.IsTargetingSupplier(supplier);
	}
}
