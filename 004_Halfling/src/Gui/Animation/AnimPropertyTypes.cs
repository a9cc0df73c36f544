/*
 * Exposes each animatable number of Widget.RenderSettings as one shared IAnimPropertyType, built
 * from a getter and a setter delegate. Influencers pass these instances to
 * IAnimPropertyValues.AddValue, and WidgetAnimator's value tables are keyed by them. Rotation is
 * read as radians and written back through new Angle(v).
 */
using Halfling.Geometry;
using Halfling.Graphics;
using System;

namespace Halfling.Gui.Animation;

/// <summary>
/// The animatable numbers of Widget.RenderSettings.
/// </summary>
public static class AnimPropertyTypes {

    /// <summary>
    /// The setter builds a new Vector2 that keeps the current Y, so writing X leaves Y unchanged.
    /// OffsetY, ScaleX and ScaleY do the same for their other component.
    /// </summary>
    public static IAnimPropertyType OffsetX { get; } = new Property(
        w => w.RenderSettings.LocationOffset.X,
        (w, v) => w.RenderSettings.LocationOffset = new Vector2(v, w.RenderSettings.LocationOffset.Y));

    public static IAnimPropertyType OffsetY { get; } = new Property(
        w => w.RenderSettings.LocationOffset.Y,
        (w, v) => w.RenderSettings.LocationOffset = new Vector2(w.RenderSettings.LocationOffset.X, v));

    public static IAnimPropertyType ScaleX { get; } = new Property(
        w => w.RenderSettings.ScaleFactor.X,
        (w, v) => w.RenderSettings.ScaleFactor = new Vector2(v, w.RenderSettings.ScaleFactor.Y));

    public static IAnimPropertyType ScaleY { get; } = new Property(
        w => w.RenderSettings.ScaleFactor.Y,
        (w, v) => w.RenderSettings.ScaleFactor = new Vector2(w.RenderSettings.ScaleFactor.X, v));

    /// <summary>The rotation, in radians.</summary>
    public static IAnimPropertyType Rotation { get; } = new Property(
        w => w.RenderSettings.Rotation.ToRadians(),
        (w, v) => w.RenderSettings.Rotation = new Angle(v));

    /// <summary>
    /// The current ColorScale is read into a local, one channel is set, and the local is assigned
    /// back. The other three channels keep their current values.
    /// </summary>
    public static IAnimPropertyType ColorR { get; } = new Property(
        w => w.RenderSettings.ColorScale.R,
        (w, v) => { Color c = w.RenderSettings.ColorScale; c.R = v; w.RenderSettings.ColorScale = c; });

    public static IAnimPropertyType ColorG { get; } = new Property(
        w => w.RenderSettings.ColorScale.G,
        (w, v) => { Color c = w.RenderSettings.ColorScale; c.G = v; w.RenderSettings.ColorScale = c; });

    public static IAnimPropertyType ColorB { get; } = new Property(
        w => w.RenderSettings.ColorScale.B,
        (w, v) => { Color c = w.RenderSettings.ColorScale; c.B = v; w.RenderSettings.ColorScale = c; });

    public static IAnimPropertyType ColorA { get; } = new Property(
        w => w.RenderSettings.ColorScale.A,
        (w, v) => { Color c = w.RenderSettings.ColorScale; c.A = v; w.RenderSettings.ColorScale = c; });

    /// <summary>
    /// Property does not override Equals, so each static instance is its own dictionary key by
    /// reference. Two Property objects over the same getter would still count as separate
    /// properties.
    /// </summary>
    private sealed class Property : IAnimPropertyType {

        private readonly Func<Widget, float> _get;
        private readonly Action<Widget, float> _set;

        public Property(Func<Widget, float> get, Action<Widget, float> set) {
            _get = get;
            _set = set;
        }

        /// <summary>
        /// Reads straight from the widget's render settings on each call, with no caching.
        /// </summary>
        public float GetCurrentValue(Widget widget) => _get(widget);

        public void SetValue(Widget widget, float value) => _set(widget, value);
    }
}
