/*
 * Each interface pairs a native interface's IID, in its Guid attribute, with the shadow its Vtbl
 * attribute names. Native calls reach that shadow's handlers, which turn raw arguments into the
 * managed types seen here and call these methods on the implementing object. Native out arguments
 * appear as out parameters or return values. ITfContext, IDataObject and ComObject parameters
 * arrive already wrapped from raw pointers.
 */
namespace TsfSharp
{
    using System;
    using System.Runtime.InteropServices;
    using SharpGen.Runtime;

    // The callback interfaces a managed object implements (with SharpGen.Runtime.CallbackBase) to be
    // handed to native code; each one's slots are the Vtbl of its shadow.

    [Guid("a1adaaa2-3a24-449d-ac96-5183e7f5c217")]
    [Vtbl(typeof(ITfMouseSinkShadow))]
    public partial interface ITfMouseSink : IUnknown
    {
        /// <summary>
        /// eaten reports back whether the sink consumed the mouse event; RawBool keeps the
        /// four-byte native BOOL layout.
        /// </summary>
        void OnMouseEvent(uint edge, uint quadrant, int btnStatus, out RawBool eaten);
    }

    [Guid("1cd4c13b-1c36-4191-a70a-7f3e611f367d")]
    [Vtbl(typeof(ITfKeyTraceEventSinkShadow))]
    public partial interface ITfKeyTraceEventSink : IUnknown
    {
        /// <summary>
        /// wParam and lParam keep their pointer-sized widths, unsigned and signed, so message
        /// values pass unchanged in 32- and 64-bit processes.
        /// </summary>
        void OnKeyTraceDown(UIntPtr wParam, IntPtr lParam);
        void OnKeyTraceUp(UIntPtr wParam, IntPtr lParam);
    }

    [Guid("43c9fe15-f494-4c17-9de2-b8a4ac350aa8")]
    [Vtbl(typeof(ITfLanguageProfileNotifySinkShadow))]
    public partial interface ITfLanguageProfileNotifySink : IUnknown
    {
        /// <summary>
        /// The RawBool returned goes back to native code as the sink's answer to the proposed
        /// language change.
        /// </summary>
        RawBool OnLanguageChange(ushort langid);
        void OnLanguageChanged();
    }

    [Guid("6b7d8d73-b267-4f69-b32e-1ca321ce4f45")]
    [Vtbl(typeof(ITfStatusSinkShadow))]
    public partial interface ITfStatusSink : IUnknown
    {
        /// <summary>
        /// context is wrapped by ITfContext's explicit operator, so a zero pointer reaches the
        /// implementation as null.
        /// </summary>
        void OnStatusChange(ITfContext context, int flags);
    }

    [Guid("8127d409-ccd3-4683-967a-b43d5b482bf7")]
    [Vtbl(typeof(ITfTextEditSinkShadowImproved))]
    public partial interface ITfTextEditSink : IUnknown
    {
        /// <summary>
        /// editRecord stays a raw pointer, and wrapping it is left to the implementation.
        /// </summary>
        void OnEndEdit(ITfContext context, int ecReadOnly, IntPtr editRecord);
    }

    [Guid("28888fe3-c2a0-483a-a3ea-8cb1ce51ff3d")]
    [Vtbl(typeof(ITextStoreACPShadow))]
    public partial interface ITextStoreACP : IUnknown
    {
        /// <summary>
        /// sink arrives as a ComObject around the raw pointer; riid says which interface it is for,
        /// and mask which notifications are wanted.
        /// </summary>
        void AdviseSink(Guid riid, ComObject sink, int mask);
        void UnadviseSink(ComObject sink);
        /// <summary>
        /// Returning Result rather than void lets the implementation hand back a status of its own,
        /// not only signal failure by exception.
        /// </summary>
        Result RequestLock(TsLfFlags lockFlags);
        TsStatus GetStatus();
        void QueryInsert(int acpTestStart, int acpTestEnd, uint cch, out int acpResultStart, out int acpResultEnd);
        uint GetSelection(uint index, ref TsSelectionAcp selection);
        void SetSelection(uint count, ref TsSelectionAcp selection);
        /// <summary>
        /// plainText is a caller buffer holding up to plainTextRequested characters, and runInfo
        /// holds up to runInfoRequested entries. The out counts report how many were filled, and
        /// acpNext the position after the text returned.
        /// </summary>
        void GetText(int acpStart, int acpEnd, IntPtr plainText, uint plainTextRequested, out uint plainTextReturned, ref TsRuninfo runInfo, uint runInfoRequested, out uint runInfoReturned, out int acpNext);
        /// <summary>
        /// The text comes with its length cch, and the returned TsTextchange describes the range
        /// the edit changed.
        /// </summary>
        TsTextchange SetText(int flags, int acpStart, int acpEnd, string text, uint cch);
        IDataObject GetFormattedText(int acpStart, int acpEnd);
        IUnknown GetEmbedded(int acpPos, Guid service, Guid riid);
        RawBool QueryInsertEmbedded(Guid service, ref Formatetc format);
        TsTextchange InsertEmbedded(int flags, int acpStart, int acpEnd, IDataObject dataObject);
        void InsertTextAtSelection(TsIasFlags flags, string text, uint cch, out int acpStart, out int acpEnd, out TsTextchange change);
        void InsertEmbeddedAtSelection(int flags, IDataObject dataObject, out int acpStart, out int acpEnd, out TsTextchange change);
        void RequestSupportedAttrs(int flags, uint filterAttrCount, ref Guid filterAttrs);
        void RequestAttrsAtPosition(int acpPos, uint filterAttrCount, ref Guid filterAttrs, int flags);
        void RequestAttrsTransitioningAtPosition(int acpPos, uint filterAttrCount, ref Guid filterAttrs, int flags);
        void FindNextAttrTransition(int acpStart, int acpHalt, uint filterAttrCount, ref Guid filterAttrs, int flags, out int acpNext, out RawBool found, out int foundOffset);
        uint RetrieveRequestedAttrs(uint count, ref TsAttrval attrVals);
        int GetEndACP();
        int GetActiveView();
        /// <summary>
        /// viewCookie is the value GetActiveView returns; it selects the view for this method and
        /// the other screen-geometry methods.
        /// </summary>
        int GetACPFromPoint(int viewCookie, Point screenPoint, int flags);
        void GetTextExt(int viewCookie, int acpStart, int acpEnd, out Rect rect, out RawBool clipped);
        Rect GetScreenExt(int viewCookie);
        IntPtr GetWnd(int viewCookie);
    }
}
