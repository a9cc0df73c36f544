namespace Halfling.ObjectText
{
    /// <summary>
    /// A list that may inherit from other lists; their items come before its own.
    /// </summary>
    public class OTListedListNode : OTListNode
    {
        public OTListedListNode()
        {
            InheritanceList = new OTInheritanceList(this);
        }

        public OTInheritanceList InheritanceList { get; }

        internal override OTInheritanceList? Bases => InheritanceList;
    }
}
