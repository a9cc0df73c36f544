/*
 * Turns fog of war on or off in the creative mode manager, then marks every ship's sight and radar
 * circles invalid so they reflect the new setting.
 */
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Halfling.Network;
using Halfling.Serialization;

namespace Garvetix.Modes.Creative.MPInputs;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "SetFogOfWar")]
internal class MPSetFogOfWarInput : MPInput
{
  [Serialize]
  public bool FogOfWar
  {
    get;
    private set;
  }

  public MPSetFogOfWarInput(bool fogOfWar)
  {
    FogOfWar = fogOfWar;
  }

  public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
  {
    ((CreativeGameModeManager)(object)game.Mode).FogOfWar = FogOfWar;
    // Runs after the flag is written, so the invalidated circles follow the new value.
    game.Sim.Ships.InvalidateAllSightAndRadarCircles();
  }
}
