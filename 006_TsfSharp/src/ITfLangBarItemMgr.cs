namespace TsfSharp
{
    using System.Runtime.InteropServices;
    using System;
    using SharpGen.Runtime;
    using SharpGen.Runtime.Win32;
    [Guid("ba468c55-9956-4fb1-a59d-52a7dd7cc6aa")]
    public partial class ITfLangBarItemMgr : ComObject
    {
        public ITfLangBarItemMgr(IntPtr nativePtr) : base(nativePtr)
        {
        }

        /// <summary>
        /// Constructs a <see cref="ITfLangBarItemMgr"/> from a <see cref="IntPtr"/>
        /// </summary>
        /// <param name="nativePtr">The native pointer to wrap.</param>
        /// <returns>The newly created RCW or null if nativePtr is <see cref="IntPtr.Zero"/>.</returns>
        public static explicit operator ITfLangBarItemMgr(IntPtr nativePtr)
        {
            // A zero pointer yields null rather than a wrapper.
            return nativePtr == System.IntPtr.Zero ? null : new ITfLangBarItemMgr(nativePtr);
        }

        /// <summary>
        /// Queried from native code on every read, so the count can change between reads.
        /// </summary>
        public uint ItemNum => GetItemNum();
    }
}
