/*
 * Holds the input manager and bool delegates telling whether it is and was down.
 */
using System;

namespace Halfling.Input
{
    public partial class DelegatedInputButton
    {
        private readonly InputManager _im;
        private readonly Func<bool> _isDown;
        private readonly Func<bool> _wasDown;
    }
}
