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
}
