using Garvetix.Ships.Parts;
using Halfling.Physics2D.Dynamics;

namespace Garvetix.Ships;

/// <summary>
/// The physics categories of a ship's fixtures. Every ship fixture blocks sight (Cat1), and is
/// operational (Cat2) or structural (Cat3) by its part's health type, so bullets and beams can pick
/// what they hit.
/// </summary>
internal static class CollisionCategories
{
	public static Category GetCollisionCategoriesFor(PartRules rules) =>
		Category.Cat1 | (rules.HealthType == HealthType.Structural ? Category.Cat3 : Category.Cat2);
}
