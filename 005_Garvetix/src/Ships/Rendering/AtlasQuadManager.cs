using System;
using System.Collections.Generic;
using System.Linq;
using Halfling;
using Halfling.Collections;
using Halfling.Graphics;

namespace Garvetix.Ships.Rendering
{
    /// <summary>
    /// Modification of Halfling.Graphics.PrimitiveManager to be used with AtlasSprites.
    /// Since there might not only be one Texture, there might be more than one GraphicsList.
    /// That's why a separate class has been added.
    /// </summary>
    class AtlasQuadManager : IDisposable
    {
        /// <summary>
        /// Total number of live quads across all groups.
        /// </summary>
        public int Count { get; private set; }

        /// <summary>
        /// One list per atlas texture, indexed by subIndex. Entries may be null until a quad is
        /// first created for that group.
        /// </summary>
        private GraphicsList<AtlasQuad>[] _lists;
        /// <summary>
        /// Runs parallel to _lists, so position k in both arrays always refers to the same quad.
        /// </summary>
        private List<InternalManagedAtlasQuad>[] _managedAtlasQuads;

        public AtlasQuadManager()
        {
            _lists = new GraphicsList<AtlasQuad>[1];
            _lists[0] = new GraphicsList<AtlasQuad>(App.Graphics, PerformanceMode.Dynamic);
            _managedAtlasQuads = new List<InternalManagedAtlasQuad>[1];
            _managedAtlasQuads[0] = new List<InternalManagedAtlasQuad>();
        }

        #region Dispose

        private bool _disposed = false;

        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    for (int i = 0; i < _lists.Length; i++)
                    {
                        _lists[i]?.Dispose();
                    }
                }
                _disposed = true;
            }
        }

        #endregion

        /// <summary>
        /// Create a new Quad, which is defined by specific rendering-relevant values.
        /// </summary>
        /// <param name="primitive">The Quad to copy.</param>
        /// <returns>A ManagedPrimitive object corresponding to the new Quad.</returns>
        public ManagedAtlasQuad CreateQuad(AtlasQuad primitive, int subIndex) {
            // Grows the arrays to just fit subIndex, keeping existing groups. Indices in between
            // stay null.
            if (subIndex >= _lists.Length) {
                var tmp = new GraphicsList<AtlasQuad>[subIndex + 1];
                Array.Copy(_lists, tmp, _lists.Length);
                _lists = tmp;
            }
            if (subIndex >= _managedAtlasQuads.Length) {
                var tmp = new List<InternalManagedAtlasQuad>[subIndex + 1];
                Array.Copy(_managedAtlasQuads, tmp, _managedAtlasQuads.Length);
                _managedAtlasQuads = tmp;
            }
            if (_lists[subIndex] == null) {
                _lists[subIndex] = new GraphicsList<AtlasQuad>(App.Graphics, PerformanceMode.Dynamic);
            }
            if (_managedAtlasQuads[subIndex] == null) {
                _managedAtlasQuads[subIndex] = new List<InternalManagedAtlasQuad>();
            }
            // The new handle's index equals the list count before the add, which keeps handle and
            // quad at the same position.
            int index = _managedAtlasQuads[subIndex].Count;
            var mp = new InternalManagedAtlasQuad(this, index, subIndex);
            _managedAtlasQuads[subIndex].Add(mp);
            _lists[subIndex].Add(primitive);
            Count++;
            return mp;
        }


        /// <summary>
        /// Destroys a specific primitive in this manager, so the object is no longer rendered.
        /// </summary>
        /// <param name="mp">The ManagedPrimitive object corresponding to the primitive.</param>
        /// <returns>True, if the primitive was found and removed. False, if the primitive is not part of this PrimitiveManager (anymore).</returns>
        public bool DestroyQuad(ManagedAtlasQuad mp)
        {
            if (mp == null)
            {
                throw new ArgumentNullException("mp");
            }
            // Only handles created by this manager are removed. A handle that was already disposed
            // has a null Manager and returns false.
            if (mp is InternalManagedAtlasQuad imp && imp.Manager == this)
            {
                imp.Dispose();
                return true;
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// Clears the PrimitiveManager.
        /// </summary>
        public void Clear()
        {
            for (int iSub = 0; iSub < _managedAtlasQuads.Length; iSub++) {
                List <InternalManagedAtlasQuad> subList = _managedAtlasQuads[iSub];
                if (subList != null) {
                    // Disposing the last handle removes it from the list, so the loop ends when
                    // the group is empty. Taking the last one avoids any swapping.
                    while (subList.Count > 0) {
                        subList.Last().Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Pre-uploads the display lists. This call is optional,
        /// as the lists will automatically be uploaded on-demand.
        /// </summary>
        public void UploadHint()
        {
            for (int i = 0; i < _lists.Length; i++)
            {
                _lists[i]?.UploadHint();
            }
        }

        /// <summary>
        /// Draws the PrimitiveManager, i.e. all the primitives that are defined in it.
        /// </summary>
        public void Draw(int subIndex)
        {
            if (_lists.Length > subIndex) {
                _lists[subIndex]?.Draw(App.Graphics);
            }
        }

        public void DrawForEachTexture(Texture[] textures) {
            // Texture i is paired with group i. Groups beyond the texture array are not drawn, and
            // empty groups skip the texture change.
            for (int i = 0; i < textures.Length && i < _lists.Length; i++) {
                GraphicsList<AtlasQuad> list = _lists[i];
                if (list != null && list.Count > 0) {
                    App.Graphics.Texture = textures[i];
                    list.Draw(App.Graphics);
                }
            }
        }


        /// <summary>
        /// A ManagedPrimitive object corresponding to a specific primitive.
        /// Can be used to manipulate a primitive through the PrimitiveManager.
        /// </summary>
        class InternalManagedAtlasQuad : ManagedAtlasQuad
        {
            private AtlasQuadManager _pm;
            private int _index;
            private readonly int _subIndex;

            public override AtlasQuadManager Manager
            {
                get { return _pm; }
            }

            public override AtlasQuad Data
            {
                get
                {
                    return _pm._lists[_subIndex][_index];
                }
                set
                {
                    _pm._lists[_subIndex][_index] = value;
                }
            }

            public InternalManagedAtlasQuad(AtlasQuadManager pm, int index, int subIndex)
            {
                _pm = pm;
                _index = index;
                _subIndex = subIndex;
            }

            /// <summary>
            /// Removes in O(1) by moving the group's last quad into this slot and then dropping the
            /// final element. The handle that was moved updates its index.
            /// </summary>
            public override void Dispose()
            {
                if (_pm != null)
                {
                    InternalManagedAtlasQuad last = _pm._managedAtlasQuads[_subIndex].Last();
                    if (last == this)
                    {
                        _pm._managedAtlasQuads[_subIndex].RemoveAt(_index);
                        _pm._lists[_subIndex].RemoveAt(_index);
                    }
                    else
                    {
                        last.MoveIndex(_index);
                    }
                    _pm.Count--;
                    // Clearing the manager reference makes a second Dispose do nothing and makes
                    // DestroyQuad return false.
                    _pm = null;
                    _index = -1;
                }
            }

            /// <summary>
            /// Called on the last handle. It overwrites the slot of the removed quad with its own
            /// data, then removes its old, final position.
            /// </summary>
            private void MoveIndex(int newIndex)
            {
                _pm._managedAtlasQuads[_subIndex][newIndex] = this;
                _pm._lists[_subIndex][newIndex] = _pm._lists[_subIndex][_index];
                _pm._managedAtlasQuads[_subIndex].RemoveAt(_index);
                _pm._lists[_subIndex].RemoveAt(_index);
                _index = newIndex;
            }
        }
    }
}
