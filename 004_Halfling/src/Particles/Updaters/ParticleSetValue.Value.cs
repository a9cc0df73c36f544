using Halfling.Serialization;

namespace Halfling.Particles.Updaters
{
    public partial class ParticleSetValue
    {
        /// <summary>
        /// The value written; its type picks the stream type of DataOut.
        /// </summary>
        [Serialize(Optional = true)]
        public FlexValue Value { get; set; }
    }
}
