namespace TsfSharp
{
    using System.Runtime.InteropServices;
    using System;
    using SharpGen.Runtime;
    using SharpGen.Runtime.Win32;
    /// <summary>No documentation.</summary>
    [Guid("151d69f0-86f4-4674-b721-56911e797f47")]
    public partial class ITfReverseConversionList : ComObject
    {
        public ITfReverseConversionList(IntPtr nativePtr) : base(nativePtr)
        {
        }

        /// <summary>
        /// Constructs a <see cref="ITfReverseConversionList"/> from a <see cref="IntPtr"/>
        /// </summary>
        /// <param name="nativePtr">The native pointer to wrap.</param>
        /// <returns>The newly created RCW or null if nativePtr is <see cref="IntPtr.Zero"/>.</returns>
        public static explicit operator ITfReverseConversionList(IntPtr nativePtr)
        {
            // A zero pointer yields null rather than a wrapper.
            return nativePtr == System.IntPtr.Zero ? null : new ITfReverseConversionList(nativePtr);
        }

        /// <summary>
        /// Queried from native code on each read.
        /// </summary>
        public uint Length => GetLength();
    }
}
