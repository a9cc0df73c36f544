namespace Halfling.ObjectText
{
    /// <summary>
    /// A node of an ObjectText tree: a field (text), a group of named nodes, a list, or a
    /// reference to another node.
    /// </summary>
    public interface IOTNode
    {
        /// <summary>
        /// The node's name in its group, its index in its list, or null for a file's root.
        /// </summary>
        string? Name { get; }

        OTParentNode? Parent { get; }

        /// <summary>
        /// The path from the file's root, such as "~/Ships/0".
        /// </summary>
        string Path { get; }

        /// <summary>
        /// The path with the file it is in, such as "&lt;C:\data\rules.txt&gt;/Ships/0".
        /// </summary>
        string PathWithFile { get; }

        /// <summary>
        /// Where the node was defined in its text; (0, 0) for nodes made in code.
        /// </summary>
        LineCharPosition Position { get; }

        OTFile? File { get; }

        /// <param name="dereference">When true, a reference found at the path gives the node it
        /// refers to.</param>
        bool ExistsAtPath(string path, bool dereference = true);

        /// <param name="create">When true, a path that leads nowhere is made, with empty groups
        /// for the missing nodes, instead of throwing.</param>
        IOTNode FindAtPath(string path, bool dereference = true, bool create = false);

        bool TryFindAtPath(string path, out IOTNode? node, bool dereference = true);
    }
}
