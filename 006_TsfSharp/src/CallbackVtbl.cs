namespace TsfSharp
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// The slots a callback interface adds after IUnknown, as SharpGen.Runtime 2.x reads them from the
    /// static <c>Vtbl</c> of the type its <see cref="SharpGen.Runtime.VtblAttribute"/> names; the runtime
    /// puts the IUnknown slots in front. The handler delegates are kept here, so they stay alive as long
    /// as the vtable.
    /// </summary>
    internal abstract class CallbackVtbl
    {
        private readonly Delegate[] _methods;

        protected CallbackVtbl(int numberOfCallbackMethods)
        {
            this._methods = new Delegate[numberOfCallbackMethods];
            this.Slots = new IntPtr[numberOfCallbackMethods];
        }

        public IntPtr[] Slots { get; }

        /// <summary>
        /// Puts a handler at its native slot index, counted from the start of the vtable (IUnknown's
        /// three slots come first).
        /// </summary>
        protected void AddMethod(Delegate method, int index)
        {
            this._methods[index - 3] = method;
            this.Slots[index - 3] = Marshal.GetFunctionPointerForDelegate(method);
        }
    }
}
