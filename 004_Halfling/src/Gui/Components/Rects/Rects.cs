using Halfling.Geometry;
using Halfling.Windows;

namespace Halfling.Gui.Components.Rects
{
    public partial class RectEventArgs : System.EventArgs
    {
        public RectEventArgs(Rect newRect, Rect? oldRect)
        {
            NewRect = newRect;
            OldRect = oldRect;
        }
    }

    public partial class FullWindowRectProvider
    {
        public Rect ScreenRect => _srp.ScreenRect;
        public Window Window
        {
            get => p_window;
            set
            {
                // Assigning the same window is a no-op, which avoids subscribing twice.
                if (value != p_window)
                {
                    // Assigning null only detaches; the rect keeps its last size.
                    if (p_window != null)
                    {
                        // Detach before swapping windows, so a previous window no longer drives
                        // this rect.
                        p_window.ResizedOrModeChanged -= _onWindowResized;
                        _onWindowResized = null;
                    }
                    p_window = value;
                    if (p_window != null)
                    {
                        // The weak handler keeps the window from holding this provider alive; the
                        // removal callback lets it detach itself from the window once the provider
                        // is gone.
                        _onWindowResized = Halfling.Events.WeakEventHandler<System.EventArgs>.Create(
                            OnWindowResized, e => p_window.ResizedOrModeChanged -= e);
                        p_window.ResizedOrModeChanged += _onWindowResized;
                        // Set the rect now, because no resize event fires for the window's current
                        // size.
                        _srp.ScreenRect = new Rect(Vector2D.Zero, p_window.Size);
                    }
                }
            }
        }

        public FullWindowRectProvider(Window window)
        {
            _srp = new SimpleRectProvider(Rect.Zero, this);
            Window = window;
        }
        /// <summary>
        /// No window is followed, so this size stays until a window is assigned.
        /// </summary>
        public FullWindowRectProvider(Vector2D defaultSize)
        {
            _srp = new SimpleRectProvider(Rect.Zero, this);
            _srp.ScreenRect = new Rect(Vector2D.Zero, defaultSize);
        }

        /// <summary>
        /// Handlers attach directly to _srp, which raises all three events.
        /// </summary>
        public event System.EventHandler<RectEventArgs> ScreenRectChanged
        {
            add { _srp.ScreenRectChanged += value; }
            remove { _srp.ScreenRectChanged -= value; }
        }
        public event System.EventHandler<RectEventArgs> ScreenRectLocationChanged
        {
            add { _srp.ScreenRectLocationChanged += value; }
            remove { _srp.ScreenRectLocationChanged -= value; }
        }
        public event System.EventHandler<RectEventArgs> ScreenRectSizeChanged
        {
            add { _srp.ScreenRectSizeChanged += value; }
            remove { _srp.ScreenRectSizeChanged -= value; }
        }

        private void OnWindowResized(object sender, System.EventArgs e)
        {
            _srp.ScreenRect = new Rect(Vector2D.Zero, Window.Size);
        }
    }
}
