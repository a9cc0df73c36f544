/*
 * Serializable input that cancels the salvage job for one part of a ship. The local immediate step
 * cancels the job found by its displayed value and returns no resources, so the view updates at
 * once. The input-tick step cancels the job found by its confirmed value and returns its
 * resources, so refunds come only from the executed input.
 */
using System;
using Garvetix.Ships;
using Garvetix.Ships.Crew.Jobs;
using Garvetix.Ships.Parts;
using Halfling.Network;
using Halfling.Serialization;

namespace Garvetix.Game.Multiplayer.MPInputs
{
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "CancelSalvagePart")]
    internal class MPCancelSalvagePartInput : MPInput
    {
        [Serialize]
        public Ship Ship { get; private set; }

        [Serialize]
        public Part SalvagePart { get; private set; }

        public MPCancelSalvagePartInput(Ship ship, Part salvagePart)
        {
            if (ship == null)
            {
                throw new ArgumentNullException("ship");
            }
            if (salvagePart == null)
            {
                throw new ArgumentNullException("salvagePart");
            }
            Ship = ship;
            SalvagePart = salvagePart;
        }

        public override void ExecuteLocalImmediate(GameRoot game)
        {
            SalvageJob salvageJob = Ship.Resources.GetSalvageJob(SalvagePart, MPValueType.Displayed);
            salvageJob?.Cancel(returnResources: false);
        }

        public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
        {
            // Nothing happens if the ship is gone, the player cannot issue crew commands on it, or
            // no confirmed job exists for the part.
            if (Ship != null && Ship.ExistsInSim(game.Sim) && Ship.Commands.CanExecuteCrewCommandsFrom(playerIndex) && SalvagePart != null)
            {
                SalvageJob salvageJob = Ship.Resources.GetSalvageJob(SalvagePart, MPValueType.Confirmed);
                salvageJob?.Cancel(returnResources: true);
            }
        }
    }
}
