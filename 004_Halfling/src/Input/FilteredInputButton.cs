using System;

namespace Halfling.Input
{
    /// <summary>
    /// A keyboard or mouse button as the application reads it: up whenever the input manager's
    /// <see cref="InputManager.InputFilter"/> refuses it.
    /// </summary>
    internal class FilteredInputButton : InputButton
    {
        private readonly InputManager _im;
        private readonly InputButtonID _id;

        public override bool IsDown => _im.IsAllowed(_id) && _im[_id].IsDown;
        public override bool WasDown => _im.IsAllowed(_id) && _im[_id].WasDown;

        public FilteredInputButton(InputManager im, InputButtonID id)
        {
            _im = im ?? throw new ArgumentNullException(nameof(im));
            _id = id;
        }

        protected override InputManager GetInputManager()
        {
            return _im;
        }
    }
}
