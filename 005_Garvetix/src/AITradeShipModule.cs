/*
 * Runs the NPC trade ships of career mode, both as a spawned ship steered by an AI strategy module
 * and as a stasis spawner while the ship is not spawned. On every AI tick the module resolves its
 * destination through the TradeRoutesManager and picks a new one when the old one is gone or
 * invalid. It then branches on whether the destination is a gate or a station, and on whether that
 * destination is a physical ship or a stasis spawner. At a physical station the trader follows the
 * station and runs manual transfer jobs for resources and crew; at a stasis station the trade is
 * done instantly. At a gate the trader jumps out and is removed after a delay. When the ship
 * despawns, StasisTradeShip carries the module's destination over so the route continues in
 * stasis.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Garvetix.Crew;
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Generators.Simulation;
using Garvetix.Resources;
using Garvetix.Ships;
using Garvetix.Ships.AI;
using Garvetix.Ships.Commands;
using Garvetix.Ships.Crew;
using Garvetix.Ships.Crew.Jobs;
using Garvetix.Ships.Resources;
using Garvetix.Ships.Special;
using Garvetix.Simulation;
using Garvetix.Simulation.Stasis;
using Halfling;
using Halfling.Geometry;
using Halfling.Pooling;
using Halfling.Serialization;
using Halfling.Timing;

namespace Garvetix
{
	namespace Modes.Career.TradeRoutes
	{
		[ReflectiveSerialization(Explicit=true)]
		[SerialDerivedType(TypeName="TradeShip")]
		[Halfling.PortableHashing.ReflectivePortableHashing(Explicit=true)]
		internal class AITradeShipModuleRules : AIStrategyModuleRules
		{
			/// <summary>
			/// The parameters are ignored, so every module starts with no destination, no trade and
			/// no pending removal.
			/// </summary>
			public override AIStrategyModule CreateModule(AIParameters parameters)
			{
				return new AITradeShipModule();
			}
		}

		[ReflectiveSerialization(Explicit=true)]
		internal partial class AITradeShipModule : AIStrategyModule
		{
			/// <summary>
			/// UniqueID of the destination MetaShip; null means none is chosen yet and the next
			/// tick picks one.
			/// </summary>
			[Serialize(Optional=true)]
			public ObjectID? DestinationID { get; set; }

			/// <summary>
			/// Logical time at which the ship is deleted after its jump-out animation; while it is
			/// set, OnAITick does nothing but wait for it.
			/// </summary>
			[Serialize(Optional=true)]
			private Time? _ftlRemoveAt = default(Time?);

			/// <summary>
			/// Set only by UpdateForPhysicalStation after InitiateTrade, and cleared once the
			/// transfers and crew moves have drained; StasisTradeShip.OnShipDespawning reads it.
			/// </summary>
			[Serialize(Optional=true)]
			public bool TradeInProgress { get; private set; }

			public override void GetIntegrityHash(IntegrityHash iHash)
			{
				base.GetIntegrityHash(iHash);
				// A null destination hashes as the default ObjectID.
				DestinationID.GetValueOrDefault().GetIntegrityHash(iHash);
			}

			public override void OnEnteringStasis(Ship ship)
			{
				base.OnEnteringStasis(ship);
				DestinationID = null;
			}

			public override bool OnAITick(Ship ship, ShipAI ai)
			{
				SimRoot sim = ship.Sim;
				TradeRoutesManager trm = ((CareerSimModeManager)sim.Mode).TradeRoutes;
				// The removal is enqueued deterministically, keyed by the ship's UniqueID, and the
				// tick still returns true so no other steering happens after a jump-out.
				if (_ftlRemoveAt.HasValue)
				{
					Time removeAt = _ftlRemoveAt.GetValueOrDefault();
					if (sim.LogicalTime >= removeAt)
					{
						sim.EnqueueDeterministic(ship.UniqueID, delegate
						{
							sim.Ships.Remove(ship, true, false);
						});
					}
					return true;
				}
				MetaShip? destination = MetaShip.GetInSim(sim, DestinationID);
				// The stale destination, which may be null, is handed to PickNextTradeDestination
				// as the place the ship is coming from.
				if (!destination.HasValue || !trm.IsValidTradeDestination(destination.Value))
				{
					destination = trm.PickNextTradeDestination(destination);
					DestinationID = destination?.UniqueID;
				}
				// No destination is available, so the ship idles this tick and tries again on the
				// next.
				if (!destination.HasValue)
				{
					return true;
				}
				// A spawned destination is checked for a gate before a station, so an object that
				// is both is treated as a gate; a destination that is neither gets no command.
				Ship? destShip = destination.Value.Ship;
				if (destShip != null)
				{
					if (FtlGate.GetGate(destShip) != null)
					{
						UpdateForPhysicalGate(sim, trm, ship, destShip);
					}
					else if (SpaceStation.GetStation(destShip, true) != null)
					{
						UpdateForPhysicalStation(trm, ship, destShip);
					}
				}
				else
				{
					StasisSpawner destSpawner = destination.Value.Spawner;
					if (StasisFtlGate.GetGate(destSpawner) != null)
					{
						UpdateForStasisGate(ship, destSpawner);
					}
					else if (StasisSpaceStation.GetStation(destSpawner, true) != null)
					{
						UpdateForStasisStation(trm, ship, destSpawner);
					}
				}
				return true;
			}

			public override AIStrategyModule Clone(AIParameters parameters)
			{
				// Only the destination is copied; the trade flag and any pending removal start
				// cleared.
				return new AITradeShipModule { DestinationID = DestinationID };
			}

			private void UpdateForPhysicalGate(SimRoot sim, TradeRoutesManager trm, Ship ship, Ship gateShip)
			{
				// If the current command is not a jump to this gate, a new one is enqueued and any
				// scheduled removal is dropped. Once the jump is preparing and the FTL drive is
				// ready, removal is scheduled; this happens only once, because OnAITick returns
				// early while _ftlRemoveAt is set.
				if (ship.Commands.CurConfirmedCommand is FtlGateJumpCommand c && c.Target == gateShip)
				{
					if (c.PreparingToJump && ship.Ftl.IsReadyToJump)
					{
						ship.Renderer.AnimateFtlJumpOut(gateShip.WorldFlightDirection, gateShip);
						_ftlRemoveAt = sim.LogicalTime + trm.Rules.FtlRemoveDelay;
					}
				}
				else
				{
					ship.Commands.EnqueueCommand(new FtlGateJumpCommand(ship, ship.Commands.AllocGlobalCommandID(), gateShip, CollisionAvoidanceFlags.All), false, true);
					_ftlRemoveAt = null;
				}
				TradeInProgress = false;
			}

			/// <summary>
			/// A gate still in stasis has no ship: the trader moves to the gate's place (the move
			/// waits on the gate's ID and becomes a follow of the gate once it spawns), and jumps
			/// out there.
			/// </summary>
			private void UpdateForStasisGate(Ship ship, StasisSpawner gateSpawner)
			{
				SimRoot sim = ship.Sim;
				if (ship.Commands.CurConfirmedCommand is MoveCommand c && c.TargetObjectID == gateSpawner.ReservedObjectID)
				{
					if (c.IsSatisfied() && ship.Ftl.IsReadyToJump)
					{
						TradeRoutesManager trm = ((CareerSimModeManager)sim.Mode).TradeRoutes;
						// With no gate ship to take a heading from, the jump direction runs from
						// the ship's centre toward the gate's stored location.
						ship.Renderer.AnimateFtlJumpOut(ship.DetWorldCenter.DirectionTo(gateSpawner.Location));
						_ftlRemoveAt = sim.LogicalTime + trm.Rules.FtlRemoveDelay;
					}
				}
				else
				{
					ship.Commands.EnqueueCommand(new MoveCommand(ship, ship.Commands.AllocGlobalCommandID(), gateSpawner.Location, null, CollisionAvoidanceFlags.All)
					{
						TargetObjectID = gateSpawner.ReservedObjectID
					}, false, true);
					_ftlRemoveAt = null;
				}
				TradeInProgress = false;
			}

			private void UpdateForPhysicalStation(TradeRoutesManager trm, Ship ship, Ship stationShip)
			{
				// There are three states. If the ship is not following the station, a follow is
				// enqueued. If it is following and not yet trading, arrival is tested. If it is
				// trading, it waits until no manual external transfer jobs remain, no crew is
				// off-ship and no on-ship crew is unassigned, then moves on.
				if (ship.Commands.CurConfirmedCommand is FollowCommand c && c.Target == stationShip)
				{
					if (TradeInProgress)
					{
						if (!(ship.Resources.HasManualExternalTransferJobs()) && ship.Crew.OffShipAssigned.Count == 0 && !(ship.Crew.OnShipUnassigned.Any<ShipCrew>()))
						{
							DestinationID = trm.PickNextTradeDestination(stationShip)?.UniqueID;
							TradeInProgress = false;
						}
					}
					else if (ship.DetWorldCenter.DistanceSquaredTo(c.GetDestination().Item1) <= trm.Rules.DestinationReachedDistance.Squared() && (ship.Physics.Body.LinearVelocity.LengthSquared <= trm.Rules.DestinationReachedSpeed))
					{
						// DestinationID is non-null here, because OnAITick only reaches this
						// method after resolving it to a MetaShip. A full station sends the trader
						// on to another destination instead of making it wait.
						if (trm.CountTradeShipsAtStation(DestinationID.Value) < trm.Rules.MaxSimultaneousTradeShipsPerStation)
						{
							InitiateTrade(ship, stationShip, trm);
							TradeInProgress = true;
						}
						else
						{
							DestinationID = trm.PickNextTradeDestination(stationShip)?.UniqueID;
							TradeInProgress = false;
						}
					}
				}
				else
				{
					ship.Commands.EnqueueCommand(new FollowCommand(ship, ship.Commands.AllocGlobalCommandID(), stationShip, CollisionAvoidanceFlags.All), false, true);
					TradeInProgress = false;
				}
				_ftlRemoveAt = null;
			}

			private void UpdateForStasisStation(TradeRoutesManager trm, Ship ship, StasisSpawner stationSpawner)
			{
				// The trade runs as soon as a move toward the station's reserved ID is the current
				// command, without waiting for the move to finish; the next destination is picked
				// in the same tick.
				if (ship.Commands.CurConfirmedCommand is MoveCommand c && (c.TargetObjectID == stationSpawner.ReservedObjectID))
				{
					trm.DoInstantResourceTrade(ship, stationSpawner);
					// Crew trades only for a ship spawned from a StasisTradeShip, since the
					// transferable share comes from its rules.
					if (ship.SpecialStasisHandler is StasisShipSpawner.StasisHandler h && h.OriginalSpawner is StasisTradeShip p)
					{
						trm.DoInstantCrewTrade(ship, stationSpawner, p.Rules.TransferableCrew);
					}
					DestinationID = trm.PickNextTradeDestination(stationSpawner)?.UniqueID;
				}
				else
				{
					ship.Commands.EnqueueCommand(new MoveCommand(ship, ship.Commands.AllocGlobalCommandID(), stationSpawner.Location, null, CollisionAvoidanceFlags.All)
					{
						TargetObjectID = stationSpawner.ReservedObjectID
					}, false, true);
				}
				_ftlRemoveAt = null;
				TradeInProgress = false;
			}

			private static void InitiateTrade(Ship ship, Ship station, TradeRoutesManager trm)
			{
				using TempDictionary<ID<ResourceRules>, int> desiredByType = TempDictionary<ID<ResourceRules>, int>.Alloc();
				// Only resource types listed in StationResourceTradeDeltas are traded. A positive
				// delta moves the resource from ship to station, and a negative one from station
				// to ship. The trader owns every job, so its HasManualExternalTransferJobs tracks
				// when the trade is done.
				trm.GetDesiredTradeDeltas(ship, station, desiredByType);
				foreach (StationResourceRules trdRule in trm.Rules.StationResourceTradeDeltas)
				{
					int delta = desiredByType.GetCount(trdRule.ResourceType);
					if (delta > 0)
					{
						DoTrade(trdRule.ResourceType, delta, ship, station, ship);
					}
					else if (delta < 0)
					{
						DoTrade(trdRule.ResourceType, -delta, station, ship, ship);
					}
				}
				if (ship.SpecialStasisHandler is StasisShipSpawner.StasisHandler h
					&& h.OriginalSpawner is StasisTradeShip sts)
				{
					// For example, with a capacity of 20 and TransferableCrew of 0.25, ceil(20 ×
					// 0.75) = 15 crew are kept; with 18 assigned and 2 free station slots, min(3,
					// 2) = 2 crew move. The result is clamped at 0 when the ship has no more than
					// keepCrew assigned.
					int keepCrew = (int)(ship.Crew.TotalCrewCapacity * (1 - sts.Rules.TransferableCrew)).Ceiling();
					int toTradeAmt = Mathx.Max(Mathx.Min(ship.Crew.Assigned.Count - keepCrew, station.Crew.RemainingCrewCapacity), 0);
					using TempList<CrewSoul> toTrade = TempList<CrewSoul>.Alloc();
					ship.Crew.GetLowPriorityAssignedCrew(toTradeAmt, toTrade);
					foreach (CrewSoul soul in toTrade)
					{
						ship.Crew.UnassignCrew(soul, false, true);
						station.Crew.AssignCrew(soul);
					}
				}
			}

			private static void DoTrade(ID<ResourceRules> resourceType, int amount, Ship fromShip, Ship toShip, Ship jobOwner)
			{
				using var sources = TempList<(IResourceSource, int, float)>.Alloc();
				// Sources are ordered by ascending SortPriority, then by nearest; sinks by
				// descending confirmed priority, then by nearest. Transfers are taken pair by pair
				// until the amount is met or no reachable pair remains, and any shortfall is
				// simply not traded.
				fromShip.Resources.SearchAllAvailableResourceSources(toShip, resourceType, MPValueType.Displayed, sources, null);
				sources.Sort(static (s1, s2) =>
				{
					int r = s1.Item1.SortPriority.CompareTo(s2.Item1.SortPriority);
					if (r != 0) return r;
					return s1.Item3.CompareTo(s2.Item3);
				});
				using var sinks = TempList<(IResourceSink, int, float)>.Alloc();
				toShip.Resources.SearchAllAvailableResourceSinks(fromShip, resourceType, MPValueType.Displayed, sinks, null);
				sinks.Sort(static (s1, s2) =>
				{
					int r = s2.Item1.GetSortPriority(true, MPValueType.Confirmed).CompareTo(s1.Item1.GetSortPriority(true, MPValueType.Confirmed));
					if (r != 0) return r;
					return s1.Item3.CompareTo(s2.Item3);
				});
				while (amount > 0 && sources.Count > 0 && sinks.Count > 0)
				{
					if (!TradeBetweenFirstReachableSourceSink(out IResourceSource source, out IResourceSink sink, out int max, sources, sinks)) break;
					int trAmt = Mathx.Min(amount, max);
					jobOwner.Resources.ManualResourceTransfer(source, sink, trAmt, false, TradeType.NpcTrade, 0, false, true, jobOwner.Jobs.AllocGlobalJobID());
					amount -= trAmt;
				}
				static bool TradeBetweenFirstReachableSourceSink([MaybeNullWhen(false)] out IResourceSource source, [MaybeNullWhen(false)] out IResourceSink sink, out int max, TempList<(IResourceSource source, int amount, float dist)> sources, TempList<(IResourceSink sink, int amount, float dist)> sinks)
				{
					for (int i = 0; i < sources.Count; ++i)
					{
						var curSource = sources[i];
						for (int j = 0; j < sinks.Count; ++j)
						{
							var curSink = sinks[j];
							if (curSource.source.IsSinkReachable(curSink.sink))
							{
								source = curSource.source;
								sink = curSink.sink;
								var srcAmt = curSource.amount;
								var sinkAmt = curSink.amount;
								max = Mathx.Min(srcAmt, sinkAmt);
								srcAmt -= max;
								if (srcAmt <= 0)
								{
									sources.RemoveAt(i);
								}
								else
								{
									sources[i] = (curSource.source, srcAmt, curSource.dist);
								}
								sinkAmt -= max;
								if (sinkAmt <= 0)
								{
									sinks.RemoveAt(j);
								}
								else
								{
									sinks[j] = (curSink.sink, sinkAmt, curSink.dist);
								}
								return true;
							}
						}
					}
					source = null;
					sink = null;
					max = 0;
					return false;
				}
			}
		}

		[ReflectiveSerialization(Explicit = true)]
		[SerialDerivedType(TypeName = "TradeShip")]
		[SerialBaseType]
		[TrackMultipleReferences]
		internal class StasisTradeShip : StasisShipSpawner
		{
			/// <summary>
			/// Destination carried while the ship is in stasis; it is set from the module in
			/// OnShipDespawning.
			/// </summary>
			[Serialize(Optional=true)]
			public ObjectID? DestinationID { get; set; }

			/// <summary>
			/// Null while not trading; on the first arrival call it is set to StasisTradeTime, then
			/// counted down by each interval.
			/// </summary>
			[Serialize(Optional=true)]
			private Time? _tradeTimeRemaining;

			/// <summary>
			/// Returning true makes the spawner receive updates while in stasis.
			/// </summary>
			public override bool EnableStasisUpdating
			{
				get
				{
					return true;
				}
			}

			private DestAvoidanceState _avoidState;

			private ID<TradeShipRules> p_rulesID;

			[Serialize]
			public ID<TradeShipRules> RulesID
			{
				// Assigning RulesID, as the constructor does, also resolves Rules and starts
				// loading its trade metrics.
				get
				{
					return this.p_rulesID;
				}
				[MemberNotNull("Rules")]
				private set
				{
					this.p_rulesID = value;
					this.Rules = GameApp.Rules.CareerMode.TradeShips[value];
					this.Rules.BeginLoadTradeMetrics();
				}
			}

			public TradeShipRules Rules { get; private set; }

			/// <summary>
			/// The spawned hull comes from the trade rules' ShipID, and the AI from the same rules.
			/// </summary>
			public StasisTradeShip(SimRoot sim, ID<TradeShipRules> id, Vector2 loc, Direction flightDir, int playerIndex, MetaShip? destination, ulong rngSeed) : base(sim, GameApp.Rules.CareerMode.TradeShips[id].ShipID, loc, SpawnedShipFeatures.None, rngSeed, null)
			{
				RulesID = id;
				base.AI = new ID<ShipAIRules>?(Rules.AI);
				Direction = flightDir;
				ObjectAllegiance = playerIndex;
				DestinationID = destination?.UniqueID;
			}

			public override void GetIntegrityHash(IntegrityHash iHash)
			{
				base.GetIntegrityHash(iHash);
				RulesID.GetIntegrityHash(iHash);
				ObjectAllegiance.GetIntegrityHash(iHash);
				DestinationID.GetValueOrDefault().GetIntegrityHash(iHash);
			}

			private void ArrivedAtGate(SimRoot sim, TradeRoutesManager trm)
			{
				// Removal and disposal are deferred to the deterministic queue under the default
				// ObjectID.
				sim.EnqueueDeterministic(default(ObjectID), delegate
				{
					sim.Stasis.RemoveStasisSpawner(this);
					base.Dispose();
				});
				_tradeTimeRemaining = null;
			}

			private void ArrivedAtStation(SimRoot sim, TradeRoutesManager trm, float interval, MetaShip stationShip)
			{
				Time trTimeLeft;
				// For example, with a StasisTradeTime of 10 and an interval of 4, the timer runs
				// 10, 6, 2, −2, and the instant trade fires on the fourth call.
				if (_tradeTimeRemaining.HasValue)
				{
					trTimeLeft = _tradeTimeRemaining.GetValueOrDefault();
					trTimeLeft -= interval;
					if (trTimeLeft <= 0f)
					{
						trm.DoInstantResourceTrade(this, stationShip);
						trm.DoInstantCrewTrade(this, stationShip, Rules.TransferableCrew);
						DestinationID = trm.PickNextTradeDestination(stationShip)?.UniqueID;
						_tradeTimeRemaining = null;
					}
					else
					{
						_tradeTimeRemaining = trTimeLeft;
					}
				}
				else
				{
					_tradeTimeRemaining = Rules.StasisTradeTime;
				}
			}

			protected override void OnShipDespawning(Ship ship)
			{
				// A ship without AI or without the module leaves DestinationID null. A physical
				// trade still running at despawn is abandoned and the next destination is picked
				// instead of returning to the same station.
				AITradeShipModule? mod = ship.AI?.StrategyModules.OfType<AITradeShipModule>().FirstOrDefault<AITradeShipModule>();
				bool hasTrade = mod?.TradeInProgress ?? false;
				var trm = ((CareerSimModeManager)ship.Sim.Mode).TradeRoutes;
				DestinationID = hasTrade ? trm.PickNextTradeDestination(MetaShip.GetInSim(ship.Sim, DestinationID))?.UniqueID : mod?.DestinationID;
			}
		}
	}
}
