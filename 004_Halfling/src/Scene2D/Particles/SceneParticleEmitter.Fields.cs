using Halfling.Particles;

namespace Halfling.Scene2D.Particles
{
    public partial class SceneParticleEmitter
    {
        private readonly ParticleEmitter _pe;

        /// <summary>
        /// Whether emission follows the app's real-time clock rather than the scene clock.
        /// </summary>
        public bool EmitInRealTime { get; set; }
    }
}
