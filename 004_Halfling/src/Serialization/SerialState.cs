using System;
using System.Collections.Generic;
using System.Threading;

namespace Halfling.Serialization
{
    /// <summary>
    /// Custom objects handed to the code that runs during a read or write (constructors, content
    /// readers...). Operations nest per thread; a lookup that fails in the current operation goes
    /// on to the operation it was begun in.
    /// </summary>
    public class SerialState : IDisposable
    {
        private static readonly ThreadLocal<SerialState?> s_current = new ThreadLocal<SerialState?>();

        private readonly SerialState? _outer;
        private readonly Dictionary<string, object?> _namedObjects = new Dictionary<string, object?>();
        private readonly List<object> _objects = new List<object>();
        private readonly Dictionary<object, object> _trackedObjects = new Dictionary<object, object>();
        private bool _isSerializerOperation;
        private bool _disposed;

        private SerialState(SerialState? outer)
        {
            _outer = outer;
        }

        /// <summary>
        /// The innermost operation of this thread; an empty one when none was begun.
        /// </summary>
        public static SerialState CurrentOperation => s_current.Value ??= new SerialState(null);

        /// <summary>
        /// Begins a nested operation, ended by disposing it.
        /// </summary>
        /// <param name="customObject">Set as a custom object of the new operation when not null.</param>
        public static SerialState BeginOperation(object? customObject = null)
        {
            var state = new SerialState(s_current.Value);
            s_current.Value = state;
            if (customObject != null)
                state.SetCustomObject(customObject);
            return state;
        }

        /// <summary>
        /// Makes <paramref name="obj"/> findable by its type (and the types it derives from).
        /// </summary>
        public void SetCustomObject(object obj)
        {
            if (obj == null) throw new ArgumentNullException(nameof(obj));
            _objects.Insert(0, obj);
        }

        /// <summary>
        /// Same as <see cref="SetCustomObject(object)"/>, with the type named by the caller.
        /// </summary>
        public void SetCustomObject<T>(T obj)
        {
            SetCustomObject((object)obj!);
        }

        public void SetCustomObject(string key, object? obj)
        {
            _namedObjects[key] = obj;
        }

        public T GetCustomObject<T>()
        {
            if (TryGetCustomObject(out T? obj))
                return obj!;
            throw new KeyNotFoundException($"No custom object of type {typeof(T)} in the serialization state.");
        }

        public T GetCustomObject<T>(string key)
        {
            if (TryGetCustomObject(key, out var obj))
                return (T)obj!;
            throw new KeyNotFoundException($"No custom object named \"{key}\" in the serialization state.");
        }

        public bool TryGetCustomObject<T>(out T? obj)
        {
            for (var state = this; state != null; state = state._outer)
            {
                foreach (var o in state._objects)
                {
                    if (o is T t)
                    {
                        obj = t;
                        return true;
                    }
                }
            }
            obj = default;
            return false;
        }

        public bool TryGetCustomObject(string key, out object? obj)
        {
            for (var state = this; state != null; state = state._outer)
            {
                if (state._namedObjects.TryGetValue(key, out obj))
                    return true;
            }
            obj = null;
            return false;
        }

        /// <summary>
        /// Records the object read from the source with the given key (a reader's SourceKey), so
        /// that later references to that source give this same object. A constructor calls this
        /// before reading members that may refer back to the object itself.
        /// </summary>
        public void TrackObject(object? key, object obj)
        {
            if (key == null)
                return;
            var state = this;
            while (!state._isSerializerOperation && state._outer != null)
                state = state._outer;
            state._trackedObjects[key] = obj;
        }

        /// <summary>
        /// Finds the object recorded for a source key in this operation or the ones around it.
        /// </summary>
        public bool TryGetTrackedObject(object key, out object? obj)
        {
            for (var state = this; state != null; state = state._outer)
            {
                if (state._trackedObjects.TryGetValue(key, out var found))
                {
                    obj = found;
                    return true;
                }
            }
            obj = null;
            return false;
        }

        /// <summary>
        /// Begins the operation of one top-level read or write; objects tracked inside it stay
        /// known until it ends.
        /// </summary>
        internal static SerialState BeginSerializerOperation()
        {
            var state = BeginOperation();
            state._isSerializerOperation = true;
            return state;
        }

        public void Dispose()
        {
            if (_disposed)
                return;
            _disposed = true;
            if (s_current.Value == this)
                s_current.Value = _outer;
        }
    }
}
