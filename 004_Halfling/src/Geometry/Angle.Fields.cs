using System.IO;
using Halfling.Developer.Editing;
using Halfling.ObjectBits;
using Halfling.ObjectText;
using Halfling.Serialization.Base;
using Halfling.Serialization.Binary;
using Halfling.Serialization.ObjectBits;
using Halfling.Serialization.ObjectText;

namespace Halfling.Geometry
{
    /// <summary>
    /// The field of Angle and the interfaces its explicit members implement.
    /// </summary>
    public readonly partial struct Angle : IBaseSerializable<ObjectTextSerializer, IOTNode>, IBaseSerializable<ObjectBitsSerializer, OBNode>, IEditable
    {
        readonly float _radians;

        /// <summary>
        /// The angle in radians.
        /// </summary>
        public float Radians => _radians;
    }
}
