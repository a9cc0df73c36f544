/*
 * Serializable input that cancels some or all of a manual resource transfer on a ship, identified
 * by the ship and the job's manual command ID so the job can be found again at execution. Locally
 * it lowers the displayed requested amount at once. At the input tick it cancels the job itself,
 * and if the job fed a construction sink it also cancels the ship's constructions, refunding
 * resources without reverting blueprints.
 */
using System;
using Garvetix.Ships;
using Garvetix.Ships.Commands;
using Garvetix.Ships.Crew.Jobs;
using Halfling.Network;
using Halfling.Serialization;

namespace Garvetix.Game.Multiplayer.MPInputs
{
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "CancelMoveResources")]
    internal class MPCancelMoveResourcesInput : MPInput
    {
        [Serialize]
        public Ship Ship { get; private set; }

        [Serialize]
        public CommandID ManualID { get; private set; }

        [Serialize]
        public int Amount { get; private set; }

        /// <summary>
        /// With the default amount of int.MaxValue, the local step lowers the displayed request to
        /// zero.
        /// </summary>
        public MPCancelMoveResourcesInput(ResourceTransferJob job, int amount = int.MaxValue)
        {
            if (job == null)
            {
                throw new ArgumentNullException("job");
            }
            Ship = job.Ship;
            ManualID = job.ManualID.Value;
            Amount = amount;
        }

        public override void ExecuteLocalImmediate(GameRoot game)
        {
            ResourceTransferJob manualTransferJob = Ship.Resources.GetManualTransferJob(ManualID);
            // Only the displayed value moves and the confirmed value is kept. Example: displayed
            // 10 with Amount 4 gives 6, and Amount int.MaxValue gives max(0, 10 - 2147483647) = 0.
            manualTransferJob.ResourcesRequested = new MPValue<int>(Math.Max(0, manualTransferJob.ResourcesRequested.Displayed - Amount), manualTransferJob.ResourcesRequested.Confirmed);
        }

        public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
        {
            if (Ship != null && Ship.ExistsInSim(game.Sim) && Ship.Commands.CanExecuteCrewCommandsFrom(playerIndex))
            {
                ResourceTransferJob manualTransferJob = Ship.Resources.GetManualTransferJob(ManualID);
                if (manualTransferJob != null)
                {
                    manualTransferJob.Cancel(Amount);
                    if (manualTransferJob.Sink.IsConstructionSink)
                    {
                        Ship.OptionalConstructionManager?.CancelAll(true, false);
                    }
                }
            }
        }
    }
}
