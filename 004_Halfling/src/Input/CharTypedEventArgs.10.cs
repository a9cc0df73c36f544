using System;
namespace Halfling.Input
{
    public partial class CharTypedEventArgs : EventArgs
    {
        /// <summary>
        /// Stores the character exactly as passed, with no check or conversion.
        /// </summary>
        public CharTypedEventArgs(char c)
        {
            Char = c;
        }
    }
}
