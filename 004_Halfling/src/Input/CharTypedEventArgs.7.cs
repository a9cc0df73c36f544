using System;

namespace Halfling.Input
{
	public partial class CharTypedEventArgs : EventArgs
	{
		/// <summary>
		/// Stores the typed character unchanged for handlers of the key event.
		/// </summary>
		public CharTypedEventArgs(char c)
		{
			Char = c;
		}
	}
}
