using Halfling.Serialization;

namespace Halfling.Geometry.Containers
{
    public partial struct Geo<TObj, TPos>
    {
        /// <summary>
        /// The object placed in the container.
        /// </summary>
        [Serialize]
        public TObj Object;

        /// <summary>
        /// Where the object is.
        /// </summary>
        [Serialize]
        public TPos Position;

        int _layer;
    }
}
