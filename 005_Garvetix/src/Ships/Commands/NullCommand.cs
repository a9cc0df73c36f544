/*
 * A placeholder command with a default ID that only tries to stop the ship: it asks the thrusters
 * for zero SRV and commits them. Its destinations are the ship's own position, and its arrival
 * time is zero. IsSatisfied and cloning throw NotSupportedException, and it has no rules.
 */
using Halfling.Graphics;
using Halfling.Geometry;
using Halfling.Timing;
using System;
using System.Collections.Generic;

namespace Garvetix.Ships.Commands
{
	class NullCommand : Command
	{
		public NullCommand( Ship ship ) : base( ship, default, false ) { }

		public override bool IsSatisfied() => throw new NotSupportedException();
		public override Vector2 GetNextCommandOrigin( Vector2 prevCommandOrigin ) => Ship.WorldCenter;
		public override (Vector2, Direction?) GetDestination() => (Ship.Physics.WorldCenter, default);
		public override void GetWorldDestinations( List<(Vector2, Direction, Time, Color)> dests, Vector2 origin )
			=> dests.Add( (Ship.WorldCenter, Ship.Rotation, PlayerTimeGiven, Settings.GetCurrentPlayerColor()) );
		public override void SetThrusterActivations()
		{
			// A zero desired SRV is set and committed on every call, so the ship keeps braking as
			// long as this command is active.
			Ship.Thrusters.CalculateDesiredSRV( Vector3.Zero, false );
			Ship.Thrusters.CommitActivationLevels();
		}

		protected override float GetPredictedArrivalTime( Command whoIsAsking ) => 0;
		protected override Command CloneSubclass( CommandID newID ) => throw new NotSupportedException();
		protected override BaseCommandRules GetCommandRules() => null;
	}
}
