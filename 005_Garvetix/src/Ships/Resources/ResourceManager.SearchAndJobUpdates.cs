using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.CompilerServices;
using Garvetix.Crew;
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Ships.Crew.Jobs;
using Garvetix.Ships.Crew.Pathing;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Crew;
using Garvetix.Resources;
using Halfling;
using Halfling.Geometry;
using Halfling.Performance;
using Halfling.Pooling;
using Halfling.Timing;

namespace Garvetix.Ships.Resources
{
    partial class ResourceManager : PermanentShipComponent, ResourceTransferJob.IResourceManagerMembers
    {
        #region Resource Search
        void SearchForSources(FixedUpdater fixedUpdater)
        {
            // Searches accumulate fractionally across ticks; the integer part is spent now and the
            // remainder carries over, so a rate of 2.5 per second at a 0.1 s interval runs one
            // search every fourth tick.
            _accumulatedSearches += GameApp.Rules.Crew.ResourceSearchesPerSecond * fixedUpdater.Interval;
            var iterationCount = (int)Mathx.Floor(_accumulatedSearches);
            _accumulatedSearches -= iterationCount;

            // Sinks taken from the priority queue are tracked here so the round-robin pass below
            // does not add them to the search list a second time.
            using var processed = TempHashSet<SinkInfo>.Alloc();

            // First add the sinks in the search queue.
            if (_prioritySearchQueue.Count > 0)
            {
                // The priority queue draws on the same budget as the round-robin pass, so a long
                // queue can use up the whole tick and delay the normal rotation.
                var searchedFromQueue = Mathx.Min(iterationCount, _prioritySearchQueue.Count);
                for (int i = 0; i < searchedFromQueue; i++)
                {
                    var sink = _prioritySearchQueue[i];
                    _toSearch.Add(sink);
                    // Clearing the flag lets the sink be queued again later, because
                    // UpdateSinkJobs only queues sinks whose flag is false.
                    sink.HighPriority = false;
                    processed.Add(sink);
                }
                _prioritySearchQueue.RemoveRange(0, searchedFromQueue);
                iterationCount -= searchedFromQueue;
            }

            // Now check the normal update order.
            if (_sinks.Count > iterationCount)
            {
                // Since we have enough sinks for the iteration count, search them in order.
                for (int i = 0; i < iterationCount; i++)
                {
                    // The modulo keeps the cursor valid after sinks have been removed since the
                    // last tick.
                    var index = _nextSearchIndex % _sinks.Count;
                    var sink = _sinks[index];
                    if (!processed.Contains(sink)) _toSearch.Add(sink);
                    _nextSearchIndex = index + 1;
                }
            }
            else
            {
                // Not enough sinks, search them all.
                for (int i = 0; i < _sinks.Count; i++)
                {
                    var sink = _sinks[i];
                    if (!processed.Contains(sink)) _toSearch.Add(sink);
                }
                // When every sink is searched in one tick the rotation starts again from the
                // beginning.
                _nextSearchIndex = 0;
            }

            // Search each sink in the list.
            FastParallel.For(0, _toSearch.Count, (start, end, data) =>
            {
                var me = (ResourceManager)data;
                me.SearchForSourcesAsync(start, end);
            }, this);

            // Process event requests.
            for (int i = 0; i < _toSearch.Count; i++)
            {
                // This runs on the calling thread after the parallel search has finished, so
                // expiring requests never races with the search.
                _toSearch[i].ExpireRequestedResources();
            }

            // The list is shared between ticks and must be empty before the next call fills it.
            _toSearch.Clear();
        }

        void SearchForSourcesAsync(int fromInclusive, int toExclusive)
        {
            for (int i = fromInclusive; i < toExclusive; i++)
            {
                SearchForSources(_toSearch[i]);
            }
        }

        /// <summary>
        /// Fills sink.Sources in rough order of travel cost. It stops once the free resources found
        /// cover what the sink still needs. It runs on worker threads and only writes to this sink
        /// and to the per-source door cache.
        /// </summary>
        void SearchForSources(SinkInfo sink)
        {
            sink.Sources.Clear();

            var sourceType = sink.SourceType = sink.GetDesiredResourceType();
            var deliverResources = sink.AnticipatedDelivery.Confirmed;

            // A Stackable sink has no concrete type yet, so it looks for just one source. The
            // target is raised once the first source fixes the type. The Max keeps the target at
            // least 1, so the search still runs when the sink is full or its incoming deliveries
            // already cover it.
            var additionalNeeded = sourceType == ResourceRules.Stackable
                                       ? 1
                                       : Mathx.Max(sink.Sink.GetRemainingCapacity(sink.SourceType, false) - deliverResources, 1);
            // The Max above keeps the target at 1 or more, so this return cannot be reached.
            if (additionalNeeded <= 0) return;

            var sinkDestination = sink.Sink.GetDeliveryDestination();
            var sinkPart = sinkDestination.Part;

            // A delivery to a specific point searches outward from that single cell; otherwise the
            // search starts from the whole part.
            var searchRect = sinkDestination.SpecificPoint is { } p
                                 ? new IntRect(Ship.GetCellFromShipLoc(p), IntVector2.One)
                                 : sinkPart.PhysicalRect;
            var baseSpeed = GameApp.Rules.Crew.BaseSpeed;

            float foundResources = 0;
            float lastFoundTime = 0;

            using var foundSources = TempHashSet<SourceInfo>.Alloc();

            if (_tileSources.TryGetValue(sink.SourceType, out var tileSources))
            {
                // Cells arrive in order of increasing path cost, so sources are added nearest
                // first.
                foreach (var (tile, cost) in Ship.Paths.SearchCellsFrom(searchRect, true, Ship.Rules.MaxPartSearchIterations))
                {
                    var distance = cost;
                    var estimatedTime = distance / baseSpeed;

                    if (tileSources.TryGetValue(tile, out var sources))
                    {
                        for (int i = 0; i < sources.Count; i++)
                        {
                            var source = sources[i];

                            // Keep track of processed sources so we don't double-process any.
                            if (!foundSources.Add(source)) continue;

                            // Pick up too expensive/unreachable.
                            if (!TryAddSink(ref sink, source)) continue;

                            // If the sink is stackable, there is a possibility
                            // that the additional needed value chagned because
                            // of different resource capacity. Update the count of
                            // those resources.
                            if (sink.SourceType == ResourceRules.Stackable)
                            {
                                // The first acceptable source narrows a Stackable sink to that
                                // source's type. Later sources are then taken from the list for
                                // that type.
                                sink.SourceType = source.Source.ResourceType;
                                additionalNeeded = Mathx.Max(sink.Sink.GetRemainingCapacity(sink.SourceType, true) - deliverResources, 1);

                                // Re-get the source list for the new resource type if we need to.
                                tileSources = _tileSources[sink.SourceType];
                                sources = tileSources[tile];
                                // Setting i to -1 restarts the scan of the new list at index 0.
                                // foundSources skips the source just added, so it is not counted
                                // twice.
                                i = -1;
                            }

                            // Pick up valid, add to source list.
                            sink.Sources.Add((source, distance, estimatedTime));

                            // Get the free capacity in the source and increase the resources.
                            var sourceFreeCount = source.Source.Resources -
                                (source.AnticipatedPickUp?.GetCount(Ship, MPValueType.Confirmed) ?? 0);
                            // Free count is stock minus confirmed pending pickups. It can go
                            // negative when pickups exceed stock, which lowers the running total.
                            foundResources += sourceFreeCount;

                            // Note the last time we found.
                            lastFoundTime = estimatedTime;
                        }
                    }
                }

                // If we have enough resources then we're good.
                if (foundResources >= additionalNeeded) return;
            }

            // This fallback covers sources outside the cell search, such as those beyond the
            // iteration limit, grouped by contiguous path set.
            if (s_pathSetSources.TryGetValue(sink.SourceType, out var setSources))
            {
                // Search path sets for contiguous connections.
                foreach (var (contiguousSet, setCost) in Ship.PathContiguity.SearchSetsFrom(sinkPart, searchRect))
                {
                    // Only search sets which have any resources.
                    var distance = Mathx.Max(setCost, 1) * SORT_PRIORITY_ADD_EXTERNAL /
                                   Ship.Rules.SlowestCrewSpeedFactor;
                    var estimatedTime = distance / baseSpeed;
                    if (setSources.TryGetValue(contiguousSet, out var sourceList) &&
                        sourceList.Count > 0)
                    {
                        // Sort the list by distance from the sink.
                        using var sortList = TempList<(SourceInfo SourceInfo, int DistanceToSink)>.Alloc();
                        // Without a tile rect for the sink there is nothing to measure from, so
                        // the list keeps its original order with zero distances.
                        if (sink.Sink.TileRect is not { } tileRect)
                        {
                            for (int i = 0; i < sourceList.Count; i++)
                            {
                                var source = sourceList[i];
                                sortList.Add((source, 0));
                            }
                        }
                        else
                        {
                            for (int i = 0; i < sourceList.Count; i++)
                            {
                                var source = sourceList[i];

                                int distanceToSink;
                                if (source.Source.Part is { } sourcePart &&
                                    source.Source.TileRect is { } sourceRect &&
                                    (source.NearestDoorAndDist ??= GetNearestDoorAndDist(sourcePart, sourceRect)) is { } nearest)
                                {
                                    distanceToSink = nearest.Item2 + tileRect.ManhattanDistanceTo(nearest.Item1);
                                }
                                else
                                {
                                    // Sources with no part, rect or door are sorted to the end.
                                    distanceToSink = int.MaxValue;
                                }

                                sortList.Add((source, distanceToSink));
                            }

                            // Sorting uses the distance to the sink only. The distance recorded on
                            // each source is still the shared set distance.
                            sortList.Sort((s1, s2) => s1.DistanceToSink.CompareTo(s2.DistanceToSink));
                        }

                        for (var i = 0; i < sortList.Count; i++)
                        {
                            var source = sortList[i];

                            // Keep track of processed sources so we don't double-process any.
                            if (!foundSources.Add(source.SourceInfo)) continue;

                            // Pick up too expensive/unreachable.
                            if (!TryAddSink(ref sink, source.SourceInfo)) continue;

                            // If the sink is stackable, there is a possibility
                            // that the additional needed value chagned because
                            // of different resource capacity. Update the count of
                            // those resources.
                            if (sink.SourceType == ResourceRules.Stackable)
                            {
                                sink.SourceType = source.SourceInfo.Source.ResourceType;
                                additionalNeeded = Mathx.Max(sink.Sink.GetRemainingCapacity(sink.SourceType, true) - deliverResources, 1);

                                // Re-do the search in the new resource type.
                                if (!s_pathSetSources.TryGetValue(sink.SourceType, out setSources))
                                {
                                    throw new Exception("Internal error: Set table not found for narrowed search type.");
                                }

                                if (!setSources.TryGetValue(contiguousSet, out sourceList))
                                {
                                    throw new Exception("Internal error: Set list not found for narrowed search type.");
                                }

                                // This restarts the loop, but it keeps looping over sortList,
                                // which was built before the type was narrowed. sourceList is
                                // looked up again but not read after this point.
                                i = -1;
                            }

                            // Source is in a contiguous part path set that has
                            // at least one source.
                            sink.Sources.Add((source.SourceInfo, distance, estimatedTime));

                            // Get the free capacity in the source and increase the count by that amount
                            var sourceFreeCount = source.SourceInfo.Source.Resources -
                                (source.SourceInfo.AnticipatedPickUp?.GetCount(Ship, MPValueType.Confirmed) ?? 0);
                            foundResources += sourceFreeCount;

                            // If we have enough resources we're good.
                            if (foundResources >= additionalNeeded) return;

                            lastFoundTime = estimatedTime;
                        }
                    }
                }

                // Ok, if we STILL haven't found anything we'll hope that there are resource sources
                // on the enter/exit point of an airlock that is in our contiguous part path set and
                // then search from there.
                if (sink.Sink.AllowNonContiguousSourceSearch)
                {
                    // Contiguity numbers of the sets that touch the sink. Because Add returns
                    // false for a number already present, an airlock in one of these sets is
                    // skipped, since that set has already been searched.
                    using var intersectingContiguousParts = TempHashSet<int>.Alloc();
                    var sinkPathSets = sinkPart.ContiguousPathSets;
                    if (sinkPathSets != null)
                    {
                        foreach (var (set, rect) in sinkPathSets)
                        {
                            if (rect.IntersectsWith(ref searchRect))
                            {
                                intersectingContiguousParts.Add(set.ContiguityNumber);
                            }
                        }
                    }

                    // Airlocks are searched only when the sink allows external delivery or an
                    // airlock is contiguous with the sink.
                    if (sink.Sink.AllowExternalDelivery || Airlock.HasContiguousWith(sinkPart, searchRect.Location))
                    {
                        foreach (var airlock in Airlock.GetAllOnShip(Ship))
                        {
                            if (airlock.Part.ContiguousPathSets != null)
                            {
                                // The search starts from the airlock's enter and exit cell, not
                                // from its whole rect.
                                var targetCell = Ship.GetCellFromShipLoc(airlock.LocalEnterExitPoint);
                                foreach (var (set, rect) in airlock.Part.ContiguousPathSets)
                                {
                                    // Ok, this is where it gets complicated.
                                    // Rect is not the same as enter/exit point, so
                                    // we need to insert the enter/exit point into
                                    // the contiguous path set.
                                    if (!rect.Contains(ref targetCell)) continue;

                                    // It's in the rectangle, check if it contains the cell.
                                    if (!intersectingContiguousParts.Add(set.ContiguityNumber)) continue;

                                    // This uses setSources as it was at this point, which may
                                    // already have been narrowed to a concrete type by an earlier
                                    // match.
                                    foreach (var (contiguousSet, setCost) in Ship.PathContiguity.SearchSetsFrom(targetCell))
                                    {
                                        // Ok we're done, we've found as many resources as we can.
                                        // It's time to bail.
                                        if (foundResources >= additionalNeeded) return;

                                        // Only search sets which have any resources.
                                        if (setSources.TryGetValue(contiguousSet, out var sourceList))
                                        {
                                            for (var i = 0; i < sourceList.Count; i++)
                                            {
                                                var source = sourceList[i];

                                                // Keep track of processed sources so we don't double-process any.
                                                if (!foundSources.Add(source)) continue;

                                                // Pick up too expensive/unreachable.
                                                if (!TryAddSink(ref sink, source)) continue;

                                                // If the sink is stackable, there is a possibility
                                                // that the additional needed value chagned because
                                                // of different resource capacity. Update the count of
                                                // those resources.
                                                if (sink.SourceType == ResourceRules.Stackable)
                                                {
                                                    sink.SourceType = source.Source.ResourceType;
                                                    additionalNeeded = Mathx.Max(sink.Sink.GetRemainingCapacity(sink.SourceType, true) - deliverResources, 1);

                                                    // Re-do the search in the new resource type.
                                                    if (!s_pathSetSources.TryGetValue(sink.SourceType, out setSources))
                                                    {
                                                        throw new Exception("Internal error: Set table not found for narrowed search type.");
                                                    }

                                                    if (!setSources.TryGetValue(contiguousSet, out sourceList))
                                                    {
                                                        throw new Exception("Internal error: Set list not found for narrowed search type.");
                                                    }

                                                    i = -1;
                                                }

                                                // Source is in a contiguous part path set that has
                                                // at least one source.
                                                sink.Sources.Add((source, float.PositiveInfinity, lastFoundTime));

                                                // Get the free capacity in the source and increase the count by that amount
                                                var sourceFreeCount = source.Source.Resources -
                                                    (source.AnticipatedPickUp?.GetCount(Ship, MPValueType.Confirmed) ?? 0);
                                                foundResources += sourceFreeCount;

                                                // If we have enough resources we're good.
                                                if (foundResources >= additionalNeeded) return;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the first passable cell outside the part and its distance from the rect. This is
        /// the cell where crew leave the part. Returns null when the search finds no such cell.
        /// </summary>
        static (IntVector2 DoorPos, int Distance)? GetNearestDoorAndDist(Part part, IntRect r)
        {
            foreach (var (tile, edist) in part.Ship.Paths.BreadthFirstPassabilitySearch(r, int.MaxValue))
            {
                if (part.Ship.Parts[tile] != part)
                {
                    return (tile, edist);
                }
            }

            return null;
        }

        #endregion
        #region Sink Managment
        /// <summary>
        /// Job changes are computed in parallel, then applied on one thread in sink-index order, so
        /// the result does not depend on how the threads were scheduled.
        /// </summary>
        void UpdateSinkJobs(Time dt)
        {
            FastParallel.For(0, _sinks.Count, (fromInclusive, toExclusive, data) =>
            {
                var me = (ResourceManager)data;
                me.UpdateSinkJobsAsync(fromInclusive, toExclusive);
            }, this);

            if (_jobUpdates.Count > 0)
            {
                // Sort the updates by sink index so we will process the jobs in the same
                // order regardless of when they were processed.
                _jobUpdates.Sort((a, b) => a.SinkIndex.CompareTo(b.SinkIndex));

                // Process the jobs on a single thread.
                foreach (var (_, taskList) in _jobUpdates)
                {
                    for (var j = 0; j < taskList.Count; j++)
                    {
                        var (job, mode, resources, distance) = taskList[j];
                        switch (mode)
                        {
                            case JobUpdateMode.Add:
                                Ship.Jobs.AddJob(job);
                                break;
                            case JobUpdateMode.Remove:
                                Ship.Jobs.RemoveJob(job, true);
                                break;
                            case JobUpdateMode.Update:
                                job.ResourcesRequested = new MPValue<int>(resources);
                                job.Distance = distance;
                                break;
                            default:
                                throw new ArgumentOutOfRangeException();
                        }
                    }

                    // Each update list was allocated by a worker and is owned here once handed
                    // over.
                    taskList.Dispose();
                }
                _jobUpdates.Clear();
            }

            if (_highPriorityFlags.Count > 0)
            {
                // Sorting makes the order of the priority queue the same on every run.
                _highPriorityFlags.Sort();

                for (var i = 0; i < _highPriorityFlags.Count; i++)
                {
                    var sink = _sinks[_highPriorityFlags[i]];
                    // The flag check keeps a sink from being queued twice.
                    if (!sink.HighPriority)
                    {
                        sink.HighPriority = true;
                        _prioritySearchQueue.Add(sink);
                    }
                }

                _highPriorityFlags.Clear();
            }
        }

        void UpdateSinkJobsAsync(int fromInclusive, int toExclusive)
        {
            for (int i = fromInclusive; i < toExclusive; i++)
            {
                UpdateSinkJobs(i);
            }
        }

        /// <summary>
        /// Runs on worker threads. Shared state is written only under locks on _highPriorityFlags
        /// and _jobUpdates. Job changes are collected into jobUpdates and applied later.
        /// </summary>
        void UpdateSinkJobs(int index)
        {
            var sink = _sinks[index];
            TempList<(ResourceTransferJob Job, JobUpdateMode Mode, int Resources, float DistanceToSink)>? jobUpdates =
                null;

            if (sink.Sources.Count > 0)
            {
                var sourceType = sink.SourceType;
                var requiredType = sink.Sink.ResourceType;
                // A sink that still needs a concrete type which differs from the type found uses
                // -1 as the needed amount. This skips the request pass and counts as unsatisfied.
                var additionalNeeded = sourceType == requiredType || requiredType == ResourceRules.Stackable
                                           ? sink.Sink.GetRemainingCapacity(sourceType, false) - sink.RequestedDelivery.Confirmed
                                           : -1;  // Contingency = prioritized low-level search mode

                void _DoRequests(float targetTime)
                {
                    for (var i = 0; i < sink.Sources.Count; i++)
                    {
                        var (sourceInfo, dist, time) = sink.Sources[i];
                        var source = sourceInfo.Source;
                        var freeCount = source.Resources -
                            (sourceInfo.AnticipatedPickUp?.GetCount(Ship, MPValueType.Confirmed) ?? 0);

                        // Calculate additional resources at target time
                        var genRate = source.ExpectedResourceGenerationRate;
                        if (genRate > 0)
                        {
                            // Adds the stock a generating source should produce between its
                            // arrival time and the target time. For example, a rate of 0.5 over 3
                            // s gives ceil(1.5) = 2 extra.
                            freeCount += (int)Mathx.Ceiling(genRate * (targetTime - time));
                        }

                        if (freeCount <= 0) continue;

                        var reqCount = Mathx.Min(additionalNeeded, freeCount);

                        // When nothing is needed, Min makes reqCount 0 or less. The loop then
                        // exits through the check below.
                        sink.CreateOrIncreaseAutoJob(source, reqCount, dist, ref jobUpdates);

                        additionalNeeded -= reqCount;

                        if (additionalNeeded <= 0) break;
                    }
                }

                // If the count is less than the reorder threshold, early-out.
                // We want to continue to the expected fill estimation below.
                if (additionalNeeded >= sink.Sink.ResupplyThreshold)
                {
                    var reqCount = 0f;
                    var lastTime = 0f;
                    var lastRate = 0f;

                    // The loop runs one step past the end so that running out of sources still
                    // reaches the interpolation branch.
                    for (int i = 0; i <= sink.Sources.Count; i++)
                    {
                        if (i == sink.Sources.Count)
                        {
                            // Not enough sources. Find time we can assume to fill the resources at by linear interpolation.
                            var targetTime = lastTime + (additionalNeeded - reqCount) / lastRate;
                            _DoRequests(targetTime);
                            break;
                        }

                        // Source must contain the required resource type and be able to flow to the sink for the calculation to be valid.
                        var (sourceInfo, dist, time) = sink.Sources[i];
                        var source = sourceInfo.Source;
                        if (!source.IsValidResourceSource
                            || !sink.Sink.CheckPriority(source, false, MPValueType.Confirmed)
                            || source.ResourceType != sourceType
                            || !source.IsSinkReachable(sink.Sink, false, true))
                        {
                            // Sources that are no longer valid are dropped from the list in place,
                            // and the index is stepped back so the next entry is not skipped.
                            sink.Sources.RemoveAt(i--);
                            continue;
                        }

                        // Stock produced by the earlier sources between the previous source's time
                        // and this one. For example, a rate of 2 over 3 s gives 6.
                        var rateCount = (time - lastTime) * lastRate;

                        // Enough to fill by rate. Find the exact time source should fill at by linear interpolation.
                        if (reqCount + rateCount >= additionalNeeded)
                        {
                            // Solves for the time at which the running total reaches the need. For
                            // example, needing 10 with 4 counted and a rate of 2 gives lastTime +
                            // 3.
                            var targetTime = lastTime + (additionalNeeded - reqCount) / lastRate;
                            _DoRequests(targetTime);
                            break;
                        }

                        reqCount += rateCount;

                        var spaceCount = source.Resources -
                            (sourceInfo.AnticipatedPickUp?.GetCount(Ship, MPValueType.Confirmed) ?? 0);

                        // Enough to fill from the free resources already in the current source.
                        if (reqCount + spaceCount >= additionalNeeded)
                        {
                            // Stock already sitting in this source covers the rest, so requests
                            // are made against this source's arrival time.
                            _DoRequests(time);
                            break;
                        }

                        reqCount += spaceCount;
                        lastTime = time;
                        lastRate += source.ExpectedResourceGenerationRate;
                    }
                }

                // Only signal that the reorder threshold is valid when it is not negative
                // but also lesser than the threshold itself.
                var wasSatisified = additionalNeeded >= 0 && additionalNeeded <= sink.Sink.ResupplyThreshold;
                if (sink.WasSatisfied && !wasSatisified)
                {
                    lock (_highPriorityFlags)
                    {
                        // The index is recorded here instead of queuing the sink directly, because
                        // the queue is not thread-safe and the queue order must be the same on
                        // every run.
                        _highPriorityFlags.Add(index);
                    }
                }
                sink.WasSatisfied = wasSatisified;
            }

            // Runs even when the sink has no sources, so jobs for a sink that lost its sources are
            // still cleaned up.
            sink.RemoveFinishedAutoJobs(ref jobUpdates);

            if (jobUpdates != null)
            {
                lock (_jobUpdates)
                {
                    _jobUpdates.Add((index, jobUpdates));
                }
            }
        }
        #endregion
        #region Manual Transfer Job Handling

        /// <summary>
        /// Expire resource transfer jobs which have finished.
        /// </summary>
        void ExpireManualTransferJobs(Time dt)
        {
            // With no manual jobs the accumulator is reset, so a leftover fraction does not bring
            // forward checks for the next job that is added.
            if (_manualTransferJobs.Count == 0)
            {
                _accumulatedManualJobExpensiveChecks = 0;
                return;
            }

            TempList<ResourceTransferJob>? receivingJobs = null;
            TempList<ResourceTransferJob>? notReceivingJobs = null;
            TempList<ResourceTransferJob>? toRemove = null;

            foreach (var job in _manualTransferJobs)
            {
                if (job.ResourcesRequested.Confirmed > 0)
                {
                    (receivingJobs ??= TempList<ResourceTransferJob>.Alloc()).Add(job);
                }
                else
                {
                    (notReceivingJobs ??= TempList<ResourceTransferJob>.Alloc()).Add(job);
                }
            }

            if (receivingJobs != null)
            {
                // The expensive path check is spread across ticks. Its budget grows with the
                // number of jobs and the elapsed time, and the fractional part carries over.
                _accumulatedManualJobExpensiveChecks += receivingJobs.Count * dt *
                                                        GameApp.Rules.Crew.ManualTransferJobExpensiveCheckInterval;
                var span = (int)_accumulatedManualJobExpensiveChecks;
                _accumulatedManualJobExpensiveChecks -= span;
                // The window starts where the previous tick stopped and wraps around the job list.
                _nextManualJobExpensiveCheckIndex %= receivingJobs.Count;
                var spanEnd = _nextManualJobExpensiveCheckIndex + span;

                for (int i = 0; i < receivingJobs.Count; i++)
                {
                    var job = receivingJobs[i];
                    var checkSourcePath = (i >= _nextManualJobExpensiveCheckIndex &&
                                           i < spanEnd) || i < spanEnd - receivingJobs.Count;

                    // Non-active jobs use confirmed values and active jobs use predicted values.
                    if (job.GetFinished(job.IsNonActive
                                            ? MPValueType.Confirmed
                                            : MPValueType.Predicted, checkSourcePath))
                    {
                        (toRemove ??= TempList<ResourceTransferJob>.Alloc()).Add(job);
                        continue;
                    }

                    // Check to make sure we can always fetch our resources (wait until all resources are done to avoid this).
                    var source = job.Source;
                    if (source is not null)
                    {
                        if (source.Sim != Sim || (checkSourcePath && !source.IsSinkReachable(job.Sink, true, true)))
                        {
                            // If the sim has changed or the resources aren't reachable, then lock our request to the current amount we have.
                            job.ResourcesRequested = new MPValue<int>(job.ResourcesInHand);
                        }
                        else if (job.ResourcesRequested.Confirmed - job.ResourcesInHand > source.Resources)
                        {
                            // The request is capped at what is in hand plus what the source still
                            // holds.
                            job.ResourcesRequested = new MPValue<int>(source.Resources + job.ResourcesInHand);
                        }
                    }
                }

                _nextManualJobExpensiveCheckIndex = spanEnd % receivingJobs.Count;
            }
            else
            {
                _accumulatedManualJobExpensiveChecks = 0;
            }

            if (notReceivingJobs != null)
            {
                for (int i = 0; i < notReceivingJobs.Count; i++)
                {
                    var job = notReceivingJobs[i];

                    if (job.GetFinished(job.IsNonActive
                                            ? MPValueType.Confirmed
                                            : MPValueType.Predicted, false))
                    {
                        (toRemove ??= TempList<ResourceTransferJob>.Alloc()).Add(job);
                        continue;
                    }

                    // Check to make sure we can always fetch our resources (wait until all resources are done to avoid this).
                    var source = job.Source;
                    if (source is not null)
                    {
                        if (source.Sim != Sim)
                        {
                            // A second argument of 0 is passed here, which the receiving branch
                            // does not pass.
                            job.ResourcesRequested = new MPValue<int>(job.ResourcesInHand, 0);
                        }
                        else if (job.ResourcesRequested.Displayed - job.ResourcesInHand > source.Resources)
                        {
                            job.ResourcesRequested = new MPValue<int>(source.Resources + job.ResourcesInHand, 0);
                        }
                    }
                }
            }

            receivingJobs?.Dispose();
            notReceivingJobs?.Dispose();

            if (toRemove != null)
            {
                foreach (var job in toRemove)
                {
                    // A live job that picked up resources but has nothing left to request would
                    // otherwise drop its cargo. It is kept so it can deliver what it carries.
                    if (job is { Cancelled: false, Suspended: false, IsNonActive: false, IsTendIssuedJob: false }
                        && job.ResourcesInHand > 0
                        && job.ResourcesRequested.Confirmed <= 0)
                    {
                        // A missing source counts as unreachable, and the carried resources are
                        // dropped.
                        if (!job.Source?.IsSinkReachable(job.Sink, true, true) ?? true)
                        {
                            Ship.Jobs.CancelJobAndDrop(job);
                        }
                        else
                        {
                            job.ResourcesRequested = new MPValue<int>(job.ResourcesInHand);
                            // The request is set to the amount in hand and the job goes back to
                            // pending, so the crew delivers what they already carry.
                            Ship.Jobs.RevertJobToPending(job);
                        }

                        continue;
                    }

                    RemoveManualTransferJob(job);
                }

                toRemove.Dispose();
            }
        }
        #endregion
    }
}
