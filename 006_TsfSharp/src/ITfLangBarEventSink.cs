namespace TsfSharp
{
    using System.Runtime.InteropServices;
    using System;
    using SharpGen.Runtime;
    using SharpGen.Runtime.Win32;
    [Guid("18a4e900-e0ae-11d2-afdd-00105a2799b5")]
    public partial class ITfLangBarEventSink : ComObject
    {
        /// <summary>
        /// Wraps an existing native pointer; the reference it carries is owned by this wrapper from
        /// here on.
        /// </summary>
        public ITfLangBarEventSink(IntPtr nativePtr) : base(nativePtr)
        {
        }

        /// <summary>
        /// Constructs a <see cref="ITfLangBarEventSink"/> from a <see cref="IntPtr"/>
        /// </summary>
        /// <param name="nativePtr">The native pointer to wrap.</param>
        /// <returns>The newly created RCW or null if nativePtr is <see cref="IntPtr.Zero"/>.</returns>
        public static explicit operator ITfLangBarEventSink(IntPtr nativePtr)
        {
            // A zero pointer yields null instead of a wrapper around nothing.
            return nativePtr == System.IntPtr.Zero ? null : new ITfLangBarEventSink(nativePtr);
        }
    }
}
