/*
 * Holds the bullets of one simulation and keeps each bullet's scene parent in step with the list.
 * Add and Remove both change the list and set the bullet's Parent. They refuse a bullet whose Root
 * shows it belongs to another scene, or to none. ReadFrom passes each deserialized bullet through
 * Add, so loaded bullets get the same checks and parenting as new ones. Only the bullet count goes
 * into the integrity hash, not the bullets' state.
 */
using Garvetix.Bullets;
using Garvetix.Bullets.Targeting;
using Garvetix.Game.Multiplayer;
using Halfling.Geometry;
using Halfling.Geometry.Containers2D;
using Halfling.Serialization.Generic;
using System;
using System.Collections;
using System.Collections.Generic;


namespace Garvetix.Simulation
{
    class SimBulletsManager : IReadOnlyCollection<Bullet>
    {
        private readonly List<Bullet> _bullets = new List<Bullet>();


        public SimRoot Sim { get; }
        /// <summary>
        /// Add and Remove here do not touch this tree.
        /// </summary>
        public GeoTree<BulletTargetable, Vector2> TargetableBullets { get; } = new GeoTree<BulletTargetable, Vector2>();

        public int Count => _bullets.Count;


        public SimBulletsManager(SimRoot sim)
        {
            if (sim == null) throw new ArgumentNullException(nameof(sim));
            Sim = sim;
        }

        public void GetIntegrityHash(IntegrityHash iHash) => _bullets.Count.GetIntegrityHash(iHash);
        public void WriteTo(GenericSerialWriter writer)
        {
            if (writer == null) throw new ArgumentNullException(nameof(writer));

            writer.Write(_bullets);
        }
        public void ReadFrom(GenericSerialReader reader)
        {
            if (reader == null) throw new ArgumentNullException(nameof(reader));
            
            var bullets = reader.Read<Bullet[]>();
            // Read bullets are appended after any bullets already held.
            foreach (var bullet in bullets) Add(bullet);
        }


        public void Add(Bullet bullet)
        {
            if (bullet == null) throw new ArgumentNullException(nameof(bullet));
            // Root is non-null for a bullet already in any scene, including this one, so adding
            // the same bullet twice throws.
            if (bullet.Root != null) throw new InvalidOperationException("The specified bullet is already part of another scene.");

            _bullets.Add(bullet);
            bullet.Parent = Sim;
        }
        public void Remove(Bullet bullet)
        {
            if (bullet == null) throw new ArgumentNullException(nameof(bullet));
            // A bullet with no Root or a different Root throws before the list is changed.
            if (bullet.Root != Sim) throw new InvalidOperationException("The specified bullet is not part of this scene.");

            _bullets.Remove(bullet);
            bullet.Parent = null;
        }


        IEnumerator IEnumerable.GetEnumerator() => _bullets.GetEnumerator();
        public IEnumerator<Bullet> GetEnumerator() => _bullets.GetEnumerator();
    }
}
