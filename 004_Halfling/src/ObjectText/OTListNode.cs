using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Halfling.ObjectText
{
    /// <summary>
    /// A list of nodes, written "[1, 2, 3]" or one item a line. Items are found by index; the
    /// items of its bases come before its own.
    /// </summary>
    public class OTListNode : OTParentNode, IEnumerable<IOTNode>
    {
        public OTListNode()
        {
        }

        public int Count => GetAllChildren(0).Count();

        public IOTNode this[int index] => (GetAllChildren(0).ElementAtOrDefault(index) ?? throw new OTNavigateException($"\"{PathWithFile}\" has no item {index}.")).Resolve();

        /// <summary>
        /// The file this list is in.
        /// </summary>
        public OTFile? FileRoot => File;

        internal override OTNode? GetChild(string name, int depth)
        {
            if (!int.TryParse(name, NumberStyles.None, CultureInfo.InvariantCulture, out var index))
                return null;
            return GetAllChildren(depth).ElementAtOrDefault(index);
        }

        internal override IEnumerable<OTNode> GetAllChildren(int depth)
        {
            CheckDepth(depth, this);
            var result = new List<OTNode>();
            foreach (var b in GetBaseNodes())
            {
                if (b is OTListNode list)
                    result.AddRange(list.GetAllChildren(depth + 1));
            }
            result.AddRange(LocalChildren);
            return result;
        }

        public IEnumerator<IOTNode> GetEnumerator() => GetAllChildren(0).Select(n => (IOTNode)n.Resolve()).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>
        /// Lays the list out in the given style when its file is written.
        /// </summary>
        public void Format(OTFormatter formatter)
        {
            Formatter = formatter;
        }

        internal OTFormatter? Formatter { get; private set; }

        /// <summary>
        /// Makes <paramref name="node"/> a list: a list is kept as it is (with its items), any
        /// other node is replaced in its parent by a new empty list.
        /// </summary>
        public static OTListNode Replace(IOTNode node)
        {
            if (node is OTListNode list && node is not OTInheritanceList)
                return list;
            var replacement = new OTListedListNode();
            ((OTNode)node).ReplaceWith(replacement);
            return replacement;
        }

        /// <summary>
        /// Makes <paramref name="node"/> a list of <paramref name="count"/> items: a list keeps its
        /// first items (and gets empty groups added, to be written), any other node is replaced in its parent by a
        /// new list. Given <paramref name="values"/> become the items' text.
        /// </summary>
        public static OTListNode Replace(IOTNode node, int count, IEnumerable<string?>? values = null)
        {
            if (node is not OTListNode list || node is OTInheritanceList)
            {
                list = new OTListedListNode();
                ((OTNode)node).ReplaceWith(list);
            }
            while (list.LocalChildren.Count > count)
                list.LocalChildren.RemoveAt(list.LocalChildren.Count - 1);
            while (list.LocalChildren.Count < count)
                list.LocalChildren.Add(values == null ? new OTGroupNodeEx() : new OTFieldNode(null));
            if (values != null)
            {
                var i = 0;
                foreach (var value in values)
                {
                    if (i < list.LocalChildren.Count)
                        OTFieldNode.Replace(list.LocalChildren[i], value);
                    else
                        list.LocalChildren.Add(new OTFieldNode(value));
                    i++;
                }
            }
            return list;
        }
    }
}
