/*
 * Keeps the ship wandering inside a patrol circle. The circle is centered on the AI origin, or on
 * the world origin when the parameters ask for it, and its radius comes from the parameters or
 * from the rules default. While the current move command still heads to a valid unreached point in
 * the circle, nothing changes. Otherwise it draws one random point, clamps it to where the mode
 * allows AI to go, and checks it against the inner minimum radius and location rules. Only then
 * does it retarget the existing move command or enqueue a new one. A rejected point is simply
 * retried on the next tick.
 */
using System;
using System.Collections.Generic;
using Garvetix.Data;
using Garvetix.Ships.Commands;
using Garvetix.Simulation;
using Garvetix.Simulation.Stasis;
using Halfling.Geometry;
using Halfling.Random;
using Halfling.Serialization;

namespace Garvetix.Ships.AI.StrategyModules;

[ReflectiveSerialization(Explicit = true)]
internal class AIAreaPatrolModule : AIStrategyModule
{
	public AIAreaPatrolModuleRules Rules { get; }

	public AIAreaPatrolModule(AIAreaPatrolModuleRules rules)
	{
		if (rules == null)
		{
			throw new ArgumentNullException("rules");
		}
		Rules = rules;
	}

	public override bool OnAITick(Ship ship, ShipAI ai)
	{
		SimRoot sim = ship.Sim;
		bool aroundWorldOrigin = ai.Parameters?.PatrolAroundWorldOrigin ?? false;
		Vector2 origin = (aroundWorldOrigin ? Vector2.Zero : ai.Origin);
		float? patrolRadius = ai.Parameters?.PatrolRadius;
		float radius = (patrolRadius.HasValue ? patrolRadius.GetValueOrDefault() : Rules.DefaultPatrolRadius);
		Circle patrolArea = new Circle(origin, radius);
		// Local functions capture patrolArea, ship and sim, so they see this tick's circle.
		bool HasValidPatrolCommand()
		{
			if (ship.Commands.CurConfirmedCommand is MoveCommand moveCommand && moveCommand.Location.HasValue)
			{
				Vector2 location = moveCommand.Location.Value;
				if (patrolArea.Contains(in location) && IsValidPatrolLoc(location))
				{
					return !moveCommand.IsSatisfied();
				}
			}
			return false;
		}
		bool IsValidPatrolLoc(Vector2 dest)
		{
			if (sim.ShouldAIAvoidLocation(dest, Rules.AvoidableDoodadTags, Rules.AvoidableDoodadBuffer))
			{
				return false;
			}
			// Occupancy is only checked for points the ship can see; unseen points pass.
			if (ship.Sensors.DetWorldSightCircle.Contains(in dest))
			{
				return !sim.Ships.DetHasIntersectingWith(new Circle(dest, ship.WorldBoundingRadius));
			}
			return true;
		}
		float? minPatrolRadius = ai.Parameters?.MinPatrolRadius;
		if (!HasValidPatrolCommand())
		{
			Vector2 patrolPoint = ship.Rand.PointInside(patrolArea);
			sim.Mode.ClampAIDestination(ship, ref patrolPoint);
			bool pathAllowed = true;
			if (minPatrolRadius.HasValue)
			{
				Circle circle = new Circle(origin, minPatrolRadius.GetValueOrDefault());
				Vector2 point = ship.DetWorldCenter;
				bool? allowed;
				// Only a ship already outside the inner circle is barred from paths crossing it;
				// inside, any point is allowed.
				if (!circle.Contains(in point))
				{
					allowed = !new Line(ship.DetWorldCenter, patrolPoint).IntersectsWith(in circle);
				}
				else
				{
					allowed = true;
				}
				pathAllowed = allowed.GetValueOrDefault();
			}
			if (pathAllowed && IsValidPatrolLoc(patrolPoint))
			{
				if (ship.Commands.CurConfirmedCommand is MoveCommand moveCommand)
				{
					// Reusing the confirmed move command changes its destination without
					// allocating a new command ID.
					moveCommand.Location = patrolPoint;
				}
				else
				{
					ship.Commands.EnqueueCommand(new MoveCommand(ship, ship.Commands.AllocGlobalCommandID(), patrolPoint));
				}
			}
		}
		return true;
	}

	public override AIStrategyModule Clone(AIParameters parameters)
	{
		return new AIAreaPatrolModule(Rules);
	}
}
