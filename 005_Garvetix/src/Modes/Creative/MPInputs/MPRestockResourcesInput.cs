/*
 * Refills the resources of the listed ships to maximum, leaving their physical state alone, but
 * only while the game mode allows free building.
 */
using System.Collections.Generic;
using Garvetix.Game.Multiplayer;
using Garvetix.Ships;
using Halfling.Network;
using Halfling.Serialization;

namespace Garvetix.Modes.Creative.MPInputs;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "RestockResources")]
internal class MPRestockResourcesInput : MPInput
{
  [Serialize(ReadContentOnly = true)]
  public List<Ship> Ships { get; } = new();

  public MPRestockResourcesInput() { }

  public MPRestockResourcesInput(IEnumerable<Ship> ships)
  {
    Ships.AddRange(ships);
  }

  public MPRestockResourcesInput(Ship ship)
  {
    Ships.Add(ship);
  }

  public override void Execute(Game.GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
  {
    // When free building is off, the whole input is a no-op.
    if (game.Sim.Mode.AllowFreeBuild)
    {
      foreach (var ship in Ships)
      {
          // Null entries are skipped by the null-conditional call.
          ship?.InitializeToMax(physical: false, resources: true);
      }
    }
  }
}
