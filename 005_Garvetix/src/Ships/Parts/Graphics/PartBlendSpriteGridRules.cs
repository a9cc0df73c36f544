using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Ships.Parts.Graphics;

[SerialDerivedType(TypeName = "BlendSpriteGrid")]
[ReflectiveSerialization(Explicit = true)]
[ReflectivePortableHashing(Explicit = true)]
class PartBlendSpriteGridRules : PartBlendSpriteRules
{
	/// <summary>
	/// Number of cells in X and Y; a zero size gives an empty grid.
	/// </summary>
	[Serialize]
	public IntVector2 GridSize;

	/// <summary>
	/// Optional; when omitted it stays at Vector2.Zero.
	/// </summary>
	[Serialize(Optional = true)]
	public Vector2 GridSpacing;

	public override PartComponent CreateComponent() => new PartBlendSpriteGrid(this);
}
