/*
 * Carries one player's serialized setup: network and machine identity, name, team, the human, host
 * and AI flags, the optional AI rules and the ships it brings.
 */
using System.Collections.Generic;
using Garvetix.Data;
using Garvetix.Ships.AI;
using Halfling.Network;
using Halfling.Platforms;
using Halfling.Serialization;
using Halfling.Serialization.Binary;

namespace Garvetix.Game.Multiplayer
{
	[ReflectiveSerialization(Explicit = true)]
	internal class MPPlayerInit
	{
		[Serialize]
		public MessengerID PlayerID;

		[Serialize]
		public MachineID MachineID;

		[Serialize]
		public string Name;

		[Serialize]
		public int Team;

		[Serialize]
		public bool IsHost;

		[Serialize]
		public bool IsHuman;

		[Serialize]
		public bool IsAIPlayer;

		/// <summary>
		/// Null when the player has no AI rules assigned.
		/// </summary>
		[Serialize]
		public ID<ShipAIRules>? AIType;

		/// <summary>
		/// A team of -1 marks a player who watches without taking part.
		/// </summary>
		public bool IsObserver => Team == -1;

		[Serialize]
		public readonly List<MPShipInit> Ships = new List<MPShipInit>();

		public MPPlayerInit(MessengerID playerID, MachineID machineID, string name, int team, bool isHuman, bool isHost, bool isAIPlayer, ID<ShipAIRules>? aiType)
		{
			PlayerID = playerID;
			MachineID = machineID;
			Name = name;
			Team = team;
			IsHuman = isHuman;
			IsHost = isHost;
			IsAIPlayer = isAIPlayer;
			AIType = aiType;
		}
	}
}
