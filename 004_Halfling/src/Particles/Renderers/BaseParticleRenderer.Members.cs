/*
 * Declares the hooks a renderer subclass implements for its own geometry type TGeometry. They
 * mirror the IParticleRenderer calls, except that the geometry is typed instead of passed as
 * object.
 */
using Halfling.Geometry;
using Halfling.Graphics;

namespace Halfling.Particles.Renderers
{
    public abstract partial class BaseParticleRenderer<TGeometry>
    {
        protected abstract TGeometry CreateGeometry(GraphicsManager gfx, int count);

        protected abstract void AllocateGeometry(TGeometry geometry, int count);

        /// <summary>
        /// ParticleSystem deletes expired runs from the last run to the first with Shift, and
        /// deletes every particle at once with Clear, so startIndex stays within the current count.
        /// </summary>
        protected abstract void DeleteGeometry(TGeometry geometry, int startIndex, int count, ParticleDeleteMode deleteMode);

        /// <summary>
        /// Empty by default: renderers that read the particle data when drawing have nothing to
        /// update.
        /// </summary>
        protected virtual void UpdateGeometry(GraphicsManager gfx, ParticleSystemState state, TGeometry geometry, int startIndex, int count) { }

        protected abstract void DrawGeometry(GraphicsManager gfx, ParticleSystemState state, TGeometry geometry, int count);

        protected abstract Rect CalculateBoundingRect(ParticleSystemState state, int startIndex, int count);
    }
}
