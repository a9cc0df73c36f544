/*
 * Builds the native function table for ITfStatusSink. Slot 3 holds the OnStatusChange callback,
 * wrapped in a stdcall delegate that takes a context pointer and an Int32 flags value. One static
 * table is shared through Vtbl.
 */
namespace TsfSharp
{
    using System.Runtime.InteropServices;
    using System;
    using System.Diagnostics;
    using SharpGen.Runtime;
    using SharpGen.Runtime.Win32;
    // Unmanaged Shadow class for interface ITfStatusSink
    // Declared in ITfStatusSink.cs
    unsafe partial class ITfStatusSinkShadow
    {
        protected internal partial class ITfStatusSinkVtbl : CallbackVtbl
        {
            /// <summary>
            /// The +1 reserves the single slot this interface adds, and the 0 passed below keeps
            /// the total at 1.
            /// </summary>
            public ITfStatusSinkVtbl(int numberOfCallbackMethods) : base(numberOfCallbackMethods + 1)
            {
                AddMethod(new OnStatusChangeDelegate_(OnStatusChange_), 3);
            }

            [global::System.Runtime.InteropServices.UnmanagedFunctionPointerAttribute(global::System.Runtime.InteropServices.CallingConvention.StdCall)]
            private unsafe delegate global::System.Int32 OnStatusChangeDelegate_(global::System.IntPtr thisObject, void* _pic, global::System.Int32 _flags);
        }

        public static global::System.IntPtr[] Vtbl => VtblInstance.Slots;

        static readonly ITfStatusSinkVtbl VtblInstance = new ITfStatusSinkVtbl(0);
    }
}
