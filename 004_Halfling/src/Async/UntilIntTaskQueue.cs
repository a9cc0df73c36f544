/*
 * Lets callers await an int Value rising to a target. Pending targets sit in a queue ordered by
 * target, assigning Value releases those now reached, and CancelAll cancels the rest; every queue
 * change is made under a lock on that queue.
 */
using System;
using System.Threading.Tasks;
using Halfling.Collections;

namespace Halfling.Async
{
	public class UntilIntTaskQueue
	{
		private class MyTask : IComparable<MyTask>
		{
			public int TargetValue;

			public TaskCompletionSource<object> CompletionSource;

			public MyTask(int targetValue)
			{
				CompletionSource = new TaskCompletionSource<object>();
				TargetValue = targetValue;
			}

			public int CompareTo(MyTask other)
			{
				// Ordering by target lets the Value setter stop at the first entry not yet
				// reached.
				return TargetValue.CompareTo(other.TargetValue);
			}
		}

		private MinQueue<MyTask> _tasks;

		private int _value;

		public int Value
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
						myTask.CompletionSource.SetResult(null);
					}
				}
			}
		}

		public int Count => _tasks.Count;

		public Task UntilValue(int value)
		{
			lock (_tasks)
			{
				// Equal targets count as reached, so UntilValue(Value) returns a completed task.
				if (value <= Value)
				{
					return Task.CompletedTask;
				}
				MyTask myTask = new MyTask(value);
				_tasks.Enqueue(myTask);
				return myTask.CompletionSource.Task;
			}
		}

		public Task UntilDelta(int deltaValue)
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
					// Each cancelled task makes code awaiting it throw TaskCanceledException.
					myTask.CompletionSource.SetCanceled();
				}
			}
		}

		public UntilIntTaskQueue()
		{
			_tasks = new MinQueue<MyTask>();
		}
	}
}
