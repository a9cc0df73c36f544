using System;
using System.Reflection;

namespace Halfling.Serialization.Generic
{
    /// <summary>
    /// What a <see cref="GenericSerialReader"/> reads: one place of one format's source.
    /// </summary>
    internal interface IGenericSource
    {
        object? Read(Type type, ReadFlags flags, ProgressTracker? progressTracker, MemberInfo? member);

        void ReadContent(object obj, Type type, ReadFlags flags, ProgressTracker? progressTracker, MemberInfo? member);

        /// <summary>
        /// The place at a '/'-separated path below this one, or null when there is none.
        /// </summary>
        IGenericSource? GetChild(string path);

        /// <summary>
        /// Identifies this place of the source, for tracking the object read from it.
        /// </summary>
        object Key { get; }

        /// <summary>
        /// Writes objects back to this place, for [ObjectSaver] fields; null when the format can't.
        /// </summary>
        Halfling.ObjectText.IObjectSaver? CreateObjectSaver();

        /// <summary>
        /// Where this place is, for error messages.
        /// </summary>
        string Describe();
    }
}
