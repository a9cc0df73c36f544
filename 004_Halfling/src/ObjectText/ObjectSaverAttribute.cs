using System;

namespace Halfling.ObjectText
{
    /// <summary>
    /// Marks an <see cref="IObjectSaver"/> field to be set when its object is read from
    /// ObjectText.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class ObjectSaverAttribute : Attribute
    {
    }
}
