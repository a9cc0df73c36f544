using System;
using Halfling.Gui.Components.Text;

namespace Garvetix.Ships.Roles;

/// <summary>
/// One job row of a part in the role editor: the job's key, its name, the priority a role has when
/// it sets none, and where the row sorts among the part's jobs (lower first).
/// </summary>
internal class PriorityInfo
{
	public PriorityKey Key { get; }
	public ITextProvider Name { get; }
	public int DefaultPriority { get; }
	public int Sort { get; }

	public PriorityInfo(PriorityKey key, ITextProvider name, int defaultPriority, int sort = 0)
	{
		Key = key;
		Name = name ?? throw new ArgumentNullException(nameof(name));
		DefaultPriority = defaultPriority;
		Sort = sort;
	}
}
