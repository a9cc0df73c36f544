using System;

namespace Halfling.Gui.Dialogs;

public partial class OneButtonTextEntryDialog
{
	private static OneButtonTextEntryDialog? p_default;

	/// <summary>Decides whether the current text may be accepted; null accepts any text.</summary>
	public Predicate<string>? Validator { get; }

	public LayoutBox OuterBox { get; }

	public Label MessageLabel { get; }

	public TextEditField TextEditField { get; }

	public LayoutBox ButtonBox { get; }

	public Button Button { get; }
}
