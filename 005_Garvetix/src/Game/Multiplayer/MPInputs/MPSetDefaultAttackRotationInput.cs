/*
 * Sets a ship's default attack rotation for multiplayer play; the rotation is a Direction and may
 * be null. ExecuteLocalImmediate changes only the Displayed part of the stored MPValue, so the
 * local player sees it at once. Execute later replaces the whole MPValue with one built from the
 * sent rotation. Unless force is set, Execute requires that the player can command the ship and
 * that the ship exists in the sim.
 */
using Garvetix.Ships;
using Halfling;
using Halfling.Geometry;
using Halfling.Network;
using Halfling.Serialization;
using System;

namespace Garvetix.Game.Multiplayer.MPInputs
{
    
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "SetDefaultAttackRotation")]
    internal class MPSetDefaultAttackRotationInput : MPInput
    {
        [Serialize]
        public Ship Ship { get; private set; }

        [Serialize]
        public Direction? DefaultAttackRotation { get; private set; }

        public MPSetDefaultAttackRotationInput(Ship ship, Direction? attackRotation)
        {
            if (ship == null)
            {
                throw new ArgumentNullException("ship");
            }
            Ship = ship;
            DefaultAttackRotation = attackRotation;
        }

        public override void ExecuteLocalImmediate(GameRoot game)
        {
            if (Ship.ExistsInSim(game.Sim))
            {
                // The value is read, changed and assigned back through the property, and only
                // Displayed changes.
                var value = Ship.Metadata.DefaultAttackRotation;
                value.Displayed = DefaultAttackRotation;
                Ship.Metadata.DefaultAttackRotation = value;
            }
        }

        public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
        {
            if (force || (Ship != null && Ship.Commands.IsCommandableBy(playerIndex) && Ship.ExistsInSim(game.Sim)))
            {
                // A new MPValue replaces the old one entirely, so any preview from
                // ExecuteLocalImmediate is overwritten.
                Ship.Metadata.DefaultAttackRotation = new MPValue<Direction?>(DefaultAttackRotation);
            }
        }
    }
}
