namespace TsfSharp
{
    using System.Runtime.InteropServices;
    using System;
    using SharpGen.Runtime;
    [Guid("0000010e-0000-0000-C000-000000000046")]
    public partial class IDataObject : ComObject
    {
        public IDataObject(IntPtr nativePtr) : base(nativePtr)
        {
        }

        /// <summary>
        /// Constructs a <see cref="IDataObject"/> from a <see cref="IntPtr"/>
        /// </summary>
        /// <param name="nativePtr">The native pointer to wrap.</param>
        /// <returns>The newly created RCW or null if nativePtr is <see cref="IntPtr.Zero"/>.</returns>
        public static explicit operator IDataObject(IntPtr nativePtr)
        {
            return nativePtr == System.IntPtr.Zero ? null : new IDataObject(nativePtr);
        }
    }
}
