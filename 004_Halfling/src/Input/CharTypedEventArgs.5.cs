using System;

namespace Halfling.Input
{
    /// <summary>
    /// Event args for a CharTyped event.
    /// </summary>
    public partial class CharTypedEventArgs : EventArgs
    {
        /// <summary>
        /// The character is stored as given, without any validation.
        /// </summary>
        public CharTypedEventArgs(char c)
        {
            Char = c;
        }
    }
}
