using Halfling.Input;
using System;

#nullable enable
namespace Garvetix.Input;

/// <summary>
/// One button made of several, combined as <see cref="ButtonCombineMode"/> says.
/// </summary>
class MultiInputButton : InputButton {
	private readonly InputManager _im;
	private readonly ButtonCombineMode _mode;
	private readonly IInputButton[] _buttons;

	// AnyPressed: the button whose press made this one down, and the one let go of last (its
	// WasDown tells the frame of the release).
	private IInputButton? _pressedButton;
	private IInputButton? _releasedButton;

	public MultiInputButton(InputManager im, ButtonCombineMode mode, params IInputButton[] buttons) {
		_im = im ?? throw new ArgumentNullException(nameof(im));
		_buttons = buttons ?? throw new ArgumentNullException(nameof(buttons));
		_mode = mode;
	}

	public override bool IsDown => _mode switch {
		ButtonCombineMode.And => All(b => b.IsDown),
		ButtonCombineMode.AnyPressed => GetPressedButton() != null,
		_ => Any(b => b.IsDown)
	};

	public override bool WasDown => _mode switch {
		ButtonCombineMode.And => All(b => b.WasDown),
		ButtonCombineMode.AnyPressed => (GetPressedButton() ?? _releasedButton)?.WasDown ?? false,
		_ => Any(b => b.WasDown)
	};

	public override bool WasPressed => _mode == ButtonCombineMode.Any ? Any(b => b.WasPressed) : base.WasPressed;

	protected override InputManager GetInputManager() => _im;

	/// <summary>
	/// Lets go of the latched button once it is up, and latches onto a button pressed this frame
	/// when none is held.
	/// </summary>
	private IInputButton? GetPressedButton() {
		if (_pressedButton is { IsDown: false }) {
			_releasedButton = _pressedButton;
			_pressedButton = null;
		}
		if (_pressedButton == null) {
			foreach (var button in _buttons) {
				if (button.WasPressed) {
					_pressedButton = button;
					_releasedButton = null;
					break;
				}
			}
		}
		return _pressedButton;
	}

	private bool All(Func<IInputButton, bool> test) {
		foreach (var button in _buttons)
			if (!test(button))
				return false;
		return true;
	}

	private bool Any(Func<IInputButton, bool> test) {
		foreach (var button in _buttons)
			if (test(button))
				return true;
		return false;
	}
}
