/*
 * Holds an AI ship's offered missions and pending rewards, and shows both lists to callers that
 * pass the check. On each AI tick it drops missions that report themselves expired. Both lists are
 * fed into the integrity hash, and the ReadFrom and WriteTo overrides handle Missions after the
 * base state.
 */
using Garvetix.Game.Multiplayer;
using Garvetix.Modes.Career.Missions;
using Garvetix.Ships;
using Garvetix.Ships.AI;
using Halfling.Pooling;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Ships.AI.CommsModules
{
	[ReflectiveSerialization(Explicit = true)]
	internal class AIMissionProviderModule : AICommsModule
	{
		public MissionList Missions { get; } = new MissionList();

		public MissionList PendingRewards { get; } = new MissionList();

		public override void GetIntegrityHash(IntegrityHash iHash)
		{
			Missions.GetIntegrityHash(iHash);
			PendingRewards.GetIntegrityHash(iHash);
		}

		public override bool? WillProvideMissions(Ship caller, Ship callee)
		{
			// A null caller is accepted with no human or enemy check.
			if (caller == null)
			{
				return true;
			}
			return caller.IsHumanPlayerShip && !caller.IsEnemiesWith(callee);
		}

		public override MissionList GetProvidedMissions(Ship caller, Ship callee)
		{
			return Missions;
		}

		public override MissionList GetPendingMissionRewards(Ship caller, Ship callee)
		{
			return PendingRewards;
		}

		public override void OnAITick(Ship ship, ShipAI ai)
		{
			using TempList<Mission> expiredMissions = TempList<Mission>.Alloc();
			foreach (Mission mission in Missions)
			{
				if (mission.CheckExpired())
				{
					expiredMissions.Add(mission);
				}
			}
			foreach (Mission expiredMission in expiredMissions)
			{
				Missions.RemoveMission(expiredMission);
			}
		}

		public override AICommsModule Clone(AIParameters parameters)
		{
			// The clone starts with empty mission lists, and the parameters are ignored.
			return new AIMissionProviderModule();
		}

		public override void ReadFrom(GenericSerialReader reader)
		{
			// Base state comes before the missions, in the same order WriteTo writes them.
			base.ReadFrom(reader);
			Missions.ReadFrom(reader);
		}

		public override void WriteTo(GenericSerialWriter writer)
		{
			base.WriteTo(writer);
			Missions.WriteTo(writer);
		}
	}
}
