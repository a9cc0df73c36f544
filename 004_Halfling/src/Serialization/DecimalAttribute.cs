using System;

namespace Halfling.Serialization
{
    /// <summary>
    /// A marker read by the code that shows or edits the member; serialization ignores it.
    /// </summary>
    [AttributeUsage(AttributeTargets.All, Inherited = true)]
    public class DecimalAttribute : Attribute
    {
    }
}
