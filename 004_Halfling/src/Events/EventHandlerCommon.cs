using System;
using System.Reflection;

namespace Halfling.Events {
    public partial class ValueChangedEventArgs<TValue> : EventArgs {
        public ValueChangedEventArgs(TValue oldValue, TValue newValue) {
            OldValue = oldValue;
            NewValue = newValue;
        }
    }

    public partial class CollectionItemEventArgs<TItem> : EventArgs {
        public CollectionItemEventArgs(TItem item) {
            Item = item;
        }
    }

    public static partial class WeakEventHandler<E> where E : EventArgs {
        public static EventHandler<E> Create(
            EventHandler<E> eventHandler, UnregisterCallback onUnregister) {
            if (eventHandler == null) {
                throw new ArgumentNullException("eventHandler");
            }

            // Only an instance target can be held weakly; a static method or a delegate with no
            // target has nothing to collect, so it is rejected here.
            if (eventHandler.Method.IsStatic || eventHandler.Target == null) {
                throw new ArgumentException("Only instance methods are supported.", "eventHandler");
            }

            // The impl is closed over the method's declaring type so the target can be cast to it
            // and passed to an open delegate.
            Type wehType = typeof(WeakEventHandler<>.WeakEventHandlerImpl<>).MakeGenericType(
                typeof(E), eventHandler.Method.DeclaringType);
            ConstructorInfo wehConstructor = wehType.GetConstructor(
                new Type[] { typeof(EventHandler<E>), typeof(UnregisterCallback) });
            IWeakEventHandler weh = (IWeakEventHandler)wehConstructor.Invoke(
                new Object[] { eventHandler, onUnregister });
            return weh.Handler;
        }

        private partial class WeakEventHandlerImpl<T> where T : class {
            public WeakEventHandlerImpl(EventHandler<E> eventHandler, UnregisterCallback onUnregister) {
                _targetRef = new WeakReference<T>((T)eventHandler.Target);
                // The open delegate takes the target as its first argument, so it keeps no strong
                // reference that would keep the listener alive.
                _openHandler = (OpenEventHandler)Delegate.CreateDelegate(
                    typeof(OpenEventHandler), null, eventHandler.Method);
                // Handler wraps only this instance, so the listener stays collectable while the
                // event source holds it.
                Handler = Invoke;
                _onUnregister = onUnregister;
            }

            private void Invoke(object sender, E e) {
                if (_targetRef.TryGetTarget(out T target)) {
                    _openHandler.Invoke(target, sender, e);
                } else if (_onUnregister != null) {
                    _onUnregister.Invoke(Handler);
                    _onUnregister = null;
                }
            }
        }
    }
}
