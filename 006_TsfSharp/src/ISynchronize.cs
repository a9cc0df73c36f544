/*
 * Wraps a native COM pointer in a managed ISynchronize object, which ISynchronizeMutex extends;
 * the explicit cast turns a zero pointer into null instead of a wrapper.
 */
using System;
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using TsfSharp;

namespace TsfSharp
{
    [Guid("00000030-0000-0000-C000-000000000046")]
    public class ISynchronize : ComObject
    {
        public ISynchronize(IntPtr nativePtr) : base(nativePtr)
        {
        }

        public static explicit operator ISynchronize(IntPtr nativePtr)
        {
            if (nativePtr == System.IntPtr.Zero)
                return null;

            return new ISynchronize(nativePtr);
        }
    }
}
