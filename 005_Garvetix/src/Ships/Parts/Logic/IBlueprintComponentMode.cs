/*
 * Computes a blueprint mode from part rules and a lookup of toggle modes by toggle ID.
 */
using System;
using Garvetix.Data;
using Garvetix.Game;
using Halfling;

namespace Garvetix.Ships.Parts.Logic;

internal interface IBlueprintComponentMode
{
    int GetBlueprintMode(
        PartRules partRules,
        Func<ID<PartToggleGuiRules>, int> getToggleMode);
}
