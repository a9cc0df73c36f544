using System;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;

namespace Halfling
{
    public static partial class DataStack
    {
        /// <summary>
        /// Holds no state; each Dispose pops whichever frame is current.
        /// </summary>
        public struct StackFramePopper : IDisposable
        {
            public void Dispose()
            {
                PopStackFrame();
            }
        }
    }
}
