using System;
using System.Collections.Generic;
using Halfling.Geometry;
using Halfling.Input;

namespace Tests.Engine.Gui;

/// <summary>
/// An input manager whose mouse and keyboard are driven by the test: the state set between polls
/// becomes the current frame at the next Poll, and the frame before becomes the previous one.
/// </summary>
public class ScriptedInput : InputManager
{
    private readonly HashSet<InputButtonID> _nextDown = new();
    private HashSet<InputButtonID> _down = new();
    private HashSet<InputButtonID> _prevDown = new();
    private IntVector2 _nextCursor, _cursor, _prevCursor;
    private float _nextWheel, _wheel;
    private readonly Queue<char> _nextTyped = new();
    private readonly Queue<char> _typed = new();

    public ScriptedInput()
    {
        new ScriptedKeyboard(this);
        new ScriptedMouse(this);
    }

    /// <summary>Whether the mouse is kept in the window (<see cref="Mouse.Trap()"/>).</summary>
    public bool IsMouseTrapped { get; private set; }

    public void MoveMouse(int x, int y) => _nextCursor = new IntVector2(x, y);

    public void SetDown(InputButtonID id, bool down)
    {
        if (down) _nextDown.Add(id);
        else _nextDown.Remove(id);
    }

    public void SetMouseDown(bool down) => SetDown(InputButtonID.MouseLeft, down);

    /// <summary>Turns the mouse wheel by <paramref name="notches"/> (positive away from the user) in the next frame.</summary>
    public void Wheel(float notches) => _nextWheel = notches;

    public void Type(string text)
    {
        foreach (char c in text) _nextTyped.Enqueue(c);
    }

    protected override void UpdateState()
    {
        _prevDown = _down;
        _down = new HashSet<InputButtonID>(_nextDown);
        _prevCursor = _cursor;
        _cursor = _nextCursor;
        _wheel = _nextWheel;
        _nextWheel = 0;
        // Characters typed since the last poll become readable; those not taken are dropped.
        _typed.Clear();
        while (_nextTyped.Count > 0) _typed.Enqueue(_nextTyped.Dequeue());
    }

    protected override InputButton CreateButton(InputButtonID id) =>
        new DelegatedInputButton(this, () => _down.Contains(id), () => _prevDown.Contains(id));

    protected override InputAxis CreateFloatAxis(InputAxisID id) => id == InputAxisID.MouseWheelVelocity
        ? new DelegatedInputAxis(this, () => _wheel, () => 0f)
        : new DelegatedInputAxis(this, () => 0f, () => 0f);

    protected override InputIntAxis CreateIntAxis(InputIntAxisID id) => id switch
    {
        InputIntAxisID.CursorXLocation => new DelegatedInputIntAxis(this, () => _cursor.X, () => _prevCursor.X),
        InputIntAxisID.CursorYLocation => new DelegatedInputIntAxis(this, () => _cursor.Y, () => _prevCursor.Y),
        _ => new DelegatedInputIntAxis(this, () => 0, () => 0),
    };

    private class ScriptedKeyboard : Keyboard
    {
        private readonly ScriptedInput _im;

        public ScriptedKeyboard(ScriptedInput im) : base(im) => _im = im;

        public override event EventHandler<CharTypedEventArgs> CharTyped { add { } remove { } }

        public override int TypedCharacterCount => _im._typed.Count;

        public override char DequeueTypedChar() => _im._typed.Dequeue();

        public override char PeekTypedChar() => _im._typed.Peek();

        public override ViKey GetPlatformCmdCtrlKey() => ViKey.Control;
    }

    private class ScriptedMouse : Mouse
    {
        private readonly ScriptedInput _im;

        public ScriptedMouse(ScriptedInput im) : base(im) => _im = im;

        public override void SetLocation(IntVector2 loc) => _im._nextCursor = loc;

        public override void Trap() => _im.IsMouseTrapped = true;

        public override void Trap(IntRect area) => _im.IsMouseTrapped = true;

        public override void Untrap() => _im.IsMouseTrapped = false;
    }
}
