/*
 * A serialized input that marks or unmarks a crew member as a favorite. It sets the flag at once
 * on the issuer. Execute sets it on every peer only when the home ship is present, exists in the
 * sim and can be commanded by the sender.
 */
using Garvetix.Crew;
using Garvetix.Ships;
using Halfling.Network;
using Halfling.Serialization;
using System;

namespace Garvetix.Game.Multiplayer.MPInputs
{
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "SetCrewFavorite")]
    class MPSetCrewFavoriteInput : MPInput
    {
        [Serialize]
        public CrewSoul Crew { get; private set; }
        [Serialize]
        public bool IsFavorite { get; private set; }

        public MPSetCrewFavoriteInput(CrewSoul crew, bool isFavorite)
        {
            if (crew is null) throw new ArgumentNullException(nameof(crew));
            Crew = crew;
            IsFavorite = isFavorite;
        }
        public override void ExecuteLocalImmediate(GameRoot game)
        {
            Crew.IsFavorite = IsFavorite;
        }
        public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
        {
            // Written as an OR of negated conditions, but it is the same rule as the other crew
            // inputs.
            if (Crew?.HomeShip is null || !Crew.HomeShip.ExistsInSim(game.Sim) || !Crew.HomeShip.Commands.IsCommandableBy(playerIndex))
            {
                return;
            }
            Crew.IsFavorite = IsFavorite;
        }
    }
}
