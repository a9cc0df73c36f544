using Garvetix.Crew;
using Garvetix.Ships.Roles;
using Halfling.Serialization.Generic;
using Halfling.Geometry;
using JetBrains.Annotations;
using System;
using System.Collections.Generic;
using Garvetix.Localization;

namespace Garvetix.Ships.Crew.Jobs
{
	/// <summary>
	/// Fallback job with the lowest priority. Crew counts and search origin are not supported for
	/// it.
	/// </summary>
	class IdleJob : Job
	{
		[UsedImplicitly]
		public override Parts.Part Part { get; }
		public override int DesiredCrew => throw new NotSupportedException();

		public override bool GetSearchOrigin(out Destination? origin, out float distanceToOrigin, List<Ship> additionalSearchShips)
			=> throw new NotSupportedException();

		public override int? GetPriority(CrewSoul c, bool maybeBeingReplaced = false)
			=> GetBaseRolePriority(null);

		/// <summary>Idle crew of the ship may stay idle whatever they carry; carried resources are put away elsewhere.</summary>
		public override bool IsValidFor(CrewSoul crew)
			=> crew.HomeShip == Ship;

		/// <summary>
		/// Crew with a source idle at a spot by it; crew without one wander in the part they are in,
		/// and crew outside a ship have nowhere to go.
		/// </summary>
		public override Destination GetDestination(CrewSoul c)
		{
			if (c.CrewSource != null)
				return new Destination(c.CrewSource.Part, c.CrewSource.GetIdleLocation());
			if (c.ShipCrew?.CurrentPart is { } part)
				return new Destination(part);
			return default;
		}

		public override string GetJobName(CrewSoul c)
		{
			if (c.CrewSource != null && c.ShipCrew?.CurrentPart == c.CrewSource.Part)
				return Strings.GetText("Jobs/IdleArrived");
			else if (c.CrewSource != null && c.Destination.Part == c.CrewSource.Part)
				return Strings.GetText("Jobs/IdleReturning");
			else
				return Strings.GetText("Jobs/IdleWandering");
		}

		public sealed override int? GetBaseRolePriority(Role role)
			=> -100000;

		protected override int GetTypeIntegrityHash() => 243954;

		public void WriteTo(GenericSerialWriter writer) => WriteAssignedCrew(writer);

		public void ReadFrom(GenericSerialReader reader) => ReadAssignedCrew(reader);
	}
}
