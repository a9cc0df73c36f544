namespace TsfSharp
{
    using System.Runtime.InteropServices;
    using System;
    using SharpGen.Runtime;
    using SharpGen.Runtime.Win32;
    [Guid("aa80e7ff-2021-11d2-93e0-0060b067b86e")]
    public partial class ITfRange : ComObject
    {
        public ITfRange(IntPtr nativePtr) : base(nativePtr)
        {
        }

        /// <summary>
        /// Constructs a <see cref="ITfRange"/> from a <see cref="IntPtr"/>
        /// </summary>
        /// <param name="nativePtr">The native pointer to wrap.</param>
        /// <returns>The newly created RCW or null if nativePtr is <see cref="IntPtr.Zero"/>.</returns>
        public static explicit operator ITfRange(IntPtr nativePtr)
        {
            // A zero pointer yields null, so callers must check before use.
            return nativePtr == System.IntPtr.Zero ? null : new ITfRange(nativePtr);
        }

        /// <summary>
        /// Gets the context that contains this range.
        /// </summary>
        public ITfContext Context => GetContext();
    }
}
