using Garvetix;
using Garvetix.Ships;
using System.Diagnostics.CodeAnalysis;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;

namespace Garvetix.Ships.Special
{
/// <summary>
/// Every member defaults to null or false, meaning "no special behaviour". Callers fall back to
/// their normal indicator logic for that value.
/// </summary>
interface ISpecialShipIndicator
{
	bool? IsVisible => null;
	bool? AllowOffScreen => null;

	Color? IndicatorColor => null;

	string? PlainIndicatorName => null;
	/// <summary>
	/// Derived from the plain name, so implementers that override only PlainIndicatorName get
	/// escaped XML for free.
	/// </summary>
	string? XmlIndicatorName => PlainIndicatorName?.EscapeForXml();
	bool? ShowDefaultIcon => null;
	bool? ShowGhost => null;
	bool? ShowPulse => null;
	bool HasSpecialIndicator => false;
	bool? IncludeInMinimapBounds => null;
	int? Sort => null;
	float? ShipRadius => null;

	Direction IconRotation => Direction.Zero;
	/// <summary>
	/// By default there are no icons, and all outputs are null whenever the method returns false.
	/// </summary>
	bool TryGetIcons([MaybeNullWhen(false)] out ISprite normal, [MaybeNullWhen(false)] out ISprite highlighted, [MaybeNullWhen(false)] out ISprite pressed)
	{
		normal = null;
		highlighted = null;
		pressed = null;
		return false;
	}

	bool IsUsableFtlPointFor(int playerIndex) => false;

	/// <param name="pixelRect"> The bounding box of the screen area containing the UI scene. </param>
	/// <param name="uiScreenRect"> The bounding box encompassing the 4 UI icons, which are in a diamond shape. </param>
	void DrawSpecialIndicator(IntRect pixelRect, Rect uiScreenRect, Color colorScale, float fadeAlpha)
	{
	}
}
}
