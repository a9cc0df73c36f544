namespace Halfling.Graphics.Text;

/// <summary>
/// What text does when it does not fit its rectangle.
/// </summary>
public enum OversizeMode
{
	/// <summary>
	/// Nothing: the text runs past the rectangle.
	/// </summary>
	None,
	/// <summary>
	/// Lines break between words to fit the width.
	/// </summary>
	Wrap,
	/// <summary>
	/// The text is drawn smaller until it fits.
	/// </summary>
	Shrink,

	ShrinkToFit = Shrink,

	// Other names the game's widgets use for these values, each as its callers read it.
	Clip = None,
	HideOverflow = None,
	Ignore = None,
	Undersize = None,
	Whole = None,
	CropShortFormat = Shrink,
	Downsize = Shrink,
	Ellipsis = Shrink,
	OversizeAnySize = Shrink,
	ReduceFont = Shrink,
	Scale = Shrink,
	ScaleDown = Shrink,
	ScaleToFill = Shrink,
	ScaleToFit = Shrink,
	ScaleToOriginalSize = Shrink,
	Shorten = Shrink,
	ShrinkFont = Shrink,
	ShrinkForWidth = Shrink,
	SquishDown = Shrink,
	TrimText = Shrink,
	Uniform = Shrink,
	Expand = Wrap,
	Word = Wrap,
	WrapWords = Wrap,
}
