using System.Collections.Generic;

namespace Halfling.ObjectText
{
    /// <summary>
    /// A node that holds other nodes: a group or a list.
    /// </summary>
    public abstract class OTParentNode : OTNode
    {
        protected OTParentNode()
        {
            LocalChildren = new OTChildList(this);
        }

        /// <summary>
        /// The nodes written in this node itself, without inherited ones.
        /// </summary>
        public OTChildList LocalChildren { get; }

        /// <summary>
        /// The bases this node inherits from, or null when it can't have any.
        /// </summary>
        internal virtual OTInheritanceList? Bases => null;

        /// <summary>
        /// The child with this name (or index), looking in the bases when it isn't local.
        /// </summary>
        public OTNode? GetChild(string name, bool dereference = true)
        {
            var child = GetChild(name, 0);
            return dereference ? child?.Resolve() : child;
        }

        internal abstract OTNode? GetChild(string name, int depth);

        /// <summary>
        /// The nodes of this node with the inherited ones, as reading sees them.
        /// </summary>
        internal abstract IEnumerable<OTNode> GetAllChildren(int depth);

        /// <summary>
        /// The resolved base nodes of this node, first listed first.
        /// </summary>
        internal IEnumerable<OTNode> GetBaseNodes()
        {
            var bases = Bases;
            if (bases == null)
                yield break;
            foreach (var reference in bases.LocalChildren)
            {
                var node = reference.Resolve();
                if (node != this)
                    yield return node;
            }
        }
    }
}
