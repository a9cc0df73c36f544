using Garvetix.Ships.Roles;
using Halfling.Geometry;
using JetBrains.Annotations;
using System;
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

		public override bool GetSearchOrigin(out IntRect? origin, out float distanceToOrigin)
			=> throw new NotSupportedException();

		public override int? GetPriority(Crewman c)
			=> GetBaseRolePriority(null);

		public override string GetJobName(Crewman c)
		{
			if (c.CrewSource != null && c.CurrentPart == c.CrewSource.Part)
				return Strings.GetText("Jobs/IdleArrived");
			else if (c.CrewSource != null && c.Destination.Part == c.CrewSource.Part)
				return Strings.GetText("Jobs/IdleReturning");
			else
				return Strings.GetText("Jobs/IdleWandering");
		}

		public sealed override int? GetBaseRolePriority(Role role)
			=> -100000;

		protected override int GetTypeIntegrityHash() => 243954;
	}
}
