using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Ships.Parts.Graphics
{
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "SpriteGrid")]
	[ReflectivePortableHashing(Explicit = true)]
    internal class PartSpriteGridRules : PartSpriteRules
    {
		/// <summary>
		/// Number of cells in X and Y; it sets the size of the component's sprite array.
		/// </summary>
		public IntVector2 GridSize;

        /// <summary>
        /// Optional, so it stays at its default when omitted from the rules.
        /// </summary>
        [Serialize(Optional = true)]
		public Vector2 GridSpacing;

		public override PartComponent CreateComponent()
        {
			return new PartSpriteGrid(this);
        }
	}
}
