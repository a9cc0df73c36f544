/*
 * Builds the native function table for the ITfTextEditSinkShadowImproved shadow. Slot 3 holds the
 * OnEndEdit callback, wrapped in a stdcall delegate that receives a context pointer, an Int32
 * _ecReadOnly value and an edit-record pointer. One static table serves all shadows through Vtbl.
 */
namespace TsfSharp
{
    using System.Runtime.InteropServices;
    using System;
    using System.Diagnostics;
    using SharpGen.Runtime;
    using SharpGen.Runtime.Win32;
    // Unmanaged Shadow class for interface ITfTextEditSink
    // Declared in ITfTextEditSink.cs
    unsafe partial class ITfTextEditSinkShadowImproved
    {
        protected internal partial class ITfTextEditSinkVtbl : CallbackVtbl
        {
            /// <summary>
            /// Passing 0 here gives 0 + 1, one callback entry, at index 3 after the IUnknown
            /// methods.
            /// </summary>
            public ITfTextEditSinkVtbl(int numberOfCallbackMethods) : base(numberOfCallbackMethods + 1)
            {
                AddMethod(new OnEndEditDelegate_(OnEndEdit_), 3);
            }

            [global::System.Runtime.InteropServices.UnmanagedFunctionPointerAttribute(global::System.Runtime.InteropServices.CallingConvention.StdCall)]
            private unsafe delegate global::System.Int32 OnEndEditDelegate_(global::System.IntPtr thisObject, void* _pic, global::System.Int32 _ecReadOnly, void* _editRecordRef);
        }

        public static global::System.IntPtr[] Vtbl => VtblInstance.Slots;

        static readonly ITfTextEditSinkVtbl VtblInstance = new ITfTextEditSinkVtbl(0);
    }
}
