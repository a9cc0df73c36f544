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
using Garvetix.Game.Multiplayer;
using Garvetix.Ships.Crew.Jobs;
using Garvetix.Ships.Roles;

namespace Garvetix.Ships.Crew
{
    class JobManager :
        ShipComponent,
        IEnumerable<Job>
    {
        private readonly FastParallelAction _asyncGetCrewForNextJob;
        private float _accumulatedAssignments;

        public event Action<Job> JobAdded;
        public event Action<Job> JobRemoved;

        public int Count => _jobs.Count;
        public CrewRules Rules => GameApp.Rules.Crew;

        public IdleJob IdleJob { get; } = new IdleJob();

        readonly Queue<Job> _jobs = new Queue<Job>();
        /// <summary>
        /// Results of the parallel search, applied on the update thread in the order the searches
        /// dequeued their jobs.
        /// </summary>
        readonly List<(Job Job, TempList<Crewman> AssignedCrew, TempHashSet<Crewman> AssignedCrewHash)> _foundCrews = new List<(Job, TempList<Crewman>, TempHashSet<Crewman>)>();

        public JobManager()
        {
            // Bucket value sets where this component's fixed update runs relative to other
            // components.
            FixedUpdateBucket = -11;
            _asyncGetCrewForNextJob = AsyncGetCrewForNextJob;
        }


        public void GetIntegrityHash(IntegrityHash iHash)
        {
            _jobs.Count.GetIntegrityHash(iHash);
            // The fractional leftover is hashed because it decides how many jobs each step
            // updates, which must agree across peers.
            _accumulatedAssignments.GetIntegrityHash(iHash);
        }

        public void AddJob(Job job)
        {
            if (job == null) { throw new ArgumentNullException(nameof(job)); }
            if (job.Ship != null) { throw new InvalidOperationException("The specified job already belongs to a ship."); }
            _jobs.Enqueue(job);
            ((IJobMembers)job).OnAddedToShip(Ship);

            JobAdded?.Invoke(job);
        }
        public void RemoveJob(Job job)
        {
            if (job == null) { throw new ArgumentNullException(nameof(job)); }
            if (job.Ship != Ship) { throw new InvalidOperationException("The specified job does not belong to the ship."); }
            ((IJobMembers)job).OnRemovingFromShip();
            _jobs.Remove(job);

            JobRemoved?.Invoke(job);
        }


        public IEnumerator<Job> GetEnumerator()
        {
            return _jobs.GetEnumerator();
        }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public void WriteTo(GenericSerialWriter writer)
        {
            if (writer == null) { throw new ArgumentNullException(nameof(writer)); }
            IdleJob.WriteTo(writer.GetWriterAtPath("IdleJob"));
        }
        public void ReadFrom(GenericSerialReader reader)
        {
            if (reader == null) { throw new ArgumentNullException(nameof(reader)); }
            if (reader.HasValueAt("IdleJob"))
            {
                IdleJob.ReadFrom(reader.GetReaderAtPath("IdleJob"));
            }
        }

        /// <summary>
        /// Synchronous reassignment of one job; returns true when any crewman joined or left it.
        /// </summary>
        public bool AssignCrewToJob(Job job, out bool wasExpensive)
        {
            if (job == null) { throw new ArgumentNullException(nameof(job)); }
            job.OnUpdatingCrew(out wasExpensive);

            var desiredCrew = job.DesiredCrew;
            var anyNewCrewAssigned = false;

            if (desiredCrew > 0)
            {
                using (var crew = TempList<Crewman>.Alloc())
                using (var newCrewHash = TempHashSet<Crewman>.Alloc())
                {
                    if (GetCrewForJob(job, crew, newCrewHash, desiredCrew, ref wasExpensive,
                        Rand.Int32(0, Mathx.Max(Ship.Crew.Count - 1, 0))))
                    {
                        // Backwards so unassigning does not skip entries; a crewman stays if it
                        // was chosen again, is sticky, and is still on this ship.
                        for (var i = job.AssignedCrew.Count - 1; i >= 0; i--)
                        {
                            var cm = job.AssignedCrew[i];
                            if (cm.Ship != Ship || (!newCrewHash.Contains(cm) && !job.IsCrewmanSticky(cm)))
                            {
                                job.UnassignCrewman(cm);
                                anyNewCrewAssigned = true;
                            }
                        }
                        for (var i = 0; i < crew.Count; i++)
                        {
                            var cm = crew[i];
                            var prevJob = cm.Job;
                            if (prevJob != job)
                            {
                                prevJob?.UnassignCrewman(cm);
                                job.AssignCrewman(cm);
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
                // With no crew wanted, everyone but sticky crew still on this ship is released.
                for (var i = job.AssignedCrew.Count - 1; i >= 0; i--)
                {
                    var cm = job.AssignedCrew[i];
                    if ((cm.Ship != Ship || !job.IsCrewmanSticky(cm)))
                    {
                        job.UnassignCrewman(cm);
                        anyNewCrewAssigned = true;
                    }
                }
            }
            return anyNewCrewAssigned;
        }

        protected override void OnComponentAttached(SceneNode node)
        {
            ((IJobMembers)IdleJob).OnAddedToShip(Ship);

            JobAdded?.Invoke(IdleJob);
        }
        protected override void FixedUpdate(FixedUpdater fixedUpdater, SceneRoot root)
        {
            if (Ship.Crew.Count == 0) { return; }
            if (_jobs.Count <= 0) { return; }

            // Example: 30 assignments per second at a 1/60 s step adds 0.5 per step, so one job is
            // searched every second step.
            _accumulatedAssignments += Rules.JobAssignmentsPerSecond * (float)fixedUpdater.Interval;
            var numAssignments = (int)Mathx.Floor(_accumulatedAssignments);
            // Each worker drains the shared queue until it empties or a search was expensive, so
            // numAssignments only sets how many workers start.
            FastParallel.For(0, numAssignments, _asyncGetCrewForNextJob, 1);//每帧派活
            _accumulatedAssignments -= numAssignments;

            using (var newCrewAssignedHash = TempHashSet<Crewman>.Alloc())
            {
                for (var i = 0; i < _foundCrews.Count; i++)
                {
                    var foundCrew = _foundCrews[i];
                    var job = foundCrew.Job;
                    var newCrew = foundCrew.AssignedCrew;
                    var newCrewHash = foundCrew.AssignedCrewHash;

                    // A single null entry marks a search that found no change; such a job keeps
                    // its crew.
                    if (newCrew.Count != 1 || newCrew[0] != null)
                    {
                        for (var j = job.AssignedCrew.Count - 1; j >= 0; j--)
                        {
                            var cm = job.AssignedCrew[j];
                            if (cm.Ship != Ship || (!newCrewHash.Contains(cm) && !job.IsCrewmanSticky(cm)))
                            {
                                job.UnassignCrewman(cm);
                            }
                        }
                        for (var j = 0; j < newCrew.Count; j++)
                        {
                            var cm = newCrew[j];
                            var prevJob = cm.Job;
                            // The hash lets only the first job applied this step take a crewman,
                            // since parallel searches may pick the same one.
                            if (prevJob != job && newCrewAssignedHash.Add(cm))
                            {
                                prevJob?.UnassignCrewman(cm);
                                job.AssignCrewman(cm);
                            }
                        }
                    }
                    newCrew.Dispose();
                    newCrewHash.Dispose();

                    job.OnUpdatedCrew();
                    // Updated jobs go back to the tail, so every job is searched in turn.
                    _jobs.Enqueue(job);
                }

                _foundCrews.Clear();
            }
        }

        void AsyncGetCrewForNextJob(int startIndex, int endIndex)
        {
            for (; ; )
            {
                bool wasExpensive;
                TempList<Crewman> crew;
                TempHashSet<Crewman> crewHash;
                Job job;
                int randCrewOffset;
                // Dequeuing, allocating, recording and drawing from Rand share the lock so the
                // random sequence and result order stay consistent between threads.
                lock (_jobs)
                {
                    if (!_jobs.TryDequeue(out job)) { break; }
                    crew = TempList<Crewman>.Alloc();
                    crewHash = TempHashSet<Crewman>.Alloc();
                    _foundCrews.Add((job, crew, crewHash));
                    randCrewOffset = Rand.Int32(0, Ship.Crew.Count - 1);
                }
                job.OnUpdatingCrew(out wasExpensive);
                var desiredCrew = job.DesiredCrew;
                if (desiredCrew > 0 && !GetCrewForJob(job, crew, crewHash, desiredCrew, ref wasExpensive,
                    randCrewOffset))
                {
                    crew.Clear();
                    crew.Add(null);
                    crewHash.Clear();
                }
                // An expensive search ends this worker's run so one step does not do too many full
                // searches.
                if (wasExpensive) { break; }
            }
        }

        /// <summary>
        /// Fills crew with up to desiredCrew crewmen, highest priority first, and returns whether
        /// that set differs from the job's current crew.
        /// </summary>
        bool GetCrewForJob(Job job, List<Crewman> crew, HashSet<Crewman> crewHash, int desiredCrew, ref bool wasExpensive,
            int randCrewOffset)
        {
            var hasChanges = false;
            int maxPriority;
            var priorities = TempList<int>.Alloc();

            void _TestAndInsert(Crewman cm, float dist)
            {
                var otherJob = cm.Job;
                if (otherJob == job) { return; }
                
                var cmPriority = job.GetPriority(cm);
                if (cmPriority is int cmPriorityInt)
                {
                    // The list is full and the candidate does not beat the lowest, so it is
                    // skipped; ties keep the earlier, closer one.
                    if (priorities.Count >= desiredCrew && priorities[priorities.Count - 1] >= cmPriorityInt)
                    {
                        return;
                    }
                }
                else
                {
                    return;
                }
                if (otherJob != null && otherJob.Ship == Ship)
                {
                    // A crewman stays on its other job when that job ranks it higher, or equal and
                    // nearer than this job would be.
                    if (otherJob.GetPriority(cm) is int otherPriority && (otherPriority > cmPriorityInt ||
                        (otherPriority == cmPriorityInt && otherJob.GetRemainingDistance(cm) < dist)))
                    {
                        return;
                    }
                }

                if (!job.CanAssignCrewman(cm))
                {
                    return;
                }

                _Insert(cm, cmPriorityInt);
                hasChanges = true;
            }


            void _Insert(Crewman crew2, int priority)
            {
                // Appending is the common case because candidates come roughly in order of
                // distance.
                if (priorities.Count == 0 || priorities[priorities.Count - 1] >= priority)
                {
                    if (priorities.Count >= desiredCrew) { return; }
                    crew.Add(crew2);
                    priorities.Add(priority);
                    crewHash.Add(crew2);
                }
                else
                {
                    // The comparer sorts descending; a complemented index from BinarySearch gives
                    // the insertion point.
                    var insertIndex = priorities.BinarySearch(priority, CrewPriorityComparer.Instance);
                    if (insertIndex < 0) { insertIndex = ~insertIndex; }
                    crew.Insert(insertIndex, crew2);
                    priorities.Insert(insertIndex, priority);
                    crewHash.Add(crew2);
                }
                // At most one element overflows, so dropping the last keeps crew, priorities and
                // crewHash to desiredCrew entries.
                if (priorities.Count > desiredCrew)
                {
                    var success = crewHash.Remove(crew[crew.Count - 1]);
                    crew.RemoveAt(desiredCrew);
                    priorities.RemoveAt(desiredCrew);
                }
            }

            // Searching can stop once the list is full and its lowest priority already equals the
            // best any role can reach.
            bool _HasBestPossibleCrew()
            {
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
                    // A null role priority makes the sum null, so roles that cannot do this job
                    // are ignored.
                    if (prio + maxBonus is int pInt && pInt > maxPriority)
                    {
                        maxPriority = pInt;
                    }
                }

                if (maxPriority == int.MinValue)
                {
                    // No role can do the job, so a change exists only if crew must be released.
                    return job.AssignedCrew.Count > 0;
                }

                // Current crew are seeded first so a newcomer needs strictly higher priority to
                // displace one.
                for (var i = 0; i < job.AssignedCrew.Count; i++)
                {
                    var otherCr = job.AssignedCrew[i];
                    if (otherCr.Ship == Ship && job.GetPriority(otherCr) is int priorityInt)
                    { _Insert(otherCr, priorityInt); }
                    else
                    { hasChanges = true; }
                }

                if (_HasBestPossibleCrew()) { return hasChanges; }

                // Reaching here means the crew must be searched, which workers treat as costly.
                wasExpensive = true;

                if (job.GetSearchOrigin(out IntRect? origin, out float distanceToOrigin))
                {
                    if (origin != null)
                    {
                        foreach (var (testCrewman, path) in Ship.Paths.SearchCrewFrom(origin.Value,
                            true, Rules.MaxCrewSearchIterations))
                        {
                            // The threshold is added to every candidate distance so a crewman only
                            // leaves an equal-priority job that is clearly closer.
                            _TestAndInsert(testCrewman, path + distanceToOrigin + Rules.EqualPriorityJobDistanceThreshold);
                            if (_HasBestPossibleCrew()) { return hasChanges; }
                        }
                        // Crew not reached by the path search are tried by contiguity, with
                        // distance estimated from contiguity and the slowest crew speed.
                        foreach (var (cm, contiguity) in Ship.PathContiguity.SearchCrewFrom(origin.Value.TopLeft))//如果已经找到一个所有角色中优先级最高的角色(满足desiredCrew),就点到为止
                        {
                            if (!crewHash.Contains(cm))
                            {
                                // Contiguity below 1 is raised to 1, so example: contiguity 3 at
                                // speed factor 1 gives 30 plus the origin distance and threshold.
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
                        var count = Ship.Crew.Count;
                        for (var i = 0; i < count; i++)
                        {
                            var crewmanIndex = (i + randCrewOffset) % count;
                            var otherCr = Ship.Crew[crewmanIndex];
                            _TestAndInsert(otherCr, distanceToOrigin + Rules.EqualPriorityJobDistanceThreshold);
                            if (_HasBestPossibleCrew()) { return hasChanges; }
                        }
                    }
                }
                
                // Fewer than the minimum is treated as no crew at all, releasing any current crew.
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
                priorities?.Dispose();
            }
        }

        class CrewPriorityComparer :
            IComparer<int>
        {
            CrewPriorityComparer() { }
            public int Compare(int x, int y)
            {
                // Reversed subtraction sorts higher priorities first; it assumes priorities small
                // enough not to overflow.
                return y - x;
            }

            public static readonly CrewPriorityComparer Instance
                = new CrewPriorityComparer();
        }

        public interface IJobMembers
        {
            void OnAddedToShip(Ship ship);
            void OnRemovingFromShip();
        }
    }
}
