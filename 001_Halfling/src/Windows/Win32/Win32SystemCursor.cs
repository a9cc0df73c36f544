/*
 * Wraps a fixed WinForms cursor that is returned for any scale or mode-change count; disposal
 * releases nothing.
 */
using System.Windows.Forms;
using Halfling.Geometry;

namespace Halfling.Windows.Win32;

public partial class Win32SystemCursor : Win32BaseCursor
{
	private readonly System.Windows.Forms.Cursor _sysCursor;

	protected override void Dispose(bool disposing)
	{
	}

	public override System.Windows.Forms.Cursor GetSystemCursorForScale(float scale, int modeChangeCount) => _sysCursor;
}
