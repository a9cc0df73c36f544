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

        public SceneNode this[int index] => _list[index];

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
