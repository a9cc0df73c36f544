/*
 * Multiplayer input that ends a comms call by removing the caller from the callee's set of calling
 * ships in the career mode's OpenComms. When that set becomes empty, the callee's entry is removed
 * so that an absent key means no open call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Ships;
using Garvetix.Simulation;
using Halfling;
using Halfling.Network;
using Halfling.Serialization;

namespace Garvetix.Modes.Career;

[ReflectiveSerialization(Explicit = true), SerialDerivedType(TypeName = "CloseComms")]
class MPCloseCommsInput : MPInput
{
  [Serialize]
  public Ship Caller { get; private set; }

  [Serialize]
  public Ship Callee { get; private set; }

  public MPCloseCommsInput(Ship caller, Ship callee)
  {
    if (caller is null)
      throw new ArgumentNullException(nameof(caller));
    if (callee is null)
      throw new ArgumentNullException(nameof(callee));

    Caller = caller;
    Callee = callee;
  }

  #region MPInput Members
  public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
  {
    // Ship references may be null after deserialization, in which case nothing happens.
    if (Caller is null || Callee is null)
      return;

    CareerSimModeManager mode = (CareerSimModeManager)game.Sim.Mode;

    if (mode.OpenComms.TryGetValue(Callee, out HashSet<Ship> callingShips))
    {
      callingShips.Remove(Caller);
      if (callingShips.Count == 0)
        mode.OpenComms.Remove(Callee);
    }
  }
  #endregion
}
