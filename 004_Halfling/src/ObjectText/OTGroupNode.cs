using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Halfling.ObjectText
{
    /// <summary>
    /// A group of named nodes, written "Name { A = 1; B = 2 }". Lookups and enumeration include
    /// the nodes inherited from its bases; a local node hides an inherited one of the same name.
    /// </summary>
    public class OTGroupNode : OTParentNode, IEnumerable<IOTGroupedNode>
    {
        public OTGroupNode()
        {
        }

        public IOTNode this[string name] => GetChild(name) ?? throw new OTNavigateException($"\"{PathWithFile}\" has no node \"{name}\".");

        /// <summary>
        /// Whether a node of this name is here or inherited.
        /// </summary>
        public bool Contains(string name) => GetChild(name, 0) != null;

        public int Count => GetAllChildren(0).Count();

        internal override OTNode? GetChild(string name, int depth)
        {
            CheckDepth(depth, this);
            var local = LocalChildren.Find(name);
            if (local != null)
                return local;
            foreach (var b in GetBaseNodes())
            {
                if (b is OTParentNode parent)
                {
                    var inherited = parent.GetChild(name, depth + 1);
                    if (inherited != null)
                        return inherited;
                }
            }
            return null;
        }

        internal override IEnumerable<OTNode> GetAllChildren(int depth)
        {
            CheckDepth(depth, this);
            var names = new HashSet<string?>();
            var result = new List<OTNode>();
            foreach (var child in LocalChildren)
            {
                if (names.Add(child.Name))
                    result.Add(child);
            }
            foreach (var b in GetBaseNodes())
            {
                if (b is OTGroupNode group)
                {
                    foreach (var child in group.GetAllChildren(depth + 1))
                    {
                        if (names.Add(child.Name))
                            result.Add(child);
                    }
                }
            }
            return result;
        }

        public IEnumerator<IOTGroupedNode> GetEnumerator() => GetAllChildren(0).Cast<IOTGroupedNode>().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>
        /// Makes <paramref name="node"/> a group: a group is kept as it is (with its nodes), any
        /// other node is replaced in its parent by a new empty group.
        /// </summary>
        public static OTGroupNode Replace(IOTNode node)
        {
            if (node is OTGroupNode group)
                return group;
            var replacement = new OTGroupNodeEx();
            ((OTNode)node).ReplaceWith(replacement);
            return replacement;
        }
    }
}
