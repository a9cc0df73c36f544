namespace TsfSharp
{
    using System.Runtime.InteropServices;
    using System;
    using SharpGen.Runtime;
    using SharpGen.Runtime.Win32;
    [Guid("17d49a3d-f8b8-4b2f-b254-52319dd64c53")]
    public partial class ITfReadOnlyProperty : ComObject
    {
        public ITfReadOnlyProperty(IntPtr nativePtr) : base(nativePtr)
        {
        }

        /// <summary>
        /// Constructs a <see cref="ITfReadOnlyProperty"/> from a <see cref="IntPtr"/>
        /// </summary>
        /// <param name="nativePtr">The native pointer to wrap.</param>
        /// <returns>The newly created RCW or null if nativePtr is <see cref="IntPtr.Zero"/>.</returns>
        public static explicit operator ITfReadOnlyProperty(IntPtr nativePtr)
        {
            // A zero pointer yields null rather than a wrapper.
            return nativePtr == System.IntPtr.Zero ? null : new ITfReadOnlyProperty(nativePtr);
        }

        /// <summary>
        /// Gets the type identifier of the property.
        /// </summary>
        public Guid Type => GetType();

        /// <summary>
        /// Gets the context object that is associated with this property.
        /// </summary>
        public ITfContext Context => GetContext();
    }
}
