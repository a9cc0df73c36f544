using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Halfling.Collections;

namespace Halfling.Async
{
	/// <summary>
	/// Generic version of the wait queue: tasks that complete once <see cref="Value"/> reaches their
	/// target. <typeparamref name="T"/> must be ordered and supported by <see cref="GenericMath{T}"/>
	/// (for <see cref="UntilDelta"/>).
	/// </summary>
	public class UntilValueTaskQueue<T>
	{
		private sealed class MyTask : IComparable<MyTask>
		{
			public readonly T TargetValue;

			public readonly TaskCompletionSource<object?> CompletionSource;

			public MyTask(T targetValue)
			{
				CompletionSource = new TaskCompletionSource<object?>();
				TargetValue = targetValue;
			}

			public int CompareTo(MyTask? other)
			{
				return Comparer<T>.Default.Compare(TargetValue, other!.TargetValue);
			}
		}

		private readonly MinQueue<MyTask> _tasks = new MinQueue<MyTask>();

		private T _value = default!;

		/// <summary>
		/// The current value. Setting it completes, in target order, every wait whose target is at
		/// or below the new value.
		/// </summary>
		public T Value
		{
			get
			{
				return _value;
			}
			set
			{
				lock (_tasks)
				{
					_value = value;
					while (_tasks.Count > 0 && Comparer<T>.Default.Compare(_tasks.Peek().TargetValue, _value) <= 0)
					{
						_tasks.Dequeue().CompletionSource.SetResult(null);
					}
				}
			}
		}

		public int Count => _tasks.Count;

		/// <summary>
		/// A task that completes once Value reaches <paramref name="value"/>; already complete if it
		/// has.
		/// </summary>
		public Task UntilValue(T value)
		{
			lock (_tasks)
			{
				if (Comparer<T>.Default.Compare(value, _value) <= 0)
				{
					return Task.CompletedTask;
				}
				MyTask myTask = new MyTask(value);
				_tasks.Enqueue(myTask);
				return myTask.CompletionSource.Task;
			}
		}

		/// <summary>
		/// A task that completes once Value has grown by <paramref name="deltaValue"/> from now.
		/// </summary>
		public Task UntilDelta(T deltaValue)
		{
			lock (_tasks)
			{
				return UntilValue(GenericMath<T>.Add(_value, deltaValue));
			}
		}

		public void CancelAll()
		{
			lock (_tasks)
			{
				while (_tasks.Count > 0)
				{
					_tasks.Dequeue().CompletionSource.SetCanceled();
				}
			}
		}
	}
}
