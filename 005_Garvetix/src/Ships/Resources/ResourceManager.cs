/*
 * Tracks a ship's resource sources and sinks and routes resources between them. Sources are
 * indexed by resource type and by every tile of their tile rectangle, and also by contiguous path
 * set. Stackable types are filed a second time under the shared Stackable key. Sinks sit in an
 * ordered list and carry their own transfer jobs, while manual jobs and salvage jobs are also kept
 * here and handed to the ship's job list. Stored, held and in-transit totals feed the money and
 * sell valuations. Saving keeps only active jobs and pre-purchases; loading re-registers them and
 * adds pre-purchased quantities to anticipated pickups.
 */
using Garvetix.Crew;
using Garvetix.Data;
using Garvetix.Game.Multiplayer;
using Garvetix.Resources;
using Garvetix.Ships.Commands;
using Garvetix.Ships.Crew;
using Garvetix.Ships.Crew.Jobs;
using Garvetix.Ships.Crew.Pathing;
using Garvetix.Ships.Parts;
using Halfling;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Pooling;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Debug = System.Diagnostics.Debug;

namespace Garvetix.Ships.Resources
{
    /// <summary>
    /// Determines how resources are allocated on a ship.
    /// </summary>
    /// <remarks>
    /// This class is not thread-safe.
    /// </remarks>
    internal partial class ResourceManager : PermanentShipComponent,
        ResourceTransferJob.IResourceManagerMembers
    {
        /// <summary>
        /// Raised during ReadFrom for each restored manual job, after the job is in both manual
        /// collections and in the ship's job list.
        /// </summary>
        public event Action<ResourceTransferJob> ManualJobAdded;

        /// <summary>
        /// Gets an enumerable that iterates over all resource sources.
        /// </summary>
        public IEnumerable<IResourceSource> Sources
            => _sources.Select(s => s.Source);

        /// <summary>
        /// Gets an enumerable that iterates over all resource sinks.
        /// </summary>
        public IEnumerable<IResourceSink> Sinks
            => _sinks.Select(s => s.Sink);

        #region State
        /// <summary>
        /// Ranking values for candidates; they increase in the order listed, with a wrong resource
        /// type far below every other value and an external add far above.
        /// </summary>
        public const int SORT_PRIORITY_WRONG_TYPE = -20;
        public const int SORT_PRIORITY_PRODUCER_HAS_LIMIT = -1;
        public const int SORT_PRIORITY_ANY_TYPE = 0;
        public const int SORT_PRIORITY_PRODUCER_NO_LIMIT = 1;
        public const int SORT_PRIORITY_IMPLICIT_TYPE = 2;
        public const int SORT_PRIORITY_PREFERRED_TYPE = 3;
        public const int SORT_PRIORITY_CONSUMER = 4;
        public const int SORT_PRIORITY_ADD_EXTERNAL = 10;

        /// <summary>
        /// Included in GetIntegrityHash together with the search index below.
        /// </summary>
        private float _accumulatedSearches;

        // The next search index for fixed updating.
        private int _nextSearchIndex;

        // Number of registered sources.
        private int _sourceCount;

        /// <summary>
        /// Per resource type, maps each tile to the sources whose tile rect covers it. registerFor
        /// fills one entry per tile with a pooled list, and unregisterFor drops a tile's entry once
        /// its list is empty.
        /// </summary>
        private readonly Dictionary<ID<ResourceRules>, Dictionary<IntVector2, TempList<SourceInfo>>> _tileSources
            = new Dictionary<ID<ResourceRules>, Dictionary<IntVector2, TempList<SourceInfo>>>();

        // Note: important to be lists because the indices are used.
        private readonly List<SinkInfo> _sinks = new List<SinkInfo>();
        /// <summary>
        /// Removed by value in UnregisterSource, so a source is found by reference rather than by a
        /// stored index.
        /// </summary>
        private readonly List<SourceInfo> _sources = new List<SourceInfo>();
        /// <summary>
        /// Holds sinks flagged HighPriority; UnregisterSink takes a sink out of this queue and
        /// clears its flag.
        /// </summary>
        private readonly List<SinkInfo> _prioritySearchQueue = new List<SinkInfo>();
        private readonly List<SinkInfo> _toSearch = new List<SinkInfo>();
        /// <summary>
        /// Per sink index, a pooled list of pending job updates, each with a mode, a count and an
        /// accumulated amount.
        /// </summary>
        private readonly List<(int SinkIndex, TempList<(ResourceTransferJob job, JobUpdateMode mode, int count, float accumulated)>)> _jobUpdates =
            new List<(int, TempList<(ResourceTransferJob, JobUpdateMode, int, float)>)>();
        private readonly List<int> _highPriorityFlags = new List<int>();
        private readonly List<ResourceTransferJob> _manualTransferJobs = new List<ResourceTransferJob>();
        /// <summary>
        /// Mirrors _manualTransferJobs, keyed by command ID. RemoveManualTransferJob uses it to
        /// check that a job is registered before touching the list. Dictionary.Add throws on a
        /// duplicate ID while loading.
        /// </summary>
        private readonly Dictionary<CommandID, ResourceTransferJob> _manualTransferJobsByID
            = new Dictionary<CommandID, ResourceTransferJob>();
        private readonly List<SalvageJob> _salvageJobs = new List<SalvageJob>();
        /// <summary>
        /// One salvage job per part; a duplicate part while loading makes Dictionary.Add throw.
        /// </summary>
        private readonly Dictionary<Part, SalvageJob> _salvageJobsByPart
            = new Dictionary<Part, SalvageJob>();

        // Number of manual jobs to check for pickup tile changes this frame
        private float _accumulatedManualJobExpensiveChecks;
        private int _nextManualJobExpensiveCheckIndex;

        // Number of salvage jobs to check for pickup tile changes this frame
        private float _accumulatedSalvageJobExpensiveChecks;
        private int _nextSalvageJobExpensiveCheckIndex;

        /// <summary>
        /// Set through SetNeedsRefreshFixedUpdatingEnabled by the constructor, crew changes,
        /// loading and manual job changes.
        /// </summary>
        private bool _needsRefreshFixedUpdatingEnabled;

        /// <summary>
        /// Stored, held and in-transit totals are the three amounts that TotalMoneyValue and
        /// TotalSellValue sum over.
        /// </summary>
        private readonly Dictionary<ID<ResourceRules>, int> _storedResourceTotals
            = new Dictionary<ID<ResourceRules>, int>();
        private readonly Dictionary<ID<ResourceRules>, int> _heldResourceTotals
            = new Dictionary<ID<ResourceRules>, int>();
        private readonly Dictionary<ID<ResourceRules>, int> _inTransitResourceTotals
            = new Dictionary<ID<ResourceRules>, int>();
        private readonly Dictionary<ID<ResourceRules>, int> _explicitCapacityTotals
            = new Dictionary<ID<ResourceRules>, int>();
        private readonly Dictionary<ID<ResourceRules>, int> _implicitCapacityTotals
            = new Dictionary<ID<ResourceRules>, int>();
        /// <summary>
        /// Each entry holds a displayed and a confirmed count. ReadFrom adds pre-purchased
        /// quantities to both counts of the pickup entries.
        /// </summary>
        private readonly Dictionary<ID<ResourceRules>, MPValue<int>> _anticipatedResourceDeliveries
            = new Dictionary<ID<ResourceRules>, MPValue<int>>();
        private readonly Dictionary<ID<ResourceRules>, MPValue<int>> _anticipatedResourcePickups
            = new Dictionary<ID<ResourceRules>, MPValue<int>>();

        /// <summary>
        /// Saved and restored under the "PrePurchasedResources" path.
        /// </summary>
        private readonly PrePurchaseHandler _prePurchaseHandler = new PrePurchaseHandler();
        #endregion

        /// <summary>
        /// Sums buy price times amount over stored, held and in-transit totals. For example, 5
        /// stored and 2 in transit of a type priced 10 give 70. The arithmetic is unchecked int.
        /// </summary>
        public int TotalMoneyValue
        {
            get
            {
                int val = 0;

                foreach (var (type, amt) in _storedResourceTotals)
                    val += type.GetResourceRules().BuyPrice * amt;
                foreach (var (type, amt) in _heldResourceTotals)
                    val += type.GetResourceRules().BuyPrice * amt;
                foreach (var (type, amt) in _inTransitResourceTotals)
                    val += type.GetResourceRules().BuyPrice * amt;

                return val;
            }
        }

        /// <summary>
        /// Same sum as TotalMoneyValue, but each unit is valued at the game mode's sell refund for
        /// its type instead of the buy price.
        /// </summary>
        public int TotalSellValue
        {
            get
            {
                int val = 0;

                foreach (var (type, amt) in _storedResourceTotals)
                    val += Sim.Mode.GetResourceSellRefund(type) * amt;
                foreach (var (type, amt) in _heldResourceTotals)
                    val += Sim.Mode.GetResourceSellRefund(type) * amt;
                foreach (var (type, amt) in _inTransitResourceTotals)
                    val += Sim.Mode.GetResourceSellRefund(type) * amt;

                return val;
            }
        }

        public IReadOnlyList<ResourceTransferJob> ManualTransferJobs
            => _manualTransferJobs;

        public bool HasPendingPrePurchasedResources
            => _prePurchaseHandler.HasPendingPrePurchasedResources;

        /// <summary>
        /// Subscribes to ship splitting and to crew assignment changes, so fixed updating is
        /// re-evaluated whenever crew come or go. Adds itself to the ship's components last, once
        /// its handlers are in place.
        /// </summary>
        public ResourceManager(Ship ship)
            : base(ship)
        {
            FixedUpdateBucket = -17;
            SetNeedsRefreshFixedUpdatingEnabled();
            ship.StructureContiguity.ShipSplitting += OnShipSplitting;
            ship.Crew.CrewAssigned += (_, _) => SetNeedsRefreshFixedUpdatingEnabled();
            ship.Crew.CrewUnassigned += (_, _) => SetNeedsRefreshFixedUpdatingEnabled();
            ship.Components.Add(this);
        }

        /// <summary>
        /// Hashes counts, accumulators and the enabled flag rather than the contents of the lists.
        /// The order of these calls is part of the hash value, so reordering them changes the
        /// result.
        /// </summary>
        public void GetIntegrityHash(IntegrityHash iHash)
        {
            FixedUpdatingEnabled.GetIntegrityHash(iHash);
            _sinks.Count.GetIntegrityHash(iHash);
            _sourceCount.GetIntegrityHash(iHash);
            _accumulatedSearches.GetIntegrityHash(iHash);
            _nextSearchIndex.GetIntegrityHash(iHash);
            _accumulatedManualJobExpensiveChecks.GetIntegrityHash(iHash);
            _accumulatedSalvageJobExpensiveChecks.GetIntegrityHash(iHash);
        }

        /// <summary>
        /// Gathers the active auto jobs of every sink, in sink order, followed by the active manual
        /// jobs, into one "TransferJobs" list. Inactive jobs are not saved at all. Salvage jobs are
        /// filtered the same way.
        /// </summary>
        public void WriteTo(GenericSerialWriter writer)
        {
            if (writer == null)
                throw new ArgumentNullException(nameof(writer));
            var transferJobsToCopy = new List<ResourceTransferJob>();
            foreach (var sink in _sinks)
                transferJobsToCopy.AddRange(sink.AutoJobs.Where(j => !j.IsNonActive));
            transferJobsToCopy.AddRange(_manualTransferJobs.Where(j => !j.IsNonActive));
            writer.WriteToPath("TransferJobs", transferJobsToCopy);
            writer.WriteToPath("SalvageJobs", new List<SalvageJob>(_salvageJobs.Where(j => !j.IsNonActive)));
            _prePurchaseHandler.WriteTo(writer.GetWriterAtPath("PrePurchasedResources"));
        }

        /// <summary>
        /// Restores transfer jobs by registering each one on its sink's info, then sorts it into
        /// the manual collections or the ship's job list. It restores salvage jobs and
        /// pre-purchases the same way. Pre-purchased quantities are then folded into anticipated
        /// pickups.
        /// </summary>
        public void ReadFrom(GenericSerialReader reader)
        {
            if (reader == null)
                throw new ArgumentNullException(nameof(reader));
            if (reader.HasValueAt("TransferJobs"))
            {
                var jobs = reader.ReadFromPath<List<ResourceTransferJob>>("TransferJobs");
                foreach (var job in jobs)
                {
                    var sinkInfo = GetSinkInfo(job.Sink);
                    try
                    {
                        // If the sink rejects the job by throwing, the job is dropped completely:
                        // it enters neither the manual lists nor the ship's jobs.
                        sinkInfo.RegisterJob(job);
                    }
                    catch
                    {
                        // This can happen in rare cases; just skip registering the job.
                        continue;
                    }

                    // Manual jobs go into both manual collections and the ship's job list. Each
                    // has its command ID taken from ManualID.
                    if (job.IsManual)
                    {
                        _manualTransferJobs.Add(job);
                        _manualTransferJobsByID.Add(job.ManualID.Value, job);
                        Ship.Jobs.AddJob(job);
                        ManualJobAdded?.Invoke(job);
                    }
                    else if (sinkInfo.Owner == this)
                    {
                        // A non-manual job reaches the ship's job list only when its sink belongs
                        // to this manager.
                        Ship.Jobs.AddJob(job);
                    }
                }
            }
            if (reader.HasValueAt("SalvageJobs"))
            {
                var jobs = reader.ReadFromPath<List<SalvageJob>>("SalvageJobs");
                foreach (var job in jobs)
                {
                    _salvageJobs.Add(job);
                    _salvageJobsByPart.Add(job.SalvagePart, job);
                    Ship.Jobs.AddJob(job);
                }
            }
            if (reader.HasValueAt("PrePurchasedResources"))
                _prePurchaseHandler.ReadFrom(reader.GetReaderAtPath("PrePurchasedResources"));
            // Runs even when no pre-purchase data was read, over whatever the handler holds. A
            // missing entry starts from the default MPValue. For example, an entry of 3/3 plus a
            // quantity of 5 becomes 8/8.
            foreach (var (type, costedQ) in _prePurchaseHandler.GetAllPrePurchases())
            {
                int quantity = costedQ.GetTotalQuantity();
                _anticipatedResourcePickups.TryGetValue(type, out var val);
                _anticipatedResourcePickups[type] = new MPValue<int>(
                    val.Displayed + quantity, val.Confirmed + quantity);
            }
            // The handler has already been read and folded into the pickup totals above before
            // this handler is attached.
            _prePurchaseHandler.PrePurchasesChanged += OnPrePurchasesChanged;
            SetNeedsRefreshFixedUpdatingEnabled();
        }

        #region Adding/removing from ship
        /// <summary>
        /// Manually adds resources to the ship.  Returns the number of resources added.
        /// </summary>
        public int AddResources(ID<ResourceRules> resourceType, int amount, bool ignoreAllowManualReceiveToggles = true)
        {
            // Loops asking for the best sink for the remaining amount and subtracts what each sink
            // accepts. It stops when no sink is found and returns the amount actually placed. For
            // example, requesting 10 where one sink takes 6 and the next takes 4 returns 10. With
            // no sink it returns 0.
            if (amount < 0)
                throw new ArgumentOutOfRangeException(nameof(amount));
            int start = amount;
            while (amount > 0)
            {
                IResourceSink sink = GetBestReceivingSink(resourceType, amount, MPValueType.Confirmed, out int index,
                    false, false, false, ignoreAllowManualReceiveToggles);
                if (sink == null)
                    break;

                int success = sink.ReceiveResources(resourceType, amount);
                amount -= success;
            }
            return start - amount;
        }

        /// <summary>
        /// Manually removes resources from the ship.  Returns the number of resources removed.
        /// </summary>
        public int RemoveResources(ID<ResourceRules> resourceType, int amount)
        {
            // Mirror of AddResources: it repeatedly subtracts from the best sending source until
            // the amount is met or no source remains, and returns the amount removed.
            if (amount < 0)
                throw new ArgumentOutOfRangeException(nameof(amount));
            int start = amount;
            while (amount > 0)
            {
                IResourceSource source = GetBestSendingSource(resourceType, MPValueType.Confirmed, out int index);
                if (source == null)
                    break;

                int success = source.SubtractResources(amount);
                amount -= success;
            }
            return start - amount;
        }

        /// <summary>
        /// Registers a resource source with this resource manager (adds to the
        /// list of resource sources). The source's tile rect must be immutable.
        /// </summary>
        public void RegisterSource(IResourceSource source)
        {
            // Claims the source for this manager through its shared info object. If the source has
            // a tile rect, it is indexed per tile. If it has path sets, it is indexed per set.
            // Stackable types are indexed again under Stackable. The set handlers are stored on
            // the info object so UnregisterSource can detach exactly these delegates.
            if (source == null)
                throw new ArgumentNullException(nameof(source));
            var info = GetSourceInfo(source);
            if (info.Owner != null)
                throw new InvalidOperationException("The specified source already belongs to a ship.");
            info.Owner = this;
            var type = source.ResourceType;
            var rule = GameApp.Rules.GetResourceRules(type);
            _sources.Add(info);
            var rectO = source.TileRect;
            IntRect rect = default;
            if (rectO != null)
            {
                rect = rectO.GetValueOrDefault();
                registerFor(type);
                if (rule.IsStackable)
                    registerFor(ResourceRules.Stackable);
            }
            var sets = source.ContiguousPathSets;
            if (sets != null)
            {
                registerSet(type);
                if (rule.IsStackable)
                    registerSet(ResourceRules.Stackable);
            }
            // Keeps _sets and the per-set source lists in step when the source joins a path set
            // later. The asserts require that the set is not yet listed for the type, or for
            // Stackable.
            source.AddedToContiguousPathSet += info.OnAddedToSet = (set, rect) =>
            {
                Debug.Assert(newFor(set) != null);
                var key = set;
                Debug.Assert(!_sets[type].Contains(key));
                _sets[type].Add(key);
                if (rule.IsStackable)
                {
                    Debug.Assert(!_sets[ResourceRules.Stackable].Contains(key));
                    _sets[ResourceRules.Stackable].Add(key);
                }
                newFor(set).Add(info);
            };
            // Reverse of the added handler: the set must already be listed, and it is removed
            // along with this source's entry in that set's list.
            source.RemovedFromContiguousPathSet += info.OnRemovedFromSet = (set, rect) =>
            {
                Debug.Assert(newFor(set) != null);
                var key = set;
                Debug.Assert(_sets[type].Contains(key));
                _sets[type].Remove(key);
                if (rule.IsStackable)
                {
                    Debug.Assert(_sets[ResourceRules.Stackable].Contains(key));
                    _sets[ResourceRules.Stackable].Remove(key);
                }
                newFor(set).Remove(info);
            };
            _sourceCount++;

            // Creates the type's tile dictionary on first use. It then adds this source to the
            // list of every tile in the rect, allocating a pooled list for tiles seen for the
            // first time.
            void registerFor(ID<ResourceRules> type)
            {
                // Resolve the tile dictionary.
                if (!_tileSources.TryGetValue(type, out var sources))
                    _tileSources.Add(type, sources = new Dictionary<IntVector2, TempList<SourceInfo>>());

                // Register for tile.
                rect.ForEach(inRect =>
                {
                    if (!sources.TryGetValue(inRect, out var list))
                        sources.Add(inRect, list = TempList<SourceInfo>.Alloc());
                    list.Add(info);
                });
            }
            // Creates the type's set list on first use. The call for the source's own type must
            // come before the Stackable call, because addTo compares against _sets[type].
            void registerSet(ID<ResourceRules> type)
            {
                // Resolve the tile dictionary.
                if (!_sets.TryGetValue(type, out var sources))
                    _sets.Add(type, sources = new List<ContiguousPathSet>());
                // Register for tile.
                addTo(sources, sets);
            }
            // The list of this source type's sources in a path set, made on first use.
            TempList<SourceInfo> newFor(ContiguousPathSet set) => GetPathSetSources(type, set);
            // Adds the source's path sets to a type's list, and the source to each set's list of
            // sources of that type (the Stackable lists for the Stackable type's list).
            void addTo(List<ContiguousPathSet> list, IEnumerable<ContiguousPathSet> added)
            {
                // The list identity picks which per-set list receives the source: the source's own
                // type for its own list, and Stackable otherwise.
                var listType = ReferenceEquals(list, _sets[type]) ? type : ResourceRules.Stackable;
                foreach (var set in added)
                {
                    list.Add(set);
                    GetPathSetSources(listType, set).Add(info);
                }
            }
        }

        /// <summary>
        /// Unregisters a resource source from this resource manager.
        /// </summary>
        public void UnregisterSource(IResourceSource source)
        {
            // Exact reverse of RegisterSource. TileRect and ContiguousPathSets must still match
            // what they were at registration, or tile and set entries are not found. The set
            // handlers are detached only when the source has path sets, which is the case in which
            // they were stored.
            if (source == null)
                throw new ArgumentNullException(nameof(source));
            var info = GetSourceInfo(source);
            if (info.Owner != this)
                throw new InvalidOperationException("The specified source does not belong to this ship.");
            info.Owner = null;
            bool removed = _sources.Remove(info);
            Debug.Assert(removed);

            var type = source.ResourceType;
            var rule = GameApp.Rules.GetResourceRules(type);
            var rectO = source.TileRect;
            IntRect rect = default;
            if (rectO != null)
            {
                rect = rectO.GetValueOrDefault();
                unregisterFor(type);
                if (rule.IsStackable)
                    unregisterFor(ResourceRules.Stackable);
            }
            var sets = source.ContiguousPathSets;
            if (sets != null)
            {
                unregisterSet(type);
                if (rule.IsStackable)
                    unregisterSet(ResourceRules.Stackable);
                source.AddedToContiguousPathSet -= info.OnAddedToSet;
                source.RemovedFromContiguousPathSet -= info.OnRemovedFromSet;
            }
            _sourceCount--;

            void unregisterFor(ID<ResourceRules> type)
            {
                // Resolve the tile dictionary.
                bool removed = _tileSources.TryGetValue(type, out var sources);
                Debug.Assert(removed);

                // Unregister from tile.
                rect.ForEach(inRect =>
                {
                    bool removed = sources.TryGetValue(inRect, out var list);
                    Debug.Assert(removed);
                    removed = list.Remove(info);
                    Debug.Assert(removed);
                    // Emptied tile lists are removed, so a tile lookup finds no entry instead of
                    // an empty list.
                    if (list.Count <= 0)
                    {
                        removed = sources.Remove(inRect);
                        Debug.Assert(removed);
                    }
                });
            }
            void unregisterSet(ID<ResourceRules> type)
            {
                // Resolve the tile dictionary.
                bool removed = _sets.TryGetValue(type, out var sources);
                Debug.Assert(removed);

                // Unregister from tile.
                removeFrom(sources, sets);
            }
            // Undoes addTo: the sets leave the type's list and the source leaves each set's list.
            void removeFrom(List<ContiguousPathSet> list, IEnumerable<ContiguousPathSet> removedSets)
            {
                // Uses the same list-identity rule as addTo, so each removal hits the per-set list
                // it was added to.
                var listType = ReferenceEquals(list, _sets[type]) ? type : ResourceRules.Stackable;
                foreach (var set in removedSets)
                {
                    list.Remove(set);
                    GetPathSetSources(listType, set).Remove(info);
                }
            }
        }

        /// <summary>
        /// Returns true if a resource source is already registered with this resource manager.
        /// </summary>
        public bool IsSourceRegistered(IResourceSource source)
        {
            // Looks the source up in the shared info table. A source owned by another ship's
            // manager returns false.
            if (source == null)
                throw new ArgumentNullException(nameof(source));
            return s_infosBySource.TryGetValue(source, out var info) && info.Owner == this;
        }

        /// <summary>
        /// Registers a resource sink with this resource manager (adds to the list of resource sinks).
        /// </summary>
        public void RegisterSink(IResourceSink sink)
        {
            // Ownership is claimed and the sink added to the list before OnAdded runs.
            if (sink == null)
                throw new ArgumentNullException(nameof(sink));
            var info = GetSinkInfo(sink);
            if (info.Owner != null)
                throw new InvalidOperationException("The specified sink already belongs to a ship.");
            info.Owner = this;
            _sinks.Add(info);
            info.OnAdded(Ship);
        }

        /// <summary>
        /// Unregisters a resource sink from this resource manager.
        /// </summary>
        public void UnregisterSink(IResourceSink sink)
        {
            // Besides releasing ownership, clears the high-priority state so a later registration
            // starts without it.
            if (sink == null)
                throw new ArgumentNullException(nameof(sink));
            var info = GetSinkInfo(sink);
            if (info.Owner != this)
                throw new InvalidOperationException("The specified sink does not belong to this ship.");
            info.Owner = null;
            bool removed = _sinks.Remove(info);
            Debug.Assert(removed);
            if (info.HighPriority)
            {
                _prioritySearchQueue.Remove(info);
                info.HighPriority = false;
            }
            info.OnRemoved(Ship);
        }

        /// <summary>
        /// Returns true if a resource sink is already registered with this resource manager.
        /// </summary>
        public bool IsSinkRegistered(IResourceSink sink)
        {
            if (sink == null)
                throw new ArgumentNullException(nameof(sink));
            return s_infosBySink.TryGetValue(sink, out var info) && info.Owner == this;
        }
        #endregion

        #region Resource Deliveries
        /// <summary>
        /// Read from the sink's info object for the chosen value type.
        /// </summary>
        public int GetAnticipatedDelivery(IResourceSink sink, MPValueType valueType = MPValueType.Confirmed)
        {
            if (sink == null)
                throw new ArgumentNullException(nameof(sink));
            int result = GetSinkInfo(sink).AnticipatedDelivery.GetValue(valueType);
            return result;
        }

        public int GetRequestedDelivery(IResourceSink sink, MPValueType valueType)
        {
            if (sink == null)
                throw new ArgumentNullException(nameof(sink));
            int result = GetSinkInfo(sink).RequestedDelivery.GetValue(valueType);
            return result;
        }

        public int GetAnticipatedPickUp(IResourceSource source, MPValueType valueType = MPValueType.Confirmed)
        {
            if (source == null)
                throw new ArgumentNullException(nameof(source));
            // A source with no anticipated pickup recorded counts as 0.
            return GetSourceInfo(source).AnticipatedPickUp?.GetCount(Ship, valueType) ?? 0;
        }

        public int GetRequestedPickUp(IResourceSource source, MPValueType valueType)
        {
            if (source == null)
                throw new ArgumentNullException(nameof(source));
            return GetSourceInfo(source).RequestedPickUp?.GetCount(Ship, valueType) ?? 0;
        }

        /// <summary>
        /// Lazy iterator: auto jobs come first in sink order, then manual jobs. When onlyUnfinished
        /// is given, jobs finished for that value type are skipped. Changing _manualTransferJobs
        /// while enumerating makes List enumeration throw. At least one of the two flags must be
        /// set.
        /// </summary>
        public IEnumerable<ResourceTransferJob> GetTransferJobs(
            bool autoJobs = true, bool manualJobs = true, MPValueType? onlyUnfinished = null)
        {
            Debug.Assert(autoJobs || manualJobs);
            if (autoJobs)
            {
                for (int i = 0; i < _sinks.Count; i++)
                {
                    foreach (var job in _sinks[i].AutoJobs)
                    {
                        if (onlyUnfinished != null && job.GetFinished(onlyUnfinished.GetValueOrDefault()))
                            continue;
                        yield return job;
                    }
                }
            }
            if (manualJobs)
            {
                foreach (var job in _manualTransferJobs)
                {
                    if (onlyUnfinished != null && job.GetFinished(onlyUnfinished.GetValueOrDefault()))
                        continue;
                    yield return job;
                }
            }
        }

        /// <summary>
        /// Registers a new resource transfer job to run from the given resource source to
        /// the given resource sink.  TradeType specifies if a money transaction occurs as well.
        /// </summary>
        /// <remarks>
        /// sticky is obscure; in essence, it means that the amount of resources requested by the
        /// transfer job is allowed to be quantities that can never be completed
        /// </remarks>
        public ResourceTransferJob ManualResourceTransfer(IResourceSource source, IResourceSink sink,
            int amount, bool sticky, TradeType tradeType, int pricePerResource,
            bool autoCancel, bool confirmed, CommandID manualID)
        {
            // Validates its inputs, then has the sink's info create or extend the manual job. The
            // amount must be at least 1.
            if (source == null)
                throw new ArgumentNullException(nameof(source));
            if (sink == null)
                throw new ArgumentNullException(nameof(sink));
            if (amount <= 0)
                throw new ArgumentOutOfRangeException(nameof(amount));

            var sinkInfo = GetSinkInfo(sink);
            // For a confirmed transfer, the sink's auto jobs for other resource types are
            // cancelled before the manual job is created.
            if (confirmed)
                sinkInfo.CancelAutoJobsOtherThan(source.ResourceType);

            var job = sinkInfo.CreateOrIncreaseManualJob(Ship, source, amount, sticky, tradeType,
                pricePerResource, autoCancel, confirmed, manualID);

            SetNeedsRefreshFixedUpdatingEnabled();
            return job;
        }

        /// <summary>
        /// Transfers carried resources from a crew member to some sink.
        /// </summary>
        public ResourceTransferJob CarriedResourceTransfer(CrewSoul crew, IResourceSink sink,
            int amount, TradeType tradeType = TradeType.None, int pricePerResource = 0)
        {
            // Uses the crew member itself as the source. The job is always non-sticky, not
            // auto-cancelling and confirmed, and it gets a fresh global job ID. The crew is
            // assigned to the job after it is created.
            if (crew == null)
                throw new ArgumentNullException(nameof(crew));
            if (crew.CarriedResource.Quantity <= 0)
                throw new ArgumentException("Crew is not carrying any resources.", nameof(crew));
            if (sink == null)
                throw new ArgumentNullException(nameof(sink));
            // An amount of 0 passes this check but is rejected by ManualResourceTransfer. For
            // example, a crew carrying 4 can move 1 to 4, while 5 throws here.
            if (amount < 0 || amount > crew.CarriedResource.Quantity)
                throw new ArgumentOutOfRangeException(nameof(amount));

            var job = ManualResourceTransfer(crew, sink, amount, false,
                tradeType, pricePerResource, false, true, Ship.Jobs.AllocGlobalJobID());
            job.AssignCrew(crew);
            return job;
        }

        /// <summary>
        /// Removes the given manual resource transfer job from this resource manager.
        /// </summary>
        public void RemoveManualTransferJob(ResourceTransferJob job)
        {
            // The ID dictionary is checked first, so an unregistered job throws before anything
            // changes. The job then leaves the manual list, the ship's jobs and its sink's info,
            // and fixed updating is flagged for refresh.
            if (job == null)
                throw new ArgumentNullException(nameof(job));

            var commandID = job.ManualID ??
                throw new ArgumentException("The specified job is not a manual job.", nameof(job));
            if (!_manualTransferJobsByID.Remove(commandID))
                throw new ArgumentException("The specified job was not registered with this ResourceManager.", nameof(job));
            bool removed = _manualTransferJobs.Remove(job);
            Debug.Assert(removed);

            Ship.Jobs.RemoveJob(job);
            GetSinkInfo(job.Sink).UnregisterJob(job);
            SetNeedsRefreshFixedUpdatingEnabled();
        }
        #endregion

        #region Util
        /// <summary>
        /// A job counts when its requested amount exceeds the skip, it is unfinished, and its
        /// source or sink is on another ship. A null source counts as external. With
        /// pendingPickupOnly, a job requesting 5 that already has 5 in hand is skipped.
        /// </summary>
        public bool HasManualExternalTransferJobs(MPValueType valueType = MPValueType.Confirmed,
            bool pendingPickupOnly = false)
        {
            foreach (var job in _manualTransferJobs)
            {
                int skip = pendingPickupOnly ? job.ResourcesInHand : 0;
                if (job.ResourcesRequested.GetValue(valueType) > skip && !job.GetFinished(valueType))
                {
                    if (job.Source?.Ship != Ship || job.Sink.Ship != Ship)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Same test as HasManualExternalTransferJobs, except that the job counts when its sink is
        /// a construction sink instead of being on another ship.
        /// </summary>
        public bool HasConstructionTransferJobs(MPValueType valueType = MPValueType.Confirmed,
            bool pendingPickupOnly = false)
        {
            foreach (var job in _manualTransferJobs)
            {
                int skip = pendingPickupOnly ? job.ResourcesInHand : 0;
                if (job.ResourcesRequested.GetValue(valueType) > skip && job.Sink.IsConstructionSink &&
                    !job.GetFinished(valueType))
                {
                    return true;
                }
            }
            return false;
        }
        #endregion
    }
}
