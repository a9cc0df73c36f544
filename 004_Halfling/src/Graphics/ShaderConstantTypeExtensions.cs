using System;

namespace Halfling.Graphics;

public static class ShaderConstantTypeExtensions
{
	/// <summary>
	/// The .NET type that holds a constant's value: <see cref="ShaderConstantType.Float"/> gives
	/// <see cref="float"/>, <see cref="ShaderConstantType.Texture"/> gives <see cref="Graphics.Texture"/>, and so on.
	/// </summary>
	public static Type ToSystemType(this ShaderConstantType type) => type switch
	{
		ShaderConstantType.Bool => typeof(bool),
		ShaderConstantType.Int => typeof(int),
		ShaderConstantType.Float => typeof(float),
		ShaderConstantType.Vector2 => typeof(Geometry.Vector2),
		ShaderConstantType.Vector3 => typeof(Geometry.Vector3),
		ShaderConstantType.Vector4 => typeof(Geometry.Vector4),
		ShaderConstantType.Color => typeof(Color),
		ShaderConstantType.Matrix => typeof(Matrix),
		ShaderConstantType.Texture => typeof(Texture),
		_ => throw new ArgumentOutOfRangeException(nameof(type), type, null),
	};
}
