/*
 * Supplies one shared comparer for parts and a marker type that cannot be instantiated.
 */
namespace Garvetix.Ships.Parts;

#region Implementation

internal class PartComparer< TPart > : IComparer< TPart > where TPart : CommonBasePart
{
	public static readonly PartComparer<TPart> Instance = new PartComparer<TPart>();
	/// <summary>
	/// Use Instance; Compare delegates to CommonBasePartsManager's CompareParts.
	/// </summary>
	private PartComparer(){}
	public int Compare( TPart? x, TPart? y )
	{
		return CommonBasePartsManager<TPart>.CompareParts(x!, y!);
	}
}

#endregion
#region ProhibitionCategory

/// <summary>
/// Not to be instantiated!<br />
/// Provided as a type-parameter.
/// </summary>
internal class ProhibitCategory
{
	private ProhibitCategory(){}
}

#endregion
