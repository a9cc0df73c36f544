/*
 * Copies FriendlyFire onto the creative game mode manager. The cast throws InvalidCastException if
 * the game's mode is not a CreativeGameModeManager.
 */
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Halfling.Network;
using Halfling.Serialization;

namespace Garvetix.Modes.Creative.MPInputs;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "SetFriendlyFire")]
internal class MPSetFriendlyFireInput : MPInput
{
  [Serialize]
  public bool FriendlyFire
  {
    get;
    private set;
  }

  public MPSetFriendlyFireInput(bool friendlyFire)
  {
    FriendlyFire = friendlyFire;
  }

  public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
  {
    ((CreativeGameModeManager)(object)game.Mode).FriendlyFire = FriendlyFire;
  }
}
