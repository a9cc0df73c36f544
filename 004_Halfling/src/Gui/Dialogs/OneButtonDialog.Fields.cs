namespace Halfling.Gui.Dialogs;

public partial class OneButtonDialog
{
	private static OneButtonDialog? p_default;

	/// <summary>The centered box that holds the message and the button box.</summary>
	public LayoutBox OuterBox { get; }

	public Label MessageLabel { get; }

	/// <summary>The box docked along the bottom of OuterBox that holds the button.</summary>
	public LayoutBox ButtonBox { get; }

	public Button Button { get; }
}
