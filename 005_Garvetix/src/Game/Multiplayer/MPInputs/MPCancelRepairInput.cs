/*
 * Serializable input that removes a part from its ship's repair queue, when the sending player can
 * command the ship and the part still exists in the sim.
 */
using System;
using Garvetix.Ships.Parts;
using Halfling.Network;
using Halfling.Serialization;

namespace Garvetix.Game.Multiplayer.MPInputs
{
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "CancelRepair")]
    internal class MPCancelRepairInput : MPInput
    {
        [Serialize]
        public Part Part { get; private set; }

        public MPCancelRepairInput(Part part)
        {
            if (part == null)
            {
                throw new ArgumentNullException("part");
            }
            Part = part;
        }

        public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
        {
            if (Part?.Ship != null && Part.ExistsInSim(game.Sim) && Part.Ship.Commands.IsCommandableBy(playerIndex))
            {
                var constructionManager = Part.Ship.OptionalConstructionManager;
                // Ships without a construction manager, and parts whose repair is not queued, are
                // ignored, so a repeated or late cancel does nothing.
                if (constructionManager != null && constructionManager.IsRepairQueued(Part))
                {
                    constructionManager.CancelRepairPart(Part);
                }
            }
        }
    }
}
