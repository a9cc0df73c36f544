namespace Halfling.Graphics;

/// <summary>
/// The type of a shader constant.
/// </summary>
public enum ShaderConstantType
{
	Bool,
	Int,
	Float,
	Vector2,
	Vector3,
	Vector4,
	Color,
	Matrix,
	Texture,

	Float2 = Vector2,
	Float3 = Vector3,
	Float4 = Vector4,
	Float3x3 = Matrix,
}
