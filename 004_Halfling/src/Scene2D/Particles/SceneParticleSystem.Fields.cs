using Halfling.Particles;

namespace Halfling.Scene2D.Particles
{
    public partial class SceneParticleSystem : IParticleEmitterTarget
    {
        private readonly ParticleSystem _ps;

        protected bool p_renderInWorldSpace;

        /// <summary>
        /// Whether the particle data memory is given back whenever no particle is left.
        /// </summary>
        public bool DeallocUnusedData { get; set; }

        /// <summary>
        /// Whether the geometry is brought up to date in every update rather than when drawn.
        /// </summary>
        public bool RefreshGeometryInUpdate { get; set; }
    }
}
