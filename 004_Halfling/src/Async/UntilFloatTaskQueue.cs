/*
 * Lets callers await a float Value climbing to a target. UntilValue returns a task that finishes
 * when a later Value assignment reaches the target, UntilDelta measures the target from the
 * current value, and CancelAll cancels every pending wait. Access to the queue is serialized by
 * locking the queue itself.
 */
using System;
using System.Threading.Tasks;
using Halfling.Collections;

namespace Halfling.Async
{
	public class UntilFloatTaskQueue
	{
		private class MyTask : IComparable<MyTask>
		{
			public float TargetValue;

			public TaskCompletionSource<object> CompletionSource;

			public MyTask(float targetValue)
			{
				CompletionSource = new TaskCompletionSource<object>();
				TargetValue = targetValue;
			}

			public int CompareTo(MyTask other)
			{
				return TargetValue.CompareTo(other.TargetValue);
			}
		}

		private MinQueue<MyTask> _tasks;

		private float _value;

		public float Value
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
					while (_tasks.Count > 0)
					{
						if (!(_tasks.Peek().TargetValue <= _value))
						{
							break;
						}
						MyTask myTask = _tasks.Dequeue();
						// Continuations of the awaiting code may run right here, while the lock is
						// still held.
						myTask.CompletionSource.SetResult(null);
					}
				}
			}
		}

		public int Count => _tasks.Count;

		public Task UntilValue(float value)
		{
			lock (_tasks)
			{
				// A target that has already been reached completes at once and is never queued.
				if (value <= Value)
				{
					return Task.CompletedTask;
				}
				MyTask myTask = new MyTask(value);
				_tasks.Enqueue(myTask);
				return myTask.CompletionSource.Task;
			}
		}

		public Task UntilDelta(float deltaValue)
		{
			// At Value 10, a delta of 2 waits for 12.
			return UntilValue(_value + deltaValue);
		}

		public void CancelAll()
		{
			lock (_tasks)
			{
				while (_tasks.Count > 0)
				{
					MyTask myTask = _tasks.Dequeue();
					myTask.CompletionSource.SetCanceled();
				}
			}
		}

		public UntilFloatTaskQueue()
		{
			_tasks = new MinQueue<MyTask>();
		}
	}
}
