namespace Halfling.Input
{
    public partial class CharTypedEventArgs : System.EventArgs
    {
        /// <summary>
        /// Any char value is accepted and stored unchanged.
        /// </summary>
        public CharTypedEventArgs(char c)
        {
            Char = c;
        }
    }
}
