/*
 * Sets or clears the direct-control binding of a batch of weapons for multiplayer play. Each entry
 * pairs a weapon with an optional binding number. Unless force is set, an entry is skipped when
 * the weapon has no ship, its ship is not in the sim, its part is destroyed, its rules do not
 * allow direct control, or the player cannot execute commands on the ship. A skipped entry does
 * not stop the remaining entries from applying.
 */
using Garvetix.Ships.Parts.Weapons;
using Halfling;
using Halfling.Network;
using Halfling.Serialization;
using System;
using System.Collections.Generic;

namespace Garvetix.Game.Multiplayer.MPInputs
{
    
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "SetWeaponBindings")]
    internal class MPSetWeaponBindingsInput : MPInput
    {
        public override bool IsEmpty
        {
            get
            {
                return Bindings.Count == 0;
            }
        }

        /// <summary>
        /// Entries are kept in order. If a weapon appears twice and both entries pass, the later
        /// binding is the one left set.
        /// </summary>
        [Serialize(ReadContentOnly = true)]
        public List<(Weapon Weapon, int? Binding)> Bindings { get; } = new List<(Weapon, int?)>();

        public MPSetWeaponBindingsInput()
        {
        }

        public MPSetWeaponBindingsInput(Weapon weapon, int? binding)
        {
            if (weapon == null)
            {
                throw new ArgumentNullException("weapon");
            }
            Bindings.Add((weapon, binding));
        }

        /// <summary>
        /// Dictionary keys are unique, so this overload adds exactly one entry per weapon.
        /// </summary>
        public MPSetWeaponBindingsInput(IDictionary<Weapon, int?> bindings)
        {
            if (bindings == null)
            {
                throw new ArgumentNullException("bindings");
            }
            foreach (KeyValuePair<Weapon, int?> binding in bindings)
            {
                Bindings.Add((binding.Key, binding.Value));
            }
        }

        public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
        {
            foreach ((Weapon?, int?) binding in Bindings)
            {
                var weapon = binding.Item1;
                int? directControlBinding = binding.Item2;
                if (!force)
                {
                    if (weapon?.Ship == null || !weapon.Ship.ExistsInSim(game.Sim) || weapon.Part.IsDestroyed || !weapon.Rules.AllowDirectControl || !weapon.Ship.Commands.CanExecuteCommandsFrom(playerIndex))
                    {
                        continue;
                    }
                }
                // A null binding is assigned just like a number.
                weapon.DirectControlBinding = directControlBinding;
            }
        }
    }
}
