/*
 * Takes the ship out of the sector through an FTL gate. On first need it picks the gate nearest
 * the ship and remembers its ID, then either drives an FtlGateJumpCommand at a spawned gate or
 * moves to a gate still held in stasis. When the jump is ready it plays the jump-out animation and
 * records a removal time. From then on each tick only waits for that time and then removes the
 * ship through the deterministic queue. Returning false means no gate exists.
 */
using System.Linq;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Modes.Career.TradeRoutes;
using Garvetix.Ships.Commands;
using Garvetix.Ships.Special;
using Garvetix.Simulation;
using Garvetix.Simulation.Stasis;
using Halfling.Geometry;
using Halfling.Pooling;
using Halfling.Serialization;
using Halfling.Timing;

namespace Garvetix.Ships.AI.StrategyModules;

[ReflectiveSerialization(Explicit = true)]
internal partial class AIExitSectorModule : AIStrategyModule
{
	/// <summary>
	/// Serialized and hashed so that every simulation heads for the same gate.
	/// </summary>
	[Serialize(Optional = true)]
	public ObjectID? DestinationID { get; set; }

	/// <summary>
	/// Set when the jump-out animation starts; while it has a value the ship no longer steers.
	/// </summary>
	[Serialize(Optional = true)]
	private Time? _ftlRemoveAt;

	public override void GetIntegrityHash(IntegrityHash iHash)
	{
		base.GetIntegrityHash(iHash);
		(DestinationID ?? default(ObjectID)).GetIntegrityHash(iHash);
	}

	public override bool OnAITick(Ship ship, ShipAI ai)
	{
		SimRoot sim = ship.Sim;
		if (_ftlRemoveAt.HasValue)
		{
			if (sim.LogicalTime >= _ftlRemoveAt.Value)
			{
				sim.EnqueueDeterministic(ship.UniqueID, delegate
				{
					sim.Ships.Remove(ship, true, false);
				});
			}
			return true;
		}
		// A saved destination that is no longer in the simulation yields no value, so a new
		// nearest gate is chosen.
		MetaShip? metaShip = MetaShip.GetInSim(sim, DestinationID);
		if (!metaShip.HasValue)
		{
			using TempList<MetaShip> gates = TempList<MetaShip>.Alloc();
			foreach (MetaFtlGate gate in FtlGate.GetGates(sim))
			{
				gates.Add(gate.MetaShip);
			}
			// Squared distances give the same nearest gate as true distances without square roots.
			metaShip = gates.Count > 0 ? (MetaShip?)gates.MinBy((MetaShip d) => d.DetWorldCenter.DistanceSquaredTo(ship.DetWorldCenter)) : null;
			DestinationID = metaShip?.UniqueID;
		}
		if (!metaShip.HasValue)
		{
			return false;
		}
		Ship gateShip = metaShip.Value.Ship;
		if (gateShip != null)
		{
			UpdateForPhysicalGate(sim, ship, gateShip);
		}
		else
		{
			StasisSpawner spawner = metaShip.Value.Spawner;
			UpdateForStasisGate(ship, spawner);
		}
		return true;
	}

	/// <summary>
	/// _ftlRemoveAt is not copied, so a clone never inherits a pending removal.
	/// </summary>
	public override AIStrategyModule Clone(AIParameters parameters)
	{
		// Copies the destination into an AIExitSectorModule.
		return new AIExitSectorModule
		{
			DestinationID = DestinationID
		};
	}

	/// <summary>
	/// A gate still in stasis has no ship to jump through: the ship moves to the gate's place
	/// (the move waits on the gate's ID, so it turns into a follow of the gate once the gate
	/// spawns), and jumps out there.
	/// </summary>
	private void UpdateForStasisGate(Ship ship, StasisSpawner spawner)
	{
		SimRoot sim = ship.Sim;
		if (ship.Commands.CurConfirmedCommand is MoveCommand moveCommand && moveCommand.TargetObjectID == spawner.ReservedObjectID)
		{
			// The jump starts only after the move has arrived and the FTL drive reports ready;
			// until then the move keeps running.
			if (moveCommand.IsSatisfied() && ship.Ftl.IsReadyToJump)
			{
				ship.Renderer.AnimateFtlJumpOut(ship.DetWorldCenter.DirectionTo(spawner.Location));
				_ftlRemoveAt = sim.LogicalTime + ship.Rules.FtlEffects.TotalDuration;
			}
		}
		else
		{
			ship.Commands.EnqueueCommand(new MoveCommand(ship, ship.Commands.AllocGlobalCommandID(), spawner.Location)
			{
				TargetObjectID = spawner.ReservedObjectID
			});
			_ftlRemoveAt = null;
		}
	}

	private void UpdateForPhysicalGate(SimRoot sim, Ship ship, Ship gateShip)
	{
		if (ship.Commands.CurConfirmedCommand is FtlGateJumpCommand ftlGateJumpCommand && ftlGateJumpCommand.Target == gateShip)
		{
			// Waits until the jump command is preparing to jump and the drive is ready, then
			// animates along the gate's flight direction.
			if (ftlGateJumpCommand.PreparingToJump && ship.Ftl.IsReadyToJump)
			{
				ship.Renderer.AnimateFtlJumpOut(gateShip.WorldFlightDirection, gateShip);
				_ftlRemoveAt = sim.LogicalTime + ship.Rules.FtlEffects.TotalDuration;
			}
		}
		else
		{
			ship.Commands.EnqueueCommand(new FtlGateJumpCommand(ship, ship.Commands.AllocGlobalCommandID(), gateShip));
			_ftlRemoveAt = null;
		}
	}
}
