/*
 * Extension helpers for GUI widgets: a short money string escaped for XML text, handlers that run
 * every frame only while a widget is active or a text field is focused, alpha fades driven by the
 * app clock, and removal of a widget from its parent. Each "while" helper subscribes two lambdas
 * that add the handler on activation or focus and remove it on deactivation or defocus. It also
 * adds the handler at once if that state already holds. The fades step once per frame by awaiting
 * the widget's BeforeFrameDraw event, and finish by setting alpha exactly.
 */
using System;
using System.Threading.Tasks;
using Halfling;
using Halfling.Async;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.Gui.Components.Focus;
using Halfling.Timing;

namespace Garvetix.Game.Gui;

internal static class Extensions
{
    /// <summary>
    /// The short money form (e.g. with a K or M suffix), escaped to sit inside XML-formatted text
    /// that the caller colours.
    /// </summary>
    public static string ToXmlShortMoneyString(this int money) => money.ToShortMoneyString().EscapeForXml();

    /// <summary>
    /// The Activated and Deactivated lambdas stay subscribed for the widget's lifetime. Only the
    /// handler itself moves on and off BeforeFrameInput. Calling this twice with one handler
    /// subscribes it twice.
    /// </summary>
    public static void BeforeInputWhileActive(this Widget widget, EventHandler<EventArgs> handler)
    {
        widget.Activated += (a, b) => widget.BeforeFrameInput += handler;
        widget.Deactivated += (a, b) => widget.BeforeFrameInput -= handler;

        if (widget.IsActive)
        {
            widget.BeforeFrameInput += handler;
        }
    }

    public static void AfterInputWhileActive(this Widget widget, EventHandler<EventArgs> handler)
    {
        widget.Activated += (a, b) => widget.AfterFrameInput += handler;
        widget.Deactivated += (a, b) => widget.AfterFrameInput -= handler;

        if (widget.IsActive)
        {
            widget.AfterFrameInput += handler;
        }
    }

    /// <summary>
    /// Same pattern as the activity helpers, but keyed on the field's FocusController. The handler
    /// runs only while the field has focus, not merely while it is active.
    /// </summary>
    public static void BeforeInputWhileFocused(this TextEditField widget, EventHandler<EventArgs> handler)
    {
        widget.FocusController.Focused += (a, b) => widget.BeforeFrameInput += handler;
        widget.FocusController.Defocused += (a, b) => widget.BeforeFrameInput -= handler;

        if (widget.FocusController.IsFocused)
        {
            widget.BeforeFrameInput += handler;
        }
    }

    public static void AfterInputWhileFocused(this TextEditField widget, EventHandler<EventArgs> handler)
    {
        widget.FocusController.Focused += (a, b) => widget.AfterFrameInput += handler;
        widget.FocusController.Defocused += (a, b) => widget.AfterFrameInput -= handler;

        if (widget.FocusController.IsFocused)
        {
            widget.AfterFrameInput += handler;
        }
    }

    public static void BeforeDrawWhileActive(this Widget widget, EventHandler<EventArgs> handler)
    {
        widget.Activated += (a, b) => widget.BeforeFrameDraw += handler;
        widget.Deactivated += (a, b) => widget.BeforeFrameDraw -= handler;

        if (widget.IsActive)
        {
            widget.BeforeFrameDraw += handler;
        }
    }

    public static void AfterDrawWhileActive(this Widget widget, EventHandler<EventArgs> handler)
    {
        widget.Activated += (a, b) => widget.AfterFrameDraw += handler;
        widget.Deactivated += (a, b) => widget.AfterFrameDraw -= handler;

        if (widget.IsActive)
        {
            widget.AfterFrameDraw += handler;
        }
    }

    /// <summary>
    /// Alpha is InverseLerp(start, end, now). For example, 0.25 into a 0.5 duration gives alpha
    /// 0.5. With a zero or negative duration the loop is skipped and alpha jumps straight to 1.
    /// </summary>
    public static async Task FadeIn(this Widget w, Time duration)
    {
        var startTime = App.Clock.Time;
        var endTime = startTime + duration;

        while (App.Clock.Time < endTime)
        {
            // Read, change and write back so that only the alpha channel of the colour scale
            // changes.
            var scale = w.RenderSettings.ColorScale;
            scale.A = Mathx.InverseLerp(startTime, endTime, App.Clock.Time);
            w.RenderSettings.ColorScale = scale;

            // Waits for the widget's next BeforeFrameDraw, so alpha is updated once per drawn
            // frame rather than in a busy loop.
            await Until.Event(
                handler => w.BeforeFrameDraw += handler,
                handler => w.BeforeFrameDraw -= handler);
        }

        // The last in-loop value is below 1, so the final alpha is set explicitly.
        var endScale = w.RenderSettings.ColorScale;
        endScale.A = 1.0f;
        w.RenderSettings.ColorScale = endScale;
    }

    public static async Task FadeOut(this Widget w, Time duration)
    {
        var startTime = App.Clock.Time;
        var endTime = startTime + duration;

        while (App.Clock.Time < endTime)
        {
            var scale = w.RenderSettings.ColorScale;
            // Swapping the bounds makes alpha fall from 1 to 0. For example, 0.25 into a 1.0
            // duration gives (0.25 - 1) / (0 - 1) = 0.75.
            scale.A = Mathx.InverseLerp(endTime, startTime, App.Clock.Time);
            w.RenderSettings.ColorScale = scale;

            await Until.Event(
                handler => w.BeforeFrameDraw += handler,
                handler => w.BeforeFrameDraw -= handler);
        }

        var endScale = w.RenderSettings.ColorScale;
        endScale.A = 0.0f;
        w.RenderSettings.ColorScale = endScale;
    }

    /// <summary>
    /// Only the two child-container types below are handled. A null parent or any other parent type
    /// falls through to the exception.
    /// </summary>
    public static void Unparent(this Widget w)
    {
        if (w.Parent is Halfling.Gui.Components.Children.WidgetChildren<Widget> multiChild)
        {
            multiChild.Remove(w);
        }
        else if (w.Parent is Halfling.Gui.Components.Children.WidgetSingleChild<Widget> singleChild)
        {
            singleChild.Child = null;
        }
        else
        {
            throw new InvalidOperationException("Unable to remove widget from parent.");
        }
    }
}
