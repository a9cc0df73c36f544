using System;
using System.Collections.Generic;
using System.Linq;

namespace Halfling.Serialization
{
    /// <summary>
    /// Serializers handed to a generic reader or writer: while a value is read or written through
    /// it, they are asked first, also for the values nested in that value. Also keeps a serializer
    /// from being chosen again for the value it is itself writing or reading: when it hands that
    /// value (same type, same place) back to the serializer, the next way is taken.
    /// </summary>
    internal static class CustomSerializerScope
    {
        [ThreadStatic]
        private static List<object[]>? s_scopes;

        [ThreadStatic]
        private static List<(object Serializer, Type Type, object Place)>? s_active;

        [ThreadStatic]
        private static object? s_callingPlace;

        /// <summary>
        /// Records that <paramref name="serializer"/> is writing or reading a value of
        /// <paramref name="type"/> at <paramref name="place"/> (a destination, a source, or the
        /// generic writer's or reader's place) until disposed.
        /// </summary>
        public static IDisposable Enter(object serializer, Type type, object place)
        {
            (s_active ??= new List<(object, Type, object)>()).Add((serializer, type, place));
            return new Active(s_active.Count - 1);
        }

        /// <summary>
        /// Whether <paramref name="serializer"/> is already busy with a value of
        /// <paramref name="type"/> at one of these places.
        /// </summary>
        public static bool IsActive(object serializer, Type type, object? place, object? otherPlace)
        {
            if (s_active == null)
                return false;
            foreach (var (activeSerializer, activeType, activePlace) in s_active)
            {
                if (ReferenceEquals(activeSerializer, serializer) && activeType == type &&
                    (ReferenceEquals(activePlace, place) || ReferenceEquals(activePlace, otherPlace)))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Notes the generic place a value is about to be written to or read from, for the
        /// serializer call that follows.
        /// </summary>
        public static void SetCallingPlace(object? place)
        {
            s_callingPlace = place;
        }

        public static object? TakeCallingPlace()
        {
            var place = s_callingPlace;
            s_callingPlace = null;
            return place;
        }

        private sealed class Active : IDisposable
        {
            private readonly int _index;
            private bool _ended;

            public Active(int index)
            {
                _index = index;
            }

            public void Dispose()
            {
                if (_ended)
                    return;
                _ended = true;
                s_active!.RemoveRange(_index, s_active.Count - _index);
            }
        }

        /// <summary>
        /// The serializers of every scope now open, innermost first.
        /// </summary>
        public static IEnumerable<object> Current
        {
            get
            {
                var scopes = s_scopes;
                if (scopes == null || scopes.Count == 0)
                    return Array.Empty<object>();
                return Enumerable.Range(0, scopes.Count).Reverse().SelectMany(i => scopes[i]);
            }
        }

        public static IDisposable? Begin(object[]? serializers)
        {
            if (serializers == null || serializers.Length == 0)
                return null;
            (s_scopes ??= new List<object[]>()).Add(serializers);
            return new Scope();
        }

        private sealed class Scope : IDisposable
        {
            private bool _ended;

            public void Dispose()
            {
                if (_ended)
                    return;
                _ended = true;
                s_scopes!.RemoveAt(s_scopes.Count - 1);
            }
        }
    }
}
