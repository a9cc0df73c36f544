namespace TsfSharp
{
    using System.Runtime.InteropServices;
    using System;
    using SharpGen.Runtime;
    [Guid("ea1ea137-19df-11d7-a6d2-00065b84435c")]
    public partial class ITfUIElement : ComObject
    {
        public ITfUIElement(IntPtr nativePtr) : base(nativePtr)
        {
        }

        /// <summary>
        /// Constructs a <see cref="ITfUIElement"/> from a <see cref="IntPtr"/>
        /// </summary>
        /// <param name="nativePtr">The native pointer to wrap.</param>
        /// <returns>The newly created RCW or null if nativePtr is <see cref="IntPtr.Zero"/>.</returns>
        public static explicit operator ITfUIElement(IntPtr nativePtr)
        {
            return nativePtr == System.IntPtr.Zero ? null : new ITfUIElement(nativePtr);
        }
    }
}
