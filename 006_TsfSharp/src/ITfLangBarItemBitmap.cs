namespace TsfSharp
{
    using System.Runtime.InteropServices;
    using System;
    using SharpGen.Runtime;
    using SharpGen.Runtime.Win32;
    [Guid("73830352-d722-4179-ada5-f045c98df355")]
    public partial class ITfLangBarItemBitmap : ITfLangBarItem
    {
        public ITfLangBarItemBitmap(IntPtr nativePtr) : base(nativePtr)
        {
        }

        /// <summary>
        /// Constructs a <see cref="ITfLangBarItemBitmap"/> from a <see cref="IntPtr"/>
        /// </summary>
        /// <param name="nativePtr">The native pointer to wrap.</param>
        /// <returns>The newly created RCW or null if nativePtr is <see cref="IntPtr.Zero"/>.</returns>
        public static explicit operator ITfLangBarItemBitmap(IntPtr nativePtr)
        {
            // A zero pointer yields null rather than a wrapper around an empty pointer.
            return nativePtr == System.IntPtr.Zero ? null : new ITfLangBarItemBitmap(nativePtr);
        }
    }
}
