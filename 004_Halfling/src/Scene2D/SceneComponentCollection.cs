using System;
using System.Collections;
using System.Collections.Generic;

namespace Halfling.Scene2D
{
    /// <summary>
    /// The components of a node. Adding attaches a component to the node (and activates it if the
    /// node is active); removing deactivates and detaches it.
    /// </summary>
    public class SceneComponentCollection : IReadOnlyList<SceneComponent>
    {
        private readonly SceneNode _node;
        private readonly List<SceneComponent> _components = new List<SceneComponent>();

        internal SceneComponentCollection(SceneNode node)
        {
            _node = node;
        }

        public int Count => _components.Count;

        public SceneComponent this[int index] => _components[index];

        public void Add(SceneComponent component)
        {
            if (component == null) throw new ArgumentNullException(nameof(component));
            if (component.Node != null) throw new InvalidOperationException("The component is already attached to a node.");
            component.Attach(_node, () => _components.Add(component));
        }

        public bool Remove(SceneComponent component)
        {
            if (component == null || component.Node != _node)
                return false;
            component.Detach(() => _components.Remove(component));
            return true;
        }

        public bool Contains(SceneComponent component) => _components.Contains(component);

        /// <summary>
        /// The first component of type T, or null.
        /// </summary>
        public T? Get<T>() where T : class
        {
            foreach (SceneComponent component in _components)
                if (component is T t)
                    return t;
            return null;
        }

        public SceneComponent[] ToArray() => _components.ToArray();

        public IEnumerator<SceneComponent> GetEnumerator() => _components.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
