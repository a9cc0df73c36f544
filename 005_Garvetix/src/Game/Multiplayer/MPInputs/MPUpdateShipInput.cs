/*
 * Carries ship edits through multiplayer: blueprint changes, repairs and crew changes, plus
 * optional per-part metadata. Flags choose how the edit is checked and applied. Locally, a build
 * input applies only its blueprints at once and is recorded as pending for its ship. On
 * confirmation, Execute undoes pending blueprints newest first and retires the local player's
 * matching oldest entry. It then checks the confirmed update against the rewound state. If the
 * update is legal, metadata pre-hooks run, blueprints are applied, the cost is charged and
 * physical work is queued or applied. Destroyed parts may be cleared, then metadata post-hooks run
 * and ShipUpdated fires. Remaining pending blueprints are reapplied last.
 */
using System;
using System.Collections.Generic;
using Garvetix.Ships;
using Garvetix.Ships.Blueprints;
using Garvetix.Crew;
using Garvetix.Ships.Crew;
using Garvetix.Ships.Parts;
using Halfling.Network;
using Halfling.Pooling;
using Halfling.Serialization;
using Halfling.Serialization.DefaultSerializers;
using System.Runtime.CompilerServices;

namespace Garvetix.Game.Multiplayer.MPInputs
{
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "UpdateShip")]
    internal class MPUpdateShipInput : MPInput
    {
        /// <summary>
        /// Handler storage, created only when something subscribes; it travels as local data, so
        /// inputs without listeners carry null.
        /// </summary>
        private class Events
        {
            public EventHandler<EventArgs> ShipUpdated;
            public Action<CrewSoul> CrewmanAdded;
        }

        public event EventHandler<EventArgs> ShipUpdated
        {
            add
            {
                _events ??= new Events();
                _events.ShipUpdated += value;
            }
            remove
            {
                if (_events != null)
                {
                    _events.ShipUpdated -= value;
                }
            }
        }
        public event Action<CrewSoul> CrewmanAdded
        {
            add
            {
                _events ??= new Events();
                _events.CrewmanAdded += value;
            }
            remove
            {
                if (_events != null)
                {
                    _events.CrewmanAdded -= value;
                }
            }
        }

        /// <summary>
        /// Metadata alone makes the input non-empty even with no ship modifications.
        /// </summary>
        public override bool IsEmpty
        {
            get
            {
                return !UpdateInfo.HasModifications
                    && (PartMetadata == null || PartMetadata.Count == 0);
            }
        }

        [Serialize]
        public ShipUpdateInfo UpdateInfo { get; private set; }
        [Serialize]
        public UpdateShipFlags Flags { get; private set; }
        [Serialize(
            OverrideSerializer = typeof(NullableSerializer),
            OverrideDeserializer = typeof(NullableSerializer))]
        public Dictionary<PartSaveData, PartMetadata>? PartMetadata { get; private set; }

        /// <summary>
        /// Weak per-ship table of this peer's unconfirmed updates, oldest first;
        /// HasPendingLocalOptimisticUpdates reads it.
        /// </summary>
        private static readonly ConditionalWeakTable<Ship, List<ShipUpdateInfo>> s_localOptimisticUpdates = new ConditionalWeakTable<Ship, List<ShipUpdateInfo>>();
        private Events? _events;

        public MPUpdateShipInput(ShipUpdateInfo sui, UpdateShipFlags flags, Dictionary<PartSaveData, PartMetadata>? partMetadata = null)
        {
            if (sui == null)
            {
                throw new ArgumentNullException(nameof(sui));
            }
            // The update info is cloned, but the metadata dictionary reference is kept exactly as
            // passed.
            UpdateInfo = sui.Clone();
            Flags = flags;
            PartMetadata = partMetadata;
        }

        public override void ExecuteLocalImmediate(GameRoot game)
        {
            var sui = UpdateInfo;
            // Only build inputs show their blueprints immediately; Retain and recording as pending
            // happen for every input.
            if ((Flags & UpdateShipFlags.Build) != 0)
            {
                sui.ApplyBlueprints();
                sui.Ship.UpdateBlueprintValidity();
            }
            sui.Retain();
            var localOptimisticUpdates = s_localOptimisticUpdates.GetOrCreateValue(sui.Ship);
            localOptimisticUpdates.Add(sui);
        }

        public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
        {
            var sui = UpdateInfo;
            // Force skips the permission and sim checks, but a null ship always returns.
            if (sui.Ship == null || (!force && (!sui.Ship.Commands.IsCommandableBy(playerIndex) || sui.Ship.Sim != game.Sim)))
            {
                return;
            }
            var isLocalPlayer = playerID == game.NetManager.LocalPlayerID;
            var isBuild = (Flags & UpdateShipFlags.Build) != 0;
            var isRepair = (Flags & UpdateShipFlags.Repair) != 0;
            var destroyBlocking = (Flags & UpdateShipFlags.DestroyBlocking) != 0;
            var clearDestroyed = (Flags & UpdateShipFlags.ClearDestroyed) != 0;
            // Shared by the rewind and the confirmed ApplyBlueprints for builds; other inputs pass
            // null, and using skips disposal of a null value.
            using var tempPartsByInfo = isBuild ? TempDictionary<PartInfo, BlueprintPart>.Alloc() : null;
            using var tempDoorsByInfo = isBuild ? TempDictionary<Ships.Doors.DoorInfo, BlueprintDoor>.Alloc() : null;
            var localOptimisticUpdates = s_localOptimisticUpdates.GetOrCreateValue(sui.Ship);
            //reverse all local optimistic updates, newest first
            for (int i = localOptimisticUpdates.Count - 1; i >= 0; i--)
            {
                // Newest first, so each reversal undoes exactly the blueprint state its update
                // produced.
                using var orui = localOptimisticUpdates[i].Reverse();
                orui.ApplyBlueprints(tempPartsByInfo, tempDoorsByInfo);
            }
            //remove the first local update when we see the equal remote update arrive
            if (isLocalPlayer && localOptimisticUpdates.Count > 0 && localOptimisticUpdates[0].MatchesUpdates(sui))
            {
                localOptimisticUpdates[0].Release();
                localOptimisticUpdates.RemoveAt(0);
            }

            //for input replay we need to check if we still have the money available
            bool CheckInputLegal()
            {
                if (isBuild || isRepair)
                {
                    if (sui.HasPhysicalModifications || sui.HasCrewModifications)
                    {
                        if (!sui.Ship.IsConstructionLegal)
                        {
                            return false;
                        }
                        //repair skips the check for sufficient funds when the sim mode allows repair debt
                        if (!isRepair || !game.Sim.Mode.AllowRepairDebt(playerIndex))
                        {
                            int totalCost = sui.GetTotalPhysicalCost();
                            if (totalCost > 0 && totalCost > game.Mode.GetSpendableMoney(playerIndex))
                            {
                                return false;
                            }
                        }
                    }
                }
                // Applies to every input, including ones that are neither build nor repair.
                if (!sui.CanApply())
                {
                    return false;
                }
                // A repair-flagged input must contain only repair work.
                if (isRepair && !sui.IsRepairOnly())
                {
                    return false;
                }
                if ((isBuild || isRepair) && sui.HasPhysicalModifications)
                {
                    // Validity is tested for builds only; blockage is tested for both builds and
                    // repairs, honouring DestroyBlocking.
                    if (isBuild && !sui.TestValidity(out _))
                    {
                        return false;
                    }
                    if (!sui.TestBlockage(destroyBlocking))
                    {
                        return false;
                    }
                }
                return true;
            }

            if (CheckInputLegal())
            {
                if (PartMetadata != null)
                {
                    // Pre-hooks run before any blueprint or physical change, and post-hooks run
                    // after them.
                    foreach (var (psdInfo, partMetadata) in PartMetadata)
                    {
                        partMetadata.ApplyPreShipUpdate(sui.Ship, psdInfo);
                    }
                }
                if (isBuild)
                {
                    sui.ApplyBlueprints(tempPartsByInfo, tempDoorsByInfo);
                }
                if (isBuild || isRepair)
                {
                    // The crew bridge is hooked only when something listens and is removed after
                    // the physical step, so only crew assigned during this update are reported.
                    var eventsAdded = false;
                    void OnCrewmanAdded(object? sender, CrewSoul c)
                    {
                        _events?.CrewmanAdded?.Invoke(c);
                    }
                    if (_events?.CrewmanAdded != null)
                    {
                        sui.Ship.Crew.CrewAssigned += OnCrewmanAdded;
                        eventsAdded = true;
                    }
                    // Charged before queueing or placing; a negative total cost adds money.
                    game.GetPlayerState(playerIndex).AddMoney(-sui.GetTotalPhysicalCost());
                    // Crew-built modes hand the work to the ship's crew through its construction
                    // queue (paid above, so the work waits for any resources rather than being
                    // dropped); the others place it at once.
                    if (game.Sim.Mode.GetConstructionMode(sui.Ship) is Modes.ConstructionMode.CrewResources or Modes.ConstructionMode.NuggetResources)
                    {
                        sui.QueuePhysical(allowPartialConstruction: true);
                    }
                    else
                    {
                        sui.ApplyPhysical(destroyBlocking);
                    }
                    if (eventsAdded)
                    {
                        sui.Ship.Crew.CrewAssigned -= OnCrewmanAdded;
                    }
                }
                if (clearDestroyed)
                {
                    // Runs for any legal input with the flag, whether or not it builds or repairs.
                    sui.Ship.ClearDestroyed();
                }
                if (PartMetadata != null)
                {
                    foreach (var (psdInfo, partMetadata) in PartMetadata)
                    {
                        partMetadata.ApplyPostShipUpdate(sui.Ship, psdInfo);
                    }
                }
                // Fires only for a legal confirmed update.
                _events?.ShipUpdated?.Invoke(this, EventArgs.Empty);
            }
            //reapply remaining local updates
            for (int i = 0; i < localOptimisticUpdates.Count; i++)
            {
                var localUpdate = localOptimisticUpdates[i];
                if (localUpdate.CanApplyBlueprints())
                {
                    // Reapplied without the temp dictionaries the confirmed path used.
                    localUpdate.ApplyBlueprints();
                }
                else
                {
                    //this should only happen now due to blueprint constraints (not money availability)
                    localOptimisticUpdates.RemoveAt(i);
                    localUpdate.Release();
                    // Index steps back so the entry shifted into position i is checked next.
                    i--;
                }
            }
            if (isBuild)
            {
                // Refreshed after the reapply, so validity reflects the confirmed blueprints
                // together with any pending local ones.
                sui.Ship.UpdateBlueprintValidity();
            }
        }

        public override void Dispose()
        {
            // Drops this input's hold on its cloned info and clears the reference so the input
            // cannot be used afterwards.
            UpdateInfo.Release();
            UpdateInfo = null!;
        }

        public override object GetLocalData()
        {
            return _events;
        }

        public override void SetLocalData(object obj)
        {
            _events = (Events)obj;
        }

        public static bool HasPendingLocalOptimisticUpdates(Ship ship)
        {
            // TryGetValue avoids creating an empty list for ships that never had a local update.
            return s_localOptimisticUpdates.TryGetValue(ship, out var localOptimisticUpdates) && localOptimisticUpdates.Count > 0;
        }
    }
}
