/*
 * Tells the simulation's mode, then the game's mode, that a player has left, and removes that
 * player from every open vote. The input carries no data of its own; the leaving player is given
 * by the playerIndex and playerID passed to Execute.
 */
using System.Collections.Generic;
using Halfling.Network;
using Halfling.Serialization;

namespace Garvetix.Game.Multiplayer.MPInputs
{
    [ReflectiveSerialization(Explicit = true), SerialDerivedType(TypeName = "PlayerLeft")]
    internal class MPPlayerLeftInput : MPInput
    {
        public MPPlayerLeftInput() { }

        public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
        {
            game.Sim.Mode.OnPlayerLeft(playerIndex, playerID);
            game.Mode.OnPlayerLeft(playerIndex, playerID);
            // Open votes stop waiting for a player who is gone.
            foreach (var vote in new List<Garvetix.Gui.Multiplayer.VoteWindow.Vote>(game.Gui.OngoingVotes.Values))
            {
                vote.RemoveVoter(playerID);
            }
        }
    }
}
