/*
 * Stores the mode of one UI toggle on one part in the ship's metadata, then tells the matching
 * blueprint part that its toggle states changed. The state is keyed by the pair of part and toggle
 * ID, so one part can hold separate modes for several toggles.
 */
using Garvetix.Data;
using Garvetix.Ships;
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.UI;
using Halfling;
using Halfling.Network;
using Halfling.Serialization;
using System;

namespace Garvetix.Game.Multiplayer.MPInputs
{
    
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "SetUIToggleMetadata")]
    internal class MPSetUIToggleMetadataInput : MPInput
    {
        [Serialize]
        public Ship Ship { get; private set; }

        [Serialize]
        public PartSaveData Part { get; private set; }

        [Serialize]
        public ID<PartToggleGuiRules> ToggleID { get; private set; }

        [Serialize]
        public int Mode { get; private set; }

        public MPSetUIToggleMetadataInput(Ship ship, PartSaveData part, ID<PartToggleGuiRules> toggleID, int mode)
        {
            if (ship == null)
            {
                throw new ArgumentNullException("ship");
            }
            Ship = ship;
            Part = part;
            ToggleID = toggleID;
            Mode = mode;
        }

        public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
        {
            // Without force, a player who cannot command the ship changes nothing. A null ship is
            // refused even with force.
            if (Ship == null || (!force && !Ship.Commands.IsCommandableBy(playerIndex)))
            {
                return;
            }
            (PartSaveData, ID<PartToggleGuiRules>) key = (Part, ToggleID);
            // Assigning through the indexer leaves the latest mode sent for that part and toggle
            // pair.
            Ship.Metadata.PartUIToggleStates[key] = Mode;
            // The notification is skipped when no blueprint part matches Part exactly with the
            // Normal rect type; the stored state is kept anyway.
            BlueprintPart exactPart = Ship.BlueprintParts.GetExactPart(Part, PartRectType.Normal);
            if (exactPart != null)
            {
                exactPart.OnPartUIToggleStatesChanged();
            }
        }
    }
}
