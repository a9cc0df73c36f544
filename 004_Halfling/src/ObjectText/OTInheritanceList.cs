namespace Halfling.ObjectText
{
    /// <summary>
    /// The bases of a group or list, written ":Base" before its braces or brackets. Each entry
    /// is a reference to a base node; text added to it is read as paths.
    /// </summary>
    public class OTInheritanceList : OTListNode
    {
        internal OTInheritanceList(OTParentNode owner)
        {
            Owner = owner;
            Parent = owner;
        }

        /// <summary>
        /// The group or list that inherits.
        /// </summary>
        public OTParentNode Owner { get; }
    }
}
