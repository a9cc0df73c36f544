using Halfling.Events;
using System;

namespace Halfling.Gui.Components.Values;

/// <summary>
/// Provides a value and tells when it changes.
/// </summary>
public interface IValueProvider<TValue> {

    event EventHandler<ValueChangedEventArgs<TValue>> ValueChanged;

    TValue Value { get; }
}
