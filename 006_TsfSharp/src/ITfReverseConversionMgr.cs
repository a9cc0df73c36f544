namespace TsfSharp
{
    using System.Runtime.InteropServices;
    using System;
    using SharpGen.Runtime;
    using SharpGen.Runtime.Win32;
    /// <summary>No documentation.</summary>
    [Guid("b643c236-c493-41b6-abb3-692412775cc4")]
    public partial class ITfReverseConversionMgr : ComObject
    {
        public ITfReverseConversionMgr(IntPtr nativePtr) : base(nativePtr)
        {
        }

        /// <summary>
        /// Constructs a <see cref="ITfReverseConversionMgr"/> from a <see cref="IntPtr"/>
        /// </summary>
        /// <param name="nativePtr">The native pointer to wrap.</param>
        /// <returns>The newly created RCW or null if nativePtr is <see cref="IntPtr.Zero"/>.</returns>
        public static explicit operator ITfReverseConversionMgr(IntPtr nativePtr)
        {
            // A zero pointer yields null rather than a wrapper around an empty pointer.
            return nativePtr == System.IntPtr.Zero ? null : new ITfReverseConversionMgr(nativePtr);
        }
    }
}
