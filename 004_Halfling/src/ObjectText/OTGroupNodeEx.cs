namespace Halfling.ObjectText
{
    /// <summary>
    /// A group that may inherit from other nodes.
    /// </summary>
    public class OTGroupNodeEx : OTGroupNode
    {
        public OTGroupNodeEx()
        {
            InheritanceList = new OTInheritanceList(this);
        }

        public OTInheritanceList InheritanceList { get; }

        internal override OTInheritanceList? Bases => InheritanceList;
    }
}
