using System;
using System.Threading.Tasks;

namespace Halfling.Async
{
	/// <summary>
	/// Awaitable waits for events.
	/// </summary>
	public static class Until
	{
		/// <summary>
		/// A task that completes the next time the event fires, with the event's arguments. The
		/// handler is attached through <paramref name="subscribe"/> now and detached through
		/// <paramref name="unsubscribe"/> when the event fires, so it runs once.
		/// </summary>
		public static Task<TEventArgs> Event<TEventArgs>(Action<EventHandler<TEventArgs>> subscribe, Action<EventHandler<TEventArgs>> unsubscribe)
		{
			if (subscribe == null)
				throw new ArgumentNullException(nameof(subscribe));
			if (unsubscribe == null)
				throw new ArgumentNullException(nameof(unsubscribe));

			var source = new TaskCompletionSource<TEventArgs>();
			EventHandler<TEventArgs>? handler = null;
			handler = (sender, e) =>
			{
				unsubscribe(handler!);
				source.TrySetResult(e);
			};
			subscribe(handler);
			return source.Task;
		}

		/// <summary>
		/// <see cref="Event{TEventArgs}"/> for events of plain <see cref="EventArgs"/>.
		/// </summary>
		public static Task<EventArgs> Event(Action<EventHandler<EventArgs>> subscribe, Action<EventHandler<EventArgs>> unsubscribe)
		{
			return Event<EventArgs>(subscribe, unsubscribe);
		}
	}
}
