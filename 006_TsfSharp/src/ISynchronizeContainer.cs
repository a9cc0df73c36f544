/*
 * Wraps a native COM pointer as a managed ISynchronizeContainer object.
 */
using System;
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using TsfSharp;

namespace TsfSharp
{
    [Guid("00000033-0000-0000-C000-000000000046")]
    public class ISynchronizeContainer : ComObject
    {
        public ISynchronizeContainer(IntPtr nativePtr) : base(nativePtr)
        {
        }

        /// <summary>
        /// IntPtr.Zero yields null; any other pointer gets a new wrapper on every cast, so two
        /// casts of one pointer give distinct objects.
        /// </summary>
        public static explicit operator ISynchronizeContainer(IntPtr nativePtr)
        {
            if (nativePtr == System.IntPtr.Zero)
                return null;

            return new ISynchronizeContainer(nativePtr);
        }
    }
}
