using System;

namespace Halfling.Serialization
{
    /// <summary>
    /// A marker read by the code that shows or edits the member. On a struct, a null read for it
    /// (its content was a null value) gives the struct's default instead of an error.
    /// </summary>
    [AttributeUsage(AttributeTargets.All, Inherited = true)]
    public class DisableNullSerializationAttribute : Attribute
    {
    }
}
