using System;

namespace Halfling.Input
{
    public partial class CharTypedEventArgs : EventArgs
    {
        /// <summary>
        /// Stores the typed character as given, without any check.
        /// </summary>
        public CharTypedEventArgs(char c)
        {
            Char = c;
        }
    }
}
