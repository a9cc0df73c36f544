namespace TsfSharp
{
    using System.Runtime.InteropServices;
    using System;
    using SharpGen.Runtime;
    using SharpGen.Runtime.Win32;
    /// <summary>No documentation.</summary>
    [Guid("1e13e9ec-6b33-4d4a-b5eb-8a92f029f356")]
    public partial class ITfSystemLangBarItem : ComObject
    {
        public ITfSystemLangBarItem(IntPtr nativePtr) : base(nativePtr)
        {
        }

        /// <summary>
        /// Constructs a <see cref="ITfSystemLangBarItem"/> from a <see cref="IntPtr"/>
        /// </summary>
        /// <param name="nativePtr">The native pointer to wrap.</param>
        /// <returns>The newly created RCW or null if nativePtr is <see cref="IntPtr.Zero"/>.</returns>
        public static explicit operator ITfSystemLangBarItem(IntPtr nativePtr)
        {
            // A zero pointer yields null rather than a wrapper around an empty pointer.
            return nativePtr == System.IntPtr.Zero ? null : new ITfSystemLangBarItem(nativePtr);
        }
    }
}
