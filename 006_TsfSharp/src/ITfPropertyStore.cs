namespace TsfSharp
{
    using System.Runtime.InteropServices;
    using System;
    using SharpGen.Runtime;
    using SharpGen.Runtime.Win32;
    [Guid("6834b120-88cb-11d2-bf45-00105a2799b5")]
    public partial class ITfPropertyStore : ComObject
    {
        public ITfPropertyStore(IntPtr nativePtr) : base(nativePtr)
        {
        }

        /// <summary>
        /// Constructs a <see cref="ITfPropertyStore"/> from a <see cref="IntPtr"/>
        /// </summary>
        /// <param name="nativePtr">The native pointer to wrap.</param>
        /// <returns>The newly created RCW or null if nativePtr is <see cref="IntPtr.Zero"/>.</returns>
        public static explicit operator ITfPropertyStore(IntPtr nativePtr)
        {
            // A zero pointer yields null rather than a wrapper.
            return nativePtr == System.IntPtr.Zero ? null : new ITfPropertyStore(nativePtr);
        }

        /// <summary>
        /// Hides object.GetType with the native call, so this GetType returns a Guid.
        /// </summary>
        public Guid Type => GetType();

        public int DataType => GetDataType();

        /// <summary>
        /// A fresh native call on every read; the Variant is not cached.
        /// </summary>
        public Variant Data => GetData();

        public Guid PropertyRangeCreator => GetPropertyRangeCreator();
    }
}
