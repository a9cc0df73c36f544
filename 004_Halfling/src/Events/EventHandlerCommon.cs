/*
 * Wraps an instance-method event handler so the subscribed delegate reaches its target only
 * through a weak reference. Create builds the wrapper type for the method's declaring type through
 * reflection and returns its Handler. On each raise, the handler forwards to a live target through
 * an open delegate; once the target is collected, it passes itself to the unregister callback
 * once.
 */
using System;
using System.Reflection;

namespace Halfling.Events {
    public static partial class WeakEventHandler<E> where E : EventArgs {
        /// <summary>
        /// Detaches a weak handler from its event once the handler's target has been collected.
        /// </summary>
        public delegate void UnregisterCallback(EventHandler<E> eventHandler);

        private interface IWeakEventHandler {
            EventHandler<E> Handler { get; }
        }

        public static EventHandler<E> Create(
            EventHandler<E> eventHandler, UnregisterCallback onUnregister) {
            if (eventHandler == null) {
                throw new ArgumentNullException("eventHandler");
            }

            // The wrapper needs an instance to hold weakly and to pass as the open delegate's
            // first argument, so static or targetless handlers are refused.
            if (eventHandler.Method.IsStatic || eventHandler.Target == null) {
                throw new ArgumentException("Only instance methods are supported.", "eventHandler");
            }

            // Reflection sets T to the method's declaring type at run time, so the target cast and
            // the open delegate's signature fit the method.
            Type wehType = typeof(WeakEventHandler<>.WeakEventHandlerImpl<>).MakeGenericType(
                typeof(E), eventHandler.Method.DeclaringType);
            ConstructorInfo wehConstructor = wehType.GetConstructor(
                new Type[] { typeof(EventHandler<E>), typeof(UnregisterCallback) });
            IWeakEventHandler weh = (IWeakEventHandler)wehConstructor.Invoke(
                new Object[] { eventHandler, onUnregister });
            return weh.Handler;
        }

        private partial class WeakEventHandlerImpl<T> : IWeakEventHandler where T : class {
            private delegate void OpenEventHandler(T @this, object sender, E e);

            private readonly WeakReference<T> _targetRef;
            private readonly OpenEventHandler _openHandler;
            private UnregisterCallback _onUnregister;

            /// <summary>
            /// The handler to subscribe; it holds only this instance, never the target.
            /// </summary>
            public EventHandler<E> Handler { get; }

            public WeakEventHandlerImpl(EventHandler<E> eventHandler, UnregisterCallback onUnregister) {
                _targetRef = new WeakReference<T>((T)eventHandler.Target);
                // A null target binds the method open, so the instance becomes the first parameter
                // and this delegate keeps no reference to it.
                _openHandler = (OpenEventHandler)Delegate.CreateDelegate(
                    typeof(OpenEventHandler), null, eventHandler.Method);
                Handler = Invoke;
                _onUnregister = onUnregister;
            }

            private void Invoke(object sender, E e) {
                if (_targetRef.TryGetTarget(out T target)) {
                    _openHandler.Invoke(target, sender, e);
                } else if (_onUnregister != null) {
                    _onUnregister.Invoke(Handler);
                    // Clearing the callback makes later raises after collection do nothing.
                    _onUnregister = null;
                }
            }
        }
    }
}
