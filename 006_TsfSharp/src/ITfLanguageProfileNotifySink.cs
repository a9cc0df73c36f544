/*
 * Bridges native language-profile notifications to a managed ITfLanguageProfileNotifySink. Two
 * trampolines are registered at slots 3 and 4 of a shared callback table. The first passes the
 * proposed language id to the handler and writes its boolean verdict back through the caller's
 * pointer. The second only signals that the change has happened. Each trampoline finds the managed
 * target from the native this pointer and reports failures as HRESULTs instead of throwing.
 */
namespace TsfSharp
{
    using System.Runtime.InteropServices;
    using System;
    using System.Diagnostics;
    using SharpGen.Runtime;
    using SharpGen.Runtime.Win32;
    // Unmanaged Shadow class for interface ITfLanguageProfileNotifySink
    // Declared in ITfLanguageProfileNotifySink.cs
    unsafe class ITfLanguageProfileNotifySinkShadow
    {
        protected internal class ITfLanguageProfileNotifySinkVtbl : CallbackVtbl
        {
            /// <summary>
            /// Two slots are added to the base count. VtblInstance passes 0, giving 2 entries,
            /// placed at indices 3 and 4 behind the IUnknown entries.
            /// </summary>
            public ITfLanguageProfileNotifySinkVtbl(int numberOfCallbackMethods) : base(numberOfCallbackMethods + 2)
            {
                AddMethod(new OnLanguageChangeDelegate_(OnLanguageChange_), 3);
                AddMethod(new OnLanguageChangedDelegate_(OnLanguageChanged_), 4);
            }

            static unsafe global::System.Int32 OnLanguageChange_(global::System.IntPtr thisObject, global::System.UInt16 _langid, void* _pfAccept)
            {
                try
                {
                    var __result__ = _langid;
                    // This aliases the native BOOL the caller supplied, so assigning the handler's
                    // result writes straight into the caller's memory. If the handler throws, that
                    // memory is left untouched.
                    ref var __result1__ = ref global::System.Runtime.CompilerServices.Unsafe.AsRef<global::SharpGen.Runtime.RawBool>(_pfAccept);

                    var __this__ = CppObjectShadow.ToCallback<ITfLanguageProfileNotifySink>(thisObject);
                    __result1__ = __this__.OnLanguageChange(__result__);
                    return global::SharpGen.Runtime.Result.Ok.Code;
                }
                catch (Exception __exception__)
                {
                    (CppObjectShadow.ToCallback<ITfLanguageProfileNotifySink>(thisObject) as IExceptionCallback)?.RaiseException(__exception__);
                    // On failure, the exception is raised to an IExceptionCallback implementer
                    // when one exists, then converted to the error HRESULT returned to native
                    // code.
                    return global::SharpGen.Runtime.Result.GetResultFromException(__exception__).Code;
                }
            }

            /// <summary>
            /// The only argument is the native this pointer. The success code is returned once the
            /// managed handler finishes without throwing.
            /// </summary>
            static int OnLanguageChanged_(global::System.IntPtr thisObject)
            {
                try
                {
                    var __this__ = CppObjectShadow.ToCallback<ITfLanguageProfileNotifySink>(thisObject);
                    __this__.OnLanguageChanged();
                    return global::SharpGen.Runtime.Result.Ok.Code;
                }
                catch (Exception __exception__)
                {
                    (CppObjectShadow.ToCallback<ITfLanguageProfileNotifySink>(thisObject) as IExceptionCallback)?.RaiseException(__exception__);
                    return global::SharpGen.Runtime.Result.GetResultFromException(__exception__).Code;
                }
            }

            /// <summary>
            /// This stdcall delegate matches the native slot signature, and the UInt16 language id
            /// is passed by value.
            /// </summary>
            [global::System.Runtime.InteropServices.UnmanagedFunctionPointerAttribute(global::System.Runtime.InteropServices.CallingConvention.StdCall)]
            private unsafe delegate global::System.Int32 OnLanguageChangeDelegate_(global::System.IntPtr thisObject, global::System.UInt16 _langid, void* _pfAccept);

            [global::System.Runtime.InteropServices.UnmanagedFunctionPointerAttribute(global::System.Runtime.InteropServices.CallingConvention.StdCall)]
            private delegate global::System.Int32 OnLanguageChangedDelegate_(global::System.IntPtr thisObject);
        }

        public static global::System.IntPtr[] Vtbl => VtblInstance.Slots;

        /// <summary>
        /// The table is built once per type, and every shadow shares the same Slots array through
        /// Vtbl.
        /// </summary>
        static readonly ITfLanguageProfileNotifySinkVtbl VtblInstance = new ITfLanguageProfileNotifySinkVtbl(0);
    }
}
