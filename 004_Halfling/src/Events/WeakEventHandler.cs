/*
 * Lets callers subscribe instance-method handlers to events found by name through reflection,
 * while holding each handler's target object only weakly. Subscribe and SubscribeStatic resolve
 * and cache the EventInfo, require its delegate type to be exactly EventHandler<TEventArgs>, wrap
 * the handler in a Subscriber, and find or create one EventState per source and event. Per-source
 * state lives in a ConditionalWeakTable keyed by the source; static events share one dictionary.
 * Each EventState attaches one handler of its own to the real event and fans each raise out to
 * live targets through cached open-instance delegates, pruning collected targets. Unsubscribe
 * matches by target and method and throws when nothing matched.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using Halfling.Pooling;

namespace Halfling.Events
{
    public static partial class WeakEventHandler
    {
        /// <summary>
        /// Per-source map from EventInfo to an EventState&lt;TEventArgs&gt;, stored as object
        /// because different events on one source can use different TEventArgs; the entry lives
        /// only as long as the source key does.
        /// </summary>
        private static readonly ConditionalWeakTable<object, Dictionary<EventInfo, object>> s_sourceObjects;
        /// <summary>
        /// Shared by every static event subscription; entries are added on first subscribe and
        /// nothing here removes them.
        /// </summary>
        private static readonly Dictionary<EventInfo, object> s_staticEvents;
        /// <summary>
        /// Keyed by type, event name and the non-public flag, so the same name looked up with and
        /// without non-public access is cached separately.
        /// </summary>
        private static readonly Dictionary<(Type, string, bool), EventInfo> s_staticEventInfoCache;

        static WeakEventHandler()
        {
            s_sourceObjects = new ConditionalWeakTable<object, Dictionary<EventInfo, object>>();
            s_staticEvents = new Dictionary<EventInfo, object>();
            s_staticEventInfoCache = new Dictionary<(Type, string, bool), EventInfo>();
        }

        /// <summary>
        /// Subscribe to a non-static event with the given name such that the reference to <paramref name="eventHandler"/>
        /// becomes weak when stored by this class.
        /// </summary>
        /// <remarks>
        /// try to keep <paramref name="eventHandler" /> alive (strong reference) so the weak reference doesn't go away.
        /// The source of the event (i.e. <paramref name="source"/>) is always referenced weakly and will automatically unsubscribe when
        /// there are no other strong references to any involved object.
        /// </remarks>
        /// <param name="eventHandler">
        /// The handler to be invoked when the event fires.
        /// </param>
        /// <param name="allowNonPublic">
        /// Whether non-public events should be considered along with public events.
        /// </param>
        public static void Subscribe<TSource, TEventArgs>(TSource source, string eventName, EventHandler<TEventArgs> eventHandler, bool allowNonPublic = false)
        where TSource : class
        {
            if (source == null) { throw new ArgumentNullException(nameof(source)); }
            if (eventName == null) { throw new ArgumentNullException(nameof(eventName)); }
            if (eventHandler == null) { throw new ArgumentNullException(nameof(eventHandler)); }

            // Looks up by the static type TSource, not source.GetType(), so an event declared only
            // on a more derived runtime type is not found; throws InvalidOperationException when
            // the name is unknown.
            EventInfo eventInfo = EventInfoCache<TSource>.Get(eventName, allowNonPublic);
            // Exact type equality: an event declared as plain EventHandler or a custom delegate
            // type is rejected, even if its signature matches.
            if (eventInfo.EventHandlerType != typeof(EventHandler<TEventArgs>))
            {
                throw new InvalidOperationException($"Expected to subscribe to event '{eventName}' of type {typeof(EventHandler<TEventArgs>)} but found event of type {eventInfo.EventHandlerType}.");
            }

            // Built before any table is touched, so the ArgumentException thrown for static-method
            // handlers or value-type targets leaves no partial state behind.
            var subscriber = new Subscriber<TEventArgs>(eventHandler);

            // Creates the per-source dictionary on first use; later calls for the same source get
            // the same instance, which also serves as the lock in SubscribeHelper.
            Dictionary<EventInfo, object> events = s_sourceObjects.GetValue(source, _ => new Dictionary<EventInfo, object>());

            SubscribeHelper(source, events, eventInfo, subscriber);
        }

        /// <summary>
        /// Subscribe to a static event with the given name such that the reference to <paramref name="eventHandler"/>
        /// becomes weak when stored by this class.
        /// </summary>
        /// <remarks>
        /// try to keep <paramref name="eventHandler" /> alive (strong reference) so the weak reference doesn't go away.
        /// </remarks>
        /// <param name="eventHandler">
        /// The handler to be invoked when the event fires.
        /// </param>
        /// <param name="allowNonPublic">
        /// Whether non-public events should be considered along with public events.
        /// </param>
        public static void SubscribeStatic<TEventArgs>(Type sourceType, string eventName, EventHandler<TEventArgs> eventHandler, bool allowNonPublic = false)
        {
            if (sourceType == null) { throw new ArgumentNullException(nameof(sourceType)); }
            if (eventName == null) { throw new ArgumentNullException(nameof(eventName)); }
            if (eventHandler == null) { throw new ArgumentNullException(nameof(eventHandler)); }

            EventInfo eventInfo = GetStaticEventInfo(sourceType, eventName, allowNonPublic);
            if (eventInfo.EventHandlerType != typeof(EventHandler<TEventArgs>))
            {
                throw new InvalidOperationException($"Expected to subscribe to static event '{eventName}' of type {typeof(EventHandler<TEventArgs>)} but found event of type {eventInfo.EventHandlerType}.");
            }

            var subscriber = new Subscriber<TEventArgs>(eventHandler);

            // A null source makes the reflective add and remove calls target the static event.
            SubscribeHelper<object, TEventArgs>(null, s_staticEvents, eventInfo, subscriber);
        }

        /// <summary>
        /// Unsubscribe from the event with the given name.
        /// </summary>
        /// <param name="eventHandler">
        /// The handler to unsubscribe.
        /// </param>
        /// <param name="allowNonPublic">
        /// Whether subscriptions to non-public events should be considered along with subscriptions to public events.
        /// </param>
        public static void Unsubscribe<TSource, TEventArgs>(TSource source, string eventName, EventHandler<TEventArgs> eventHandler, bool allowNonPublic = false)
        where TSource : class
        {
            if (source == null) { throw new ArgumentNullException(nameof(source)); }
            if (eventName == null) { throw new ArgumentNullException(nameof(eventName)); }
            if (eventHandler == null) { throw new ArgumentNullException(nameof(eventHandler)); }

            var eventInfo = EventInfoCache<TSource>.Get(eventName, allowNonPublic);
            if (eventInfo.EventHandlerType != typeof(EventHandler<TEventArgs>))
            {
                throw new InvalidOperationException($"Expected to unsubscribe from event '{eventName}' of type {typeof(EventHandler<TEventArgs>)} but found event of type {eventInfo.EventHandlerType}.");
            }

            // Fails the same way whether the source never had subscriptions or no live subscriber
            // matched the handler.
            if (s_sourceObjects.TryGetValue(source, out Dictionary<EventInfo, object> events) &&
                UnsubscribeHelper(eventName, eventHandler, events, eventInfo))
            {
                return;
            }

            throw new InvalidOperationException($"The specified event handler was not subscribed to event {eventName} on object of type {typeof(TSource)}.");
        }

        /// <summary>
        /// Unsubscribe from the static event with the given name.
        /// </summary>
        /// <param name="eventHandler">
        /// The handler to unsubscribe.
        /// </param>
        /// <param name="allowNonPublic">
        /// Whether subscriptions to non-public events should be considered along with subscriptions to public events.
        /// </param>
        public static void UnsubscribeStatic<TEventArgs>(Type sourceType, string eventName, EventHandler<TEventArgs> eventHandler, bool allowNonPublic = false)
        {
            if (sourceType == null) { throw new ArgumentNullException(nameof(sourceType)); }
            if (eventName == null) { throw new ArgumentNullException(nameof(eventName)); }
            if (eventHandler == null) { throw new ArgumentNullException(nameof(eventHandler)); }

            EventInfo eventInfo = GetStaticEventInfo(sourceType, eventName, allowNonPublic);
            if (eventInfo.EventHandlerType != typeof(EventHandler<TEventArgs>))
            {
                throw new InvalidOperationException($"Expected to unsubscribe from static event '{eventName}' of type {typeof(EventHandler<TEventArgs>)} but found event of type {eventInfo.EventHandlerType}.");
            }

            if (UnsubscribeHelper(eventName, eventHandler, s_staticEvents, eventInfo))
            {
                return;
            }

            throw new InvalidOperationException($"The specified event handler was not subscribed to static event {eventName} on type {sourceType}.");
        }

        private static void SubscribeHelper<TSource, TEventArgs>(TSource source,
                                                                 Dictionary<EventInfo, object> events,
                                                                 EventInfo eventInfo,
                                                                 Subscriber<TEventArgs> subscriber)
        {
            EventState<TEventArgs> eventState;
            // Only the find-or-create step runs under the dictionary's lock; the add itself is
            // serialized by the EventState's own lock, so different events never block each other
            // during attach.
            lock (events)
            {
                if (events.TryGetValue(eventInfo, out object existingEventState))
                {
                    // The cast holds because the caller already required the event's handler type
                    // to be EventHandler<TEventArgs>, so every state stored under this EventInfo
                    // was made with the same TEventArgs.
                    eventState = (EventState<TEventArgs>) existingEventState;
                }
                else
                {
                    eventState = new EventState<TEventArgs>(source, eventInfo);
                    // The state is never removed from the dictionary, even when its subscriber
                    // list later empties; a later subscribe reuses it and reattaches its handler.
                    events.Add(eventInfo, eventState);
                }
            }
            eventState.AddSubscriber(subscriber);
        }

        private static bool UnsubscribeHelper<TEventArgs>(string eventName,
                                                          EventHandler<TEventArgs> eventHandler,
                                                          Dictionary<EventInfo, object> events,
                                                          EventInfo eventInfo)
        {
            EventState<TEventArgs> eventState = null;
            lock (events)
            {
                if (events.TryGetValue(eventInfo, out object existingEventState))
                {
                    eventState = existingEventState as EventState<TEventArgs>;
                    if (eventState == null)
                    {
                        throw new InvalidOperationException($"Expected to unsubscribe to event '{eventName}' of type {typeof(EventHandler<TEventArgs>)} but found event of a different type.");
                    }
                }
            }
            // False when the event never had a state or when no live subscriber matched; the
            // caller turns that into an exception.
            if (eventState != null && eventState.RemoveSubscriber(eventHandler))
            {
                return true;
            }
            return false;
        }

        private static EventInfo GetStaticEventInfo(Type sourceType, string eventName, bool allowNonPublic)
        {
            // One lock guards both the lookup and the insert, so concurrent first lookups of the
            // same key cannot both add it.
            lock (s_staticEventInfoCache)
            {
                var key = (sourceType, eventName, allowNonPublic);
                if (!s_staticEventInfoCache.TryGetValue(key, out EventInfo eventInfo))
                {
                    // FlattenHierarchy lets public and protected static events declared on base
                    // types be found through sourceType.
                    BindingFlags bindingFlags = BindingFlags.Static | BindingFlags.Public | BindingFlags.FlattenHierarchy;
                    if (allowNonPublic)
                    {
                        bindingFlags |= BindingFlags.NonPublic;
                    }
                    eventInfo = sourceType.GetEvent(eventName, bindingFlags);
                    if (eventInfo == null)
                    {
                        throw new InvalidOperationException($"Type {sourceType} does not have static event '{eventName}'.");
                    }
                    // Only successful lookups are cached; a missing event throws again on every
                    // call.
                    s_staticEventInfoCache.Add(key, eventInfo);
                }
                return eventInfo;
            }
        }

        /// <summary>
        /// The container that we use to monitor for subscribers going away and to dispatch events to
        /// subscribed handlers
        /// </summary>
        private class EventState<TEventArgs>
        {
            /// <summary>
            /// Entries are added in subscribe order; dispatch walks them in that order.
            /// </summary>
            private readonly List<Subscriber<TEventArgs>> _subscribers;
            private readonly object _source;
            private readonly EventInfo _eventInfo;
            /// <summary>
            /// The one delegate this state passes to both the add and remove accessors, bound to
            /// OnSourceEventFired of this instance.
            /// </summary>
            private readonly EventHandler<TEventArgs> _handler;
            /// <summary>
            /// The list count right after the last Purge, decremented on each removal;
            /// AddSubscriber uses it as a growth threshold for deciding when to purge.
            /// </summary>
            private int _countAfterLastPurge;

            public EventState(object source, EventInfo eventInfo)
            {
                _source = source;
                _eventInfo = eventInfo;
                _subscribers = new List<Subscriber<TEventArgs>>();
                _handler = OnSourceEventFired;
            }

            public void AddSubscriber(Subscriber<TEventArgs> eventHandler)
            {
                lock (_subscribers)
                {
                    // Computed before Purge, so a list holding only dead entries counts as
                    // non-empty and does not attach the handler a second time.
                    bool wasEmpty = _subscribers.Count == 0;

                    // Do cheap growth/cleanup induced by this add before adding new listener
                    if (_subscribers.Count == _subscribers.Capacity ||
                        _subscribers.Count + 1 > _countAfterLastPurge * 2)
                    {
                        Purge();
                    }

                    _subscribers.Add(eventHandler);

                    if (wasEmpty)
                    {
                        // Attaches through the event's add accessor by reflection only on the
                        // empty-to-non-empty transition, so the real event holds at most one
                        // handler per state regardless of subscriber count.
                        _eventInfo.AddMethod.Invoke(_source, new object[] { _handler });
                    }
                }
            }

            public bool RemoveSubscriber(EventHandler<TEventArgs> eventHandler)
            {
                bool found = false;
                // Remove any subscribes based on matching the handler and source
                lock (_subscribers)
                {
                    // The index advances only when an entry is kept, because RemoveAt shifts later
                    // entries down into slot i.
                    for (int i = 0; i < _subscribers.Count;)
                    {
                        Subscriber<TEventArgs> subscriber = _subscribers[i];
                        // Dead entries met before the match are dropped on the way; entries after
                        // a match are left for a later purge.
                        if (subscriber.Target.TryGetTarget(out object target))
                        {
                            // Matches by reference identity of the target and equality of the
                            // MethodInfo, so a different delegate instance for the same method and
                            // object still unsubscribes.
                            if (target == eventHandler.Target && eventHandler.Method == subscriber.Method)
                            {
                                _subscribers.RemoveAt(i);
                                _countAfterLastPurge--;
                                found = true;
                                // Stops at the first match, so a handler subscribed twice needs
                                // two Unsubscribe calls.
                                break;
                            }
                            ++i;
                        }
                        else
                        {
                            _subscribers.RemoveAt(i);
                            _countAfterLastPurge--;
                        }
                    }

                    // Detaches once the list is empty, which can also happen when nothing matched
                    // but every entry had died.
                    if (_subscribers.Count == 0)
                    {
                        _eventInfo.RemoveMethod.Invoke(_source, new object[] { _handler });
                    }
                }

                return found;
            }

            private void OnSourceEventFired(object sender, TEventArgs args)
            {
                using (TempList<Subscriber<TEventArgs>> subscribers = TempList<Subscriber<TEventArgs>>.Alloc())
                {
                    // Take a snapshot of subscribers in case anyone subscribes/unsubscribes during dispatch
                    lock (_subscribers)
                    {
                        // Copies under the lock, then invokes with the lock released, so handlers
                        // may subscribe or unsubscribe without deadlock; those changes take effect
                        // on the next raise, and a subscriber removed mid-dispatch can still be
                        // called in this pass.
                        subscribers.AddRange(_subscribers);
                    }

                    bool foundUnreferenced = false;

                    // An exception thrown by a handler propagates out of this loop, so later
                    // subscribers in the snapshot are not called and the cleanup below is skipped
                    // for this raise.
                    for (int i = 0; i < subscribers.Count; ++i)
                    {
                        Subscriber<TEventArgs> subscriber = subscribers[i];
                        if (subscriber.Target.TryGetTarget(out object target))
                        {
                            // Dynamically-generated open invoker delegate used for static dispatch later
                            subscriber.OpenEventHandler.Invoke(target, sender, args);
                        }
                        else
                        {
                            // Dead entries are only noted here; removing them needs the lock,
                            // which is taken once after dispatch.
                            foundUnreferenced = true;
                        }
                    }

                    // Cleanup subscribers
                    if (foundUnreferenced)
                    {
                        lock (_subscribers)
                        {
                            // Re-examines the whole live list, not the snapshot, so entries that
                            // died or were added during dispatch are handled too.
                            Purge();
                            if (_subscribers.Count == 0)
                            {
                                // Detaches the handler when the purge left no subscribers, letting
                                // the source drop its reference to this state.
                                _eventInfo.RemoveMethod.Invoke(_source, new object[] { _handler });
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Callers must already hold the lock on _subscribers; both call sites do.
            /// </summary>
            private void Purge()
            {
                // Keep list of subscribers allocated in _subscribers
                for (int i = 0; i < _subscribers.Count;)
                {
                    Subscriber<TEventArgs> subscriber = _subscribers[i];
                    if (subscriber.Target.TryGetTarget(out object target))
                    {
                        ++i;
                    }
                    else
                    {
                        _subscribers.RemoveAt(i);
                    }
                }
                // Resets the growth threshold used by AddSubscriber to the number of live entries
                // just kept.
                _countAfterLastPurge = _subscribers.Count;
            }
        }

        /// <summary>
        /// A subscriber holding the handler's method and a weak reference to its target.
        /// </summary>
        private class Subscriber<TEventArgs>
        {
            /// <summary>
            /// Shared by all subscribers with the same TEventArgs and keyed by MethodInfo, so the
            /// reflective construction below runs at most roughly once per handler method even when
            /// many objects subscribe it; ConcurrentDictionary allows concurrent subscribers
            /// without a lock.
            /// </summary>
            private static readonly ConcurrentDictionary<MethodInfo, IOpenDelegate<TEventArgs>> s_openDelegates;

            public readonly MethodInfo Method;
            public readonly IOpenDelegate<TEventArgs> OpenEventHandler;
            public readonly WeakReference<object> Target;

            public Subscriber(EventHandler<TEventArgs> eventHandler)
            {
                // A delegate over a static method has no target, so there would be nothing to hold
                // weakly.
                if (eventHandler.Target == null)
                {
                    throw new ArgumentException("Only instance methods are supported.", nameof(eventHandler));
                }
                Method = eventHandler.Method;
                // Caches the strongly-typed delegates based on the MethodInfo
                // emitting them as needed by creating an open-instance delegate
                OpenEventHandler = s_openDelegates.GetOrAdd(Method,
                    mi =>
                    {
                        if (mi.IsStatic)
                        {
                            throw new ArgumentException("Only instance methods are supported.", nameof(eventHandler));
                        }

                        // Value types are rejected because OpenDelegate constrains its target type
                        // to class.
                        if (mi.DeclaringType.IsValueType)
                        {
                            throw new ArgumentException("Value types are not supported.", nameof(eventHandler));
                        }

                        // The target type is known only at run time from the MethodInfo, so the
                        // closed OpenDelegate<DeclaringType, TEventArgs> is built by reflection
                        // and used through the non-generic-target interface.
                        Type openEventHandlerType = typeof(OpenDelegate<,>).MakeGenericType(mi.DeclaringType, typeof(TEventArgs));
                        ConstructorInfo openEventConstructor = openEventHandlerType.GetConstructor(new[] { typeof(MethodInfo) });
                        
                        return (IOpenDelegate<TEventArgs>)openEventConstructor.Invoke(new object[] { mi });
                    });

                // Only the target is held, and weakly; the incoming delegate itself is not stored,
                // so the subscription lives exactly as long as something else keeps the target
                // object alive.
                Target = new WeakReference<object>(eventHandler.Target);
            }

            static Subscriber()
            {
                s_openDelegates = new ConcurrentDictionary<MethodInfo, IOpenDelegate<TEventArgs>>();
            }
        }

        /// <summary>
        /// Used for storing the openEventHandler
        /// </summary>
        private class OpenDelegate<TTarget, TEventArgs> : IOpenDelegate<TEventArgs> where TTarget : class
        {
            // A method that takes the target reference and an EventArgs and dispatches it to an instance method on the target
            public delegate void OpenEventHandler(TTarget target, object sender, TEventArgs e);

            private readonly OpenEventHandler _openInvoker;

            public OpenDelegate(MethodInfo method)
            {
                // A null first argument with an instance method yields an open-instance delegate
                // whose first parameter supplies the instance; this throws if the method's
                // parameters do not match (object, TEventArgs).
                _openInvoker = (OpenEventHandler) Delegate.CreateDelegate(typeof(OpenEventHandler), null, method);
            }

            public void Invoke(object target, object sender, TEventArgs e)
            {
                // The cast succeeds because the target came from a delegate over a method declared
                // on TTarget or a type derived from it.
                _openInvoker((TTarget) target, sender, e);
            }
        }

        /// <summary>
        /// Generic static class: each TSource gets its own dictionary and lock, so lookups for
        /// different source types never contend.
        /// </summary>
        private static class EventInfoCache<TSource>
        {
            private static readonly Dictionary<(string, bool), EventInfo> s_cache;

            public static EventInfo Get(string eventName, bool allowNonPublic)
            {
                lock (s_cache)
                {
                    var key = (eventName, allowNonPublic);
                    if (!s_cache.TryGetValue(key, out EventInfo eventInfo))
                    {
                        // Instance members inherited publicly are found without extra flags;
                        // FlattenHierarchy only affects static members, so it has no effect on
                        // this instance lookup.
                        BindingFlags bindingFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.FlattenHierarchy;
                        if (allowNonPublic)
                        {
                            bindingFlags |= BindingFlags.NonPublic;
                        }

                        eventInfo = typeof(TSource).GetEvent(eventName, bindingFlags);
                        if (eventInfo == null)
                        {
                            throw new InvalidOperationException($"Object of type {typeof(TSource)} does not have non-static event '{eventName}'.");
                        }
                        // Added only after a successful lookup, so an unknown name keeps throwing
                        // on every call rather than caching null.
                        s_cache.Add(key, eventInfo);
                    }
                    return eventInfo;
                }
            }

            static EventInfoCache()
            {
                // Runs once per closed TSource type before the first Get on it.
                s_cache = new Dictionary<(string, bool), EventInfo>();
            }
        }
    }
}
