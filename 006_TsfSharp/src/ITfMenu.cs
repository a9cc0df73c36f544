namespace TsfSharp
{
    using System.Runtime.InteropServices;
    using System;
    using SharpGen.Runtime;
    using SharpGen.Runtime.Win32;
    /// <summary>No documentation.</summary>
    [Guid("6F8A98E4-AAA0-4F15-8C5B-07E0DF0A3DD8")]
    public partial class ITfMenu : ComObject
    {
        public ITfMenu(IntPtr nativePtr) : base(nativePtr)
        {
        }

        /// <summary>
        /// Constructs a <see cref="ITfMenu"/> from a <see cref="IntPtr"/>
        /// </summary>
        /// <param name="nativePtr">The native pointer to wrap.</param>
        /// <returns>The newly created RCW or null if nativePtr is <see cref="IntPtr.Zero"/>.</returns>
        public static explicit operator ITfMenu(IntPtr nativePtr)
        {
            // A zero pointer yields null rather than a wrapper.
            return nativePtr == System.IntPtr.Zero ? null : new ITfMenu(nativePtr);
        }
    }
}
