/*
 * Renames a crew member, keeping at most the first 30 characters. The local immediate path sets
 * the name at once with no checks. Execute applies it only when the crew's home ship exists in the
 * simulation and can be commanded by the sending player.
 */
using Garvetix.Crew;
using Halfling.Network;
using Halfling.Serialization;
using System;

namespace Garvetix.Game.Multiplayer.MPInputs
{
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "SetCrewName")]
	class MPSetCrewNameInput : MPInput
	{

		[Serialize] public CrewSoul Crew { get; private set; }

		[Serialize] public string Name { get; private set; }

		public MPSetCrewNameInput(CrewSoul crew, string name)
		{
			if (crew == null) { throw new ArgumentNullException(nameof(crew)); }
			Crew = crew;
			Name = name;
		}

		public override void ExecuteLocalImmediate(GameRoot game)
		{
			// For example, a 42-character name keeps characters 0 to 29, and a 12-character name
			// is kept whole.
			Crew.Name = Name.Substring(0, Halfling.Mathx.Min(Name.Length, 30));
		}

		public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
		{
			if (Crew?.HomeShip == null) { return; }
			if (!Crew.HomeShip.ExistsInSim(game.Sim)) { return; }
			if (!Crew.HomeShip.Commands.IsCommandableBy(playerIndex)) { return; }
			Crew.Name = Name.Substring(0, Halfling.Mathx.Min(Name.Length, 30));
		}

	}

}
