/*
 * Lets callers await a numeric Value reaching a target. UntilValue queues a completion source for
 * each target. Setting Value completes each queued target at or below the new value, and CancelAll
 * cancels whatever is still pending; all three work under one lock on the queue.
 */
using System;
using System.Threading.Tasks;
using Halfling.Collections;

namespace Halfling.Async
{
	public class UntilDoubleTaskQueue
	{
		private class MyTask : IComparable<MyTask>
		{
			public double TargetValue;

			public TaskCompletionSource<object> CompletionSource;

			public MyTask(double targetValue)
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

		private double _value;

		public double Value
		{
			get
			{
				return _value;
			}
			set
			{
				// Example: with targets 3, 5 and 8 queued, setting 5 completes 3 and 5 and then
				// stops at 8; the early break assumes Peek returns the lowest target.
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
						myTask.CompletionSource.SetResult(null);
					}
				}
			}
		}

		public int Count => _tasks.Count;

		public Task UntilValue(double value)
		{
			lock (_tasks)
			{
				if (value <= Value)
				{
					return Task.CompletedTask;
				}
				MyTask myTask = new MyTask(value);
				_tasks.Enqueue(myTask);
				return myTask.CompletionSource.Task;
			}
		}

		public Task UntilDelta(double deltaValue)
		{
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

		public UntilDoubleTaskQueue()
		{
			_tasks = new MinQueue<MyTask>();
		}
	}
}
