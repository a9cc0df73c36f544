/*
 * Holds the input manager and int delegates giving the current and previous value.
 */
using System;

namespace Halfling.Input
{
    public partial class DelegatedInputIntAxis
    {
        private readonly InputManager _im;
        private readonly Func<int> _value;
        private readonly Func<int> _prevValue;
    }
}
