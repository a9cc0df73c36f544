/*
 * Wraps a native COM pointer as ISynchronizeMutex; deriving from ISynchronize lets the wrapper be
 * passed wherever an ISynchronize is expected.
 */
using System;
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using TsfSharp;

namespace TsfSharp
{
    [Guid("00000025-0000-0000-C000-000000000046")]
    public class ISynchronizeMutex : ISynchronize
    {
        public ISynchronizeMutex(IntPtr nativePtr) : base(nativePtr)
        {
        }

        /// <summary>
        /// Zero pointers cast to null rather than to a wrapper.
        /// </summary>
        public static explicit operator ISynchronizeMutex(IntPtr nativePtr)
        {
            if (nativePtr == System.IntPtr.Zero)
                return null;

            return new ISynchronizeMutex(nativePtr);
        }
    }
}
