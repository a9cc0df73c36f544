namespace Halfling.Gui.Components.Toggles;

/// <summary>
/// A toggle set by hand through IsOn.
/// </summary>
public class SimpleToggle : Toggle {

    private bool _isOn;

    /// <summary>
    /// Gets or sets whether the toggle is on.
    /// </summary>
    public bool IsOn {
        get => _isOn;
        set {
            if (value != _isOn) {
                _isOn = value;
                OnValueChanged();
            }
        }
    }

    public override bool Value => _isOn;

    public SimpleToggle(bool isOn = false) {
        _isOn = isOn;
    }
}
