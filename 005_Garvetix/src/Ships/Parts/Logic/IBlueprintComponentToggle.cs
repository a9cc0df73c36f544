/*
 * Decides whether a blueprint toggle is on, using part rules and a lookup of toggle modes by ID.
 */
using System;
using Garvetix.Data;
using Garvetix.Game;
using Halfling;

namespace Garvetix.Ships.Parts.Logic;

internal interface IBlueprintComponentToggle
{
    bool IsBlueprintToggleOn(
        PartRules partRules,
        Func<ID<PartToggleGuiRules>, int> getToggleMode);
}
