using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Halfling.Input
{
    /// <summary>
    /// The keyboard: its keys as buttons (subject to the input manager's filter), hotkeys, and the
    /// characters typed. Each platform's input manager creates one; the last created is
    /// <see cref="Instance"/>.
    /// </summary>
    public abstract class Keyboard
    {
        private static readonly HashSet<Key> s_exclusiveModifiers = new HashSet<Key> { Key.ViShift, Key.ViControl, Key.ViAlt };

        private readonly InputManager _im;
        private readonly ConcurrentDictionary<Key, InputButton> _keys = new ConcurrentDictionary<Key, InputButton>();

        /// <summary>
        /// The application's keyboard.
        /// </summary>
        public static Keyboard Instance { get; private set; }

        /// <summary>
        /// Raised when a character is typed.
        /// </summary>
        public abstract event EventHandler<CharTypedEventArgs>? CharTyped;

        /// <summary>
        /// The number of characters typed during the previous frame still waiting to be dequeued.
        /// </summary>
        public abstract int TypedCharacterCount { get; }

        /// <summary>
        /// The modifiers that a hotkey made with exclusive modifiers refuses when they are held
        /// without being part of it: Shift+S does not press the hotkey S.
        /// </summary>
        public IReadOnlySet<Key> HotkeyExclusiveModifiers => s_exclusiveModifiers;

        public InputButton this[Key key] => _keys.GetOrAdd(key, k => new FilteredInputButton(_im, (InputButtonID)(int)k));
        public InputButton this[ViKey key] => this[key.ToKey()];

        /// <summary>Either Enter key.</summary>
        public InputButton ViEnter => this[Key.ViEnter];
        /// <summary>Either Shift key.</summary>
        public InputButton ViShift => this[Key.ViShift];
        public InputButton ViSpace => this[Key.ViSpace];
        /// <summary>The key left of 1.</summary>
        public InputButton ViTildeBacktick => this[Key.ViTildeBacktick];

        protected Keyboard(InputManager im)
        {
            _im = im ?? throw new ArgumentNullException(nameof(im));
            Instance = this;
        }

        /// <summary>
        /// Dequeues the next typed character.
        /// </summary>
        /// <exception cref="InvalidOperationException">No character is waiting.</exception>
        public abstract char DequeueTypedChar();

        /// <summary>
        /// The next typed character, left in the queue.
        /// </summary>
        /// <exception cref="InvalidOperationException">No character is waiting.</exception>
        public abstract char PeekTypedChar();

        /// <summary>
        /// The key that commands use on this platform (Control on Windows).
        /// </summary>
        public abstract ViKey GetPlatformCmdCtrlKey();

        /// <summary>
        /// A button that is down while all the keys are down (and, with exclusive modifiers, no
        /// other modifier is).
        /// </summary>
        public InputButton CreateHotkey(Key[] keys, bool exclusiveModifiers)
        {
            if (keys == null) throw new ArgumentNullException(nameof(keys));
            return new Hotkey(this, keys.Select(k => this[k]).ToArray(), GetRefusedModifiers(keys, exclusiveModifiers));
        }

        public InputButton CreateHotkey(params Key[] keys)
        {
            return CreateHotkey(keys, true);
        }

        public InputButton CreateHotkey(ViKey[] keys, bool exclusiveModifiers)
        {
            if (keys == null) throw new ArgumentNullException(nameof(keys));
            return CreateHotkey(keys.Select(k => k.ToKey()).ToArray(), exclusiveModifiers);
        }

        public InputButton CreateHotkey(params ViKey[] keys)
        {
            return CreateHotkey(keys, true);
        }

        /// <summary>
        /// True in the frame in which the key combination became down.
        /// </summary>
        public bool HotkeyPressed(Key key, bool exclusiveModifiers = true)
        {
            return IsPressed(new[] { key }, exclusiveModifiers);
        }

        public bool HotkeyPressed(ViKey key1, ViKey key2, bool exclusiveModifiers = true)
        {
            return IsPressed(new[] { key1.ToKey(), key2.ToKey() }, exclusiveModifiers);
        }

        private bool IsPressed(Key[] keys, bool exclusiveModifiers)
        {
            var refused = GetRefusedModifiers(keys, exclusiveModifiers);
            bool isDown = keys.All(k => this[k].IsDown) && !refused.Any(m => m.IsDown);
            bool wasDown = keys.All(k => this[k].WasDown) && !refused.Any(m => m.WasDown);
            return isDown && !wasDown;
        }

        /// <summary>
        /// The exclusive modifiers none of the keys belongs to.
        /// </summary>
        private InputButton[] GetRefusedModifiers(Key[] keys, bool exclusiveModifiers)
        {
            if (!exclusiveModifiers)
                return Array.Empty<InputButton>();
            return s_exclusiveModifiers
                .Where(m => !keys.Any(k => GetModifier(k) == m))
                .Select(m => this[m])
                .ToArray();
        }

        /// <summary>
        /// The exclusive modifier a key is (either side), or None.
        /// </summary>
        private static Key GetModifier(Key key)
        {
            switch (key)
            {
                case Key.ViShift: case Key.ViShiftLeft: case Key.ViShiftRight: return Key.ViShift;
                case Key.ViControl: case Key.ViControlLeft: case Key.ViControlRight: return Key.ViControl;
                case Key.ViAlt: case Key.ViAltLeft: case Key.ViAltRight: return Key.ViAlt;
                default: return Key.None;
            }
        }

        /// <summary>
        /// A key combination as one button; a combination of no keys is never down.
        /// </summary>
        private class Hotkey : InputButton
        {
            private readonly Keyboard _keyboard;
            private readonly InputButton[] _keys;
            private readonly InputButton[] _refusedModifiers;

            public override bool IsDown => _keys.Length > 0 && _keys.All(k => k.IsDown) && !_refusedModifiers.Any(m => m.IsDown);
            public override bool WasDown => _keys.Length > 0 && _keys.All(k => k.WasDown) && !_refusedModifiers.Any(m => m.WasDown);

            public Hotkey(Keyboard keyboard, InputButton[] keys, InputButton[] refusedModifiers)
            {
                _keyboard = keyboard;
                _keys = keys;
                _refusedModifiers = refusedModifiers;
            }

            protected override InputManager GetInputManager()
            {
                return _keyboard._im;
            }
        }
    }
}
