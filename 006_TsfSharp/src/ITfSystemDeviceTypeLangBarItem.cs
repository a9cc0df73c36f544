namespace TsfSharp
{
    using System.Runtime.InteropServices;
    using System;
    using SharpGen.Runtime;
    using SharpGen.Runtime.Win32;
    /// <summary>No documentation.</summary>
    [Guid("45672eb9-9059-46a2-838d-4530355f6a77")]
    public partial class ITfSystemDeviceTypeLangBarItem : ComObject
    {
        public ITfSystemDeviceTypeLangBarItem(IntPtr nativePtr) : base(nativePtr)
        {
        }

        /// <summary>
        /// Constructs a <see cref="ITfSystemDeviceTypeLangBarItem"/> from a <see cref="IntPtr"/>
        /// </summary>
        /// <param name="nativePtr">The native pointer to wrap.</param>
        /// <returns>The newly created RCW or null if nativePtr is <see cref="IntPtr.Zero"/>.</returns>
        public static explicit operator ITfSystemDeviceTypeLangBarItem(IntPtr nativePtr)
        {
            // A zero pointer yields null rather than a wrapper.
            return nativePtr == System.IntPtr.Zero ? null : new ITfSystemDeviceTypeLangBarItem(nativePtr);
        }

        /// <summary>
        /// Both the getter and the setter call into native code; neither caches the mode.
        /// </summary>
        public int IconMode
        {
            get => GetIconMode();
            set => SetIconMode(value);
        }
    }
}
