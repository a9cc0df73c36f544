/*
 * Sets SelfInvulnerable on each listed ship to the single Invulnerable value carried by the input,
 * so one input can switch invulnerability on or off for many ships together.
 */
using System.Collections.Generic;
using Garvetix.Game.Multiplayer;
using Garvetix.Ships;
using Halfling.Network;
using Halfling.Serialization;

namespace Garvetix.Modes.Creative.MPInputs;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "SetInvulnerable")]
internal class MPSetInvulnerableInput : MPInput
{
  [Serialize]
  public bool Invulnerable
  {
    get;
    private set;
  }

  [Serialize(ReadContentOnly = true)]
  public List<Ship> Ships { get; } = new();

  /// <summary>
  /// Leaves Ships empty and Invulnerable false.
  /// </summary>
  public MPSetInvulnerableInput() { }

  public MPSetInvulnerableInput(IEnumerable<Ship> ships, bool invulnerable)
  {
    Ships.AddRange(ships);
    Invulnerable = invulnerable;
  }

  public override void Execute(Game.GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
  {
    foreach (var ship in Ships)
    {
      // Null entries in Ships are skipped.
      if (ship != null)
      {
        ship.SelfInvulnerable = Invulnerable;
      }
    }
  }
}
