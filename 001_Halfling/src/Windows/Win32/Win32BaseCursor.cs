/*
 * Base for Windows cursors, each of which supplies a WinForms cursor for a given scale and
 * mode-change count.
 */
using System.Windows.Forms;
using Halfling.Geometry;

namespace Halfling.Windows.Win32;

public abstract class Win32BaseCursor:Cursor
{
    public abstract System.Windows.Forms.Cursor GetSystemCursorForScale(float scale, int modeChangeCount);

    protected Win32BaseCursor(IntVector2 size, CreationParameters createParams) : base(size, createParams) { }
}
