/*
 * Restores the listed ships: every assigned crew member is reset to its source, then the ship's
 * physical state is set to maximum while its resources are left as they are.
 */
using System.Collections.Generic;
using Garvetix.Game.Multiplayer;
using Garvetix.Ships;
using Halfling.Network;
using Halfling.Serialization;

namespace Garvetix.Modes.Creative.MPInputs;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "ResetCrew")]
internal class MPResetCrewInput : MPInput
{
  [Serialize(ReadContentOnly = true)]
  public List<Ship> Ships { get; } = new();

  /// <summary>
  /// Leaves Ships empty.
  /// </summary>
  public MPResetCrewInput() { }

  public MPResetCrewInput(IEnumerable<Ship> ships)
  {
    Ships.AddRange(ships);
  }

  public override void Execute(Game.GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
  {
      foreach (var ship in Ships)
    {
      // Null entries in Ships are skipped.
      if (ship != null)
      {
        foreach (var assignedCrew in ship.Crew.Assigned)
        {
          // A crew member without a source gets one refreshed before the reset, so ResetToSource
          // has a source to work from.
          if (assignedCrew.CrewSource == null)
          {
            assignedCrew.RefreshSource();
          }
          assignedCrew.ResetToSource();
        }
        ship.InitializeToMax(physical: true, resources: false);
      }
    }
  }
}
