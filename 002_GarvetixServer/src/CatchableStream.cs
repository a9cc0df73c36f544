/*
 * Wraps a stream so that failures in Read, Write or Flush are swallowed and instead complete a
 * task that callers can await through UntilException. ForceException completes the same task on
 * demand. Seek, SetLength and the properties pass straight through to the wrapped stream, and
 * their exceptions still propagate to the caller.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Halfling;
using Halfling.Collections;

namespace Garvetix.Server
{
	class CatchableStream : Stream
	{
		readonly Stream _stream;
		/// <summary>
		/// Completed at most once, with a null result; TrySetResult ignores later completions, so
		/// repeated failures or forced calls do not throw here.
		/// </summary>
		readonly TaskCompletionSource<object> _untilException = new TaskCompletionSource<object>();

		public override bool CanRead => _stream.CanRead;
		public override bool CanSeek => _stream.CanSeek;
		public override bool CanWrite => _stream.CanWrite;
		public override long Length => _stream.Length;
		public override long Position { get => _stream.Position; set => _stream.Position = value; }

		public CatchableStream(Stream stream)
		{
			if (stream == null)
				throw new ArgumentNullException(nameof(stream));
			_stream = stream;
		}

		public Task UntilException()
		{
			return _untilException.Task;
		}

		public void ForceException()
		{
			_untilException.TrySetResult(null);
		}

		public override void Flush()
		{
			try { _stream.Flush(); }
			catch { _untilException.TrySetResult(null); }
		}

		public override Int64 Seek(Int64 offset, SeekOrigin origin)
		{
			return _stream.Seek(offset, origin);
		}

		public override void SetLength(long value)
		{
			_stream.SetLength(value);
		}

		public override Int32 Read(Byte[] buffer, Int32 offset, Int32 count)
		{
			// A failed read first signals the task and then reports 0 bytes, which callers of
			// Stream.Read take as end of stream.
			try { return _stream.Read(buffer, offset, count); }
			catch { _untilException.TrySetResult(null); return 0; }
		}

		public override void Write(Byte[] buffer, Int32 offset, Int32 count)
		{
			try { _stream.Write(buffer, offset, count); }
			catch { _untilException.TrySetResult(null); }
		}
	}
}
