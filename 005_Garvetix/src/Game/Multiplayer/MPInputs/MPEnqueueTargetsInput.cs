/*
 * Queues explicit weapon targets in two phases, each entry pairing one weapon with one target.
 * ExecuteLocalImmediate adds each target at once and may play the weapon-target issue sound. For
 * weapons whose ship accepts commands from the sender, Execute then matches each target by
 * UniqueID and confirms, removes or enqueues it. A weapon that fails the checks in Execute is
 * skipped.
 */
using Garvetix.Ships.Parts.Weapons;
using Halfling;
using Halfling.Network;
using Halfling.Serialization;
using System.Collections.Generic;
using GameApp = Garvetix.GameApp;

namespace Garvetix.Game.Multiplayer.MPInputs
{
    [ReflectiveSerialization(Explicit = true), SerialDerivedType(TypeName = "EnqueueTargets")]
    internal class MPEnqueueTargetsInput : MPInput
    {
        [Serialize]
        public bool Append { get; private set; }

        /// <summary>
        /// This is not serialized, so only the issuing client's setting has any effect.
        /// </summary>
        public bool PlayLocalSound { get; }

        public override bool IsEmpty => Targets.Count == 0;

        [Serialize(ReadContentOnly = true)]
        public List<(Weapon Weapon, WeaponTarget Target)> Targets { get; } = new List<(Weapon Weapon, WeaponTarget Target)>();

        MPEnqueueTargetsInput() { }

        public MPEnqueueTargetsInput(bool append, bool playLocalSound)
        {
            Append = append;
            PlayLocalSound = playLocalSound;
        }

        public MPEnqueueTargetsInput(Weapon weapon, WeaponTarget target, bool append, bool playLocalSound) :
            this(append, playLocalSound)
        {
            Targets.Add((weapon, target));
        }

        /// <summary>
        /// Dictionary keys are distinct, so this overload yields at most one target per weapon.
        /// </summary>
        public MPEnqueueTargetsInput(IDictionary<Weapon, WeaponTarget> targets, bool append, bool playLocalSound) :
            this(append, playLocalSound)
        {
            foreach (KeyValuePair<Weapon, WeaponTarget> kv in targets)
            {
                Targets.Add((kv.Key, kv.Value));
            }
        }

        public override void ExecuteLocalImmediate(GameRoot game)
        {
            foreach ((Weapon weapon, WeaponTarget target) in Targets)
            {
                // Skips null weapons, ships that are not in the simulation and destroyed weapon
                // parts; this phase makes no permission check.
                if (weapon?.Ship != null && weapon.Ship.ExistsInSim(game.Sim) && !weapon.Part.IsDestroyed)
                {
                    // Stamped with the current clock time before queuing, the same way commands
                    // are.
                    target.PlayerTimeGiven = App.Clock.Time;
                    weapon.ExplicitTargets.EnqueueTarget(target, Append, false);
                }
            }

            if (PlayLocalSound)
                App.Audio.Play(GameApp.Rules.Commands.WeaponTarget.IssueSound, AudioGroups.Interface);
        }

        public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
        {
            foreach((Weapon weapon, WeaponTarget target) in Targets)
            {
                if (!force)
                {
                    if (weapon?.Ship == null || !weapon.Ship.Commands.CanExecuteCommandsFrom(playerIndex) || 
                        !weapon.Ship.ExistsInSim(game.Sim) || weapon.Part.IsDestroyed)
                        continue;
                }

                // Without Append, the weapon's confirmed targets are cleared first, so this target
                // replaces them.
                if (!Append)
                {
                    weapon.ExplicitTargets.ClearConfirmed();
                }

                // If the weapon already has a target with this UniqueID, such as one queued by the
                // local phase, it is confirmed when both copies are valid for this weapon and
                // removed otherwise. A new target is enqueued only if it is valid or force is set.
                WeaponTarget otherTarget = weapon.ExplicitTargets[target.UniqueID];
                if (otherTarget != null)
                {
                    if (force || (otherTarget.IsValid(weapon) && target.IsValid(weapon)))
                    {
                        weapon.ExplicitTargets.SetConfirmed(otherTarget, true);
                    }
                    else
                    {
                        weapon.ExplicitTargets.RemoveTarget(otherTarget);
                    }
                }
                else if (force || target.IsValid(weapon))
                {
                    weapon.ExplicitTargets.EnqueueTarget(target, true, true);
                }
            }
        }
    }
}
