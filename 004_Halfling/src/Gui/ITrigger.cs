using System;

namespace Halfling.Gui;

/// <summary>
/// Something that fires now and then: a button click, a hotkey.
/// </summary>
public interface ITrigger {

    event EventHandler<EventArgs> Triggered;
}
