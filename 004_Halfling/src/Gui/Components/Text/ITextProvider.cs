using Halfling.Events;
using System;

namespace Halfling.Gui.Components.Text;

/// <summary>
/// Provides a text and tells when it changes.
/// </summary>
public interface ITextProvider {

    event EventHandler<ValueChangedEventArgs<string>> TextChanged;

    string Text { get; }
}
