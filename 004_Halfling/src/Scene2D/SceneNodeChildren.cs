using System.Collections;
using System.Collections.Generic;

namespace Halfling.Scene2D
{
    /// <summary>
    /// The children of a scene node. Adding a node parents it to the owner; removing one unparents
    /// it, as setting its Parent does.
    /// </summary>
    public sealed class SceneNodeChildren : IReadOnlyList<SceneNode>
    {
        private readonly SceneNode _owner;
        private readonly List<SceneNode> _list;

        internal SceneNodeChildren(SceneNode owner, List<SceneNode> list)
        {
            _owner = owner;
            _list = list;
        }

        public int Count => _list.Count;

        /// <summary>
        /// The child at an index. Setting it unparents the child there and puts the given node in
        /// its place.
        /// </summary>
        public SceneNode this[int index]
        {
            get => _list[index];
            set
            {
                SceneNode old = _list[index];
                if (value == old)
                    return;
                old.Parent = null;
                value.Parent = _owner;
                _list.Remove(value);
                _list.Insert(index, value);
            }
        }

        public void Add(SceneNode child) => child.Parent = _owner;

        public bool Remove(SceneNode child)
        {
            if (child.Parent != _owner)
                return false;
            child.Parent = null;
            return true;
        }

        public void RemoveAt(int index) => _list[index].Parent = null;

        public IEnumerator<SceneNode> GetEnumerator() => _list.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
