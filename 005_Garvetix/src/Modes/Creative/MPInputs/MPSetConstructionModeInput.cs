/*
 * Sets the construction mode of the creative game mode manager. For any mode other than
 * CrewResources, it also cancels all pending construction on every ship that has a construction
 * manager.
 */
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Ships.Construction;
using Halfling.Network;
using Halfling.Serialization;

namespace Garvetix.Modes.Creative.MPInputs;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "SetConstructionMode")]
internal class MPSetConstructionModeInput : MPInput
{
  [Serialize]
  public Garvetix.Modes.ConstructionMode ConstructionMode { get; private set; }

  public MPSetConstructionModeInput(Garvetix.Modes.ConstructionMode constructionMode)
  {
    ConstructionMode = constructionMode;
  }

  public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
  {
    ((CreativeGameModeManager)(object)game.Mode).ConstructionMode = ConstructionMode;
    // Cancelling runs for every mode except CrewResources, on each ship in the sim. Ships whose
    // OptionalConstructionManager is null are skipped.
    if (ConstructionMode != Garvetix.Modes.ConstructionMode.CrewResources)
    {
      foreach (var ship in game.Sim.Ships)
      {
        var constructionMgr = ship.OptionalConstructionManager;
        if (constructionMgr != null)
        {
          constructionMgr.CancelAll();
        }
      }
    }
  }
}
