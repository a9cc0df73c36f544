using System;
using System.Dynamic;

namespace Halfling.Input
{
    public partial class CharTypedEventArgs : EventArgs
    {
        /// <summary>
        /// Holds the one character typed, stored unchanged in Char.
        /// </summary>
        public CharTypedEventArgs( char c )
        {
            Char = c;
        }
    }
}
