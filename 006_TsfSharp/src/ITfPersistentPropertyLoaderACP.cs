namespace TsfSharp
{
    using System.Runtime.InteropServices;
    using System;
    using SharpGen.Runtime;
    using SharpGen.Runtime.Win32;
    /// <summary>No documentation.</summary>
    [Guid("4ef89150-0807-11d3-8df0-00105a2799b5")]
    public partial class ITfPersistentPropertyLoaderACP : ComObject
    {
        public ITfPersistentPropertyLoaderACP(IntPtr nativePtr) : base(nativePtr)
        {
        }

        /// <summary>
        /// Constructs a <see cref="ITfPersistentPropertyLoaderACP"/> from a <see cref="IntPtr"/>
        /// </summary>
        /// <param name="nativePtr">The native pointer to wrap.</param>
        /// <returns>The newly created RCW or null if nativePtr is <see cref="IntPtr.Zero"/>.</returns>
        public static explicit operator ITfPersistentPropertyLoaderACP(IntPtr nativePtr)
        {
            // A zero pointer yields null rather than a wrapper around an empty native pointer.
            return nativePtr == System.IntPtr.Zero ? null : new ITfPersistentPropertyLoaderACP(nativePtr);
        }
    }
}
