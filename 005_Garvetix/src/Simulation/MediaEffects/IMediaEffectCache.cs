
/*
 * Allocates multi media effect nodes from rules and takes them back for reuse.
 */
namespace Garvetix.Simulation.MediaEffects;

internal interface IMediaEffectCache
{
    MultiMediaEffectNode Alloc(MultiMediaEffectRules rules);

    void Recycle(MultiMediaEffectNode node);
}
