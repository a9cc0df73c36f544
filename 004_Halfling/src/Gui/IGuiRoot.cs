using Halfling.Audio;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui.Components.Rects;
using System;

namespace Halfling.Gui;

/// <summary>
/// The root of a widget tree: it gives the tree its UI space, the mouse in that space, and runs
/// deferred work (layout, auto-size, transforms) before the next input or draw.
/// </summary>
public interface IGuiRoot {

    /// <summary>
    /// Occurs once input has been handled for the frame, when widgets' input results can be read.
    /// </summary>
    event EventHandler<EventArgs>? OutputRetrievable;

    /// <summary>
    /// Gets the rect of the whole UI space.
    /// </summary>
    IRectProvider RectProvider { get; }

    /// <summary>
    /// Gets the mouse location in UI space.
    /// </summary>
    Vector2 UIMouseLocation { get; }

    /// <summary>
    /// Gets how many window pixels one UI unit covers.
    /// </summary>
    float UIScale { get; }

    /// <summary>
    /// Turns a point in window pixels into UI space.
    /// </summary>
    Vector2 TransformToUI(Vector2 windowPoint);

    /// <summary>
    /// Transforms a point in UI units to window pixels.
    /// </summary>
    Vector2 TransformToPixels(Vector2 uiPoint);

    /// <summary>
    /// Transforms a rect in UI units to window pixels.
    /// </summary>
    Rect TransformToPixels(Rect uiRect);

    /// <summary>
    /// Gets the transform from window pixels to UI units.
    /// </summary>
    Matrix PixelToUIMatrix { get; }

    /// <summary>
    /// Gets the audio group for widget sounds that name none, or null.
    /// </summary>
    AudioGroup? DefaultAudioGroup { get; }

    /// <summary>
    /// Runs the callback once before the next draw. Callbacks run in ascending priority; those
    /// added while callbacks run still run in the same pass.
    /// </summary>
    void AddOneTimePreDrawCallback(Action<IGuiRoot> callback, int priority = 0);

    /// <summary>
    /// Runs the callback once before the next input or draw, whichever comes first.
    /// </summary>
    void AddOneTimePreInputOrDrawCallback(Action<IGuiRoot> callback, int priority = 0);

    /// <summary>
    /// Adds a widget that floats above the root widget (a pop-up, a menu, a tooltip).
    /// </summary>
    void AddDropTarget(Widget widget);

    /// <summary>
    /// Removes a widget added with AddDropTarget.
    /// </summary>
    void RemoveDropTarget(Widget widget);
}
