/*
 * Shared per-stream state holds a lock object, an end offset that starts at long.MaxValue, and a
 * reference count that starts at one.
 */
using System;

namespace NVorbis
{
	internal partial class StreamReadBuffer : IDisposable
	{
		private class StreamWrapper
		{
			public object LockObject;

			public long EofOffset;

			public int RefCount;

			public StreamWrapper()
			{
				LockObject = new object();
				EofOffset = long.MaxValue;
				RefCount = 1;
			}
		}

		private class SavedBuffer
		{
			public SavedBuffer()
			{
			}
		}
	}
}
