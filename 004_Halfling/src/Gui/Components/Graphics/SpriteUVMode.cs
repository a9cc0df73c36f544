namespace Halfling.Gui.Components.Graphics
{
    /// <summary>
    /// How WidgetSpriteUVManager maps a texture onto a sprite rect that differs in size from it.
    /// </summary>
    public enum SpriteUVMode
    {
        /// <summary>The whole base UV rect is stretched over the sprite rect.</summary>
        Stretch,

        /// <summary>Only the part of the texture the sprite rect covers is shown.</summary>
        Crop,

        /// <summary>The texture repeats across the sprite rect.</summary>
        Repeat,

    // Other names the game's widgets use for these values.
    RepeatEdges = Repeat,
}
}
