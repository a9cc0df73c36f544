/*
 * Read-only map from resource type to its costed quantities, enumerable as pairs, with total value
 * and per-type quantity; TryGetResources returns false and may give null when a type has no entry.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Garvetix.Data;
using Garvetix.Resources;

namespace Garvetix.Ships.Resources
{
	internal interface IReadOnlyCostedResourceMap : IEnumerable<(ID<ResourceRules> resourceType, IReadOnlyCostedQuantities resources)>
	{
		int Count { get; }

		IReadOnlyCostedQuantities GetResources(ID<ResourceRules> resourceType);

		bool TryGetResources(ID<ResourceRules> resourceType, [MaybeNullWhen(false)] out IReadOnlyCostedQuantities resources);

		int GetTotalQuantity(ID<ResourceRules> resourceType);

		int GetTotalValue();
	}
}
