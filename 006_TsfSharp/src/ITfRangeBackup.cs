namespace TsfSharp
{
    using System.Runtime.InteropServices;
    using System;
    using SharpGen.Runtime;
    using SharpGen.Runtime.Win32;
    [Guid("463a506d-6992-49d2-9b88-93d55e70bb16")]
    public partial class ITfRangeBackup : ComObject
    {
        public ITfRangeBackup(IntPtr nativePtr) : base(nativePtr)
        {
        }

        /// <summary>
        /// Constructs a <see cref="ITfRangeBackup"/> from a <see cref="IntPtr"/>
        /// </summary>
        /// <param name="nativePtr">The native pointer to wrap.</param>
        /// <returns>The newly created RCW or null if nativePtr is <see cref="IntPtr.Zero"/>.</returns>
        public static explicit operator ITfRangeBackup(IntPtr nativePtr)
        {
            // A zero pointer yields null rather than a wrapper around an empty pointer.
            return nativePtr == System.IntPtr.Zero ? null : new ITfRangeBackup(nativePtr);
        }
    }
}
