namespace Halfling.ObjectBits
{
    public enum OBNodeType
    {
        /// <summary>Neither data nor children were given to the node.</summary>
        Unset,
        /// <summary>The node holds a block of data.</summary>
        Data,
        /// <summary>The node holds child nodes.</summary>
        ChildList,
    }
}
