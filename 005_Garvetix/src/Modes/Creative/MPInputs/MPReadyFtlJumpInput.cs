/*
 * Marks the sending player as ready for the FTL jump, and starts the jump once every human player
 * is marked ready.
 */
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Halfling.Network;
using Halfling.Serialization;

namespace Garvetix.Modes.Creative.MPInputs;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "ReadyFtlJump")]
internal class MPReadyFtlJumpInput : MPInput
{
  public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
  {
    // Readiness is recorded only while a destination is confirmed and no node jump is already
    // running; otherwise the input does nothing.
    if (game.DestinationMapNode.Confirmed != null && !game.IsDoingNodeJump)
    {
      game.PlayersReadyToJump.Add(playerID);
      if (_AllPlayersReadyToJump())
      {
        game.DoHumanPlayersFtlJump();
      }
    }

    // Returns true only if every key in HumanPlayersByID is in the ready collection; with no human
    // players it returns true.
    bool _AllPlayersReadyToJump()
    {
      foreach (var humanPlayerID in game.HumanPlayersByID.Keys)
      {
        if (!game.PlayersReadyToJump.Contains(humanPlayerID))
        {
          return false;
        }
      }
      return true;
    }
  }
}
