namespace TsfSharp
{
    using System.Runtime.InteropServices;
    using System;
    using SharpGen.Runtime;
    using SharpGen.Runtime.Win32;
    [Guid("73540d69-edeb-4ee9-96c9-23aa30b25916")]
    public partial class ITfLangBarItem : ComObject
    {
        public ITfLangBarItem(IntPtr nativePtr) : base(nativePtr)
        {
        }

        /// <summary>
        /// Constructs a <see cref="ITfLangBarItem"/> from a <see cref="IntPtr"/>
        /// </summary>
        /// <param name="nativePtr">The native pointer to wrap.</param>
        /// <returns>The newly created RCW or null if nativePtr is <see cref="IntPtr.Zero"/>.</returns>
        public static explicit operator ITfLangBarItem(IntPtr nativePtr)
        {
            // A zero pointer yields null, so callers must check the result before use.
            return nativePtr == System.IntPtr.Zero ? null : new ITfLangBarItem(nativePtr);
        }

        /// <summary>
        /// Each read calls into native code again; cache the value if it is read repeatedly.
        /// </summary>
        public TfLangbariteminfo Info => GetInfo();

        public int Status => GetStatus();

        /// <summary>
        /// Returns the raw native string pointer; the caller decides how to read and free it.
        /// </summary>
        public IntPtr TooltipString => GetTooltipString();
    }
}
