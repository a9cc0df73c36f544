using System;

namespace Halfling.Input
{
    /// <summary>
    /// Contains information sent by the <see cref="InputManager.CharTyped"/> event.
    /// </summary>
    public partial class CharTypedEventArgs : EventArgs
    {
        /// <summary>
        /// Stores the typed character in Char for handlers of CharTyped.
        /// </summary>
        public CharTypedEventArgs(char c)
        {
            Char = c;
        }
    }
}
