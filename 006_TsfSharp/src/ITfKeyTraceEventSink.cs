/*
 * Exposes a managed ITfKeyTraceEventSink to native callers through a shared table of unmanaged
 * function pointers. The nested table class wraps two static trampolines in stdcall delegates and
 * registers them at slots 3 and 4. Each trampoline finds the managed object from the native this
 * pointer, forwards the two message parameters and turns the outcome into an HRESULT. One static
 * table instance is built, and Vtbl hands out its Slots array.
 */
namespace TsfSharp
{
    using System.Runtime.InteropServices;
    using System;
    using System.Diagnostics;
    using SharpGen.Runtime;
    using SharpGen.Runtime.Win32;
    // Unmanaged Shadow class for interface ITfKeyTraceEventSink
    // Declared in ITfKeyTraceEventSink.cs
    unsafe class ITfKeyTraceEventSinkShadow
    {
        protected internal class ITfKeyTraceEventSinkVtbl : CallbackVtbl
        {
            /// <summary>
            /// The base count is this interface's two methods plus any a derived table adds.
            /// VtblInstance passes 0, so the count is 2, filling slots 3 and 4 after the three
            /// IUnknown slots that begin every COM vtable.
            /// </summary>
            public ITfKeyTraceEventSinkVtbl(int numberOfCallbackMethods) : base(numberOfCallbackMethods + 2)
            {
                AddMethod(new OnKeyTraceDownDelegate_(OnKeyTraceDown_), 3);
                AddMethod(new OnKeyTraceUpDelegate_(OnKeyTraceUp_), 4);
            }

            /// <summary>
            /// Neither raw pointer is dereferenced. wParam is reinterpreted as an unsigned
            /// pointer-sized integer and lParam as a signed one.
            /// </summary>
            static unsafe global::System.Int32 OnKeyTraceDown_(global::System.IntPtr thisObject, void* _wParam, void* _lParam)
            {
                try
                {
                    var __result__ = new global::System.UIntPtr(_wParam);
                    var __result1__ = new global::System.IntPtr(_lParam);
                    CppObjectShadow.ToCallback<ITfKeyTraceEventSink>(thisObject).OnKeyTraceDown(__result__, __result1__);
                    return global::SharpGen.Runtime.Result.Ok.Code;
                }
                catch (Exception __exception__)
                {
                    (CppObjectShadow.ToCallback<ITfKeyTraceEventSink>(thisObject) as IExceptionCallback)?.RaiseException(__exception__);
                    // Exceptions must not unwind into native code. The exception is first offered
                    // to the target if it implements IExceptionCallback, then mapped to an error
                    // HRESULT for the caller.
                    return global::SharpGen.Runtime.Result.GetResultFromException(__exception__).Code;
                }
            }

            static unsafe global::System.Int32 OnKeyTraceUp_(global::System.IntPtr thisObject, void* _wParam, void* _lParam)
            {
                try
                {
                    var __result__ = new global::System.UIntPtr(_wParam);
                    var __result1__ = new global::System.IntPtr(_lParam);
                    // This is the same forwarding as the key-down path, so the two trampolines
                    // differ only in which handler they call.
                    CppObjectShadow.ToCallback<ITfKeyTraceEventSink>(thisObject).OnKeyTraceUp(__result__, __result1__);
                    return global::SharpGen.Runtime.Result.Ok.Code;
                }
                catch (Exception __exception__)
                {
                    (CppObjectShadow.ToCallback<ITfKeyTraceEventSink>(thisObject) as IExceptionCallback)?.RaiseException(__exception__);
                    return global::SharpGen.Runtime.Result.GetResultFromException(__exception__).Code;
                }
            }

            /// <summary>
            /// StdCall matches the calling convention that native COM callers use for these slots.
            /// </summary>
            [global::System.Runtime.InteropServices.UnmanagedFunctionPointerAttribute(global::System.Runtime.InteropServices.CallingConvention.StdCall)]
            private unsafe delegate global::System.Int32 OnKeyTraceDownDelegate_(global::System.IntPtr thisObject, void* _wParam, void* _lParam);

            [global::System.Runtime.InteropServices.UnmanagedFunctionPointerAttribute(global::System.Runtime.InteropServices.CallingConvention.StdCall)]
            private unsafe delegate global::System.Int32 OnKeyTraceUpDelegate_(global::System.IntPtr thisObject, void* _wParam, void* _lParam);
        }

        public static global::System.IntPtr[] Vtbl => VtblInstance.Slots;

        /// <summary>
        /// The table is built once per type and shared by every shadow that uses Vtbl.
        /// </summary>
        static readonly ITfKeyTraceEventSinkVtbl VtblInstance = new ITfKeyTraceEventSinkVtbl(0);
    }
}
