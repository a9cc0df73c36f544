namespace TsfSharp
{
    using System.Runtime.InteropServices;
    using System;
    using SharpGen.Runtime;
    using SharpGen.Runtime.Win32;
    [Guid("01C2D285-D3C7-4B7B-B5B5-D97411D0C283")]
    public partial class ITfLangBarItemBalloon : ITfLangBarItem
    {
        public ITfLangBarItemBalloon(IntPtr nativePtr) : base(nativePtr)
        {
        }

        /// <summary>
        /// Constructs a <see cref="ITfLangBarItemBalloon"/> from a <see cref="IntPtr"/>
        /// </summary>
        /// <param name="nativePtr">The native pointer to wrap.</param>
        /// <returns>The newly created RCW or null if nativePtr is <see cref="IntPtr.Zero"/>.</returns>
        public static explicit operator ITfLangBarItemBalloon(IntPtr nativePtr)
        {
            // A zero pointer yields null rather than a wrapper.
            return nativePtr == System.IntPtr.Zero ? null : new ITfLangBarItemBalloon(nativePtr);
        }

        /// <summary>
        /// Every read makes a fresh native call, so two reads may differ.
        /// </summary>
        public TfLbballooninfo BalloonInfo => GetBalloonInfo();
    }
}
