/*
 * Event arguments that carry one typed character, set once at construction.
 */
using System;

namespace Halfling.Input;

public partial class CharTypedEventArgs : EventArgs
{
    public CharTypedEventArgs(char c)
    {
        Char = c;
    }
}
