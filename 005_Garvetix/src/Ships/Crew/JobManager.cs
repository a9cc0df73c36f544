/*
 * Keeps a ship's pending jobs in a queue and, over fixed updates, finds crew for them. FixedUpdate
 * adds a per-second budget to an accumulator and runs AsyncGetCrewForNextJob on worker threads.
 * The workers dequeue jobs under a lock, rank candidates through GetCrewForJob and record each
 * result in _foundCrews. Back on the updating thread, FixedUpdate applies those results: it drops
 * crew a job no longer wants, moves in new crew, and queues every searched job again at the back.
 * AssignCrewToJob runs the same search and apply at once for a single job. Jobs learn their ship
 * and sim through the IJobMembers hooks, which are called on add, remove, activation and
 * deactivation.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Halfling;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Performance;
using Halfling.Pooling;
using Halfling.Scene2D;
using Halfling.Serialization.Binary;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using Garvetix.Crew;
using Garvetix.Game.Multiplayer;
using Garvetix.Ships.Commands;
using Garvetix.Ships.Parts;
using Garvetix.Simulation;
using Garvetix.Ships.Crew.Jobs;
using Garvetix.Ships.Roles;

namespace Garvetix.Ships.Crew
{
    class JobManager :
        ShipComponent,
        IEnumerable<Job>
    {
        /// <summary>
        /// Built once from the method group in the constructor, so each FixedUpdate passes the same
        /// delegate instance.
        /// </summary>
        private readonly FastParallelAction _asyncGetCrewForNextJob;
        /// <summary>
        /// Carries the fractional part of the assignment budget between ticks. For example, 2.5 per
        /// second at a 0.1 s interval adds 0.25 per tick, so a search starts on every fourth tick.
        /// </summary>
        private float _accumulatedAssignments;

        public event Action<Job> JobAdded;
        public event Action<Job> JobRemoved;

        /// <summary>
        /// Counts only queued jobs; IdleJob is never in the queue.
        /// </summary>
        public int Count => _jobs.Count;
        public CrewRules Rules => GameApp.Rules.Crew;

        public IdleJob IdleJob { get; } = new IdleJob();

        /// <summary>
        /// The queue is the rotation order. Workers dequeue from it under a lock on itself, and
        /// FixedUpdate re-enqueues each searched job at the back.
        /// </summary>
        readonly Queue<Job> _jobs = new Queue<Job>();
        readonly HashSet<PartComponent> _idleStations = new HashSet<PartComponent>();
        /// <summary>
        /// One entry per job a worker took this tick, holding pooled candidates and their set. A
        /// list holding a single null means the job's crew stay as they are.
        /// </summary>
        readonly List<(Job Job, TempList<CrewSoul> AssignedCrew, TempHashSet<CrewSoul> AssignedCrewHash)> _foundCrews = new List<(Job, TempList<CrewSoul>, TempHashSet<CrewSoul>)>();

        public JobManager()
        {
            FixedUpdateBucket = -11;
            _asyncGetCrewForNextJob = AsyncGetCrewForNextJob;
        }


        /// <summary>
        /// Only the queue length and the accumulator feed the hash, not the jobs themselves.
        /// </summary>
        public void GetIntegrityHash(IntegrityHash iHash)
        {
            _jobs.Count.GetIntegrityHash(iHash);
            _accumulatedAssignments.GetIntegrityHash(iHash);
        }

        public void AddJob(Job job)
        {
            if (job == null) { throw new ArgumentNullException(nameof(job)); }
            if (job.Ship != null) { throw new InvalidOperationException("The specified job already belongs to a ship."); }
            _jobs.Enqueue(job);
            ((IJobMembers)job).OnAddedToShip(Ship);
            // A ship not yet in a sim gets its jobs' sim hooks later, from OnComponentActivated.
            if (Sim != null) { ((IJobMembers)job).OnAddedToSim(Sim); }

            JobAdded?.Invoke(job);
        }
        /// <summary>
        /// Crew of a removed job drop it at once when <paramref name="returnCrewImmediately"/> is
        /// set; otherwise each lets it go at its next job update, when the job is no longer in the sim.
        /// </summary>
        public void RemoveJob(Job job, bool returnCrewImmediately = false)
        {
            if (job == null) { throw new ArgumentNullException(nameof(job)); }
            if (job.Ship != Ship) { throw new InvalidOperationException("The specified job does not belong to the ship."); }
            if (returnCrewImmediately)
            {
                // Runs backwards because UnassignCrew removes the crewman from the list being
                // indexed.
                for (var i = job.AssignedCrew.Count - 1; i >= 0; i--)
                {
                    job.UnassignCrew(job.AssignedCrew[i]);
                }
            }
            if (Sim != null) { ((IJobMembers)job).OnRemovingFromSim(); }
            ((IJobMembers)job).OnRemovingFromShip();
            // A queue has no Remove: it is cycled once, every other job queued again in its order.
            for (var i = _jobs.Count; i > 0; i--)
            {
                var queued = _jobs.Dequeue();
                if (queued != job) { _jobs.Enqueue(queued); }
            }

            JobRemoved?.Invoke(job);
        }

        /// <summary>
        /// Ends a transfer job whose load can no longer reach its sink: its crew are released at
        /// once, the job is removed (a manual one also from its ship's resource manager), and each
        /// released crewman drops what it still carries.
        /// </summary>
        public void CancelJobAndDrop(ResourceTransferJob job)
        {
            if (job == null) { throw new ArgumentNullException(nameof(job)); }
            if (job.Ship != Ship) { throw new InvalidOperationException("The specified job does not belong to the ship."); }
            // The crew are copied first because unassigning empties job.AssignedCrew, and they are
            // still needed afterwards to drop their loads.
            using (var crew = TempList<CrewSoul>.Alloc(job.AssignedCrew))
            {
                for (var i = crew.Count - 1; i >= 0; i--)
                {
                    job.UnassignCrew(crew[i]);
                }
                // The crew are already released here, so the removal has none left to release.
                if (job.IsManual) { Ship.Resources.RemoveManualTransferJob(job); }
                else { RemoveJob(job); }
                foreach (var crewman in crew)
                {
                    crewman.DiscardCarriedResources();
                }
            }
        }

        /// <summary>
        /// Queues a job again as if newly added, keeping its crew, so the crew search hands it out
        /// with its changed request (the remove-and-add that ResourceManager.SalvagePart also does).
        /// </summary>
        public void RevertJobToPending(Job job)
        {
            // The job lands at the back of the queue, so it waits behind every other queued job
            // for its next search.
            RemoveJob(job);
            AddJob(job);
        }

        /// <summary>Part components where idle crew may wait, as CrewIdler adds and removes them.</summary>
        public IReadOnlyCollection<PartComponent> IdleStations => _idleStations;

        /// <summary>Adding a station twice keeps it once.</summary>
        public void AddIdleStation(PartComponent station)
        {
            if (station == null) { throw new ArgumentNullException(nameof(station)); }
            _idleStations.Add(station);
        }

        public void RemoveIdleStation(PartComponent station)
        {
            if (station == null) { throw new ArgumentNullException(nameof(station)); }
            _idleStations.Remove(station);
        }

        /// <summary>
        /// A linear scan of the queue; IdleJob is not checked.
        /// </summary>
        public bool HasJobsForPart(Part part)
        {
            foreach (var job in _jobs)
            {
                if (job.Part == part) { return true; }
            }
            return false;
        }

        /// <summary>An ID for a job the local player asks for (see <see cref="SimRoot.AllocLocalCommandID"/>).</summary>
        public CommandID AllocLocalJobID() => Sim.AllocLocalCommandID();

        /// <summary>An ID for a job every peer creates in the same order (see <see cref="SimRoot.AllocGlobalCommandID"/>).</summary>
        public CommandID AllocGlobalJobID() => Sim.AllocGlobalCommandID();


        public IEnumerator<Job> GetEnumerator()
        {
            return _jobs.GetEnumerator();
        }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>
        /// Only IdleJob is written here; the queued jobs are not.
        /// </summary>
        public void WriteTo(GenericSerialWriter writer)
        {
            if (writer == null) { throw new ArgumentNullException(nameof(writer)); }
            IdleJob.WriteTo(writer.GetWriterAtPath("IdleJob"));
        }
        public void ReadFrom(GenericSerialReader reader)
        {
            if (reader == null) { throw new ArgumentNullException(nameof(reader)); }
            // A reader without an IdleJob value leaves IdleJob as it is.
            if (reader.HasValueAt("IdleJob"))
            {
                IdleJob.ReadFrom(reader.GetReaderAtPath("IdleJob"));
            }
        }

        /// <summary>
        /// The immediate, single-job form of a search plus FixedUpdate's apply step. It returns
        /// true when any crewman was assigned or unassigned. Unlike the worker path, it does not
        /// check StaticCrewAssignments and does not touch the queue.
        /// </summary>
        public bool AssignCrewToJob(Job job, out bool wasExpensive)
        {
            if (job == null) { throw new ArgumentNullException(nameof(job)); }
            job.OnUpdatingCrew(out wasExpensive);

            var desiredCrew = job.DesiredCrew;
            var anyNewCrewAssigned = false;

            if (desiredCrew > 0)
            {
                using (var crew = TempList<CrewSoul>.Alloc())
                using (var newCrewHash = TempHashSet<CrewSoul>.Alloc())
                {
                    // Max keeps the random range valid when the ship has no assigned crew.
                    if (GetCrewForJob(job, crew, newCrewHash, desiredCrew, ref wasExpensive,
                        Rand.Int32(0, Mathx.Max(Ship.Crew.Assigned.Count - 1, 0))))
                    {
                        for (var i = job.AssignedCrew.Count - 1; i >= 0; i--)
                        {
                            var cm = job.AssignedCrew[i];
                            // Invalid crew always leave. Valid crew that were not picked leave
                            // unless the job marks them sticky.
                            if (!job.IsValidFor(cm) || (!newCrewHash.Contains(cm) && !job.IsCrewmanSticky(cm)))
                            {
                                job.UnassignCrew(cm);
                                anyNewCrewAssigned = true;
                            }
                        }
                        for (var i = 0; i < crew.Count; i++)
                        {
                            var cm = crew[i];
                            var prevJob = cm.Job;
                            // Crew already on this job are skipped. The others first leave their
                            // previous job, which may belong to another ship.
                            if (prevJob != job)
                            {
                                prevJob?.UnassignCrew(cm);
                                job.AssignCrew(cm);
                                anyNewCrewAssigned = true;
                            }
                        }
                    }
                    crew.Clear();
                    newCrewHash.Clear();
                }
            }
            else
            {
                // A job that wants no crew keeps only its valid, sticky crewmen.
                for (var i = job.AssignedCrew.Count - 1; i >= 0; i--)
                {
                    var cm = job.AssignedCrew[i];
                    if ((!job.IsValidFor(cm) || !job.IsCrewmanSticky(cm)))
                    {
                        job.UnassignCrew(cm);
                        anyNewCrewAssigned = true;
                    }
                }
            }
            return anyNewCrewAssigned;
        }

        protected override void OnComponentAttached(SceneNode node)
        {
            ((IJobMembers)IdleJob).OnAddedToShip(Ship);

            // JobAdded is raised for IdleJob too, even though it never enters the queue.
            JobAdded?.Invoke(IdleJob);
        }
        /// <summary>The jobs follow the ship into and out of a sim.</summary>
        protected override void OnComponentActivated()
        {
            ((IJobMembers)IdleJob).OnAddedToSim(Sim);
            // IdleJob enters the sim first; OnComponentDeactivated undoes this in reverse order.
            foreach (var job in _jobs) { ((IJobMembers)job).OnAddedToSim(Sim); }
        }
        protected override void OnComponentDeactivated()
        {
            foreach (var job in _jobs) { ((IJobMembers)job).OnRemovingFromSim(); }
            ((IJobMembers)IdleJob).OnRemovingFromSim();
        }
        protected override void FixedUpdate(FixedUpdater fixedUpdater, SceneRoot root)
        {
            // While there are no crew or no jobs, the accumulator is not advanced, so no budget
            // builds up during that time.
            if (Ship.Crew.Assigned.Count == 0) { return; }
            if (_jobs.Count <= 0) { return; }

            _accumulatedAssignments += Rules.JobAssignmentsPerSecond * (float)fixedUpdater.Interval;
            // For example, an accumulator of 0.75 plus 0.25 gives 1.0, so one search runs and 0
            // carries over.
            var numAssignments = (int)Mathx.Floor(_accumulatedAssignments);
            // Whatever index range it gets, each worker call keeps taking jobs until one search is
            // expensive or the queue is empty. The budget therefore counts expensive searches
            // rather than jobs.
            FastParallel.For(0, numAssignments, _asyncGetCrewForNextJob, 1);//每帧派活
            _accumulatedAssignments -= numAssignments;

            // Workers search independently, so two jobs may pick the same crewman. The first entry
            // in _foundCrews gets him, and later jobs skip him this tick.
            using (var newCrewAssignedHash = TempHashSet<CrewSoul>.Alloc())
            {
                for (var i = 0; i < _foundCrews.Count; i++)
                {
                    var foundCrew = _foundCrews[i];
                    var job = foundCrew.Job;
                    var newCrew = foundCrew.AssignedCrew;
                    var newCrewHash = foundCrew.AssignedCrewHash;

                    // An empty list is not the sentinel: it leads to every non-sticky crewman
                    // being released, as in AssignCrewToJob's no-crew branch.
                    if (newCrew.Count != 1 || newCrew[0] != null)
                    {
                        for (var j = job.AssignedCrew.Count - 1; j >= 0; j--)
                        {
                            var cm = job.AssignedCrew[j];
                            if (!job.IsValidFor(cm) || (!newCrewHash.Contains(cm) && !job.IsCrewmanSticky(cm)))
                            {
                                job.UnassignCrew(cm);
                            }
                        }
                        for (var j = 0; j < newCrew.Count; j++)
                        {
                            var cm = newCrew[j];
                            var prevJob = cm.Job;
                            if (prevJob != job && newCrewAssignedHash.Add(cm))
                            {
                                prevJob?.UnassignCrew(cm);
                                job.AssignCrew(cm);
                            }
                        }
                    }
                    // The pooled lists are returned after use. The job must be re-enqueued here,
                    // because the worker that dequeued it never puts it back.
                    newCrew.Dispose();
                    newCrewHash.Dispose();

                    job.OnUpdatedCrew();
                    _jobs.Enqueue(job);
                }

                _foundCrews.Clear();
            }
        }

        /// <summary>
        /// The index range is ignored; the loop stops only on an empty queue or after an expensive
        /// search.
        /// </summary>
        void AsyncGetCrewForNextJob(int startIndex, int endIndex)
        {
            for (; ; )
            {
                bool wasExpensive;
                TempList<CrewSoul> crew;
                TempHashSet<CrewSoul> crewHash;
                Job job;
                int randCrewOffset;
                // The lock guards the shared queue, _foundCrews and Rand. Each job is recorded
                // before its search, so FixedUpdate always queues it again.
                lock (_jobs)
                {
                    if (!_jobs.TryDequeue(out job)) { break; }
                    crew = TempList<CrewSoul>.Alloc();
                    crewHash = TempHashSet<CrewSoul>.Alloc();
                    _foundCrews.Add((job, crew, crewHash));
                    // FixedUpdate returns early when there is no crew, so the count here is at
                    // least one.
                    randCrewOffset = Rand.Int32(0, Ship.Crew.Assigned.Count - 1);
                }
                job.OnUpdatingCrew(out wasExpensive);
                var desiredCrew = job.DesiredCrew;
                // A job that keeps the crew it was given is left as it is.
                if (job.StaticCrewAssignments || (desiredCrew > 0 && !GetCrewForJob(job, crew, crewHash, desiredCrew, ref wasExpensive,
                    randCrewOffset)))
                {
                    crew.Clear();
                    crew.Add(null);
                    crewHash.Clear();
                }
                // Cheap searches, where the best possible crew was already held, let the worker
                // move on to the next job.
                if (wasExpensive) { break; }
            }
        }

        /// <summary>
        /// Fills crew with at most desiredCrew candidates, ordered by descending priority, with a
        /// parallel priorities list and crewHash. It seeds the list with the job's current crew,
        /// then searches outward from the origin. It returns whether the result differs from the
        /// current assignment.
        /// </summary>
        bool GetCrewForJob(Job job, List<CrewSoul> crew, HashSet<CrewSoul> crewHash, int desiredCrew, ref bool wasExpensive,
            int randCrewOffset)
        {
            var hasChanges = false;
            int maxPriority;
            var priorities = TempList<int>.Alloc();

            // Rejects own crew, which are already seeded, and candidates with no priority. When
            // the list is full, it rejects a candidate whose priority does not beat the lowest
            // one, so equal priorities keep whoever was found first.
            void _TestAndInsert(CrewSoul cm, float dist)
            {
                var otherJob = cm.Job;
                if (otherJob == job) { return; }
                
                var cmPriority = job.GetPriority(cm);
                if (cmPriority is int cmPriorityInt)
                {
                    if (priorities.Count >= desiredCrew && priorities[priorities.Count - 1] >= cmPriorityInt)
                    {
                        return;
                    }
                }
                else
                {
                    return;
                }
                // A crewman keeps his current job on this ship if it ranks him higher, or equally
                // with less remaining distance. For example, a path of 10 plus a threshold of 5
                // gives dist 15, so a remaining distance of 12 keeps him where he is.
                if (otherJob != null && otherJob.Ship == Ship)
                {
                    if (otherJob.GetPriority(cm) is int otherPriority && (otherPriority > cmPriorityInt ||
                        (otherPriority == cmPriorityInt && otherJob.GetRemainingDistance(cm) < dist)))
                    {
                        return;
                    }
                }

                if (!job.IsValidFor(cm))
                {
                    return;
                }

                _Insert(cm, cmPriorityInt);
                hasChanges = true;
            }


            // A priority no higher than the last one is appended, or refused when the list is
            // full. Otherwise it is placed by binary search on the descending list. For example,
            // with desiredCrew 2, [10,5] plus 7 becomes [10,7,5] and is then trimmed to [10,7].
            void _Insert(CrewSoul candidate, int priority)
            {
                if (priorities.Count == 0 || priorities[priorities.Count - 1] >= priority)
                {
                    if (priorities.Count >= desiredCrew) { return; }
                    crew.Add(candidate);
                    priorities.Add(priority);
                    crewHash.Add(candidate);
                }
                else
                {
                    var insertIndex = priorities.BinarySearch(priority, CrewPriorityComparer.Instance);
                    if (insertIndex < 0) { insertIndex = ~insertIndex; }
                    crew.Insert(insertIndex, candidate);
                    priorities.Insert(insertIndex, priority);
                    crewHash.Add(candidate);
                }
                if (priorities.Count > desiredCrew)
                {
                    // When over the limit, the last element sits at index desiredCrew, so the hash
                    // and both lists drop the same crewman.
                    var success = crewHash.Remove(crew[crew.Count - 1]);
                    crew.RemoveAt(desiredCrew);
                    priorities.RemoveAt(desiredCrew);
                }
            }

            bool _HasBestPossibleCrew()
            {
                // The list is full and even its lowest priority reaches the best any role could
                // score, so no candidate can improve on it.
                return priorities.Count >= desiredCrew && priorities[priorities.Count - 1] >= maxPriority;
            }

            try
            {
                maxPriority = int.MinValue;
                var maxBonus = job.GetMaxPriorityBonus();

                for (var i = 0; i < Ship.Roles.Count; i++)
                {
                    var role = Ship.Roles[i];
                    var prio = job.GetPriority(role);
                    // A role with no priority gives null from the lifted addition and is skipped.
                    if (prio + maxBonus is int pInt && pInt > maxPriority)
                    {
                        maxPriority = pInt;
                    }
                }

                if (maxPriority == int.MinValue)
                {
                    // No role can take the job, so the result stays empty; this counts as a change
                    // only if crew are currently assigned.
                    return job.AssignedCrew.Count > 0;
                }

                for (var i = 0; i < job.AssignedCrew.Count; i++)
                {
                    var otherCr = job.AssignedCrew[i];
                    // Current crew are ranked as being possibly replaced; an invalid or
                    // unprioritised one counts as a change.
                    if (job.IsValidFor(otherCr) && job.GetPriority(otherCr, true) is int priorityInt)
                    { _Insert(otherCr, priorityInt); }
                    else
                    { hasChanges = true; }
                }

                // The cheap exit: wasExpensive stays as the job's OnUpdatingCrew set it.
                if (_HasBestPossibleCrew()) { return hasChanges; }

                wasExpensive = true;

                using var additionalSearchShips = TempList<Ship>.Alloc();
                // Without a search origin, the result holds only the seeded crew.
                if (job.GetSearchOrigin(out Destination? originDest, out float distanceToOrigin, additionalSearchShips))
                {
                    // An origin on this ship (a part, or a point anchored to it) is searched along
                    // the ship's paths; any other origin is measured in a straight line.
                    IntVector2? originCell = originDest?.ShipCell
                        ?? (originDest?.Part is { } originPart && originPart.Ship == Ship ? (IntVector2?)originPart.Location : null)
                        ?? (originDest?.SpacePointAnchorShip == Ship ? Ship.GetCellFromShipLoc(originDest.Value.SpecificPoint!.Value) : null);
                    // A cell with no part (one still to be built) has no paths or contiguity, so its
                    // crew are measured in a straight line as for an origin off the ship.
                    IntRect? origin = originCell is IntVector2 oc && Ship.Parts[oc] != null ? new IntRect(oc, 1, 1) : null;
                    if (origin != null)
                    {
                        foreach (var (testCrewman, path) in Ship.Paths.SearchCrewFrom(origin.Value,
                            true, Rules.MaxCrewSearchIterations))
                        {
                            _TestAndInsert(testCrewman.Soul, path + distanceToOrigin + Rules.EqualPriorityJobDistanceThreshold);
                            if (_HasBestPossibleCrew()) { return hasChanges; }
                        }
                        // Only crew not already picked by the path search are tried. For example,
                        // contiguity 3 with a speed factor of 0.5 gives 3*10/0.5 = 60, before the
                        // origin distance and threshold are added.
                        foreach (var (shipCrew, contiguity) in Ship.PathContiguity.SearchCrewFrom(origin.Value.TopLeft))//如果已经找到一个所有角色中优先级最高的角色(满足desiredCrew),就点到为止
                        {
                            var cm = shipCrew.Soul;
                            if (!crewHash.Contains(cm))
                            {
                                float resultDist = Mathx.Max(contiguity, 1)
                                    * 10 / Ship.Rules.SlowestCrewSpeedFactor
                                    + distanceToOrigin + Rules.EqualPriorityJobDistanceThreshold;

                                _TestAndInsert(cm, resultDist);
                                if (_HasBestPossibleCrew()) { return hasChanges; }
                            }
                        }
                    }
                    else
                    {
                        var count = Ship.Crew.Assigned.Count;
                        for (var i = 0; i < count; i++)
                        {
                            // Candidates that tie keep the first one found, so the random start
                            // spreads those picks over the crew rather than favouring the front of
                            // the list.
                            var crewmanIndex = (i + randCrewOffset) % count;
                            var otherCr = Ship.Crew.Assigned[crewmanIndex];
                            _TestAndInsert(otherCr, _StraightDistance(otherCr) + distanceToOrigin + Rules.EqualPriorityJobDistanceThreshold);
                            if (_HasBestPossibleCrew()) { return hasChanges; }
                        }
                    }
                    // Crew of the other ships the job names are measured in a straight line.
                    foreach (var otherShip in additionalSearchShips)
                    {
                        // This ship's crew were already covered above.
                        if (otherShip == Ship) { continue; }
                        foreach (var otherCr in otherShip.Crew.Assigned)
                        {
                            // Off-ship candidates use their own distance threshold.
                            _TestAndInsert(otherCr, _StraightDistance(otherCr) + distanceToOrigin + Rules.OffShipEqualPriorityJobDistanceThreshold);
                            if (_HasBestPossibleCrew()) { return hasChanges; }
                        }
                    }

                    float _StraightDistance(CrewSoul c) =>
                        originDest?.SpacePoint is Vector2 p && c.Form != null ? c.Form.DetWorldLocation.DistanceTo(p) : 0f;
                }
                
                // A partial crew below MinAssignedCrew is discarded entirely; this is a change
                // only if the job currently has crew.
                if (crew.Count > 0 && crew.Count < job.MinAssignedCrew)
                {
                    crew.Clear();
                    crewHash.Clear();
                    hasChanges = job.AssignedCrew.Count > 0;
                }

                return hasChanges;
            }
            finally
            {
                // Returns the pooled list on every exit, including the early returns.
                priorities?.Dispose();
            }
        }

        class CrewPriorityComparer :
            IComparer<int>
        {
            CrewPriorityComparer() { }
            public int Compare(int x, int y)
            {
                // Reverses the usual order, so BinarySearch works on the descending priorities
                // list.
                return y - x;
            }

            public static readonly CrewPriorityComparer Instance
                = new CrewPriorityComparer();
        }

        /// <summary>
        /// Job implements these hooks explicitly, so callers reach them only through a cast, as
        /// JobManager does. They set and clear the job's Ship and sim.
        /// </summary>
        public interface IJobMembers
        {
            void OnAddedToShip(Ship ship);
            void OnRemovingFromShip();
            void OnAddedToSim(SimRoot sim);
            void OnRemovingFromSim();
        }
    }
}
