using System.Collections.Generic;
using Garvetix.Data;
using Halfling.Serialization;

namespace Garvetix.Backgrounds;

/// <summary>
/// A background style offered for a place (a map cell style, a planet style), with its
/// priority: where several places offer styles, only those of the highest priority count.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
internal struct BackgroundStylePriority
{
	[Serialize]
	public ID<BackgroundStyleRules> Style;

	[Serialize(Optional = true)]
	public int Priority;

	/// <summary>
	/// The styles of the highest priority found in <paramref name="lists"/> (null lists are
	/// skipped), each once, in the order they come.
	/// </summary>
	public static List<ID<BackgroundStyleRules>> GetHighestPriorityStyles(params BackgroundStylePriority[]?[] lists)
	{
		var styles = new List<ID<BackgroundStyleRules>>();
		int? highest = null;
		foreach (var list in lists)
		{
			if (list == null)
				continue;
			foreach (var item in list)
			{
				if (highest == null || item.Priority > highest)
				{
					highest = item.Priority;
					styles.Clear();
				}
				if (item.Priority == highest && !styles.Contains(item.Style))
					styles.Add(item.Style);
			}
		}
		return styles;
	}
}
