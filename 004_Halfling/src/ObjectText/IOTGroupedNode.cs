namespace Halfling.ObjectText
{
    /// <summary>
    /// A node as a member of a group, found by its name.
    /// </summary>
    public interface IOTGroupedNode : IOTNode
    {
        new string Name { get; }
    }
}
