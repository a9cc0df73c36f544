namespace TsfSharp
{
    using System.Runtime.InteropServices;
    using System;
    using SharpGen.Runtime;
    using SharpGen.Runtime.Win32;
    [Guid("e2449660-9542-11d2-bf46-00105a2799b5")]
    public partial class ITfProperty : ITfReadOnlyProperty
    {
        public ITfProperty(IntPtr nativePtr) : base(nativePtr)
        {
        }

        /// <summary>
        /// Constructs a <see cref="ITfProperty"/> from a <see cref="IntPtr"/>
        /// </summary>
        /// <param name="nativePtr">The native pointer to wrap.</param>
        /// <returns>The newly created RCW or null if nativePtr is <see cref="IntPtr.Zero"/>.</returns>
        public static explicit operator ITfProperty(IntPtr nativePtr)
        {
            // A zero pointer yields null; the wrapper inherits the read-only property members.
            return nativePtr == System.IntPtr.Zero ? null : new ITfProperty(nativePtr);
        }
    }
}
