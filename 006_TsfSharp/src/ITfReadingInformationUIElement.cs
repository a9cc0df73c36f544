namespace TsfSharp
{
    using System.Runtime.InteropServices;
    using System;
    using SharpGen.Runtime;
    using SharpGen.Runtime.Win32;
    [Guid("ea1ea139-19df-11d7-a6d2-00065b84435c")]
    public partial class ITfReadingInformationUIElement : ITfUIElement
    {
        public ITfReadingInformationUIElement(IntPtr nativePtr) : base(nativePtr)
        {
        }

        /// <summary>
        /// Constructs a <see cref="ITfReadingInformationUIElement"/> from a <see cref="IntPtr"/>
        /// </summary>
        /// <param name="nativePtr">The native pointer to wrap.</param>
        /// <returns>The newly created RCW or null if nativePtr is <see cref="IntPtr.Zero"/>.</returns>
        public static explicit operator ITfReadingInformationUIElement(IntPtr nativePtr)
        {
            // A zero pointer yields null; base UI element members are inherited.
            return nativePtr == System.IntPtr.Zero ? null : new ITfReadingInformationUIElement(nativePtr);
        }

        /// <summary>
        /// Gets the document context for the UI element.
        /// </summary>
        public ITfContext Context => GetContext();
    }
}
