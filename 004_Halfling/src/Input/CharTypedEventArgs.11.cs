using System;

namespace Halfling.Input
{
	public partial class CharTypedEventArgs : EventArgs
	{
		/// <summary>
		/// Holds the one character reported by a typed-character event.
		/// </summary>
		public CharTypedEventArgs(char c)
		{
			Char = c;
		}
	}
}
