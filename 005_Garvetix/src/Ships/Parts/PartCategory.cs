/*
 * Declares a category type that only its own code can instantiate.
 */
namespace Garvetix.Ships.Parts;

/// <seealso cref="PartTypeCategoryRules"/>
internal class PartCategory
{
	private PartCategory() {}
}
