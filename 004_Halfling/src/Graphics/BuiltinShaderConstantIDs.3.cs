namespace Halfling.Graphics
{
    /// <summary>
    /// Runtime class for creating and accessing <see cref="ShaderConstantID"/>s which are used for
    /// commonly-used shader constants that are supported by all of the engine's built-in shaders.
    /// </summary>
    public static class BuiltinShaderConstantIDs
    {
        /// <summary>
        /// Shader name texture sampler 0.
        /// </summary>
        public static readonly ShaderConstantID Texture;
        
        /// <summary>
        /// Shader color multiplier.
        /// </summary>
        public static readonly ShaderConstantID Color;

        /// <summary>
        /// Shader transform matrix.
        /// </summary>
        public static readonly ShaderConstantID Transform;

        /// <summary>
        /// Current clock time since game start, in seconds.
        /// </summary>
        public static readonly ShaderConstantID Time;

        /// <summary>
        /// Current in-game time since game start, in seconds.
        /// </summary>
        public static readonly ShaderConstantID GameTime;

        /// <summary>
        /// Inner radius of the <see cref="CircleRenderer"/>.
        /// </summary>
        public static readonly ShaderConstantID InnerRadius;

        /// <summary>
        /// Thickness of the <see cref="CircleRenderer"/>, from its inner radius to it's outer radius.
        /// </summary>
        public static readonly ShaderConstantID Thickness;

        /// <summary>
        /// The base size of the mesh. This value serves as the denominator when computing
        /// the fractional distance from the center of the circle to the edge in a shader.
        /// It represents the resolution of the mesh, where a square with this as the width
        /// and height will contain the entire mesh.
        /// </summary>
        public static readonly ShaderConstantID BaseSize;

        /// <summary>
        /// Static Ctor.
        /// </summary>
        static BuiltinShaderConstantIDs()
        {
            // Each ID is allocated once, the first time this class is accessed, and every user of
            // a field shares that one ID.
            Texture = ShaderConstantID.Allocate("_texture", ShaderConstantType.Texture);
            Color = ShaderConstantID.Allocate("_color", ShaderConstantType.Color);
            Transform = ShaderConstantID.Allocate("_transform", ShaderConstantType.Matrix);
            Time = ShaderConstantID.Allocate("_time", ShaderConstantType.Float);
            GameTime = ShaderConstantID.Allocate("_gameTime", ShaderConstantType.Float);
            // CircleRenderer.DrawQuads sets InnerRadius and Thickness with SetFloat on every draw,
            // so these two must stay Float.
            InnerRadius = ShaderConstantID.Allocate("_innerRadius", ShaderConstantType.Float);
            Thickness = ShaderConstantID.Allocate("_thickness", ShaderConstantType.Float);
            // BaseSize carries a width and a height, hence Vector2D rather than Float.
            BaseSize = ShaderConstantID.Allocate("_baseSize", ShaderConstantType.Vector2D);
        }
    }
}
