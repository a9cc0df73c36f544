using System;
using Halfling.Geometry;

namespace Halfling.Input
{
    /// <summary>
    /// The mouse: its buttons (subject to the input manager's filter), location and wheel. Each
    /// platform's input manager creates one; the last created is <see cref="Instance"/>.
    /// </summary>
    public abstract class Mouse
    {
        private readonly InputManager _im;
        private readonly InputButton[] _buttons;

        /// <summary>
        /// The application's mouse.
        /// </summary>
        public static Mouse Instance { get; private set; }

        /// <summary>
        /// The cursor's location, in pixels from the window's top left corner.
        /// </summary>
        public InputInt2Axis Location => _im[InputInt2AxisID.MouseLocation];

        /// <summary>
        /// Wheel movement this frame, in notches; positive away from the user.
        /// </summary>
        public InputAxis WheelVelocity => _im[InputAxisID.MouseWheelVelocity];

        public InputButton LeftButton => this[MouseButton.Left];
        public InputButton RightButton => this[MouseButton.Right];
        public InputButton MiddleButton => this[MouseButton.Middle];

        public InputButton this[MouseButton button] => _buttons[(int)button];

        protected Mouse(InputManager im)
        {
            _im = im ?? throw new ArgumentNullException(nameof(im));
            var buttons = (MouseButton[])Enum.GetValues(typeof(MouseButton));
            _buttons = new InputButton[buttons.Length];
            foreach (var button in buttons)
                _buttons[(int)button] = new FilteredInputButton(im, InputButtonID.MouseLeft + (int)button);
            Instance = this;
        }

        /// <summary>
        /// Moves the cursor, relative to the window's top left corner.
        /// </summary>
        public abstract void SetLocation(IntVector2 loc);

        /// <summary>
        /// Keeps the cursor within the window.
        /// </summary>
        public abstract void Trap();

        /// <summary>
        /// Keeps the cursor within an area, relative to the window's top left corner.
        /// </summary>
        public abstract void Trap(IntRect area);

        /// <summary>
        /// Lets the cursor leave the window again.
        /// </summary>
        public abstract void Untrap();
    }
}
