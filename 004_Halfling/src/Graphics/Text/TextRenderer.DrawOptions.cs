namespace Halfling.Graphics.Text
{
    // The drawing options of TextRenderer.
    public partial class TextRenderer
    {
        /// <summary>
        /// True clips the text to <see cref="Rect"/> when drawing.
        /// </summary>
        public bool Clip { get; set; }

        /// <summary>
        /// True draws in pixel coordinates of the current viewport (an orthographic projection);
        /// false draws with the graphics manager's current transform.
        /// </summary>
        public bool UseOrthographicTransforms { get; set; }
    }
}
