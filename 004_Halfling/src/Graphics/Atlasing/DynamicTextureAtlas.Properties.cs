namespace Halfling.Graphics.Atlasing
{
    // The texture and settings of DynamicTextureAtlas.
    public partial class DynamicTextureAtlas<TKey>
    {
        /// <summary>
        /// The texture the images are copied into.
        /// </summary>
        public Texture Texture { get; }

        /// <summary>
        /// The pixels left free to the right of and below each image.
        /// </summary>
        public int Padding { get; }

        /// <summary>
        /// The pixels the UV rectangles of the images are pulled in by on each side, so sampling
        /// at their edges does not reach a neighbouring image.
        /// </summary>
        public float EdgeBleedProtection { get; set; }
    }
}
