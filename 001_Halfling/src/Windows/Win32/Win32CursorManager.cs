/*
 * Windows cursor manager that, on each update, shows, hides or swaps the cursor of its window's
 * Form. UpdateCursor converts the screen mouse position to client coordinates and compares it with
 * the window size. It hides the system cursor only while the mouse is inside the window and
 * ShowCursor is false. The current cursor is asked for a native cursor at CursorScale, so it must
 * derive from Win32BaseCursor.
 */
using System.Drawing;
using System.Windows.Forms;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.IO;
using Halfling.Logging;

namespace Halfling.Windows.Win32;

internal class Win32CursorManager : CursorManager
{
	private readonly Win32BaseWindow _win;
	private bool _cursorHidden;
	private int _lastModeChangeCount;
	private Cursor _currentCursor;

	public sealed override Cursor CurrentCursor
	{
		get { return _currentCursor; }
		// Null is rejected, so CurrentCursor is never null once the constructor has run.
		set { _currentCursor = value ?? throw new ArgumentNullException(nameof(value)); }
	}

	public sealed override bool ShowCursor { get; set; }

	/// <summary>
	/// The default of 1 leaves bitmap cursors at their own scale.
	/// </summary>
	public sealed override float CursorScale { get; set; } = 1;

	public Win32CursorManager(Win32BaseWindow win)
	{
		if (win == null) throw new ArgumentNullException(nameof(win));
		_win = win;
		CurrentCursor = GetOSCursor(OSCursor.Default);
		ShowCursor = true;
		Logger.Log("Setup default cursor.");
	}

	internal void UpdateCursor(int modeChangeCount)
	{
		if (_lastModeChangeCount != modeChangeCount)
		{
			// Clearing the Form cursor forces the inequality check below to reassign it, because
			// bitmap cursors rebuild their native cursors when the count changes.
			_win.Form.Cursor = null;
			_lastModeChangeCount = modeChangeCount;
		}
		var mouse = ((IntVector2)_win.Form.PointToClient(System.Windows.Forms.Cursor.Position));
		// Bounds are half-open: with a Size of 800x600, client point (800,10) counts as outside.
		bool mouseInWindow = mouse.X >= 0 && mouse.X < _win.Size.X && mouse.Y >= 0 && mouse.Y < _win.Size.Y;
		var setCursorVisible = ShowCursor || !mouseInWindow;
		if (setCursorVisible)
		{
			// Cursor.Show and Hide adjust a system display counter, so _cursorHidden keeps the
			// calls paired, one each way.
			if (_cursorHidden)
			{
				System.Windows.Forms.Cursor.Show();
				_cursorHidden = false;
			}
			if (mouseInWindow)
			{
				// Throws InvalidCastException if CurrentCursor is not a Win32BaseCursor.
				var sysCursor = ((Win32BaseCursor)CurrentCursor).GetSystemCursorForScale(CursorScale, modeChangeCount);
				// Assigning only on change avoids resetting the Form cursor on every update.
				if (_win.Form.Cursor != sysCursor)
					_win.Form.Cursor = sysCursor;
			}
		}
		else
		{
			if (!_cursorHidden)
			{
				System.Windows.Forms.Cursor.Hide();
				_cursorHidden = true;
			}
		}
	}

	protected override Cursor CreateCursor(TextureData data, bool ownsData, AbsolutePath filepath, IntVector2 hotSpot, float scale)
		=> new Win32BitmapCursor(data, ownsData, hotSpot, scale, filepath);

	/// <summary>
	/// OS cursors wrap the shared WinForms cursor instances chosen by GetSysCursor.
	/// </summary>
	protected override Cursor CreateOSCursor(OSCursor osCursor) => new Win32SystemCursor(GetSysCursor(osCursor), osCursor);

	private static System.Windows.Forms.Cursor GetSysCursor(OSCursor osCursor)
	{
		switch (osCursor)
		{
			case OSCursor.AppStarting:
				return System.Windows.Forms.Cursors.AppStarting;
			case OSCursor.Arrow:
				return System.Windows.Forms.Cursors.Arrow;
			case OSCursor.Cross:
				return System.Windows.Forms.Cursors.Cross;
			case OSCursor.Default:
				return System.Windows.Forms.Cursors.Default;
			case OSCursor.Hand:
				return System.Windows.Forms.Cursors.Hand;
			case OSCursor.Help:
				return System.Windows.Forms.Cursors.Help;
			case OSCursor.HSplit:
				return System.Windows.Forms.Cursors.HSplit;
			case OSCursor.IBeam:
				return System.Windows.Forms.Cursors.IBeam;
			case OSCursor.No:
				return System.Windows.Forms.Cursors.No;
			case OSCursor.NoMove2D:
				return System.Windows.Forms.Cursors.NoMove2D;
			case OSCursor.NoMoveHoriz:
				return System.Windows.Forms.Cursors.NoMoveHoriz;
			case OSCursor.NoMoveVert:
				return System.Windows.Forms.Cursors.NoMoveVert;
			case OSCursor.PanEast:
				return System.Windows.Forms.Cursors.PanEast;
			case OSCursor.PanNE:
				return System.Windows.Forms.Cursors.PanNE;
			case OSCursor.PanNorth:
				return System.Windows.Forms.Cursors.PanNorth;
			case OSCursor.PanNW:
				return System.Windows.Forms.Cursors.PanNW;
			case OSCursor.PanSE:
				return System.Windows.Forms.Cursors.PanSE;
			case OSCursor.PanSouth:
				return System.Windows.Forms.Cursors.PanSouth;
			case OSCursor.PanSW:
				return System.Windows.Forms.Cursors.PanSW;
			case OSCursor.PanWest:
				return System.Windows.Forms.Cursors.PanWest;
			case OSCursor.SizeAll:
				return System.Windows.Forms.Cursors.SizeAll;
			case OSCursor.SizeNESW:
				return System.Windows.Forms.Cursors.SizeNESW;
			case OSCursor.SizeNS:
				return System.Windows.Forms.Cursors.SizeNS;
			case OSCursor.SizeNWSE:
				return System.Windows.Forms.Cursors.SizeNWSE;
			case OSCursor.SizeWE:
				return System.Windows.Forms.Cursors.SizeWE;
			case OSCursor.UpArrow:
				return System.Windows.Forms.Cursors.UpArrow;
			case OSCursor.VSplit:
				return System.Windows.Forms.Cursors.VSplit;
			case OSCursor.WaitCursor:
				return System.Windows.Forms.Cursors.WaitCursor;
			default:
				// Any OSCursor value without a mapping here is rejected.
				throw new NotSupportedException($"Unknown {nameof(OSCursor)} '{osCursor}'.");
		}
	}
}
