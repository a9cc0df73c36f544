using Garvetix.Crew;
using Garvetix.Ships.Parts;
using Garvetix.Simulation.MediaEffects;
using Halfling.Geometry;

namespace Garvetix.Ships.Crew.Jobs
{
	partial class FireExtinguishJob
	{
		Vector2 FireCenter => new Vector2(_fireLoc.X + 0.5f, _fireLoc.Y + 0.5f);

		/// <summary>The middle of the burning cell, in the part there.</summary>
		protected override Destination GetDeliveryDestination()
			=> new Destination(Ship.Parts[_fireLoc, PartRectType.Physical], FireCenter);

		/// <summary>
		/// Starts the extinguisher's spray from where the crewman stands toward the fire, until the
		/// crewman leaves the job; one spray a crewman.
		/// </summary>
		void CreateMediaEffect(CrewSoul crewman)
		{
			if (Ship?.Sim == null || !crewman.IsOnShip || crewman.Job != this ||
				Rules.ExtingisherEffects == null || _effectNodes.ContainsKey(crewman))
				return;

			var location = crewman.ShipCrew.Location;
			var node = MultiMediaEffectNode.Alloc(Rules.ExtingisherEffects, Ship, location, location.DirectionTo(FireCenter));
			node.PlayContinuous();
			_effectNodes.Add(crewman, node);
		}
	}
}
