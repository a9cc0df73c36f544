/*
 * Supplies a screen rectangle covering a whole window: origin at zero, size equal to the window's
 * size. The rectangle and its three change events live in an inner SimpleRectProvider, and the
 * events and ScreenRect here just forward to it. Assigning Window moves a weak subscription to
 * that window's "ResizedOrModeChanged" event, and each resize replaces the rectangle with the new
 * size.
 */
using System;

using Halfling.Geometry;

using Halfling.Windows;
using Halfling.Events;

namespace Halfling.Gui.Components.Rects
{
    public partial class FullWindowRectProvider
    {
        public event EventHandler<RectEventArgs> ScreenRectChanged
        {
            add { _srp.ScreenRectChanged += value; }
            remove { _srp.ScreenRectChanged -= value; }
        }

        public event EventHandler<RectEventArgs> ScreenRectLocationChanged
        {
            add { _srp.ScreenRectLocationChanged += value; }
            remove { _srp.ScreenRectLocationChanged -= value; }
        }

        public event EventHandler<RectEventArgs> ScreenRectSizeChanged
        {
            add { _srp.ScreenRectSizeChanged += value; }
            remove { _srp.ScreenRectSizeChanged -= value; }
        }

        public Rect ScreenRect { get { return _srp.ScreenRect; } }

        public Window Window
        {
            get { return p_window; }
            set
            {
                if (value != p_window)
                {
                    // Detach from the old window first so its later resizes no longer overwrite
                    // the rectangle; setting null leaves the last rectangle in place.
                    if (p_window != null)
                        WeakEventHandler.Unsubscribe<Window, EventArgs>(p_window, "ResizedOrModeChanged",
                                                                        OnWindowResized);

                    p_window = value;

                    if (p_window != null)
                    {
                        WeakEventHandler.Subscribe<Window, EventArgs>(p_window, "ResizedOrModeChanged",
                                                                      OnWindowResized);

                        // Sync now, because no resize event reports the window's current size.
                        _srp.ScreenRect = new Rect(Vector2.Zero, p_window.Size);
                    }
                }

            }
        }

        public FullWindowRectProvider(Window window)
        {
            _srp = new SimpleRectProvider(Rect.Zero, this);
            // Goes through the setter so the subscription and initial rectangle are set up.
            Window = window;
        }

        public FullWindowRectProvider(Vector2 defaultSize)
        {
            _srp = new SimpleRectProvider(Rect.Zero, this);
            // Without a window nothing ever resizes this, so the rectangle stays at defaultSize.
            _srp.ScreenRect = new Rect(Vector2.Zero, defaultSize);
        }

        private void OnWindowResized(object sender, EventArgs e)
        {
            _srp.ScreenRect = new Rect(Vector2.Zero, Window.Size);
        }

    }
}
