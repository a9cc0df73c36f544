namespace TsfSharp
{
    using System.Runtime.InteropServices;
    using System;
    using SharpGen.Runtime;
    using SharpGen.Runtime.Win32;
    [Guid("a26a0525-3fae-4fa0-89ee-88a964f9f1b5")]
    public partial class ITfLangBarItemBitmapButton : ITfLangBarItem
    {
        public ITfLangBarItemBitmapButton(IntPtr nativePtr) : base(nativePtr)
        {
        }

        /// <summary>
        /// Constructs a <see cref="ITfLangBarItemBitmapButton"/> from a <see cref="IntPtr"/>
        /// </summary>
        /// <param name="nativePtr">The native pointer to wrap.</param>
        /// <returns>The newly created RCW or null if nativePtr is <see cref="IntPtr.Zero"/>.</returns>
        public static explicit operator ITfLangBarItemBitmapButton(IntPtr nativePtr)
        {
            // A zero pointer yields null rather than a wrapper.
            return nativePtr == System.IntPtr.Zero ? null : new ITfLangBarItemBitmapButton(nativePtr);
        }

        /// <summary>
        /// Raw native string pointer; reading and freeing it is left to the caller.
        /// </summary>
        public IntPtr Text => GetText();
    }
}
