/*
 * Removes explicit weapon targets; each entry is a weapon plus the CommandID of one of its
 * targets. Only IDs are stored, so entries can be built from IDs or from WeaponTarget objects.
 * ExecuteLocalImmediate hides each target it finds. Execute removes the target for weapons whose
 * ship accepts commands from the sender, still exists and has an intact part. Targets the sender
 * may not remove are skipped in Execute and are not displayed again.
 */
using Garvetix.Ships;
using Garvetix.Ships.Commands;
using Garvetix.Ships.Parts.Weapons;
using Halfling.Network;
using Halfling.Serialization;
using System.Collections.Generic;

namespace Garvetix.Game.Multiplayer.MPInputs
{
    [ReflectiveSerialization(Explicit = true), SerialDerivedType(TypeName = "RemoveTargets")]
    internal class MPRemoveTargetsInput : MPInput
    {
        public override bool IsEmpty => Targets.Count == 0;

        [Serialize(ReadContentOnly = true)]
        public List<(Weapon Weapon, CommandID Target)> Targets { get; } = new List<(Weapon Weapon, CommandID Target)>();

        public MPRemoveTargetsInput() { }

        public MPRemoveTargetsInput(Weapon weapon, CommandID target) : this()
        {
            Targets.Add((weapon, target));
        }

        public MPRemoveTargetsInput(IDictionary<Weapon, CommandID> targets) : this()
        {
            foreach (KeyValuePair<Weapon, CommandID> kv in targets)
            {
                Targets.Add((kv.Key, kv.Value));
            }
        }

        /// <summary>
        /// Only the target's UniqueID is kept; the WeaponTarget object itself is not stored.
        /// </summary>
        public MPRemoveTargetsInput(Weapon weapon, WeaponTarget target) : this()
        {
            Targets.Add((weapon, target.UniqueID));
        }

        public MPRemoveTargetsInput(IDictionary<Weapon, WeaponTarget> targets) : this()
        {
            foreach (KeyValuePair<Weapon, WeaponTarget> kv in targets)
            {
                Targets.Add((kv.Key, kv.Value.UniqueID));
            }
        }

        public override void ExecuteLocalImmediate(GameRoot game)
        {
            foreach ((Weapon weapon, CommandID target) in Targets)
            {
                if (weapon?.Ship != null && weapon.Ship.ExistsInSim(game.Sim) && !weapon.Part.IsDestroyed)
                {
                    // A target that is no longer present is ignored, here and in Execute.
                    WeaponTarget weaponTarget = weapon.ExplicitTargets[target];
                    if (weaponTarget != null)
                    {
                        weapon.ExplicitTargets.SetDisplayed(weaponTarget, false);
                    }
                }
            }
        }

        public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
        {
            foreach ((Weapon weapon, CommandID target) in Targets)
            {
                // Setting force skips the permission, existence and destroyed-part checks,
                // including the null test on the weapon.
                if (!force)
                {
                    if (weapon?.Ship == null || !weapon.Ship.Commands.CanExecuteCommandsFrom(playerIndex) ||
                        !weapon.Ship.ExistsInSim(game.Sim) || weapon.Part.IsDestroyed)
                        continue;
                }

                WeaponTarget weaponTarget = weapon.ExplicitTargets[target];
                if (weaponTarget != null)
                {
                    weapon.ExplicitTargets.RemoveTarget(weaponTarget);
                }
            }
        }
    }
}
