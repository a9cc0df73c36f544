namespace TsfSharp
{
    using System.Runtime.InteropServices;
    using System;
    using SharpGen.Runtime;
    using SharpGen.Runtime.Win32;
    /// <summary>No documentation.</summary>
    [Guid("6e4e2102-f9cd-433d-b496-303ce03a6507")]
    public partial class ITfTextInputProcessorEx : ITfTextInputProcessor
    {
        public ITfTextInputProcessorEx(IntPtr nativePtr) : base(nativePtr)
        {
        }

        /// <summary>
        /// Constructs a <see cref="ITfTextInputProcessorEx"/> from a <see cref="IntPtr"/>
        /// </summary>
        /// <param name="nativePtr">The native pointer to wrap.</param>
        /// <returns>The newly created RCW or null if nativePtr is <see cref="IntPtr.Zero"/>.</returns>
        public static explicit operator ITfTextInputProcessorEx(IntPtr nativePtr)
        {
            // A zero pointer yields null; the base processor members are inherited.
            return nativePtr == System.IntPtr.Zero ? null : new ITfTextInputProcessorEx(nativePtr);
        }
    }
}
