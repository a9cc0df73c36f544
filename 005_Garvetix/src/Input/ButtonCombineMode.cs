namespace Garvetix.Input;

/// <summary>
/// How a <see cref="MultiInputButton"/> combines its buttons.
/// </summary>
enum ButtonCombineMode {
	/// <summary>Down while every button is down.</summary>
	And,
	/// <summary>Down while any button is down; pressing a second button while one is held is no
	/// new press.</summary>
	Or,
	/// <summary>Down while any button is down, and pressed whenever any button is pressed, even
	/// while another is held (for alternative bindings of one action).</summary>
	Any,
	/// <summary>Down from the press of any button until that same button is released; the other
	/// buttons are ignored meanwhile.</summary>
	AnyPressed
}
