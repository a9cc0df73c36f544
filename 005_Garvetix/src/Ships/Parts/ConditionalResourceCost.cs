/*
 * Adjusts a part's resource cost in place, given its rules and a toggle-mode lookup.
 */
using System;
using Garvetix.Data;
using Garvetix.Game;

namespace Garvetix.Ships.Parts
{
	internal delegate void ConditionalResourceCost(PartRules partRules, Func<ID<PartToggleGuiRules>, int?> getToggleMode, ref int cost);
}
