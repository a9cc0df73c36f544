using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Garvetix.Data;
using Garvetix.Resources;
using Garvetix.Ships.Crew.Pathing;
using Halfling.Pooling;

namespace Garvetix.Ships.Resources {
	internal partial class ResourceManager {
		/// <summary>For each resource type (and Stackable), the path sets this ship's sources of it lie in.</summary>
		private readonly Dictionary<ID<ResourceRules>, List<ContiguousPathSet>> _sets = new Dictionary<ID<ResourceRules>, List<ContiguousPathSet>>();

		/// <summary>The sources of <paramref name="type"/> in <paramref name="set"/>, made empty on first use.</summary>
		private static TempList<SourceInfo> GetPathSetSources(ID<ResourceRules> type, ContiguousPathSet set) {
			var table = s_pathSetSources.GetOrAdd(type, _ => new ConditionalWeakTable<ContiguousPathSet, TempList<SourceInfo>>());
			return table.GetValue(set, _ => TempList<SourceInfo>.Alloc());
		}
	}
}
