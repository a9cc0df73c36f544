using Halfling.Developer.Editing;
using Halfling.Graphics;
using Halfling.Performance;
using Halfling.Serialization;
using System.Threading;

namespace Garvetix.Generators.Textures {

    /// <summary>
    /// This is the base for all layers. The serialized type name selects the subclass, and the
    /// editor can create any subclass.
    /// </summary>
    [ReflectiveSerialization(Explicit = true), ReflectiveEditing(Explicit = true)]
    [SerialBaseType(Explicit = true, ValueFieldName = "")]
    [EditorInstantiateSubclasses()]
    abstract class TextureLayer {

        [Serialize(Optional = true), Editable(MultiLine = false)]
        public string Name { get; set; } = "";

        [Serialize(Optional = true), Editable()]
        public bool Enabled { get; set; } = true;

        [Serialize(Optional = true), Editable()]
        public TextureLayerBlendMode BlendMode { get; set; } = TextureLayerBlendMode.Normal;

        /// <summary>
        /// Opacity is limited to the range 0 to 1 in the editor only. The setter itself does not
        /// clamp the value.
        /// </summary>
        [Serialize(Optional = true), Editable(), Ranged(0.0, 1.0, HasSlider = true)]
        public float Opacity { get; set; } = 1;

        [Serialize(Optional = true), Editable()]
        public Color ColorScale { get; set; } = Color.White;

        [Serialize(Optional = true), Editable()]
        public bool ReadClippingMask { get; set; } = false;

        [Serialize(Optional = true), Editable()]
        public bool WriteClippingMask { get; set; } = false;

        [Serialize(Optional = true), Editable()]
        public bool WriteTexture { get; set; } = true;

        /// <summary>
        /// Implementations draw into td and may read or write the shared clipping mask. They are
        /// expected to check cancellationToken and return early when it is set.
        /// </summary>
        public abstract void ApplyTo(TextureData td, UnmanagedFast2DArray<byte> clippingMask, uint seed, CancellationToken cancellationToken, bool multithreaded);

        /// <summary>
        /// Falls back to the subclass type name when Name is null or empty, so an unnamed layer
        /// still has a readable label.
        /// </summary>
        public override string ToString() {
            if (string.IsNullOrEmpty(Name)) {
                return this.GetType().Name;
            } else {
                return Name;
            }
        }
    }
}
