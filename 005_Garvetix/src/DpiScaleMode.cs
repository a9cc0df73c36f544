namespace Garvetix;

/// <summary>
/// Interface scale, in percent of the unscaled size. The numeric values are the percentages.
/// </summary>
internal enum DpiScaleMode : int
{
	Dpi100 = 100, Dpi150 = 150, Dpi200 = 200
}
