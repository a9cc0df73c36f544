/*
 * Holds the input manager and float delegates giving the current and previous value.
 */
using System;

namespace Halfling.Input
{
    public partial class DelegatedInputAxis
    {
        private readonly InputManager _im;
        private readonly Func<float> _value;
        private readonly Func<float> _prevValue;
    }
}
