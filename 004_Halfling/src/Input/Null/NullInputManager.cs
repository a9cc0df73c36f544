/*
 * Serves input with no devices behind it. Every button reads up, every float axis reads 0, every
 * int axis but the cursor's reads 0, and the keyboard never holds a typed character. The cursor X
 * and Y axes read _cursorLocation for this frame and _prevCursorLocation for the previous one.
 * Only NullMouse.SetLocation writes _cursorLocation, and UpdateState copies it into
 * _prevCursorLocation.
 */
using System;
using Halfling.Geometry;

namespace Halfling.Input.Null
{
    /// <summary>
    /// An input manager without devices: no key or mouse button is ever down, nothing is typed and
    /// the mouse does not move, except where the application moves the cursor itself.
    /// </summary>
    public class NullInputManager : InputManager
    {
        private IntVector2 _cursorLocation;
        private IntVector2 _prevCursorLocation;

        public NullInputManager()
        {
            // The objects are not kept here. Mouse's base constructor sets Mouse.Instance to the
            // new mouse.
            new NullKeyboard(this);
            new NullMouse(this);
        }

        protected override void UpdateState()
        {
            // After this copy, current and previous match until SetLocation is called again.
            _prevCursorLocation = _cursorLocation;
        }

        protected override InputButton CreateButton(InputButtonID id)
        {
            return new DelegatedInputButton(this, () => false, () => false);
        }

        protected override InputAxis CreateFloatAxis(InputAxisID id)
        {
            return new DelegatedInputAxis(this, () => 0f, () => 0f);
        }

        protected override InputIntAxis CreateIntAxis(InputIntAxisID id)
        {
            switch (id)
            {
                case InputIntAxisID.CursorXLocation:
                    return new DelegatedInputIntAxis(this, () => _cursorLocation.X, () => _prevCursorLocation.X);
                case InputIntAxisID.CursorYLocation:
                    return new DelegatedInputIntAxis(this, () => _cursorLocation.Y, () => _prevCursorLocation.Y);
                default:
                    // Every other int axis reads 0, now and in the previous frame.
                    return new DelegatedInputIntAxis(this, () => 0, () => 0);
            }
        }

        private class NullKeyboard : Keyboard
        {
            public override event EventHandler<CharTypedEventArgs>? CharTyped { add { } remove { } }

            public override int TypedCharacterCount => 0;

            public NullKeyboard(NullInputManager im)
                : base(im)
            {
            }

            public override char DequeueTypedChar()
            {
                // TypedCharacterCount is always 0, so callers that check it first never reach this
                // throw.
                throw new InvalidOperationException("No character has been typed.");
            }

            public override char PeekTypedChar()
            {
                throw new InvalidOperationException("No character has been typed.");
            }

            public override ViKey GetPlatformCmdCtrlKey()
            {
                return ViKey.Control;
            }
        }

        private class NullMouse : Mouse
        {
            private readonly NullInputManager _im;

            public NullMouse(NullInputManager im)
                : base(im)
            {
                // Kept as a NullInputManager so SetLocation can write its private cursor field.
                _im = im;
            }

            /// <summary>
            /// The new location reads back at once; the previous frame's stays as it was.
            /// </summary>
            public override void SetLocation(IntVector2 loc)
            {
                _im._cursorLocation = loc;
            }

            /// <summary>
            /// There is no device cursor to confine, so both Trap overloads and Untrap do nothing.
            /// </summary>
            public override void Trap()
            {
            }

            public override void Trap(IntRect area)
            {
            }

            public override void Untrap()
            {
            }
        }
    }
}
