namespace Halfling.Scene2D
{
    /// <summary>
    /// How a viewport fits its camera's lens to a screen area of another shape.
    /// </summary>
    public enum AspectMode
    {
        /// <summary>
        /// The whole lens is shown; the screen's longer side shows more of the world beyond it.
        /// </summary>
        Extend,
        /// <summary>
        /// The lens fills the screen area exactly, stretched if the shapes differ.
        /// </summary>
        Bounds,
        /// <summary>
        /// The lens width fills the screen width; the height shown follows the screen's shape.
        /// </summary>
        FixedWidth,
        /// <summary>
        /// The lens height fills the screen height; the width shown follows the screen's shape.
        /// </summary>
        AdjustHorizontal
    }
}
