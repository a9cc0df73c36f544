/*
 * A serialized input that sets a crew member's body type index. It is applied at once on the
 * issuer. On every peer it is applied again only if the home ship exists in the sim and the sender
 * can command it. A rejected command does not undo the issuer's local change.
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
    [SerialDerivedType(TypeName = "SetCrewBodyType")]
    class MPSetCrewBodyTypeInput : MPInput
    {
        [Serialize]
        public CrewSoul Crew { get; private set; }
        [Serialize]
        public uint BodyTypeIndex { get; private set; }

        public MPSetCrewBodyTypeInput(CrewSoul crew, uint bodyTypeIndex)
        {
            if (crew is null) throw new ArgumentNullException(nameof(crew));
            Crew = crew;
            this.BodyTypeIndex = bodyTypeIndex;
        }
        public override void ExecuteLocalImmediate(GameRoot game)
        {
            Crew.BodyTypeIndex = BodyTypeIndex;
        }
        public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
        {
            // The null check on HomeShip comes first, so the later calls never see a null ship.
            if (!(Crew?.HomeShip is not null && Crew.HomeShip.ExistsInSim(game.Sim) && Crew.HomeShip.Commands.IsCommandableBy(playerIndex)))
            {
                return;
            }
            Crew.BodyTypeIndex = BodyTypeIndex;
        }
    }
}
