/*
 * Holds the shared ID for the part category keyed "ftl".
 */
using Garvetix.Data;
using Garvetix.Ships.Parts;

namespace Garvetix
{
	internal static class PartCategories
	{
		public static readonly ID<PartCategory> Ftl = new ID<PartCategory>("ftl");
	}
}
