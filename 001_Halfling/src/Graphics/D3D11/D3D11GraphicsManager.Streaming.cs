namespace Halfling.Graphics.D3D11;

internal partial class D3D11GraphicsManager
{
    /// <summary>
    /// Queues one primitive in the shared streaming vertex buffer, which stays mapped between
    /// flushes. Queued primitives are drawn together at the next flush: a state change, a draw of
    /// another primitive type or of an array, a full buffer, or EndDraw.
    /// </summary>
    public override unsafe void Draw<T>(in T primitive)
    {
        PrimitiveInfo primInfo = PrimitiveInfos<T>.Info;
        MultiPrimitiveInfo mpi = MultiPrimitiveInfo.Instances<T>.Instance!;
        if (mpi != _curMpi)
        {
            _dirty |= DirtyFlags.PrimitiveType;
        }

        if (_dirty != 0)
        {
            // What is queued was written for the current layout and state, so it is drawn before
            // they change.
            FlushBufferedDynamicPrimitives(false);
            UpdateDirtyStates(mpi);
        }

        // A primitive that would run past the end of the buffer starts a new one.
        if (_dynamicBytesRendered + _dynamicBytesQueued + primInfo.PrimitiveByteSize > DYNAMIC_BUFFER_BYTES)
        {
            FlushBufferedDynamicPrimitives(true);
        }

        *(T*)((byte*)_dynamicVBufferMapBasePtr + _dynamicBytesRendered + _dynamicBytesQueued) = primitive;
        _dynamicBytesQueued += primInfo.PrimitiveByteSize;
    }
}
