namespace Halfling.Developer.Editing;

/// <summary>
/// How an editor is laid out beside its label.
/// </summary>
public enum EditorFormFactor
{
	/// <summary>Let the caller choose.</summary>
	Default,
	/// <summary>On one line, after the label.</summary>
	Inline,
	/// <summary>On one line, after a short label (an index).</summary>
	InlineSmallLabel,
	/// <summary>On one line, in a field's width.</summary>
	FieldInline,
	/// <summary>One row of a table.</summary>
	TableRow,
	/// <summary>As small as the editor fits, after the label.</summary>
	SmallestFit,
	/// <summary>Below the label.</summary>
	Below,
	/// <summary>Below the label, the full width, several lines high.</summary>
	WideAndMultiLine,
	/// <summary>A block below the label.</summary>
	Block,
	/// <summary>Below the label once expanded.</summary>
	ExpandableBelowOrPopout,
	/// <summary>In a window of its own, opened from the label.</summary>
	Window,
}
