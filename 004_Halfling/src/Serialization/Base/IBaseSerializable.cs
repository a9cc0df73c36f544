using System;
using System.Reflection;

namespace Halfling.Serialization.Base
{
    /// <summary>
    /// A type that writes itself to one format's destination.
    /// </summary>
    public interface IBaseSerializable<TSerializer, TDest>
    {
        void WriteTo(TSerializer s, TDest dest, ProgressTracker? progressTracker, MemberInfo? member)
        {
            WriteTo(s, dest, progressTracker);
        }

        /// <summary>
        /// The form without the member; a type implements one of the two forms.
        /// </summary>
        void WriteTo(TSerializer s, TDest dest, ProgressTracker? progressTracker)
        {
            WriteTo(s, dest, progressTracker, null);
        }
    }
}
