/*
 * A serialized input that sets a crew member's hair color index. ExecuteLocalImmediate writes it
 * straight away for the issuing player. Execute writes it only if the crew member's home ship
 * exists in the sim and accepts commands from the sending player's index. A failed check leaves
 * any locally applied value as it is.
 */
using Garvetix.Crew;
using Garvetix.Data;
using Garvetix.Game.Multiplayer;
using Garvetix.Ships;
using Halfling.Geometry;
using Halfling.Network;
using Halfling.Serialization;
using Halfling.Timing;
using System;

namespace Garvetix.Game.Multiplayer.MPInputs
{
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "SetCrewHairColor")]
    class MPSetCrewHairColorInput : MPInput
    {
        [Serialize]
        public CrewSoul Crew { get; private set; }
        [Serialize]
        public uint HairColorIndex { get; private set; }

        public MPSetCrewHairColorInput(CrewSoul crew, uint hairColorIndex)
        {
            if (crew is null) throw new ArgumentNullException(nameof(crew));
            Crew = crew;
            this.HairColorIndex = hairColorIndex;
        }
        public override void ExecuteLocalImmediate(GameRoot game)
        {
            Crew.HairColorIndex = HairColorIndex;
        }
        public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
        {
            // The index is stored as given, with no range check in this input.
            if (!(Crew?.HomeShip is not null && Crew.HomeShip.ExistsInSim(game.Sim) && Crew.HomeShip.Commands.IsCommandableBy(playerIndex)))
            {
                return;
            }
            Crew.HairColorIndex = HairColorIndex;
        }
    }
}
