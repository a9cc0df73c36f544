namespace TsfSharp
{
    using System.Runtime.InteropServices;
    using System;
    using SharpGen.Runtime;
    using SharpGen.Runtime.Win32;
    [Guid("87955690-e627-11d2-8ddb-00105a2799b5")]
    public partial class ITfLangBarMgr : ComObject
    {
        public ITfLangBarMgr(IntPtr nativePtr) : base(nativePtr)
        {
        }

        /// <summary>
        /// Constructs a <see cref="ITfLangBarMgr"/> from a <see cref="IntPtr"/>
        /// </summary>
        /// <param name="nativePtr">The native pointer to wrap.</param>
        /// <returns>The newly created RCW or null if nativePtr is <see cref="IntPtr.Zero"/>.</returns>
        public static explicit operator ITfLangBarMgr(IntPtr nativePtr)
        {
            // A zero pointer yields null rather than a wrapper.
            return nativePtr == System.IntPtr.Zero ? null : new ITfLangBarMgr(nativePtr);
        }

        /// <summary>
        /// Queried from native code on each read; nothing is cached.
        /// </summary>
        public int ShowFloatingStatus => GetShowFloatingStatus();
    }
}
