/*
 * Fetches extinguisher ammo for one fire cell and uses it there. Each delivery call spends one
 * unit; while time remains it counts _extinguishTimeLeft down by one crew update and keeps the
 * crewman in place, and once the time is used up it removes the fire. Only one crewman is wanted.
 * A media effect is created for each crewman on the simulation's non-deterministic queue and is
 * ended when that crewman is unassigned.
 */
using Garvetix.Data;
using Garvetix.Ships.Fire;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Ammo;
using Garvetix.Ships.Roles;
using Garvetix.Simulation.MediaEffects;
using Halfling;
using Halfling.Geometry;
using Halfling.Random;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using System;
using System.Collections.Generic;
using Garvetix.Localization;
using static Halfling.Mathx;
using Garvetix.Crew;

namespace Garvetix.Ships.Crew.Jobs
{
	partial class FireExtinguishJob : BaseAmmoFetchJob
	{
		/// <summary>
		/// Combined with a part in GetBaseRolePriority to form a role priority key for fire
		/// fighting.
		/// </summary>
		public static readonly ID<PartComponentRules> FakeComponentID = new("FireExtinguishJob");

		public override Part Part => null;

		readonly Dictionary<CrewSoul, MultiMediaEffectNode> _effectNodes = new();

		readonly IntVector2 _fireLoc;
		Time _extinguishTimeLeft;

		public FireRules Rules { get; }

		public FireExtinguishJob(FireRules rules, IntVector2 fireLoc, Rand rand)
			: base(rules.FireExtinguishAmmo)
		{
			Rules = rules;
			_fireLoc = fireLoc;
			// The total extinguish time is drawn at random from the rules when the job is created.
			_extinguishTimeLeft = rand.Time(rules.FireExtinguishTime);
		}

		public override void WriteTo(GenericSerialWriter writer)
		{
			base.WriteTo(writer);
			writer.WriteToPath("ExtinguishTimeLeft", _extinguishTimeLeft);
		}

		public override void ReadFrom(GenericSerialReader reader)
		{
			base.ReadFrom(reader);
			_extinguishTimeLeft = reader.ReadFromPath<Time>("ExtinguishTimeLeft");
		}

		public override string GetJobName(CrewSoul c)
		{
			if (c.CarriedAmmo.QuantityOfType(Rules.FireExtinguishAmmo) > 0)
			{
				return Strings.GetText("Jobs/FireExtinguishUse");
			}
			else
			{
				return Strings.FormatText("Jobs/FireExtinguishGetFmt",
					GameApp.Rules.GetAmmoRules(Rules.FireExtinguishAmmo).NameKey.Text.EscapeForXml());
			}
		}

		protected override void OnCrewUnassigned(CrewSoul crewman)
		{
			base.OnCrewUnassigned(crewman);
			if (_effectNodes.TryGetValue(crewman, out var effectNode))
			{
				Ship.Sim.EnqueueNonDeterministic(() =>
				{
					effectNode.EndContinuous();
				});
				_effectNodes.Remove(crewman);
			}
		}

		protected override void OnAmmoDelivered(
			CrewSoul crewman,
			out Destination newDest,
			out int anticipatedAmmoDelta)
		{
			crewman.CarriedAmmo = new CarriedAmmo(
				crewman.CarriedAmmo.Quantity - 1,
				crewman.CarriedAmmo.Type);
			// Reduces the base class's AnticipatedAmmoDelivery by the unit just used.
			anticipatedAmmoDelta = -1;

			if (_extinguishTimeLeft <= 0f)
			{
				Ship.Fires.RemoveFire(_fireLoc);
				newDest = crewman.Job?.GetDestination(crewman) ?? default;
			}
			else
			{
				// For example, at 10 crew updates per second each call removes 0.1 s.
				_extinguishTimeLeft -= 1f / crewman.Rules.CrewUpdatesPerSecond;
				newDest = new Destination(crewman.ShipCrew.CurrentPart, crewman.ShipCrew.Location);
			}

			if (Ship != null)
			{
				if (crewman.CarriedAmmo.Quantity <= 0)
				{
					// A crewman who has run out of ammo is released from the job.
					UnassignCrew(crewman);
					newDest = default;
				}
				else
				{
					if (!_effectNodes.ContainsKey(crewman))
						Ship.Sim.EnqueueNonDeterministic(() => CreateMediaEffect(crewman));
				}
			}
		}

		protected override int GetMaxDesiredCrew(int maxPickUp, out int ammoNeeded)
		{
			ammoNeeded = maxPickUp;
			// Exactly one crewman, who needs a full pickup.
			return 1;
		}

		public override int? GetBaseRolePriority(Role role)
		{
			int priority;
			if (Rules.AssociateFireExtinguishJobWithPart.HasValue)
			{
				var key = new PriorityKey(Rules.AssociateFireExtinguishJobWithPart.Value, FakeComponentID);
				if (!role.Priorities.TryGetValue(key, out priority))
					priority = Rules.DefaultFireExtinguishPriority;
			}
			else
			{
				priority = Rules.DefaultFireExtinguishPriority;
			}

			if (priority <= 0)
				return null;

			return priority;
		}

		/// <summary>
		/// Keeps this job open to crew whose source targets other parts.
		/// </summary>
		protected override bool OverrideExclusiveAssignment()
			=> true;

		protected override int GetTypeIntegrityHash() => 943783;
	}
}
