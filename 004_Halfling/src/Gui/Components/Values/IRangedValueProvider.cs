using Halfling.Events;
using System;

namespace Halfling.Gui.Components.Values;

/// <summary>
/// A value that lies between a minimum and a maximum, both of which may change.
/// </summary>
public interface IRangedValueProvider<TValue> : IValueProvider<TValue> {

    event EventHandler<ValueChangedEventArgs<TValue>> MinValueChanged;

    event EventHandler<ValueChangedEventArgs<TValue>> MaxValueChanged;

    TValue MinValue { get; }

    TValue MaxValue { get; }
}
