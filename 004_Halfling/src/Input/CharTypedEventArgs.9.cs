using System;

namespace Halfling.Input
{
	public partial class CharTypedEventArgs : EventArgs
	{

		public CharTypedEventArgs(char c)
		{
			// Any char is accepted, including control characters; nothing is filtered here.
			Char = c;
		}
	}
}
