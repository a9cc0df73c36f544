/*
 * Clears the explicit targets of a set of weapons in two phases. ExecuteLocalImmediate only hides
 * the targets from display, so the issuing player sees the change at once. Execute later clears
 * the confirmed targets, but only for weapons whose ship accepts commands from the sender, still
 * exists in the simulation and has an intact part. IsEmpty reports an empty weapon list, which
 * callers that test it use to drop the input.
 */
using Garvetix.Ships;
using Garvetix.Ships.Parts.Weapons;
using Halfling.Network;
using Halfling.Serialization;
using System;
using System.Collections.Generic;

namespace Garvetix.Game.Multiplayer.MPInputs
{
    [ReflectiveSerialization(Explicit = true), SerialDerivedType(TypeName = "ClearTargets")]
    internal class MPClearTargetsInput : MPInput
    {
        public override bool IsEmpty => Weapons.Count == 0;

        [Serialize(ReadContentOnly = true)]
        public List<Weapon> Weapons { get; } = new List<Weapon>();

        public MPClearTargetsInput() { }

        public MPClearTargetsInput(Weapon weapon) : this() =>
            Weapons.Add(weapon);

        public MPClearTargetsInput(IEnumerable<Weapon> weapons) : this() =>
            Weapons.AddRange(weapons);

        public override void ExecuteLocalImmediate(GameRoot game)
        {
            // Both phases treat an empty list as an error, even though callers that check IsEmpty
            // never pass one on.
            if (Weapons.Count == 0)
                throw new Exception("Expected at least one weapon.");

            for (int i = 0; i < Weapons.Count; ++i)
            {
                Weapon weapon = Weapons[i];
                // This phase makes no permission check and only hides targets; Execute decides
                // what is actually cleared.
                if (weapon?.Ship != null && weapon.Ship.ExistsInSim(game.Sim) && !weapon.Part.IsDestroyed)
                {
                    weapon.ExplicitTargets.SetAllDisplayed(false);
                }
            }
        }

        public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
        {
            if (Weapons.Count == 0)
                throw new Exception("Expected at least one weapon.");

            for (int i = 0; i < Weapons.Count; ++i)
            {
                Weapon weapon = Weapons[i];
                if (!force)
                {
                    // A failed check skips only this weapon, and the rest of the list is still
                    // processed.
                    if (weapon?.Ship == null || !weapon.Ship.Commands.CanExecuteCommandsFrom(playerIndex) || 
                        !weapon.Ship.ExistsInSim(game.Sim) || weapon.Part.IsDestroyed)
                        continue;
                }
                weapon.ExplicitTargets.ClearConfirmed();
            }
        }
    }
}
