using System.Collections.Generic;

using Halfling.Geometry;

namespace Halfling.Graphics
{
    // The storage of ShaderConstantCollection: one typed dictionary per constant type.
    public partial class ShaderConstantCollection
    {
        public partial class ShaderConstantDictionary<T>
        {
            private readonly Dictionary<ShaderConstantID, T> _dict;
            /// <summary>
            /// The constant type this dictionary holds, reported in its events.
            /// </summary>
            private readonly ShaderConstantType _type;

            public readonly partial struct FastEnumerableProxy
            {
                private readonly ShaderConstantDictionary<T> _scd;
            }
        }

        public ShaderConstantDictionary<bool> BoolConstants { get; }
        public ShaderConstantDictionary<int> IntConstants { get; }
        public ShaderConstantDictionary<float> FloatConstants { get; }
        public ShaderConstantDictionary<Vector2> Vector2Constants { get; }
        public ShaderConstantDictionary<Vector3> Vector3Constants { get; }
        public ShaderConstantDictionary<Vector4> Vector4Constants { get; }
        public ShaderConstantDictionary<Color> ColorConstants { get; }
        public ShaderConstantDictionary<Matrix> MatrixConstants { get; }
        public ShaderConstantDictionary<Texture> TextureConstants { get; }

        /// <summary>
        /// Adds every constant of a sequence, such as another collection.
        /// </summary>
        public void AddRange(IEnumerable<KeyValuePair<(ShaderConstantID, ShaderConstantType), object>> constants)
        {
            foreach (var ((id, type), value) in constants)
                Add(id, type, value);
        }
    }
}
