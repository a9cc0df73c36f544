namespace TsfSharp
{
    using System.Runtime.InteropServices;
    using System;
    using SharpGen.Runtime;
    using SharpGen.Runtime.Win32;
    [Guid("057a6296-029b-4154-b79a-0d461d4ea94c")]
    public partial class ITfRangeACP : ITfRange
    {
        public ITfRangeACP(IntPtr nativePtr) : base(nativePtr)
        {
        }

        /// <summary>
        /// Constructs a <see cref="ITfRangeACP"/> from a <see cref="IntPtr"/>
        /// </summary>
        /// <param name="nativePtr">The native pointer to wrap.</param>
        /// <returns>The newly created RCW or null if nativePtr is <see cref="IntPtr.Zero"/>.</returns>
        public static explicit operator ITfRangeACP(IntPtr nativePtr)
        {
            // A zero pointer yields null; the wrapper also exposes all base range members.
            return nativePtr == System.IntPtr.Zero ? null : new ITfRangeACP(nativePtr);
        }
    }
}
