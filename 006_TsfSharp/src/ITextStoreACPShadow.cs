/*
 * Exposes a managed ITextStoreACP implementation to native COM callers through a table of
 * unmanaged function pointers. ITextStoreACPVtbl is built once into a static instance: its
 * constructor binds each native wrapper to a fixed slot number, and Vtbl hands out that shared
 * slot array. When native code calls through a slot, the wrapper gets the native this pointer and
 * resolves it to the managed ITextStoreACP with CppObjectShadow.ToCallback. It then turns the raw
 * pointer arguments into refs or copied values, calls the managed method, and writes the results
 * back through the caller's pointers. Each wrapper in this file returns Result.Ok.Code on success
 * and converts any exception into an HRESULT, first offering the exception to the target if it
 * implements IExceptionCallback.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using SharpGen.Runtime;

namespace TsfSharp
{
    internal partial class ITextStoreACPShadow
    {
        /// <summary>
        /// Returns the slot array of the single static vtable, so every shadow instance gives
        /// native code the same function pointers; the wrappers find their object from the native
        /// this pointer, not from fields here.
        /// </summary>
        public static IntPtr[] Vtbl => VtblInstance.Slots;
        /// <summary>
        /// Stores nothing: the shadow has no instance fields in this file and relies on the shared
        /// static vtable.
        /// </summary>
        public ITextStoreACPShadow()
        {

        }

        /// <summary>
        /// Built once during type initialization with zero extra callback methods, so the base is
        /// sized for the 26 slots this class fills; being static readonly, the table is never
        /// replaced.
        /// </summary>
        private static readonly ITextStoreACPVtbl VtblInstance = new ITextStoreACPVtbl(0);
        protected internal unsafe partial class ITextStoreACPVtbl 
            : CallbackVtbl
        {
            /// <summary>
            /// numberOfCallbackMethods counts slots beyond this interface's own 26, so a derived
            /// vtable can reserve more; for example, passing 2 sizes the base for 28. The static
            /// instance passes 0.
            /// </summary>
            public ITextStoreACPVtbl(int numberOfCallbackMethods)
                : base(numberOfCallbackMethods + 26)
            {
                // Slot numbers run from 3 to 28 with no gaps, which is 26 entries and matches the
                // 26 added to the base count. The numbers, not the order of these calls, decide
                // where each pointer lands. Native callers reach a method by its slot position, so
                // changing a number redirects every call to that slot.
                AddMethod(new AdviseSinkDelegate_(AdviseSink_), 3);
                AddMethod(new UnadviseSinkDelegate_(UnadviseSink_), 4);
                AddMethod(new RequestLockDelegate_(RequestLock_), 5);
                AddMethod(new GetStatusDelegate_(GetStatus_), 6);
                AddMethod(new QueryInsertDelegate_(QueryInsert_), 7);
                AddMethod(new GetSelectionDelegate_(GetSelection_), 8);
                AddMethod(new SetSelectionDelegate_(SetSelection_), 9);
                AddMethod(new GetTextDelegate_(GetText_), 10);
                AddMethod(new SetTextDelegate_(SetText_), 11);
                AddMethod(new GetFormattedTextDelegate_(GetFormattedText_), 12);
                AddMethod(new GetEmbeddedDelegate_(GetEmbedded_), 13);
                AddMethod(new QueryInsertEmbeddedDelegate_(QueryInsertEmbedded_), 14);
                AddMethod(new InsertEmbeddedDelegate_(InsertEmbedded_), 15);
                AddMethod(new InsertTextAtSelectionDelegate_(InsertTextAtSelection_), 16);
                AddMethod(new InsertEmbeddedAtSelectionDelegate_(InsertEmbeddedAtSelection_), 17);
                AddMethod(new RequestSupportedAttrsDelegate_(RequestSupportedAttrs_), 18);
                AddMethod(new RequestAttrsAtPositionDelegate_(RequestAttrsAtPosition_), 19);
                AddMethod(new RequestAttrsTransitioningAtPositionDelegate_(RequestAttrsTransitioningAtPosition_), 20);
                AddMethod(new FindNextAttrTransitionDelegate_(FindNextAttrTransition_), 21);
                AddMethod(new RetrieveRequestedAttrsDelegate_(RetrieveRequestedAttrs_), 22);
                AddMethod(new GetEndACPDelegate_(GetEndACP_), 23);
                AddMethod(new GetActiveViewDelegate_(GetActiveView_), 24);
                AddMethod(new GetACPFromPointDelegate_(GetACPFromPoint_), 25);
                AddMethod(new GetTextExtDelegate_(GetTextExt_), 26);
                AddMethod(new GetScreenExtDelegate_(GetScreenExt_), 27);
                AddMethod(new GetWndDelegate_(GetWnd_), 28);
            }
            

            /// <summary>
            /// Wrapper for RequestLock. Whatever Result the target returns is stored into
            /// *_phrSession, while the wrapper itself returns Result.Ok.Code. So the return value
            /// only tells whether the call threw, not what the lock request produced.
            /// </summary>
            private static int RequestLock_(System.IntPtr thisObject, int _lockFlags, void* _phrSession)
            {
                // The try covers pointer conversion and target lookup as well as the call, so a
                // failure in any step becomes an HRESULT instead of a managed exception unwinding
                // into the native caller.
                try
                {
                    // The raw int is cast to TsLfFlags without validation; C# allows any int value
                    // in an enum, so unknown bits reach RequestLock unchanged.
                    var _lockFlagsLocal = (TsLfFlags) _lockFlags;
                    // ref var aliases the caller's memory directly: assigning _phrSessionLocal
                    // writes into *_phrSession, with no copy-back step.
                    ref var _phrSessionLocal = ref Unsafe.AsRef<Result>(_phrSession);
                    // thisObject is the native pointer the caller used to reach this vtable;
                    // ToCallback maps it back to the managed ITextStoreACP that handles the call.
                    var __target__ = CppObjectShadow.ToCallback<ITextStoreACP>(thisObject);
                    // The assignment runs only after RequestLock returns, so if the target throws,
                    // *_phrSession is left untouched.
                    _phrSessionLocal = __target__.RequestLock(_lockFlagsLocal);
                    // Result.Ok.Code is S_OK, the zero COM success HRESULT.
                    return Result.Ok.Code;
                }
                catch(Exception __exception__)
                {
                    (CppObjectShadow.ToCallback<ITextStoreACP>(thisObject) as IExceptionCallback)?.RaiseException(__exception__);
                    // Runs after the exception is offered to the target, when the target
                    // implements IExceptionCallback; the exception is then mapped to a failure
                    // HRESULT code, which the native caller receives in place of S_OK.
                    return Result.GetResultFromException(__exception__).Code;
                }
            }

            /// <summary>
            /// Wrapper for GetStatus: the TsStatus value the target returns is copied whole into
            /// the caller's struct at _pdcs.
            /// </summary>
            private static int GetStatus_(System.IntPtr thisObject, void* _pdcs)
            {
                try
                {
                    ref var _pdcsLocal = ref Unsafe.AsRef<TsStatus>(_pdcs);
                    var __target__ = CppObjectShadow.ToCallback<ITextStoreACP>(thisObject);
                    _pdcsLocal = __target__.GetStatus();
                    return Result.Ok.Code;
                }
                catch(Exception __exception__)
                {
                    (CppObjectShadow.ToCallback<ITextStoreACP>(thisObject) as IExceptionCallback)?.RaiseException(__exception__);
                    return Result.GetResultFromException(__exception__).Code;
                }
            }

            /// <summary>
            /// Wrapper for QueryInsert: the test range and character count pass through as plain
            /// values, and the target's two out results land straight in *_pacpResultStart and
            /// *_pacpResultEnd.
            /// </summary>
            private static int QueryInsert_(System.IntPtr thisObject, int _acpTestStart, int _acpTestEnd, uint _cch, void* _pacpResultStart, void* _pacpResultEnd)
            {
                try
                {
                    var _acpTestStartLocal =  _acpTestStart;
                    var _acpTestEndLocal =  _acpTestEnd;
                    var _cchLocal =  _cch;
                    ref var _pacpResultStartLocal = ref Unsafe.AsRef<int>(_pacpResultStart);
                    ref var _pacpResultEndLocal = ref Unsafe.AsRef<int>(_pacpResultEnd);
                    var __target__ = CppObjectShadow.ToCallback<ITextStoreACP>(thisObject);
                    // The out arguments are refs into native memory, so the values the target
                    // assigns before returning, as C# requires for out, are exactly what the
                    // caller reads.
                    __target__.QueryInsert(_acpTestStartLocal, _acpTestEndLocal, _cchLocal, out _pacpResultStartLocal, out _pacpResultEndLocal);
                    return Result.Ok.Code;
                }
                catch(Exception __exception__)
                {
                    (CppObjectShadow.ToCallback<ITextStoreACP>(thisObject) as IExceptionCallback)?.RaiseException(__exception__);
                    return Result.GetResultFromException(__exception__).Code;
                }
            }

            /// <summary>
            /// Wrapper for GetSelection. The target receives a ref to the first TsSelectionAcp in
            /// the caller's array and returns how many entries it filled.
            /// </summary>
            private static int GetSelection_(System.IntPtr thisObject, uint _index, uint _count, void* _selectionRef, void* _pcFetched)
            {
                try
                {
                    var _indexLocal =  _index;
                    // Only the first element is aliased; reaching later entries means offsetting
                    // from this ref.
                    ref var _selectionRefLocal = ref Unsafe.AsRef<TsSelectionAcp>(_selectionRef);
                    ref var _pcFetchedLocal = ref Unsafe.AsRef<uint>(_pcFetched);
                    var __target__ = CppObjectShadow.ToCallback<ITextStoreACP>(thisObject);
                    // The count the target returns becomes *_pcFetched. The filled selections are
                    // already in the caller's array, because the ref aliases it.
                    _pcFetchedLocal = __target__.GetSelection(_indexLocal, ref _selectionRefLocal);
                    return Result.Ok.Code;
                }
                catch(Exception __exception__)
                {
                    (CppObjectShadow.ToCallback<ITextStoreACP>(thisObject) as IExceptionCallback)?.RaiseException(__exception__);
                    return Result.GetResultFromException(__exception__).Code;
                }
            }

            /// <summary>
            /// Wrapper for SetSelection: _count and a ref to the first element of the caller's
            /// TsSelectionAcp array are passed through, and the wrapper itself writes nothing back.
            /// </summary>
            private static int SetSelection_(System.IntPtr thisObject, uint _count, void* _selectionRef)
            {
                try
                {
                    var _countLocal =  _count;
                    ref var _selectionRefLocal = ref Unsafe.AsRef<TsSelectionAcp>(_selectionRef);
                    var __target__ = CppObjectShadow.ToCallback<ITextStoreACP>(thisObject);
                    __target__.SetSelection(_countLocal, ref _selectionRefLocal);
                    return Result.Ok.Code;
                }
                catch(Exception __exception__)
                {
                    (CppObjectShadow.ToCallback<ITextStoreACP>(thisObject) as IExceptionCallback)?.RaiseException(__exception__);
                    return Result.GetResultFromException(__exception__).Code;
                }
            }

            /// <summary>
            /// Wrapper for GetText. Both output buffers go to the target unconverted, each with its
            /// requested capacity: the plain text as a raw pointer and the run info as a ref to the
            /// first TsRuninfo. The target reports how much it filled, and the next position,
            /// through out arguments.
            /// </summary>
            private static int GetText_(System.IntPtr thisObject, int _acpStart, int _acpEnd, void* _pchPlain, uint _cchPlainReq, void* _pcchPlainRet, void* _prgRunInfo, uint _cRunInfoReq, void* _pcRunInfoRet, void* _pacpNext)
            {
                try
                {
                    var _acpStartLocal =  _acpStart;
                    var _acpEndLocal =  _acpEnd;
                    // The character buffer is passed as an IntPtr rather than a string because the
                    // target fills it; nothing in this wrapper bounds those writes, so the target
                    // has to keep within _cchPlainReq characters.
                    var _pchPlainLocal = (IntPtr)_pchPlain;
                    var _cchPlainReqLocal =  _cchPlainReq;
                    ref var _pcchPlainRetLocal = ref Unsafe.AsRef<uint>(_pcchPlainRet);
                    // Aliases the first run-info entry in the caller's array; _cRunInfoReq is
                    // passed alongside as the requested count.
                    ref var _prgRunInfoLocal = ref Unsafe.AsRef<TsRuninfo>(_prgRunInfo);
                    var _cRunInfoReqLocal =  _cRunInfoReq;
                    ref var _pcRunInfoRetLocal = ref Unsafe.AsRef<uint>(_pcRunInfoRet);
                    ref var _pacpNextLocal = ref Unsafe.AsRef<int>(_pacpNext);
                    var __target__ = CppObjectShadow.ToCallback<ITextStoreACP>(thisObject);
                    // The three out arguments write straight into *_pcchPlainRet, *_pcRunInfoRet
                    // and *_pacpNext.
                    __target__.GetText(_acpStartLocal, _acpEndLocal, _pchPlainLocal, _cchPlainReqLocal, out _pcchPlainRetLocal, ref _prgRunInfoLocal, _cRunInfoReqLocal, out _pcRunInfoRetLocal, out _pacpNextLocal);
                    return Result.Ok.Code;
                }
                catch(Exception __exception__)
                {
                    (CppObjectShadow.ToCallback<ITextStoreACP>(thisObject) as IExceptionCallback)?.RaiseException(__exception__);
                    return Result.GetResultFromException(__exception__).Code;
                }
            }

            /// <summary>
            /// Wrapper for SetText: flags and range pass through unchanged, the text is decoded
            /// into a managed string, and the TsTextchange the target returns is written to
            /// *_changeRef.
            /// </summary>
            private static int SetText_(System.IntPtr thisObject, int _flags, int _acpStart, int _acpEnd, void* _pchText, uint _cch, void* _changeRef)
            {
                try
                {
                    var _flagsLocal =  _flags;
                    var _acpStartLocal =  _acpStart;
                    var _acpEndLocal =  _acpEnd;
                    string _pchTextLocal = null;
                    // Keeps the raw pointer so it can be tested against IntPtr.Zero before any
                    // decoding is tried.
                    var __tempPchText = (IntPtr)_pchText;
                    var _cchLocal =  _cch;
                    ref var _changeRefLocal = ref Unsafe.AsRef<TsTextchange>(_changeRef);
                    var __target__ = CppObjectShadow.ToCallback<ITextStoreACP>(thisObject);
                    // The text is read for exactly _cch characters, not up to a null character.
                    // _cch is passed on separately so the callee can rely on the count. A null
                    // pointer decodes to a null string, so SetText must accept null text.
                    _pchTextLocal = __tempPchText == IntPtr.Zero ? null : Marshal.PtrToStringUni( __tempPchText, (int)_cchLocal); 
                    // *_changeRef is written only after SetText returns; if SetText throws, the
                    // caller's TsTextchange stays as it was.
                    _changeRefLocal = __target__.SetText(_flagsLocal, _acpStartLocal, _acpEndLocal, _pchTextLocal, _cchLocal);
                    return Result.Ok.Code;
                }
                catch(Exception __exception__)
                {
                    (CppObjectShadow.ToCallback<ITextStoreACP>(thisObject) as IExceptionCallback)?.RaiseException(__exception__);
                    return Result.GetResultFromException(__exception__).Code;
                }
            }

            /// <summary>
            /// Wrapper for GetFormattedText: the target returns a managed IDataObject, which is
            /// converted to a native interface pointer and stored in *_dataObjectOut.
            /// </summary>
            private static int GetFormattedText_(System.IntPtr thisObject, int _acpStart, int _acpEnd, void* _dataObjectOut)
            {
                try
                {
                    var __result__ = default(IDataObject);
                    var _acpStartLocal =  _acpStart;
                    var _acpEndLocal =  _acpEnd;
                    ref var _dataObjectOutLocal = ref Unsafe.AsRef<IntPtr>(_dataObjectOut);
                    var __target__ = CppObjectShadow.ToCallback<ITextStoreACP>(thisObject);
                    __result__ = __target__.GetFormattedText(_acpStartLocal, _acpEndLocal);
                    // ToCallbackPtr produces the native pointer for the returned object. It runs
                    // only after the target returns, so a throw in GetFormattedText leaves
                    // *_dataObjectOut unwritten.
                    _dataObjectOutLocal = SharpGen.Runtime.MarshallingHelpers.ToCallbackPtr<IDataObject>(__result__);
                    return Result.Ok.Code;
                }
                catch(Exception __exception__)
                {
                    (CppObjectShadow.ToCallback<ITextStoreACP>(thisObject) as IExceptionCallback)?.RaiseException(__exception__);
                    return Result.GetResultFromException(__exception__).Code;
                }
            }

            /// <summary>
            /// Wrapper for GetEmbedded: the service GUID and interface id are read by value, the
            /// target returns an IUnknown, and that object's native pointer is stored in *_ppunk.
            /// </summary>
            private static int GetEmbedded_(System.IntPtr thisObject, int _acpPos, void* _rguidService, void* _riid, void* _ppunk)
            {
                try
                {
                    var __result__ = default(IUnknown);
                    var _acpPosLocal =  _acpPos;
                    // Without ref, the value from Unsafe.AsRef is copied into a local 16-byte
                    // Guid, so the target gets its own copy and cannot alter the caller's GUID.
                    var _rguidServiceLocal = Unsafe.AsRef<System.Guid>(_rguidService);
                    var _riidLocal = Unsafe.AsRef<System.Guid>(_riid);
                    ref var _ppunkLocal = ref Unsafe.AsRef<IntPtr>(_ppunk);
                    var __target__ = CppObjectShadow.ToCallback<ITextStoreACP>(thisObject);
                    __result__ = __target__.GetEmbedded(_acpPosLocal, _rguidServiceLocal, _riidLocal);
                    // The conversion follows the target call, so *_ppunk is written only when
                    // GetEmbedded returns normally.
                    _ppunkLocal = SharpGen.Runtime.MarshallingHelpers.ToCallbackPtr<IUnknown>(__result__);
                    return Result.Ok.Code;
                }
                catch(Exception __exception__)
                {
                    (CppObjectShadow.ToCallback<ITextStoreACP>(thisObject) as IExceptionCallback)?.RaiseException(__exception__);
                    return Result.GetResultFromException(__exception__).Code;
                }
            }

            /// <summary>
            /// Wrapper for QueryInsertEmbedded: the target's answer is written as a RawBool to
            /// *_pfInsertable.
            /// </summary>
            private static int QueryInsertEmbedded_(System.IntPtr thisObject, void* _pguidService, void* _formatEtcRef, void* _pfInsertable)
            {
                try
                {
                    var _pguidServiceLocal = Unsafe.AsRef<System.Guid>(_pguidService);
                    // var without ref copies the Formatetc into a local. The ref passed to
                    // QueryInsertEmbedded points at that copy, so any change the target makes does
                    // not reach the caller's struct.
                    var _formatEtcRefLocal = Unsafe.AsRef<Formatetc>(_formatEtcRef);
                    ref var _pfInsertableLocal = ref Unsafe.AsRef<RawBool>(_pfInsertable);
                    var __target__ = CppObjectShadow.ToCallback<ITextStoreACP>(thisObject);
                    _pfInsertableLocal = __target__.QueryInsertEmbedded(_pguidServiceLocal, ref _formatEtcRefLocal);
                    return Result.Ok.Code;
                }
                catch(Exception __exception__)
                {
                    (CppObjectShadow.ToCallback<ITextStoreACP>(thisObject) as IExceptionCallback)?.RaiseException(__exception__);
                    return Result.GetResultFromException(__exception__).Code;
                }
            }

            /// <summary>
            /// Wrapper for InsertTextAtSelection: the decoded text and its count go in, and the
            /// target's three out results are written straight to *_pacpStart, *_pacpEnd and
            /// *_changeRef.
            /// </summary>
            private static int InsertTextAtSelection_(System.IntPtr thisObject, int _flags, void* _pchText, uint _cch, void* _pacpStart, void* _pacpEnd, void* _changeRef)
            {
                try
                {
                    // Cast to TsIasFlags without checking, the same way RequestLock_ casts its
                    // flags, so undefined values pass through.
                    var _flagsLocal = (TsIasFlags) _flags;
                    string _pchTextLocal = null;
                    var __tempPchText = (IntPtr)_pchText;
                    var _cchLocal =  _cch;
                    ref var _pacpStartLocal = ref Unsafe.AsRef<int>(_pacpStart);
                    ref var _pacpEndLocal = ref Unsafe.AsRef<int>(_pacpEnd);
                    ref var _changeRefLocal = ref Unsafe.AsRef<TsTextchange>(_changeRef);
                    var __target__ = CppObjectShadow.ToCallback<ITextStoreACP>(thisObject);
                    // As in SetText_, the text is decoded for exactly _cch characters, and _cch
                    // is passed alongside it. A null _pchText gives the callee a null string.
                    _pchTextLocal = __tempPchText == IntPtr.Zero ? null : Marshal.PtrToStringUni( __tempPchText, (int)_cchLocal); 
                    __target__.InsertTextAtSelection(_flagsLocal, _pchTextLocal, _cchLocal, out _pacpStartLocal, out _pacpEndLocal, out _changeRefLocal);
                    return Result.Ok.Code;
                }
                catch(Exception __exception__)
                {
                    (CppObjectShadow.ToCallback<ITextStoreACP>(thisObject) as IExceptionCallback)?.RaiseException(__exception__);
                    return Result.GetResultFromException(__exception__).Code;
                }
            }

            /// <summary>
            /// Wrapper for RequestSupportedAttrs: passes the flags, the filter count and a ref to
            /// the first GUID of the caller's filter array. The method has no out values, so the
            /// returned code is the only result.
            /// </summary>
            private static int RequestSupportedAttrs_(System.IntPtr thisObject, int _flags, uint _cFilterAttrs, void* _paFilterAttrs)
            {
                try
                {
                    var _flagsLocal =  _flags;
                    var _cFilterAttrsLocal =  _cFilterAttrs;
                    ref var _paFilterAttrsLocal = ref Unsafe.AsRef<System.Guid>(_paFilterAttrs);
                    var __target__ = CppObjectShadow.ToCallback<ITextStoreACP>(thisObject);
                    __target__.RequestSupportedAttrs(_flagsLocal, _cFilterAttrsLocal, ref _paFilterAttrsLocal);
                    return Result.Ok.Code;
                }
                catch(Exception __exception__)
                {
                    (CppObjectShadow.ToCallback<ITextStoreACP>(thisObject) as IExceptionCallback)?.RaiseException(__exception__);
                    return Result.GetResultFromException(__exception__).Code;
                }
            }

            /// <summary>
            /// Wrapper for RequestAttrsAtPosition: the same shape as RequestSupportedAttrs_, with a
            /// position added first and the flags moved last, following the delegate's parameter
            /// order.
            /// </summary>
            private static int RequestAttrsAtPosition_(System.IntPtr thisObject, int _acpPos, uint _cFilterAttrs, void* _paFilterAttrs, int _flags)
            {
                try
                {
                    var _acpPosLocal =  _acpPos;
                    var _cFilterAttrsLocal =  _cFilterAttrs;
                    ref var _paFilterAttrsLocal = ref Unsafe.AsRef<System.Guid>(_paFilterAttrs);
                    var _flagsLocal =  _flags;
                    var __target__ = CppObjectShadow.ToCallback<ITextStoreACP>(thisObject);
                    __target__.RequestAttrsAtPosition(_acpPosLocal, _cFilterAttrsLocal, ref _paFilterAttrsLocal, _flagsLocal);
                    return Result.Ok.Code;
                }
                catch(Exception __exception__)
                {
                    (CppObjectShadow.ToCallback<ITextStoreACP>(thisObject) as IExceptionCallback)?.RaiseException(__exception__);
                    return Result.GetResultFromException(__exception__).Code;
                }
            }

            /// <summary>
            /// Wrapper for RequestAttrsTransitioningAtPosition; its parameters and marshalling
            /// match RequestAttrsAtPosition_ exactly, and only the target method differs.
            /// </summary>
            private static int RequestAttrsTransitioningAtPosition_(System.IntPtr thisObject, int _acpPos, uint _cFilterAttrs, void* _paFilterAttrs, int _flags)
            {
                try
                {
                    var _acpPosLocal =  _acpPos;
                    var _cFilterAttrsLocal =  _cFilterAttrs;
                    ref var _paFilterAttrsLocal = ref Unsafe.AsRef<System.Guid>(_paFilterAttrs);
                    var _flagsLocal =  _flags;
                    var __target__ = CppObjectShadow.ToCallback<ITextStoreACP>(thisObject);
                    __target__.RequestAttrsTransitioningAtPosition(_acpPosLocal, _cFilterAttrsLocal, ref _paFilterAttrsLocal, _flagsLocal);
                    return Result.Ok.Code;
                }
                catch(Exception __exception__)
                {
                    (CppObjectShadow.ToCallback<ITextStoreACP>(thisObject) as IExceptionCallback)?.RaiseException(__exception__);
                    return Result.GetResultFromException(__exception__).Code;
                }
            }

            /// <summary>
            /// Wrapper for FindNextAttrTransition: the search range, filter array and flags go in.
            /// The next position, a found flag and a found offset come back through out refs that
            /// alias the caller's memory.
            /// </summary>
            private static int FindNextAttrTransition_(System.IntPtr thisObject, int _acpStart, int _acpHalt, uint _cFilterAttrs, void* _paFilterAttrs, int _flags, void* _pacpNext, void* _pfFound, void* _plFoundOffset)
            {
                try
                {
                    var _acpStartLocal =  _acpStart;
                    var _acpHaltLocal =  _acpHalt;
                    var _cFilterAttrsLocal =  _cFilterAttrs;
                    ref var _paFilterAttrsLocal = ref Unsafe.AsRef<System.Guid>(_paFilterAttrs);
                    var _flagsLocal =  _flags;
                    ref var _pacpNextLocal = ref Unsafe.AsRef<int>(_pacpNext);
                    ref var _pfFoundLocal = ref Unsafe.AsRef<RawBool>(_pfFound);
                    ref var _plFoundOffsetLocal = ref Unsafe.AsRef<int>(_plFoundOffset);
                    var __target__ = CppObjectShadow.ToCallback<ITextStoreACP>(thisObject);
                    // The filter array is reached through the ref to its first GUID, with
                    // _cFilterAttrsLocal giving the count, as in the other attribute wrappers.
                    __target__.FindNextAttrTransition(_acpStartLocal, _acpHaltLocal, _cFilterAttrsLocal, ref _paFilterAttrsLocal, _flagsLocal, out _pacpNextLocal, out _pfFoundLocal, out _plFoundOffsetLocal);
                    return Result.Ok.Code;
                }
                catch(Exception __exception__)
                {
                    (CppObjectShadow.ToCallback<ITextStoreACP>(thisObject) as IExceptionCallback)?.RaiseException(__exception__);
                    return Result.GetResultFromException(__exception__).Code;
                }
            }

            /// <summary>
            /// Wrapper for RetrieveRequestedAttrs: the target fills the caller's TsAttrval array
            /// from the aliased first element and returns the number filled, which is written to
            /// *_pcFetched.
            /// </summary>
            private static int RetrieveRequestedAttrs_(System.IntPtr thisObject, uint _count, void* _paAttrVals, void* _pcFetched)
            {
                try
                {
                    var _countLocal =  _count;
                    ref var _paAttrValsLocal = ref Unsafe.AsRef<TsAttrval>(_paAttrVals);
                    ref var _pcFetchedLocal = ref Unsafe.AsRef<uint>(_pcFetched);
                    var __target__ = CppObjectShadow.ToCallback<ITextStoreACP>(thisObject);
                    _pcFetchedLocal = __target__.RetrieveRequestedAttrs(_countLocal, ref _paAttrValsLocal);
                    return Result.Ok.Code;
                }
                catch(Exception __exception__)
                {
                    (CppObjectShadow.ToCallback<ITextStoreACP>(thisObject) as IExceptionCallback)?.RaiseException(__exception__);
                    return Result.GetResultFromException(__exception__).Code;
                }
            }

            /// <summary>
            /// Wrapper for GetEndACP: the target's end position is written to *_pacp.
            /// </summary>
            private static int GetEndACP_(System.IntPtr thisObject, void* _pacp)
            {
                try
                {
                    ref var _pacpLocal = ref Unsafe.AsRef<int>(_pacp);
                    var __target__ = CppObjectShadow.ToCallback<ITextStoreACP>(thisObject);
                    _pacpLocal = __target__.GetEndACP();
                    return Result.Ok.Code;
                }
                catch(Exception __exception__)
                {
                    (CppObjectShadow.ToCallback<ITextStoreACP>(thisObject) as IExceptionCallback)?.RaiseException(__exception__);
                    return Result.GetResultFromException(__exception__).Code;
                }
            }

            /// <summary>
            /// Wrapper for GetActiveView: the view value the target returns is written to
            /// *_pvcView.
            /// </summary>
            private static int GetActiveView_(System.IntPtr thisObject, void* _pvcView)
            {
                try
                {
                    ref var _pvcViewLocal = ref Unsafe.AsRef<int>(_pvcView);
                    var __target__ = CppObjectShadow.ToCallback<ITextStoreACP>(thisObject);
                    _pvcViewLocal = __target__.GetActiveView();
                    return Result.Ok.Code;
                }
                catch(Exception __exception__)
                {
                    (CppObjectShadow.ToCallback<ITextStoreACP>(thisObject) as IExceptionCallback)?.RaiseException(__exception__);
                    return Result.GetResultFromException(__exception__).Code;
                }
            }

            /// <summary>
            /// Wrapper for GetACPFromPoint: the view value, screen point and flags go in, and the
            /// position the target returns is written to *_pacp.
            /// </summary>
            private static int GetACPFromPoint_(System.IntPtr thisObject, int _vcView, void* _ptScreen, int _flags, void* _pacp)
            {
                try
                {
                    var _vcViewLocal =  _vcView;
                    // The Point is copied into a local, so the target cannot change the caller's
                    // point.
                    var _ptScreenLocal = Unsafe.AsRef<Point>(_ptScreen);
                    var _flagsLocal =  _flags;
                    ref var _pacpLocal = ref Unsafe.AsRef<int>(_pacp);
                    var __target__ = CppObjectShadow.ToCallback<ITextStoreACP>(thisObject);
                    _pacpLocal = __target__.GetACPFromPoint(_vcViewLocal, _ptScreenLocal, _flagsLocal);
                    return Result.Ok.Code;
                }
                catch(Exception __exception__)
                {
                    (CppObjectShadow.ToCallback<ITextStoreACP>(thisObject) as IExceptionCallback)?.RaiseException(__exception__);
                    return Result.GetResultFromException(__exception__).Code;
                }
            }

            /// <summary>
            /// Wrapper for GetTextExt: the target writes the bounding Rect and the clipped flag
            /// through out refs that alias *_prc and *_pfClipped.
            /// </summary>
            private static int GetTextExt_(System.IntPtr thisObject, int _vcView, int _acpStart, int _acpEnd, void* _prc, void* _pfClipped)
            {
                try
                {
                    var _vcViewLocal =  _vcView;
                    var _acpStartLocal =  _acpStart;
                    var _acpEndLocal =  _acpEnd;
                    ref var _prcLocal = ref Unsafe.AsRef<Rect>(_prc);
                    ref var _pfClippedLocal = ref Unsafe.AsRef<RawBool>(_pfClipped);
                    var __target__ = CppObjectShadow.ToCallback<ITextStoreACP>(thisObject);
                    __target__.GetTextExt(_vcViewLocal, _acpStartLocal, _acpEndLocal, out _prcLocal, out _pfClippedLocal);
                    return Result.Ok.Code;
                }
                catch(Exception __exception__)
                {
                    (CppObjectShadow.ToCallback<ITextStoreACP>(thisObject) as IExceptionCallback)?.RaiseException(__exception__);
                    return Result.GetResultFromException(__exception__).Code;
                }
            }

            /// <summary>
            /// Wrapper for GetScreenExt: the returned Rect is copied whole into *_prc.
            /// </summary>
            private static int GetScreenExt_(System.IntPtr thisObject, int _vcView, void* _prc)
            {
                try
                {
                    var _vcViewLocal =  _vcView;
                    ref var _prcLocal = ref Unsafe.AsRef<Rect>(_prc);
                    var __target__ = CppObjectShadow.ToCallback<ITextStoreACP>(thisObject);
                    _prcLocal = __target__.GetScreenExt(_vcViewLocal);
                    return Result.Ok.Code;
                }
                catch(Exception __exception__)
                {
                    (CppObjectShadow.ToCallback<ITextStoreACP>(thisObject) as IExceptionCallback)?.RaiseException(__exception__);
                    return Result.GetResultFromException(__exception__).Code;
                }
            }

            /// <summary>
            /// Wrapper for GetWnd: the window handle the target returns as an IntPtr is stored in
            /// *_phwnd.
            /// </summary>
            private static int GetWnd_(System.IntPtr thisObject, int _vcView, void* _phwnd)
            {
                try
                {
                    var _vcViewLocal =  _vcView;
                    ref var _phwndLocal = ref Unsafe.AsRef<IntPtr>(_phwnd);
                    var __target__ = CppObjectShadow.ToCallback<ITextStoreACP>(thisObject);
                    _phwndLocal = __target__.GetWnd(_vcViewLocal);
                    return Result.Ok.Code;
                }
                catch(Exception __exception__)
                {
                    (CppObjectShadow.ToCallback<ITextStoreACP>(thisObject) as IExceptionCallback)?.RaiseException(__exception__);
                    return Result.GetResultFromException(__exception__).Code;
                }
            }
            
            /// <summary>
            /// Each delegate mirrors one native slot signature: pointer arguments arrive as void*
            /// and the HRESULT return as int. StdCall matches the COM calling convention on 32-bit
            /// x86; on 64-bit platforms there is a single convention and the setting has no effect.
            /// </summary>
            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            private unsafe delegate int AdviseSinkDelegate_(IntPtr thisObject, void* _riid, void* _punk, int _mask);
            /// <summary>
            /// The delegates are declared in alphabetical order, not slot order; slot placement
            /// comes only from the numbers passed to AddMethod.
            /// </summary>
            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            private unsafe delegate int FindNextAttrTransitionDelegate_(IntPtr thisObject, int _acpStart, int _acpHalt, uint _cFilterAttrs, void* _paFilterAttrs, int _flags, void* _pacpNext, void* _pfFound, void* _plFoundOffset);
            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            private unsafe delegate int GetACPFromPointDelegate_(IntPtr thisObject, int _vcView, void* _ptScreen, int _flags, void* _pacp);
            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            private unsafe delegate int GetActiveViewDelegate_(IntPtr thisObject, void* _pvcView);
            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            private unsafe delegate int GetEmbeddedDelegate_(IntPtr thisObject, int _acpPos, void* _rguidService, void* _riid, void* _ppunk);
            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            private unsafe delegate int GetEndACPDelegate_(IntPtr thisObject, void* _pacp);
            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            private unsafe delegate int GetFormattedTextDelegate_(IntPtr thisObject, int _acpStart, int _acpEnd, void* _dataObjectOut);
            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            private unsafe delegate int GetScreenExtDelegate_(IntPtr thisObject, int _vcView, void* _prc);
            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            private unsafe delegate int GetSelectionDelegate_(IntPtr thisObject, uint _index, uint _count, void* _selectionRef, void* _pcFetched);
            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            private unsafe delegate int GetStatusDelegate_(IntPtr thisObject, void* _pdcs);
            /// <summary>
            /// Parameters are matched to native arguments by position, so this order must equal the
            /// native method's. GetText has the longest list here: ten parameters, including
            /// thisObject.
            /// </summary>
            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            private unsafe delegate int GetTextDelegate_(IntPtr thisObject, int _acpStart, int _acpEnd, void* _pchPlain, uint _cchPlainReq, void* _pcchPlainRet, void* _prgRunInfo, uint _cRunInfoReq, void* _pcRunInfoRet, void* _pacpNext);
            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            private unsafe delegate int GetTextExtDelegate_(IntPtr thisObject, int _vcView, int _acpStart, int _acpEnd, void* _prc, void* _pfClipped);
            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            private unsafe delegate int GetWndDelegate_(IntPtr thisObject, int _vcView, void* _phwnd);
            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            private unsafe delegate int InsertEmbeddedAtSelectionDelegate_(IntPtr thisObject, int _flags, void* _dataObjectRef, void* _pacpStart, void* _pacpEnd, void* _changeRef);
            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            private unsafe delegate int InsertEmbeddedDelegate_(IntPtr thisObject, int _flags, int _acpStart, int _acpEnd, void* _dataObjectRef, void* _changeRef);
            /// <summary>
            /// InsertTextAtSelection and SetText both carry text as a pointer plus a separate uint
            /// count, which their wrappers use as the decode length.
            /// </summary>
            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            private unsafe delegate int InsertTextAtSelectionDelegate_(IntPtr thisObject, int _flags, void* _pchText, uint _cch, void* _pacpStart, void* _pacpEnd, void* _changeRef);
            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            private unsafe delegate int QueryInsertDelegate_(IntPtr thisObject, int _acpTestStart, int _acpTestEnd, uint _cch, void* _pacpResultStart, void* _pacpResultEnd);
            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            private unsafe delegate int QueryInsertEmbeddedDelegate_(IntPtr thisObject, void* _pguidService, void* _formatEtcRef, void* _pfInsertable);
            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            private unsafe delegate int RequestAttrsAtPositionDelegate_(IntPtr thisObject, int _acpPos, uint _cFilterAttrs, void* _paFilterAttrs, int _flags);
            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            private unsafe delegate int RequestAttrsTransitioningAtPositionDelegate_(IntPtr thisObject, int _acpPos, uint _cFilterAttrs, void* _paFilterAttrs, int _flags);
            /// <summary>
            /// The int return is the call's own HRESULT; the lock's outcome travels separately
            /// through _phrSession, as RequestLock_ shows.
            /// </summary>
            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            private unsafe delegate int RequestLockDelegate_(IntPtr thisObject, int _lockFlags, void* _phrSession);
            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            private unsafe delegate int RequestSupportedAttrsDelegate_(IntPtr thisObject, int _flags, uint _cFilterAttrs, void* _paFilterAttrs);
            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            private unsafe delegate int RetrieveRequestedAttrsDelegate_(IntPtr thisObject, uint _count, void* _paAttrVals, void* _pcFetched);
            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            private unsafe delegate int SetSelectionDelegate_(IntPtr thisObject, uint _count, void* _selectionRef);
            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            private unsafe delegate int SetTextDelegate_(IntPtr thisObject, int _flags, int _acpStart, int _acpEnd, void* _pchText, uint _cch, void* _changeRef);
            /// <summary>
            /// UnadviseSink takes only the sink pointer, while AdviseSink also takes an interface
            /// id and a mask; the constructor binds AdviseSink to slot 3 and UnadviseSink to slot
            /// 4.
            /// </summary>
            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            private unsafe delegate int UnadviseSinkDelegate_(IntPtr thisObject, void* _punk);
        }
    }
}
