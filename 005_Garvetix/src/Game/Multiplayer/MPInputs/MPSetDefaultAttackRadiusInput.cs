/*
 * Sets a ship's default attack radius for multiplayer play; the radius may be null.
 * ExecuteLocalImmediate changes only the Displayed part of the stored MPValue, so the local player
 * sees the new radius at once. Execute then replaces the whole MPValue, preview included, with one
 * built from the sent radius. Unless force is set, Execute requires that the player can command
 * the ship and that the ship exists in the sim.
 */
using Garvetix.Ships;
using Halfling;
using Halfling.Network;
using Halfling.Serialization;
using System;

namespace Garvetix.Game.Multiplayer.MPInputs
{
    
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "SetDefaultAttackRadius")]
    internal class MPSetDefaultAttackRadiusInput : MPInput
    {
        [Serialize]
        public Ship Ship { get; private set; }

        [Serialize]
        public float? DefaultAttackRadius { get; private set; }

        public MPSetDefaultAttackRadiusInput(Ship ship, float? attackRadius)
        {
            if (ship == null)
            {
                throw new ArgumentNullException("ship");
            }
            Ship = ship;
            DefaultAttackRadius = attackRadius;
        }

        public override void ExecuteLocalImmediate(GameRoot game)
        {
            if (Ship.ExistsInSim(game.Sim))
            {
                // The value is read, changed and assigned back through the property, and only
                // Displayed changes.
                var value = Ship.Metadata.DefaultAttackRadius;
                value.Displayed = DefaultAttackRadius;
                Ship.Metadata.DefaultAttackRadius = value;
            }
        }

        public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
        {
            if (force || (Ship != null && Ship.Commands.IsCommandableBy(playerIndex) && Ship.ExistsInSim(game.Sim)))
            {
                // A new MPValue replaces the old one entirely, so any preview from
                // ExecuteLocalImmediate is overwritten.
                Ship.Metadata.DefaultAttackRadius = new MPValue<float?>(DefaultAttackRadius);
            }
        }
    }
}
