/*
 * Sets whether destruction drops resources on the creative game mode manager. The cast in Execute
 * throws InvalidCastException if the game's mode is not a CreativeGameModeManager.
 */
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Halfling.Network;
using Halfling.Serialization;

namespace Garvetix.Modes.Creative.MPInputs;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "SetDestructionDropsResources")]
internal class MPSetDestructionDropsResourcesInput : MPInput
{
  [Serialize]
  public bool DestructionDropsResources
  {
    get;
    private set;
  }

  /// <summary>
  /// Stores the value that Execute copies onto the mode manager.
  /// </summary>
  public MPSetDestructionDropsResourcesInput(bool destructionDropsResources)
  {
    DestructionDropsResources = destructionDropsResources;
  }

  public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
  {
    ((CreativeGameModeManager)(object)game.Mode).DestructionDropsResources = this.DestructionDropsResources;
  }
}
