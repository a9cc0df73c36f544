/*
 * Wraps a native COM pointer as ISynchronizeHandle, the base of ISynchronizeEvent, and exposes its
 * Handle through a property.
 */
using System;
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using TsfSharp;

namespace TsfSharp
{
    [Guid("00000031-0000-0000-C000-000000000046")]
    public partial class ISynchronizeHandle : ComObject
    {
        public ISynchronizeHandle(IntPtr nativePtr) : base(nativePtr)
        {
        }

        /// <summary>
        /// A zero pointer gives null, not a wrapper around nothing.
        /// </summary>
        public static explicit operator ISynchronizeHandle(IntPtr nativePtr)
        {
            if (nativePtr == System.IntPtr.Zero)
                return null;

            return new ISynchronizeHandle(nativePtr);
        }

        /// <summary>
        /// Each read calls GetHandle again; this class keeps no cached copy of the value.
        /// </summary>
        public IntPtr Handle
        {
            get
            {
                return GetHandle();
            }
        }

    }
}
