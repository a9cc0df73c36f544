using Halfling.Graphics;

namespace Halfling;

/// <summary>
/// Settings for the textures an atlas is built into, read from the rules that own the atlas.
/// </summary>
public class AtlasTextureParams {
    /// <summary>
    /// How the atlas textures are sampled; smooth unless the rules say otherwise.
    /// </summary>
    public TextureSampleMode SampleMode = TextureSampleMode.Smooth;

    /// <summary>
    /// The sample mode the atlas textures are created with and restored to after a temporary
    /// change.
    /// </summary>
    public TextureSampleMode GetSampleMode() => SampleMode;
}
