using System;
using System.Collections.Generic;

namespace Halfling.Audio
{
    /// <summary>
    /// A mixing group: its volume, speed and filter apply to its sound instances and subgroups.
    /// </summary>
    public abstract class AudioGroup : IDisposable
    {
        private readonly List<SoundInstance> _instances = new List<SoundInstance>();
        private readonly List<AudioGroup> _subGroups = new List<AudioGroup>();
        private readonly HashSet<SoundInstance> _pausedByGroup = new HashSet<SoundInstance>();

        public string Name { get; }
        public AudioGroup? ParentGroup { get; }

        public abstract float Volume { get; set; }
        public abstract float Speed { get; set; }
        public abstract FilterParams? Filter { get; set; }

        /// <summary>
        /// The volume with the parents' volumes applied.
        /// </summary>
        public float TotalVolume => Volume * (ParentGroup?.TotalVolume ?? 1f);

        /// <summary>
        /// A snapshot of the instances playing in this group (not its subgroups).
        /// </summary>
        public IReadOnlyList<SoundInstance> Instances
        {
            get
            {
                lock (_instances)
                    return _instances.ToArray();
            }
        }

        public IReadOnlyList<AudioGroup> SubGroups
        {
            get
            {
                lock (_subGroups)
                    return _subGroups.ToArray();
            }
        }

        protected AudioGroup(string name, AudioGroup? parent)
        {
            Name = name ?? throw new ArgumentNullException(nameof(name));
            ParentGroup = parent;
            if (parent != null)
            {
                lock (parent._subGroups)
                    parent._subGroups.Add(this);
            }
        }

        /// <summary>
        /// Pauses the playing instances of this group and its subgroups; <see cref="ResumeAll"/>
        /// resumes those this paused.
        /// </summary>
        public void PauseAll()
        {
            foreach (var instance in Instances)
            {
                if (!instance.IsStopped && !instance.Paused)
                {
                    instance.Paused = true;
                    lock (_pausedByGroup)
                        _pausedByGroup.Add(instance);
                }
            }
            foreach (var group in SubGroups)
                group.PauseAll();
        }

        public void ResumeAll()
        {
            SoundInstance[] paused;
            lock (_pausedByGroup)
            {
                paused = new SoundInstance[_pausedByGroup.Count];
                _pausedByGroup.CopyTo(paused);
                _pausedByGroup.Clear();
            }
            foreach (var instance in paused)
            {
                if (!instance.IsStopped)
                    instance.Paused = false;
            }
            foreach (var group in SubGroups)
                group.ResumeAll();
        }

        /// <summary>
        /// Called by an instance that starts playing in this group.
        /// </summary>
        protected internal void AddInstance(SoundInstance instance)
        {
            lock (_instances)
                _instances.Add(instance);
        }

        /// <summary>
        /// Called by an instance that stops playing in this group.
        /// </summary>
        protected internal void RemoveInstance(SoundInstance instance)
        {
            lock (_instances)
                _instances.Remove(instance);
            lock (_pausedByGroup)
                _pausedByGroup.Remove(instance);
        }

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Stops the group's instances and leaves the parent group.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                foreach (var instance in Instances)
                    instance.Stop();
            }
            if (ParentGroup != null)
            {
                lock (ParentGroup._subGroups)
                    ParentGroup._subGroups.Remove(this);
            }
        }
    }
}
