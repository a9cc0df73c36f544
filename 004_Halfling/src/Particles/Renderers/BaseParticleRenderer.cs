/*
 * Adapts the untyped IParticleRenderer interface to a renderer with a typed geometry. Each
 * explicit interface member casts the object geometry to TGeometry and forwards it to the
 * protected member of the same name. Geometry passed in must therefore come from this renderer's
 * CreateGeometry, or the cast throws InvalidCastException. Name is an optional serialized label.
 */
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Serialization;

namespace Halfling.Particles.Renderers
{
    [ReflectiveSerialization(Explicit = true)]
    public abstract partial class BaseParticleRenderer<TGeometry> : IParticleRenderer
    {
        [Serialize(Optional = true)]
        public string Name { get; set; }

        public override string ToString()
        {
            // An unnamed renderer shows its runtime type name.
            if (string.IsNullOrEmpty(Name))
                return GetType().Name;
            else
                return Name;
        }

        bool IParticleRenderer.AllowMultithreading =>
            AllowMultithreading();

        /// <summary>
        /// Multithreading is allowed by default, and subclasses override this to return false.
        /// </summary>
        protected virtual bool AllowMultithreading() => true;

        object IParticleRenderer.CreateGeometry(GraphicsManager gfx, int count) =>
            CreateGeometry(gfx, count);

        void IParticleRenderer.AllocateGeometry(object geometry, int count) =>
            AllocateGeometry((TGeometry)geometry, count);

        void IParticleRenderer.DeleteGeometry(object geometry, int startIndex, int count, ParticleDeleteMode deleteMode) =>
            DeleteGeometry((TGeometry)geometry, startIndex, count, deleteMode);

        void IParticleRenderer.PreUpdateGeometry(GraphicsManager gfx, ParticleSystemState state, object geometry) =>
            PreUpdateGeometry(gfx, state, (TGeometry)geometry);

        /// <summary>
        /// This hook does nothing by default, and the interface call always reaches it before any
        /// per-range updates.
        /// </summary>
        protected virtual void PreUpdateGeometry(GraphicsManager gfx, ParticleSystemState state, TGeometry geometry) { }

        void IParticleRenderer.UpdateGeometry(GraphicsManager gfx, ParticleSystemState state, object geometry, int startIndex, int count) =>
            UpdateGeometry(gfx, state, (TGeometry)geometry, startIndex, count);

        void IParticleRenderer.DrawGeometry(GraphicsManager gfx, ParticleSystemState state, object geometry, int count) =>
            DrawGeometry(gfx, state, (TGeometry)geometry, count);

        Rect IParticleRenderer.CalculateBoundingRect(ParticleSystemState state, int startIndex, int count) =>
            CalculateBoundingRect(state, startIndex, count);
    }
}
