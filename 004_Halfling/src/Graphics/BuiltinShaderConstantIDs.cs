using System.Numerics;

namespace Halfling.Graphics;

/// <summary>
/// All the default constant ID's that are provided by the standard library.
/// </summary>
public static partial class BuiltinShaderConstantIDs
{
    /// <summary>
    /// The texture constant ID. This is the equivalent of a <see cref="ShaderConstantType.Int"/>
    /// constant that functions as an index into the texture array.
    /// </summary>
    public static readonly ShaderConstantID Texture = ShaderConstantID.Allocate("_texture", ShaderConstantType.Texture);

    /// <summary>
    /// The color multiplier constant ID. This is a <see cref="ShaderConstantType.Color"/> constant
    /// that is used to multiply the color of a sprite.
    /// </summary>
    public static readonly ShaderConstantID Color = ShaderConstantID.Allocate("_color", ShaderConstantType.Color);

    /// <summary>
    /// The transform constant ID. This is a <see cref="ShaderConstantType.Matrix"/> constant that represents
    /// the transformation applied to the sprite.
    /// </summary>
    public static readonly ShaderConstantID Transform = ShaderConstantID.Allocate("_transform", ShaderConstantType.Matrix);

    /// <summary>
    /// The screen size constant ID. This is a <see cref="ShaderConstantType.Vector2"/> constant that represents
    /// the size of the screen in pixels.
    /// </summary>
    public static readonly ShaderConstantID ScreenSize = ShaderConstantID.Allocate("_screenSize", ShaderConstantType.Vector2);

    /// <summary>
    /// The time constant ID. This is a <see cref="ShaderConstantType.Float"/> constant that represents
    /// the elapsed time since the start of the game.
    /// </summary>
    public static readonly ShaderConstantID Time = ShaderConstantID.Allocate("_time", ShaderConstantType.Float);

    /// <summary>
    /// The game time constant ID. This is a <see cref="ShaderConstantType.Float"/> constant that represents
    /// the elapsed game time.
    /// </summary>
    public static readonly ShaderConstantID GameTime = ShaderConstantID.Allocate("_gameTime", ShaderConstantType.Float);
    
    /// <summary>
    /// The inner radius constant ID. This is a <see cref="ShaderConstantType.Float"/> constant that represents
    /// the inner radius of a circle. Valid range is [0, 1].
    /// </summary>
    public static readonly ShaderConstantID InnerRadius = ShaderConstantID.Allocate("_innerRadius", ShaderConstantType.Float);

    /// <summary>
    /// The thickness constant ID. This is a <see cref="ShaderConstantType.Float"/> constant that represents
    /// a thickness value.
    /// </summary>
    public static readonly ShaderConstantID Thickness = ShaderConstantID.Allocate("_thickness", ShaderConstantType.Float);

    /// <summary>
    /// The base size constant ID. This is a <see cref="ShaderConstantType.Vector2"/> constant that represents the size of a UI element.
    /// </summary>
    public static readonly ShaderConstantID BaseSize = ShaderConstantID.Allocate("_baseSize", ShaderConstantType.Vector2);

    /// <summary>
    /// The mode constant ID. This is a <see cref="ShaderConstantType.Int"/> constant that represents the mode that the shader is in.
    /// </summary>
    public static readonly ShaderConstantID Mode = ShaderConstantID.Allocate("_mode", ShaderConstantType.Int);
}
