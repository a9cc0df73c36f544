/*
 * Checks TsfSharp's COM interop in both directions: a managed sink behind a callback pointer
 * answers native vtable calls with an HRESULT, and a wrapper over a hand-built native object
 * dispatches a property read to its vtable slot.
 */
using System;
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using TsfSharp;
using Xunit;

namespace Tests.TsfSharp;

public unsafe class TsfSharpTests
{
    private sealed class MouseSink : CallbackBase, ITfMouseSink
    {
        public uint Edge;
        public bool Throw;

        public void OnMouseEvent(uint edge, uint quadrant, int btnStatus, out RawBool eaten)
        {
            if (this.Throw)
                throw new InvalidOperationException();
            this.Edge = edge;
            eaten = true;
        }
    }

    [Fact]
    public void NativeCallsThroughAShadowReachTheSinkAndItsAnswerComesBack()
    {
        var sink = new MouseSink();
        IntPtr native = MarshallingHelpers.ToCallbackPtr<ITfMouseSink>(sink);
        // Slot 3 follows the three IUnknown slots, so it holds OnMouseEvent.
        var onMouseEvent = (delegate* unmanaged[Stdcall]<IntPtr, uint, uint, int, RawBool*, int>)(*(IntPtr**)native)[3];

        RawBool eaten = false;
        Assert.Equal(0, onMouseEvent(native, 7, 1, 0, &eaten));
        Assert.Equal(7u, sink.Edge);
        Assert.True(eaten);

        sink.Throw = true;
        // The sink's exception comes back to the native caller as a negative HRESULT.
        Assert.True(onMouseEvent(native, 7, 1, 0, &eaten) < 0);
    }

    /// <summary>
    /// Matches the GetStatus slot: it writes through the out pointer and returns S_OK.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(System.Runtime.CompilerServices.CallConvStdcall) })]
    private static int GetStatus(IntPtr self, int* status)
    {
        *status = 5;
        return 0;
    }

    [Fact]
    public void AWrapperCallsTheNativeMethodInItsVtableSlot()
    {
        // Seven slots cover IUnknown plus ITfLangBarItem's four methods; only slot 4 is filled
        // because reading Status calls just that one.
        var vtable = (IntPtr*)NativeMemory.AllocZeroed(7, (nuint)sizeof(IntPtr));
        var obj = (IntPtr*)NativeMemory.Alloc((nuint)sizeof(IntPtr));
        try
        {
            vtable[4] = (IntPtr)(delegate* unmanaged[Stdcall]<IntPtr, int*, int>)&GetStatus;
            *obj = (IntPtr)vtable;
            Assert.Equal(5, new ITfLangBarItem((IntPtr)obj).Status);
        }
        finally
        {
            NativeMemory.Free(obj);
            NativeMemory.Free(vtable);
        }
    }
}
