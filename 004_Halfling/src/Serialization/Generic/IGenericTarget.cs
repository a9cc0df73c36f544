using System;
using System.Reflection;

namespace Halfling.Serialization.Generic
{
    /// <summary>
    /// Where a <see cref="GenericSerialWriter"/> writes: one place of one format's destination.
    /// </summary>
    internal interface IGenericTarget
    {
        void Write(object? obj, Type type, WriteFlags flags, ProgressTracker? progressTracker, MemberInfo? member);

        /// <summary>
        /// The place at a '/'-separated path below this one, made when missing.
        /// </summary>
        IGenericTarget GetChild(string path);
    }
}
