/*
 * Multiplayer input that opens comms between two ships. The call opens only if the callee exists
 * in the simulation, the mode allows the caller to call it, and the callee will answer. The caller
 * is then added to the callee's set in OpenComms, and the set is created on the first call.
 */
using System;
using System.Collections.Generic;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Ships;
using Garvetix.Simulation;
using Halfling;
using Halfling.Network;
using Halfling.Serialization;

namespace Garvetix.Modes.Career;

[ReflectiveSerialization(Explicit = true), SerialDerivedType(TypeName = "OpenComms")]
class MPOpenCommsInput : MPInput
{
  [Serialize]
  public Ship Caller { get; private set; }

  [Serialize]
  public Ship Callee { get; private set; }

  public MPOpenCommsInput(Ship caller, Ship callee)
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

    if (Callee.ExistsInSim(game.Sim) && mode.CanShipCallShip(Caller, Callee) && mode.WillShipAnswerCall(Caller, Callee))
    {
      if (!mode.OpenComms.TryGetValue(Callee, out HashSet<Ship> callingShips))
        mode.OpenComms.Add(Callee, callingShips = []);
      // A HashSet ignores a repeat call from the same caller.
      callingShips.Add(Caller);
    }
  }
  #endregion
}
