using System;

namespace Halfling.Input
{
    public partial class CharTypedEventArgs : EventArgs
    {
        /// <summary>
        /// Stores the typed character as given, with no filtering of any char value.
        /// </summary>
        public CharTypedEventArgs(char c)
        {
            Char = c;
        }
    }
}
