/*
 * Lets a part draw its own blueprint, tinted by a colour scale.
 */
using Halfling.Graphics;

namespace Garvetix.Ships.Blueprints.Graphics;

internal interface ICustomBlueprintRenderer
{
    void DrawCustomBlueprint(Color colorScale);
}
