/*
 * Native code calls these static handlers through the function pointers held in each shadow's
 * Vtbl, passing the native this pointer first. CppObjectShadow.ToCallback maps that pointer back
 * to the managed object implementing the interface. Raw interface pointers are wrapped with the
 * explicit IntPtr operators of ITfContext and IDataObject. Out pointers become ref locals through
 * Unsafe.AsRef, so the implementation writes straight into the caller's memory.
 */
namespace TsfSharp
{
    using System;
    using System.Runtime.CompilerServices;
    using SharpGen.Runtime;

    // The handlers that the shadows' vtables name and that live apart from them. Each follows the
    // shadows' contract: no managed exception crosses into native code; it is offered to the callback
    // if it implements IExceptionCallback and turned into an HRESULT.

    unsafe partial class ITfStatusSinkShadow
    {
        protected internal partial class ITfStatusSinkVtbl
        {
            /// <summary>
            /// The parameters follow the native order after the this pointer, and the signature
            /// must match the function pointer type stored for this slot.
            /// </summary>
            static int OnStatusChange_(IntPtr thisObject, void* _pic, int _flags)
            {
                try
                {
                    // The cast goes through ITfContext's explicit operator, so a zero _pic reaches
                    // the sink as null.
                    CppObjectShadow.ToCallback<ITfStatusSink>(thisObject).OnStatusChange((ITfContext)(IntPtr)_pic, _flags);
                    // Result.Ok's code is 0 (S_OK), the value native callers treat as success.
                    return Result.Ok.Code;
                }
                catch (Exception __exception__)
                {
                    (CppObjectShadow.ToCallback<ITfStatusSink>(thisObject) as IExceptionCallback)?.RaiseException(__exception__);
                    // The target is looked up again here because no local outside the try holds
                    // it; the code returned is the HRESULT mapped from the exception.
                    return Result.GetResultFromException(__exception__).Code;
                }
            }
        }
    }

    unsafe partial class ITfTextEditSinkShadowImproved
    {
        protected internal partial class ITfTextEditSinkVtbl
        {
            static int OnEndEdit_(IntPtr thisObject, void* _pic, int _ecReadOnly, void* _editRecordRef)
            {
                try
                {
                    // The edit record pointer is handed on raw, while the context is wrapped and
                    // is null for zero.
                    CppObjectShadow.ToCallback<ITfTextEditSink>(thisObject).OnEndEdit((ITfContext)(IntPtr)_pic, _ecReadOnly, (IntPtr)_editRecordRef);
                    return Result.Ok.Code;
                }
                catch (Exception __exception__)
                {
                    (CppObjectShadow.ToCallback<ITfTextEditSink>(thisObject) as IExceptionCallback)?.RaiseException(__exception__);
                    return Result.GetResultFromException(__exception__).Code;
                }
            }
        }
    }

    internal partial class ITextStoreACPShadow
    {
        protected internal unsafe partial class ITextStoreACPVtbl
        {
            private static int AdviseSink_(IntPtr thisObject, void* _riid, void* _punk, int _mask)
            {
                try
                {
                    var __target__ = CppObjectShadow.ToCallback<ITextStoreACP>(thisObject);
                    // Unsafe.AsRef reads the caller's GUID in place, and passing it by value
                    // copies it into the call.
                    __target__.AdviseSink(Unsafe.AsRef<Guid>(_riid), (ComObject)(IntPtr)_punk, _mask);
                    return Result.Ok.Code;
                }
                catch (Exception __exception__)
                {
                    (CppObjectShadow.ToCallback<ITextStoreACP>(thisObject) as IExceptionCallback)?.RaiseException(__exception__);
                    return Result.GetResultFromException(__exception__).Code;
                }
            }

            private static int UnadviseSink_(IntPtr thisObject, void* _punk)
            {
                try
                {
                    var __target__ = CppObjectShadow.ToCallback<ITextStoreACP>(thisObject);
                    // The same raw-pointer wrapping as in AdviseSink_ is applied, so the
                    // implementation can match the sink against the one it was given.
                    __target__.UnadviseSink((ComObject)(IntPtr)_punk);
                    return Result.Ok.Code;
                }
                catch (Exception __exception__)
                {
                    (CppObjectShadow.ToCallback<ITextStoreACP>(thisObject) as IExceptionCallback)?.RaiseException(__exception__);
                    return Result.GetResultFromException(__exception__).Code;
                }
            }

            private static int InsertEmbedded_(IntPtr thisObject, int _flags, int _acpStart, int _acpEnd, void* _dataObjectRef, void* _changeRef)
            {
                try
                {
                    // This ref aliases the native TsTextchange, so the assignment below writes
                    // straight into the caller's memory.
                    ref var _changeRefLocal = ref Unsafe.AsRef<TsTextchange>(_changeRef);
                    var __target__ = CppObjectShadow.ToCallback<ITextStoreACP>(thisObject);
                    // The assignment runs only after InsertEmbedded returns, so the caller's
                    // TsTextchange is left untouched when the implementation throws.
                    _changeRefLocal = __target__.InsertEmbedded(_flags, _acpStart, _acpEnd, (IDataObject)(IntPtr)_dataObjectRef);
                    return Result.Ok.Code;
                }
                catch (Exception __exception__)
                {
                    (CppObjectShadow.ToCallback<ITextStoreACP>(thisObject) as IExceptionCallback)?.RaiseException(__exception__);
                    return Result.GetResultFromException(__exception__).Code;
                }
            }

            private static int InsertEmbeddedAtSelection_(IntPtr thisObject, int _flags, void* _dataObjectRef, void* _pacpStart, void* _pacpEnd, void* _changeRef)
            {
                try
                {
                    ref var _pacpStartLocal = ref Unsafe.AsRef<int>(_pacpStart);
                    ref var _pacpEndLocal = ref Unsafe.AsRef<int>(_pacpEnd);
                    ref var _changeRefLocal = ref Unsafe.AsRef<TsTextchange>(_changeRef);
                    var __target__ = CppObjectShadow.ToCallback<ITextStoreACP>(thisObject);
                    // The out arguments bind to refs into native memory, so the implementation's
                    // writes land directly in the caller's variables.
                    __target__.InsertEmbeddedAtSelection(_flags, (IDataObject)(IntPtr)_dataObjectRef, out _pacpStartLocal, out _pacpEndLocal, out _changeRefLocal);
                    return Result.Ok.Code;
                }
                catch (Exception __exception__)
                {
                    (CppObjectShadow.ToCallback<ITextStoreACP>(thisObject) as IExceptionCallback)?.RaiseException(__exception__);
                    // Values the implementation already wrote through the out refs stay in native
                    // memory when an exception ends up here.
                    return Result.GetResultFromException(__exception__).Code;
                }
            }
        }
    }
}
