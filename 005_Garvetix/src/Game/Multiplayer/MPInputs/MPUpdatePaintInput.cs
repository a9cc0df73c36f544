/*
 * Sends a ship paint update through multiplayer while showing it locally at once.
 * ExecuteLocalImmediate applies the update and records it as pending in a per-ship list. When a
 * confirmed paint input executes, every pending update is undone newest first. If this is the
 * local player's own update matching the oldest pending entry, that entry is retired. The
 * confirmed update is applied if it still can be. The remaining pending updates are then reapplied
 * in order, and those that no longer apply are dropped.
 */
using System;
using System.Collections.Generic;
using Garvetix.Ships;
using Garvetix.Ships.Paint;
using Halfling.Network;
using Halfling.Serialization;
using System.Runtime.CompilerServices;

namespace Garvetix.Game.Multiplayer.MPInputs
{
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "UpdatePaint")]
    internal class MPUpdatePaintInput : MPInput
    {
        /// <summary>
        /// Raised when the confirmed update has been applied. Carried as local data, like the
        /// events of MPUpdateShipInput, so only the peer that made the input hears it.
        /// </summary>
        public event EventHandler<EventArgs> PaintUpdated;

        /// <summary>
        /// Empty when the update carries no modifications.
        /// </summary>
        public override bool IsEmpty => !UpdateInfo.HasModifications;
        [Serialize]
        public PaintUpdateInfo UpdateInfo { get; private set; }
        /// <summary>
        /// Keyed weakly by ship, so a ship's pending list does not keep the ship alive.
        /// </summary>
        private static readonly ConditionalWeakTable<Ship, List<PaintUpdateInfo>> s_localOptimisticUpdates = new ConditionalWeakTable<Ship, List<PaintUpdateInfo>>();
        public MPUpdatePaintInput(PaintUpdateInfo pui)
        {
            if (pui == null)
            {
                throw new ArgumentNullException(nameof(pui));
            }
            // Keeps its own clone, so later edits to the caller's object do not change this input.
            UpdateInfo = pui.Clone();
        }
        public override void ExecuteLocalImmediate(GameRoot game)
        {
            var pui = UpdateInfo;
            pui.Apply();
            // Holds the info while it sits in the pending list; it is released when the entry is
            // retired or dropped.
            pui.Retain();
            var localOptimisticUpdates = s_localOptimisticUpdates.GetOrCreateValue(pui.Ship);
            localOptimisticUpdates.Add(pui);
        }
        public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
        {
            var pui = UpdateInfo;
            // Force skips the permission and sim checks, but a null ship still returns.
            if (pui.Ship == null || (!force && (!pui.Ship.Commands.IsCommandableBy(playerIndex) || pui.Ship.Sim != game.Sim)))
            {
                return;
            }
            var isLocalPlayer = playerID == game.NetManager.LocalPlayerID;
            var localOptimisticUpdates = s_localOptimisticUpdates.GetOrCreateValue(pui.Ship);
            //reverse all local optimistic updates, newest first
            for (int i = localOptimisticUpdates.Count - 1; i >= 0; i--)
            {
                using var orpui = localOptimisticUpdates[i].Reverse();
                orpui.Apply();
            }
            //remove the first local update when we see the equal remote update arrive
            if (isLocalPlayer && localOptimisticUpdates.Count > 0 && localOptimisticUpdates[0].MatchesUpdates(pui))
            {
                localOptimisticUpdates[0].Release();
                localOptimisticUpdates.RemoveAt(0);
            }
            // A confirmed update that cannot apply to the rewound state is skipped without raising
            // PaintUpdated.
            if (pui.CanApply())
            {
                pui.Apply();
                PaintUpdated?.Invoke(this, EventArgs.Empty);
            }
            for (int i = 0; i < localOptimisticUpdates.Count; i++)
            {
                var localUpdate = localOptimisticUpdates[i];
                if (localUpdate.CanApply())
                {
                    localUpdate.Apply();
                }
                else
                {
                    localOptimisticUpdates.RemoveAt(i);
                    localUpdate.Release();
                    // Stepping the index back after RemoveAt keeps the next entry from being
                    // skipped: in [a, b, c], removing b at index 1 leaves c at index 1 for the
                    // next pass.
                    i--;
                }
            }
        }

        public override object GetLocalData()
        {
            return PaintUpdated;
        }

        public override void SetLocalData(object obj)
        {
            PaintUpdated = (EventHandler<EventArgs>)obj;
        }
    }
}
