using Halfling.Geometry;

namespace Halfling.Windows.Win32;

public partial class Win32SystemCursor
{
	/// <summary>
	/// Wraps a stock Windows Forms cursor; its size and hot spot are the system's, at scale 1.
	/// </summary>
	public Win32SystemCursor(System.Windows.Forms.Cursor sysCursor, OSCursor osCursor)
		: base(sysCursor.Size, new CreationParameters(null, osCursor, sysCursor.HotSpot, 1))
	{
		_sysCursor = sysCursor;
	}
}
