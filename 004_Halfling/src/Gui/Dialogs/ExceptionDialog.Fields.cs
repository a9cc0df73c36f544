namespace Halfling.Gui.Dialogs;

public partial class ExceptionDialog
{
	private static ExceptionDialog? p_default;

	public LayoutBox OuterBox { get; }

	public Label ErrorLabel { get; }

	/// <summary>The read-only field that shows the exception's text.</summary>
	public TextEditField ExceptionField { get; }

	public LayoutBox ButtonBox { get; }

	public Button Button { get; }
}
