/*
 * A multiplayer input that turns auto-fire on or off for a list of weapons. ExecuteLocalImmediate
 * changes only the Displayed part of each weapon's auto-fire value, so the local view updates at
 * once. Execute replaces the whole value, built from the flag. Both methods skip weapons with no
 * ship, or whose ship is not in the sim or whose part is destroyed. Execute also requires that the
 * ship accept commands from the sending player, unless force is set.
 */
using System.Collections.Generic;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Weapons;
using Halfling.Network;
using Halfling.Serialization;

namespace Garvetix.Game.Multiplayer.MPInputs;

[SerialDerivedType(TypeName = "SetAutoFire")]
[ReflectiveSerialization(Explicit = true)]
class MPSetAutoFireInput : MPInput
{
    [Serialize]
    public bool AutoFire { get; set; }

    [Serialize(ReadContentOnly = true)]
    public List<Weapon> Weapons { get; } = [];

    /// <summary>
    /// An input with no weapons has nothing to apply.
    /// </summary>
    public override bool IsEmpty => Weapons.Count == 0;

    private MPSetAutoFireInput() { }

    public MPSetAutoFireInput(bool autoFire)
    {
        AutoFire = autoFire;
    }

    public MPSetAutoFireInput(Weapon weapon, bool autoFire) : this(autoFire)
    {
        Weapons.Add(weapon);
    }

    public MPSetAutoFireInput(IEnumerable<Weapon> weapons, bool autoFire) : this(autoFire)
    {
        Weapons.AddRange(weapons);
    }

    public override void ExecuteLocalImmediate(GameRoot game)
    {
        foreach (var weapon in Weapons)
        {
            if (weapon?.Ship != null && weapon.Ship.ExistsInSim(game.Sim) && !weapon.Part.IsDestroyed)
            {
                // The value is read, Displayed is set on it, and it is written back; the other
                // fields of the current value are kept.
                var autoFire = weapon.AutoFire;
                autoFire.Displayed = AutoFire;
                weapon.AutoFire = autoFire;
            }
        }
    }

    public override void Execute(GameRoot game, int sourcePlayer, MessengerID playerID, bool force = false)
    {
        foreach (var weapon in Weapons)
        {
            // With force set, none of the ownership, existence or destruction checks run.
            if (!force)
            {
                if (weapon?.Ship is null
                    || !weapon.Ship.Commands.CanReceiveCommandsFrom(sourcePlayer)
                    || !weapon.Ship.ExistsInSim(game.Sim)
                    || weapon.Part.IsDestroyed)
                    continue;
            }

            weapon.AutoFire = new(AutoFire);
        }
    }
}
