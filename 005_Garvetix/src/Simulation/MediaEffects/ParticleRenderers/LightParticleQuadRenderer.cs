/*
 * Draws standard particle quads into the simulation's light buffer when one exists. DrawGeometry
 * looks up a SimRoot on the DataStack; if its LightBuffer is a RenderTarget, the base draw runs
 * with that target pushed, and otherwise it goes to the current target.
 */
using Halfling;
using Halfling.Developer.Editing;
using Halfling.Graphics;
using Halfling.Particles;
using Halfling.Particles.Renderers;
using Halfling.Random;
using Halfling.Serialization;

namespace Garvetix.Simulation.MediaEffects.ParticleRenderers;

[ReflectiveSerialization(Explicit = true)]
[ReflectiveEditing(Explicit = true)]
[SerialDerivedType(TypeName = SerialType)]
internal class LightParticleQuadRenderer : StandardParticleQuadRenderer
{
    public new const string SerialType = "LightQuadRenderer";

    protected override void DrawGeometry(GraphicsManager gfx, ParticleSystemState state, StandardParticleGeometry geometry, int count)
    {
        if (DataStack.TryGetValue(out SimRoot? sim) && sim.Rendering.LightBuffer is RenderTarget target)
        {
            // The using scope holds the push only for the base draw and releases it when the block
            // exits.
            using var scope = App.Graphics.PushRenderTarget(target);
            base.DrawGeometry(gfx, state, geometry, count);
        }
        else
        {
            base.DrawGeometry(gfx, state, geometry, count);
        }
    }
}
