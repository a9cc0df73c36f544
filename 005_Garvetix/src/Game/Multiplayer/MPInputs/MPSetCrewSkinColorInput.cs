/*
 * Changes a crew member's skin color index. The local immediate path sets it at once with no
 * checks. Execute sets it only when the crew's home ship exists in the simulation and can be
 * commanded by the sending player.
 */
using Garvetix.Crew;
using Halfling.Network;
using Halfling.Serialization;
using System;

namespace Garvetix.Game.Multiplayer.MPInputs
{
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "SetCrewSkinColor")]
	class MPSetCrewSkinColorInput : MPInput
	{

		[Serialize] public CrewSoul Crew { get; private set; }

		[Serialize] public uint SkinColorIndex { get; private set; }

		public MPSetCrewSkinColorInput(CrewSoul crew, uint skinColorIndex)
		{
			if (crew == null) { throw new ArgumentNullException(nameof(crew)); }
			Crew = crew;
			SkinColorIndex = skinColorIndex;
		}

		public override void ExecuteLocalImmediate(GameRoot game)
		{
			Crew.SkinColorIndex = SkinColorIndex;
		}

		public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
		{
			if (Crew?.HomeShip == null) { return; }
			if (!Crew.HomeShip.ExistsInSim(game.Sim)) { return; }
			// A failed check leaves whatever value the local immediate path set.
			if (!Crew.HomeShip.Commands.IsCommandableBy(playerIndex)) { return; }
			Crew.SkinColorIndex = SkinColorIndex;
		}

	}

}
