namespace TsfSharp
{
    using System.Runtime.InteropServices;
    using System;
    using SharpGen.Runtime;
    using SharpGen.Runtime.Win32;
    [Guid("28c7f1d0-de25-11d2-afdd-00105a2799b5")]
    public partial class ITfLangBarItemButton : ITfLangBarItem
    {
        public ITfLangBarItemButton(IntPtr nativePtr) : base(nativePtr)
        {
        }

        /// <summary>
        /// Constructs a <see cref="ITfLangBarItemButton"/> from a <see cref="IntPtr"/>
        /// </summary>
        /// <param name="nativePtr">The native pointer to wrap.</param>
        /// <returns>The newly created RCW or null if nativePtr is <see cref="IntPtr.Zero"/>.</returns>
        public static explicit operator ITfLangBarItemButton(IntPtr nativePtr)
        {
            // A zero pointer yields null rather than a wrapper.
            return nativePtr == System.IntPtr.Zero ? null : new ITfLangBarItemButton(nativePtr);
        }

        /// <summary>
        /// Raw native handle, returned as is with no managed ownership.
        /// </summary>
        public IntPtr Icon => GetIcon();

        public IntPtr Text => GetText();
    }
}
