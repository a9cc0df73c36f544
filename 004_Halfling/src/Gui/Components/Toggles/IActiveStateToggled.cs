namespace Halfling.Gui.Components.Toggles;

/// <summary>
/// Something whose active state a toggle can drive: a widget (SelfActive) or a component.
/// </summary>
public interface IActiveStateToggled {

    bool Active { get; set; }
}
