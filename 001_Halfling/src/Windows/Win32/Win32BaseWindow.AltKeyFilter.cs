using System.Windows.Forms;

namespace Halfling.Windows.Win32;

internal abstract partial class Win32BaseWindow
{
	private sealed partial class AltKeyFilter
	{
		private const int WM_SYSKEYDOWN = 0x0104;
		private const int WM_SYSKEYUP = 0x0105;
		private const int VK_MENU = 0x12;
		private const int VK_F10 = 0x79;

		/// <summary>
		/// Alt or F10 pressed on its own would put the window into menu mode (the caption menu takes
		/// the keyboard and the game stops getting keys until the next key press), so those
		/// system key messages are swallowed. Other system keys, like Alt+F4 and Alt+Enter, pass
		/// through. Raw input still sees every key.
		/// </summary>
		public bool PreFilterMessage(ref Message m)
		{
			if (m.Msg == WM_SYSKEYDOWN || m.Msg == WM_SYSKEYUP)
			{
				int vk = m.WParam.ToInt32();
				if (vk == VK_MENU || vk == VK_F10)
					return true;
			}
			return false;
		}
	}
}
