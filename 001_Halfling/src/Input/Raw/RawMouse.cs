using System.Windows.Forms;

using Halfling.Geometry;
using Halfling.Windows.Win32;

namespace Halfling.Input.Raw
{
	/// <summary>
	/// Raw Windows mouse input manager.
	/// </summary>
	class RawMouse : Mouse
	{
		private readonly Win32BaseWindow _window;

		/// <summary>
		/// Creates a new raw Windows mouse input manager.
		/// </summary>
		/// <param name="im">The parent input manager.</param>
		/// <param name="window">The window.</param>
		public RawMouse(RawInputManager im, Win32BaseWindow window)
			: base(im)
		{
			_window = window;
		}

		/// <summary>
		/// Moves the position of the cursor, relative to the top left corner of the window.
		/// </summary>
		/// <param name="loc">The position of the cursor, relative to the top left corner of the window.</param>
		public override void SetLocation(IntVector2 loc)
		{
			// The location is relative to the window, but Cursor.Position is in screen
			// coordinates, so it is converted first.
			Cursor.Position = _window.Form.PointToScreen(loc);
		}

		/// <summary>
		/// Traps mouse input to within the window.
		/// </summary>
		public override void Trap()
		{
			// The largest possible extent makes the trap span the whole window whatever its size.
			Trap(new IntRect(0, 0, int.MaxValue, int.MaxValue));
		}

		/// <summary>
		/// Traps mouse input to within a specified area.
		/// </summary>
		/// <param name="area">The area to trap the mouse input inside, relative to the top left of the window.</param>
		public override void Trap(IntRect area)
		{
			_window._cursorTrap = area;
		}

		/// <summary>
		/// Untraps mouse input from within the window.
		/// </summary>
		public override void Untrap()
		{
			// A null trap means the cursor is not confined.
			_window._cursorTrap = null;
		}
	}
}
