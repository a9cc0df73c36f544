/*
 * Wraps a native COM pointer as ISynchronizeEvent, inheriting the Handle property from
 * ISynchronizeHandle.
 */
using System;
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using TsfSharp;

namespace TsfSharp
{
    [Guid("00000032-0000-0000-C000-000000000046")]
    public class ISynchronizeEvent : ISynchronizeHandle
    {
        public ISynchronizeEvent(IntPtr nativePtr) : base(nativePtr)
        {
        }

        /// <summary>
        /// A zero pointer maps to null, so callers must null-check the cast result.
        /// </summary>
        public static explicit operator ISynchronizeEvent(IntPtr nativePtr)
        {
            if (nativePtr == System.IntPtr.Zero)
                return null;

            return new ISynchronizeEvent(nativePtr);
        }
    }
}
