/*
 * Lets native code deliver mouse events to a managed ITfMouseSink through a one-entry callback
 * table. The trampoline at slot 3 passes edge, quadrant and button status through unchanged. It
 * gives the handler an out reference to the caller's eaten flag and returns an HRESULT, converting
 * any exception instead of letting it escape.
 */
namespace TsfSharp
{
    using System.Runtime.InteropServices;
    using System;
    using System.Diagnostics;
    using SharpGen.Runtime;
    using SharpGen.Runtime.Win32;
    // Unmanaged Shadow class for interface ITfMouseSink
    // Declared in ITfMouseSink.cs
    unsafe class ITfMouseSinkShadow
    {
        protected internal class ITfMouseSinkVtbl : CallbackVtbl
        {
            /// <summary>
            /// One slot is added to the base count. With the 0 passed below, that is a single entry
            /// at index 3, after the IUnknown methods.
            /// </summary>
            public ITfMouseSinkVtbl(int numberOfCallbackMethods) : base(numberOfCallbackMethods + 1)
            {
                AddMethod(new OnMouseEventDelegate_(OnMouseEvent_), 3);
            }

            static unsafe global::System.Int32 OnMouseEvent_(global::System.IntPtr thisObject, global::System.UInt32 _edge, global::System.UInt32 _quadrant, global::System.Int32 _btnStatus, void* _pfEaten)
            {
                try
                {
                    var __result__ = _edge;
                    var __result1__ = _quadrant;
                    var __result2__ = _btnStatus;
                    // Aliases the native out-parameter, so the handler's answer reaches the caller.
                    ref var __result3__ = ref global::System.Runtime.CompilerServices.Unsafe.AsRef<global::SharpGen.Runtime.RawBool>(_pfEaten);
                    CppObjectShadow.ToCallback<ITfMouseSink>(thisObject).OnMouseEvent(__result__, __result1__, __result2__, out __result3__);
                    return global::SharpGen.Runtime.Result.Ok.Code;
                }
                catch (Exception __exception__)
                {
                    (CppObjectShadow.ToCallback<ITfMouseSink>(thisObject) as IExceptionCallback)?.RaiseException(__exception__);
                    // The out parameter aliases native memory, so a throw before the handler
                    // assigns it leaves the caller's flag unchanged, and the error code is
                    // returned instead.
                    return global::SharpGen.Runtime.Result.GetResultFromException(__exception__).Code;
                }
            }

            [global::System.Runtime.InteropServices.UnmanagedFunctionPointerAttribute(global::System.Runtime.InteropServices.CallingConvention.StdCall)]
            private unsafe delegate global::System.Int32 OnMouseEventDelegate_(global::System.IntPtr thisObject, global::System.UInt32 _edge, global::System.UInt32 _quadrant, global::System.Int32 _btnStatus, void* _pfEaten);
        }

        /// <summary>
        /// Native callers receive this Slots array as the interface's function table.
        /// </summary>
        public static global::System.IntPtr[] Vtbl => VtblInstance.Slots;

        static readonly ITfMouseSinkVtbl VtblInstance = new ITfMouseSinkVtbl(0);
    }
}
