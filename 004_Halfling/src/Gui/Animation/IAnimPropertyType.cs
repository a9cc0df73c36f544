namespace Halfling.Gui.Animation;

/// <summary>
/// One animatable number of a widget's render settings (the X offset, the red channel...).
/// </summary>
public interface IAnimPropertyType {

    float GetCurrentValue(Widget widget);

    void SetValue(Widget widget, float value);
}
