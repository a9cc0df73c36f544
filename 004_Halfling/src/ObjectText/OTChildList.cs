using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace Halfling.ObjectText
{
    /// <summary>
    /// The nodes written inside a group or list itself (not those it inherits), in order. Text
    /// added to it is parsed the way it would be inside its parent's braces or brackets.
    /// </summary>
    public class OTChildList : IEnumerable<OTNode>
    {
        private readonly OTParentNode _owner;
        private readonly List<OTNode> _nodes = new List<OTNode>();

        internal OTChildList(OTParentNode owner)
        {
            _owner = owner;
        }

        public int Count => _nodes.Count;

        public OTNode this[int index] => _nodes[index];

        public int IndexOf(IOTNode node) => node is OTNode n ? _nodes.IndexOf(n) : -1;

        public bool Contains(string name) => _nodes.Any(n => n.Name == name);

        public bool Contains(IOTNode node) => IndexOf(node) >= 0;

        public OTNode? Find(string name) => _nodes.FirstOrDefault(n => n.Name == name);

        /// <summary>
        /// The first node of the name, as <see cref="Find"/> gives it.
        /// </summary>
        public bool TryGetNode(string name, [NotNullWhen(true)] out OTNode? node)
        {
            node = Find(name);
            return node != null;
        }

        public void Add(OTNode node)
        {
            Insert(_nodes.Count, node);
        }

        public void Insert(int index, OTNode node)
        {
            if (node.Parent != null && node.Parent != _owner)
                node.Parent.LocalChildren.Remove(node);
            else if (node.Parent == _owner)
                _nodes.Remove(node);
            if (_owner is OTGroupNode && node.Name != null)
                Remove(node.Name);
            node.Parent = _owner;
            _nodes.Insert(Math.Min(index, _nodes.Count), node);
        }

        /// <summary>
        /// Parses <paramref name="text"/> as the content of the parent and appends the nodes it
        /// defines; returns them.
        /// </summary>
        public IReadOnlyList<IOTNode> Add(string text)
        {
            return Insert(_nodes.Count, text);
        }

        public IReadOnlyList<IOTNode> Insert(int index, string text)
        {
            var nodes = OTParser.ParseContent(_owner, text);
            for (var i = 0; i < nodes.Count; i++)
                Insert(index + i, nodes[i]);
            return nodes;
        }

        public bool Remove(IOTNode node)
        {
            if (node is not OTNode n || !_nodes.Remove(n))
                return false;
            return true;
        }

        public bool Remove(string name)
        {
            var node = Find(name);
            return node != null && Remove(node);
        }

        public void RemoveAt(int index)
        {
            _nodes.RemoveAt(index);
        }

        public void Clear()
        {
            _nodes.Clear();
        }

        internal void SetAt(int index, OTNode node)
        {
            _nodes[index] = node;
        }

        public IEnumerator<OTNode> GetEnumerator() => _nodes.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
