using System;
using System.Collections.Generic;
using Halfling.Events;

namespace Halfling;

/// <summary>
/// A value held by reference, so it can be shared, stored in reference-only tables or changed in
/// place. <see cref="ValueChanged"/> fires when a set changes the value.
/// </summary>
public class Wrapper<T> {
    private T _value;

    public Wrapper() {
        _value = default!;
    }

    public Wrapper(T value) {
        _value = value;
    }

    /// <summary>
    /// Raised after a set that changed the value; setting the value it already holds raises
    /// nothing.
    /// </summary>
    public event EventHandler<ValueChangedEventArgs<T>>? ValueChanged;

    public T Value {
        get => _value;
        set {
            T oldValue = _value;
            if (EqualityComparer<T>.Default.Equals(oldValue, value))
                return;

            _value = value;
            ValueChanged?.Invoke(this, new ValueChangedEventArgs<T>(oldValue, value));
        }
    }

    public override string ToString() => _value?.ToString() ?? "";
}
