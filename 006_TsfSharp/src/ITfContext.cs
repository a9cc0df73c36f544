namespace TsfSharp
{
    using System.Runtime.InteropServices;
    using System;
    using SharpGen.Runtime;
    [Guid("aa80e7fd-2021-11d2-93e0-0060b067b86e")]
    public partial class ITfContext : ComObject
    {
        public ITfContext(IntPtr nativePtr) : base(nativePtr)
        {
        }

        /// <summary>
        /// Constructs a <see cref="ITfContext"/> from a <see cref="IntPtr"/>
        /// </summary>
        /// <param name="nativePtr">The native pointer to wrap.</param>
        /// <returns>The newly created RCW or null if nativePtr is <see cref="IntPtr.Zero"/>.</returns>
        public static explicit operator ITfContext(IntPtr nativePtr)
        {
            return nativePtr == System.IntPtr.Zero ? null : new ITfContext(nativePtr);
        }
    }
}
