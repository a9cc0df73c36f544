/*
 * Sends ship role updates through multiplayer with local prediction. The scheme matches the paint
 * input: apply locally and record as pending, then on confirmation undo pending updates newest
 * first, retire the matching oldest entry, apply the confirmed update and reapply what remains.
 * Local prediction, the rewind and the reapply use ApplyOptimistic and CanApplyOptimistic. Only
 * the confirmed update goes through Apply and raises RolesUpdated. A rejected update from the
 * local player still runs the rewind and retire steps, so its pending entry does not linger.
 */
using System;
using System.Collections.Generic;
using Garvetix.Ships;
using Garvetix.Ships.Roles;
using Halfling.Network;
using Halfling.Serialization;
using System.Runtime.CompilerServices;

namespace Garvetix.Game.Multiplayer.MPInputs
{
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "UpdateRole")]
    internal class MPUpdateRoleInput : MPInput
    {
        public event EventHandler<EventArgs> RolesUpdated;
        public override bool IsEmpty => !UpdateInfo.HasModifications;
        [Serialize]
        public RoleUpdateInfo UpdateInfo { get; private set; }
        /// <summary>
        /// Weak per-ship table of this peer's unconfirmed role updates, oldest first.
        /// </summary>
        private static readonly ConditionalWeakTable<Ship, List<RoleUpdateInfo>> s_localOptimisticUpdates = new ConditionalWeakTable<Ship, List<RoleUpdateInfo>>();
        public MPUpdateRoleInput(RoleUpdateInfo rui)
        {
            if (rui == null)
            {
                throw new ArgumentNullException(nameof(rui));
            }
            // Cloned so the caller can keep editing its own info object without affecting this
            // input.
            UpdateInfo = rui.Clone();
        }
        public override void ExecuteLocalImmediate(GameRoot game)
        {
            var rui = UpdateInfo;
            rui.ApplyOptimistic();
            // Matched by Release when the entry is retired or dropped from the pending list.
            rui.Retain();
            var localOptimisticUpdates = s_localOptimisticUpdates.GetOrCreateValue(rui.Ship);
            localOptimisticUpdates.Add(rui);
        }
        public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
        {
            var rui = UpdateInfo;
            // Rejected remote inputs return before the pending updates are touched; a rejected
            // local input still retires its pending entry but is not applied. A player lacking
            // command rights may still edit roles while construction is legal.
            var rejected = rui.Ship == null || !rui.Ship.ExistsInSim(game.Sim) || !rui.Ship.Commands.IsCommandableBy(playerIndex)
                || (!rui.Ship.Commands.CanExecuteCommandsFrom(playerIndex) && !rui.Ship.IsConstructionLegal);
            var isLocalPlayer = playerID == game.NetManager.LocalPlayerID;
            // A null ship returns even for the local player, because the pending list is looked up
            // by ship.
            if (rui.Ship == null || (rejected && !isLocalPlayer))
            {
                return;
            }
            var localOptimisticUpdates = s_localOptimisticUpdates.GetOrCreateValue(rui.Ship);
            //reverse all local optimistic updates, newest first
            for (int i = localOptimisticUpdates.Count - 1; i >= 0; i--)
            {
                using var orrui = localOptimisticUpdates[i].Reverse();
                orrui.ApplyOptimistic();
            }
            //remove the first local update when we see the equal remote update arrive
            if (isLocalPlayer && localOptimisticUpdates.Count > 0 && localOptimisticUpdates[0].MatchesUpdates(rui))
            {
                localOptimisticUpdates[0].Release();
                localOptimisticUpdates.RemoveAt(0);
            }
            // A rejected local input reaches here only to retire its pending entry, so nothing is
            // applied and no event fires.
            if (!rejected && rui.CanApply())
            {
                rui.Apply();
                RolesUpdated?.Invoke(this, EventArgs.Empty);
            }
            for (int i = 0; i < localOptimisticUpdates.Count; i++)
            {
                var localUpdate = localOptimisticUpdates[i];
                if (localUpdate.CanApplyOptimistic())
                {
                    // The rewind and reapply both use the optimistic path, so they mirror what
                    // ExecuteLocalImmediate did.
                    localUpdate.ApplyOptimistic();
                }
                else
                {
                    localOptimisticUpdates.RemoveAt(i);
                    localUpdate.Release();
                    // Index steps back so the entry shifted into position i is not skipped.
                    i--;
                }
            }
        }

        public override object GetLocalData()
        {
            return RolesUpdated;
        }

        public override void SetLocalData(object obj)
        {
            RolesUpdated = (EventHandler<EventArgs>)obj;
        }
    }
}
