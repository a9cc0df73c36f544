/*
 * Keeps the map's objects indexed two ways: by exact location, where each location holds at most
 * one object, and by hex, where several objects can share a hex. AddObject and RemoveObject update
 * both indexes together and set or clear the object's Parent to the map root, so the two indexes
 * stay in step. Enumeration and the count come from the location index alone. ReadFrom disposes
 * whatever is held and re-adds the objects listed under "Objects"; WriteTo writes the current
 * objects back under that same path.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Scene2D;
using Halfling.Serialization.Generic;

namespace Garvetix.GalaxyMap
{
    class MapObjectManager : SceneComponent, IReadOnlyCollection<MapObject>
    {
        /// <summary>
        /// Dictionary.Add throws on a repeated key, so adding a second object at a location already
        /// in use fails.
        /// </summary>
        private readonly Dictionary<Vector2, MapObject> _objectsByLoc = new();
        private readonly MultiDictionary<HHex, MapObject> _objectsByHex = new(referenceEqualityComparer: true);

        public MapRoot Map { get; }

        public Game.GameRoot Game { get => Map.Game; }

        public MapRules Rules { get => Map.Rules; }

        /// <summary>
        /// Yields null instead of throwing when nothing sits at that location.
        /// </summary>
        public MapObject this[Vector2 loc] => _objectsByLoc.TryGetValue(loc, out var obj) ? obj : null;

        public int ObjectCount => _objectsByLoc.Count;
        int IReadOnlyCollection<MapObject>.Count => ObjectCount;

        #region Constructor

        public MapObjectManager(MapRoot map)
        {
            if (map == null) throw new ArgumentNullException(nameof(map));

            Map = map;
        }

        #endregion

        #region Varia

        public void AddObject(MapObject obj)
        {
            if (obj == null) throw new ArgumentNullException(nameof(obj));
            // Refusing parented objects also stops the same instance being added twice.
            if (obj.Parent != null) throw new ArgumentException("The specified map object already has a parent.", nameof(obj));

            // The location index is filled first, so a duplicate location throws before the hex
            // index or Parent are touched.
            _objectsByLoc.Add(obj.Location, obj);
            _objectsByHex.Add(obj.Hex, obj);
            obj.Parent = Map;
        }

        public void RemoveObject(MapObject obj, bool dispose)
        {
            if (obj == null) throw new ArgumentNullException(nameof(obj));

            _objectsByLoc.Remove(obj.Location);
            // Removes only this object from its hex, leaving other objects in the hex indexed.
            _objectsByHex.Remove(obj.Hex, obj);
            obj.Parent = null;

            if (dispose) obj.Dispose();
        }

        public void Clear(bool dispose)
        {
            // Each object is detached, and disposed if asked, while the dictionary is only read;
            // both indexes are emptied after the loop ends, not during it.
            foreach (var obj in _objectsByLoc.Values)
            {
                obj.Parent = null;
                if (dispose) obj.Dispose();
            }

            _objectsByLoc.Clear();
            _objectsByHex.Clear();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public IEnumerator<MapObject> GetEnumerator()
        {
            return _objectsByLoc.Values.GetEnumerator();
        }

        public bool ContainsObject(MapObject obj)
        {
            if (obj == null) throw new ArgumentNullException(nameof(obj));

            // True only when the object stored at obj's location is obj itself; a different object
            // at that same spot gives false.
            return this[obj.Location] == obj;
        }

        public bool HasObjectAt(Vector2 loc) => _objectsByLoc.ContainsKey(loc);

        public bool HasObjectAt(HHex hex) => _objectsByHex.ContainsKey(hex);

        public void GetObjectsAt(HHex hex, ICollection<MapObject> objects)
        {
            if (objects == null) throw new ArgumentNullException(nameof(objects));

            // Appends to the caller's collection without clearing it first.
            objects.AddRange(_objectsByHex[hex]);
        }

        /// <summary>
        /// Lazy: the hex index is read only as the caller iterates.
        /// </summary>
        public IEnumerable<MapObject> GetObjectsAt(HHex hex)
        {
            foreach (var obj in _objectsByHex[hex])
            {
                yield return obj;
            }
        }

        #endregion

        #region Serialization

        public void ReadFrom(GenericSerialReader reader)
        {
            if (reader == null) throw new ArgumentNullException(nameof(reader));

            // Objects already held are disposed before loading, not kept alongside the loaded
            // ones.
            Clear(dispose: true);

            var objs = reader.ReadFromPath<List<MapObject>>("Objects");
            foreach (var obj in objs)
            {
                // AddObject rejects duplicate locations, so a bad list throws partway with the
                // earlier objects already added.
                AddObject(obj);
            }
        }

        public void WriteTo(GenericSerialWriter writer)
        {
            if (writer == null) throw new ArgumentNullException(nameof(writer));

            // Snapshots the objects in the location dictionary's enumeration order.
            var objs = new List<MapObject>(this);
            writer.WriteToPath("Objects", objs);
        }

        #endregion
    }
}
