/*
 * Keeps the career missions in the order they were added, alongside an ObjectID lookup, and raises
 * MissionAdded and MissionRemoved as the set changes. AddMission is the only method that adds, and
 * ReadFrom goes through it too, so each loaded mission gets a unique ID and fires MissionAdded.
 * WriteTo saves the missions in list order, and IndexOf reports positions in that same order.
 */
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Halfling.Random;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;

namespace Garvetix.Modes.Career.Missions
{
    internal class MissionList : IReadOnlyCollection<Mission>, IGenericSerializable,
        IGenericContentDeserializable
    {
        public event EventHandler<Mission>? MissionAdded;
        public event EventHandler<Mission>? MissionRemoved;

        /// <summary>
        /// Returns null instead of throwing when no mission holds the ID.
        /// </summary>
        public Mission? this[ObjectID id]
        {
            get
            {
                _missionsByID.TryGetValue(id, out Mission? m);
                return m;
            }
        }
        public int Count => _missions.Count;


        /// <summary>
        /// Only the number of missions feeds the hash, not their contents.
        /// </summary>
        public virtual void GetIntegrityHash(IntegrityHash iHash)
        {
            _missions.Count.GetIntegrityHash(iHash);
        }

        public virtual void AddMission(Mission m)
        {
            if (m is null)
                throw new ArgumentNullException(nameof(m));

            ObjectID id = m.MissionID;

            // If the mission's ObjectID is already taken or default, pick
            // a new one.
            while ((id == default) || _missionsByID.ContainsKey(id))
                id = ObjectID.NewRandom(_rand);

            // The list and the dictionary are updated together. The final ID is written back to
            // the mission through IMissionMembers, so the mission must implement that interface or
            // the cast throws.
            _missions.Add(m);
            _missionsByID.Add(id, m);
            ((IMissionMembers)m).SetID(id);

            MissionAdded?.Invoke(this, m);
        }
        /// <summary>
        /// The dictionary entry is found by m.MissionID, so that must still equal the ID assigned
        /// in AddMission.
        /// </summary>
        public virtual void RemoveMission(Mission m)
        {
            if (m is null)
                throw new ArgumentNullException(nameof(m));

            bool removed = _missions.Remove(m);
            Debug.Assert(removed);
            removed &= _missionsByID.Remove(m.MissionID);
            Debug.Assert(removed);

            MissionRemoved?.Invoke(this, m);
        }
        public bool ContainsMission(Mission m) => _missions.Contains(m);
        public int IndexOf(Mission m) => _missions.IndexOf(m);

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public IEnumerator<Mission> GetEnumerator()
        {
            return ((IEnumerable<Mission>)_missions).GetEnumerator();
        }

        /// <summary>
        /// Loaded missions are added on top of any already present. A default or duplicate ID in
        /// the saved data is replaced with a fresh one.
        /// </summary>
        public virtual void ReadFrom(GenericSerialReader reader)
        {
            if (reader is null)
                throw new ArgumentNullException(nameof(reader));

            Mission[] missions = reader.ReadFromPath<Mission[]>("Missions");
            foreach (var m in missions)
                AddMission(m);
        }
        public virtual void WriteTo(GenericSerialWriter writer)
        {
            if (writer is null)
                throw new ArgumentNullException(nameof(writer));

            writer.WriteToPath("Missions", _missions);
        }
        void IGenericContentDeserializable.ReadContentFrom(GenericSerialReader reader,
            ProgressTracker? progressTracker, MemberInfo? member)
        {
            ReadFrom(reader);
        }
        void IGenericSerializable.WriteTo(GenericSerialWriter writer,
            ProgressTracker? progressTracker, MemberInfo? member)
        {
            WriteTo(writer);
        }

        /// <summary>
        /// With the fixed seed of 0, the replacement IDs follow the same sequence on every run,
        /// given the same order of collisions.
        /// </summary>
        private readonly FastRand _rand = new(0);
        private readonly List<Mission> _missions = new();
        private readonly Dictionary<ObjectID, Mission> _missionsByID = new();
        
        /// <summary>
        /// Implemented by missions so that AddMission can assign the chosen ID.
        /// </summary>
        public interface IMissionMembers
        {
            void SetID(ObjectID id);
        }
    }
}
