/*
 * A serialized input that sets a crew member's appearance seed. The issuer applies it at once in
 * ExecuteLocalImmediate. Execute applies it only if the crew member's home ship exists in the sim
 * and can be commanded by the sender; otherwise it returns without undoing the value the issuer
 * already set.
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
    [SerialDerivedType(TypeName = "SetCrewAppearanceSeed")]
    class MPSetCrewAppearanceSeedInput : MPInput
    {
        [Serialize]
        public CrewSoul Crew { get; private set; }
        [Serialize]
        public uint AppearanceSeed { get; private set; }

        public MPSetCrewAppearanceSeedInput(CrewSoul crew, uint appearanceSeed)
        {
            if (crew is null) throw new ArgumentNullException(nameof(crew));
            Crew = crew;
            this.AppearanceSeed = appearanceSeed;
        }
        public override void ExecuteLocalImmediate(GameRoot game)
        {
            Crew.AppearanceSeed = AppearanceSeed;
        }
        public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
        {
            // A crew member with no home ship cannot be changed through this input on any peer.
            if (!(Crew?.HomeShip is not null && Crew.HomeShip.ExistsInSim(game.Sim) && Crew.HomeShip.Commands.IsCommandableBy(playerIndex)))
            {
                return;
            }
            Crew.AppearanceSeed = AppearanceSeed;
        }
    }
}
