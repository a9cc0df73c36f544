namespace TsfSharp
{
    using System.Runtime.InteropServices;
    using System;
    using SharpGen.Runtime;
    using SharpGen.Runtime.Win32;
    /// <summary>No documentation.</summary>
    [Guid("a415e162-157d-417d-8a8c-0ab26c7d2781")]
    public partial class ITfReverseConversion : ComObject
    {
        public ITfReverseConversion(IntPtr nativePtr) : base(nativePtr)
        {
        }

        /// <summary>
        /// Constructs a <see cref="ITfReverseConversion"/> from a <see cref="IntPtr"/>
        /// </summary>
        /// <param name="nativePtr">The native pointer to wrap.</param>
        /// <returns>The newly created RCW or null if nativePtr is <see cref="IntPtr.Zero"/>.</returns>
        public static explicit operator ITfReverseConversion(IntPtr nativePtr)
        {
            // A zero pointer yields null rather than a wrapper around an empty pointer.
            return nativePtr == System.IntPtr.Zero ? null : new ITfReverseConversion(nativePtr);
        }
    }
}
