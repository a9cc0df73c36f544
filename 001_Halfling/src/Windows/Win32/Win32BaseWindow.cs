/*
 * Base for Windows Forms windows that sets the process DPI mode, installs screensaver and Alt-key
 * message filters, and keeps the cursor's appearance and clipping in step with the window.
 * UpdateCursor passes its mode-change count to the cursor manager. It then clips the cursor to
 * _cursorTrap while the window is focused, and otherwise applies the untrap rule.
 */
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using Halfling.Geometry;
using Halfling.Logging;

namespace Halfling.Windows.Win32;

internal abstract partial class Win32BaseWindow : Window
{
	private readonly Win32CursorManager _cursors;
	/// <summary>
	/// Client-space rectangle that the cursor is confined to; null means no trap.
	/// </summary>
	internal Nullable<IntRect> _cursorTrap;

	public override CursorManager Cursors
	{
		get { return _cursors; }
	}
	internal abstract Form Form { get; }

	protected Win32BaseWindow(bool ignoreDisplayDpi)
	{
		var dpiMode = ignoreDisplayDpi ? HighDpiMode.PerMonitor : HighDpiMode.DpiUnaware;
		System.Windows.Forms.Application.SetHighDpiMode(dpiMode);
		Logger.Log("Set application DPI mode: " + dpiMode);

		_cursors = new Win32CursorManager(this);

		System.Windows.Forms.Application.AddMessageFilter(new ScreensaverFilter());
		System.Windows.Forms.Application.AddMessageFilter(new AltKeyFilter());
	}

	public override void Close()
	{
		foreach (var cursor in Cursors)
		{
			cursor.Dispose();
		}
	}

	protected void UpdateCursor(int modeChangeCount)
	{
		_cursors.UpdateCursor(modeChangeCount);

		IntRect trapRect;
		if (_cursorTrap.HasValue && IsFocused)
		{
			var trap = _cursorTrap.Value;
			var limits = new IntRect(IntVector2.Zero, Size);
			// A trap lying entirely outside the client area has no intersection, so it becomes
			// IntRect.Zero.
			trapRect = trap.FindIntersection(limits) ?? IntRect.Zero;

			Point location = trapRect.Location;

			// Cursor.Clip is in screen coordinates, so only the origin is translated and the size
			// is kept.
			location = Form.PointToScreen(location);
			trapRect.Location = location;
			System.Windows.Forms.Cursor.Clip = trapRect;
			return;
		}

		trapRect = GetCursorUntrapRect();
		System.Windows.Forms.Cursor.Clip = trapRect;
	}

	private IntRect GetCursorUntrapRect()
	{
		if (WindowMode == WindowMode.BorderlessFullScreen && IsFocused)
		{
			var topLeft = Form.PointToScreen((Point)IntVector2.Zero);
			var rect = new IntRect(topLeft, Size);
			return rect;
		}

		return IntRect.Zero;
	}

	protected static bool IsFormFullyOnScreen(Form form)
	{
		int totalOverlap = 0;
		var rect = new Rectangle(form.Location, form.Size);
		foreach (var screen in Screen.AllScreens)
		{
			var overlap = Rectangle.Intersect(rect, screen.WorkingArea);
			totalOverlap += overlap.Width * overlap.Height;
		}
		// Sums the overlap with every working area. For example, an 800x600 form split 400/400
		// across two screens gives 240000+240000 = 480000, which counts as fully on screen.
		return totalOverlap >= form.Width * form.Height;
	}

	protected static string GetDragText(System.Windows.Forms.DragEventArgs e)
	{
		if (e.Data.GetDataPresent(typeof(string)))
		{
			var text = (string)e.Data.GetData(DataFormats.Text, true);
			return text;
		}

		if (e.Data.GetDataPresent(DataFormats.FileDrop))
		{
			var paths = (string[])e.Data.GetData(DataFormats.FileDrop);
			var sb = new StringBuilder();
			// Dropped paths are joined with ';', so "a" and "b" become "a;b".
			for (int i = 0; i < paths.Length; i++)
			{
				if (i > 0)
					sb.Append(';');
				sb.Append(paths[i]);
			}
			return sb.ToString();
		}

		return null;
	}

	private sealed class ScreensaverFilter : IMessageFilter
	{
		private const int WM_SYSCOMMAND = 0x0112;
		private const int SC_SCREENSAVE = 0xF140;
		private const int SC_MONITORPOWER = 0xF170;

		public bool PreFilterMessage(ref Message m)
		{
			// Returning true with a zero result swallows screensaver and monitor power-off
			// requests.
			if (m.Msg == WM_SYSCOMMAND)
			{
				if (m.WParam.ToInt32() == SC_SCREENSAVE || m.WParam.ToInt32() == SC_MONITORPOWER)
				{
					m.Result = new IntPtr(0);
					return true;
				}
			}
			return false;
		}
	}
	private sealed partial class AltKeyFilter : IMessageFilter
	{
	}
}
