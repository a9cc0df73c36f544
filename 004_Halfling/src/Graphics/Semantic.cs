namespace Halfling.Graphics;

/// <summary>
/// What a field of a vertex means to a shader (see <see cref="VertexFieldAttribute"/>).
/// </summary>
public enum Semantic
{
	Position,
	Normal,
	TexCoord,
	Tangent,
	PositionT,
	Color,
	Fog,
	Coordinate2,
	Color4,
	TextureCoordinates2,
	Attribute,
	Status,
	AtlasAnyAddressData,

	UV = TexCoord,
	TextureCoordinate = TexCoord,
}
