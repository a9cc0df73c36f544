using System;
using Halfling.Geometry;
using Halfling.Timing;

namespace Halfling.Input
{
    /// <summary>
    /// A button pressed by pressing another button several times in quick succession without
    /// moving (a double click, for two presses): down while the last of those presses is held.
    /// </summary>
    public class MultiPressInputButton : InputButton
    {
        /// <summary>
        /// How far the location may move between the presses of one series, in pixels.
        /// </summary>
        private const float MaxPressDistance = 4;

        private readonly InputManager _im;
        private readonly InputButton _button;
        private readonly Clock _clock;
        private readonly IInput2Axis<int> _location;
        private int _pressCount;
        private int _prevPressCount;
        private Time _lastPressTime;
        private Vector2 _lastPressLocation;

        /// <summary>
        /// The presses needed; 2 by default.
        /// </summary>
        public int PressesRequired { get; set; } = 2;

        /// <summary>
        /// The longest time between two presses of one series.
        /// </summary>
        public Time MaxPressInterval { get; set; } = (Time)0.5f;

        public override bool IsDown => _button.IsDown && _pressCount >= PressesRequired;
        /// <summary>
        /// In the frame of a press, the count from before it.
        /// </summary>
        public override bool WasDown => _button.WasDown && (_lastPressTime == _clock.Time ? _prevPressCount : _pressCount) >= PressesRequired;

        /// <param name="im">The input manager this button belongs to</param>
        /// <param name="button">The button pressed several times</param>
        /// <param name="clock">The clock that times the presses</param>
        /// <param name="location">Where the presses happen (the cursor)</param>
        public MultiPressInputButton(InputManager im, InputButton button, Clock clock, IInput2Axis<int> location)
        {
            if (im == null) { throw new ArgumentNullException(nameof(im)); }
            if (button == null) { throw new ArgumentNullException(nameof(button)); }
            if (clock == null) { throw new ArgumentNullException(nameof(clock)); }
            if (location == null) { throw new ArgumentNullException(nameof(location)); }

            _im = im;
            _button = button;
            _clock = clock;
            _location = location;
            _button.Pressed += OnButtonPressed;
        }

        /// <summary>
        /// Forgets the presses so far: the button is up, and the next press starts a new series.
        /// </summary>
        public void ResetPresses()
        {
            _pressCount = 0;
            _prevPressCount = 0;
        }

        private void OnButtonPressed(object? sender, EventArgs e)
        {
            var time = _clock.Time;
            var location = _location.Value;
            bool continuesSeries = _pressCount > 0 &&
                                   time - _lastPressTime <= MaxPressInterval &&
                                   (location - _lastPressLocation).Length <= MaxPressDistance;
            _prevPressCount = _pressCount;
            // A series longer than needed starts over, so a triple click is not two double clicks.
            _pressCount = continuesSeries && _pressCount < PressesRequired ? _pressCount + 1 : 1;
            _lastPressTime = time;
            _lastPressLocation = location;
        }

        protected override InputManager GetInputManager()
        {
            return _im;
        }
    }
}
