using Garvetix.Simulation.Overlays;
using Halfling.Graphics;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Game
{
	/// <summary>
	/// Serialized settings for the minimap: how far the world rectangle is inflated, sprites for
	/// the view rectangle and pips, grid colour and resolution, and the shroud material and
	/// sight-mask edge size.
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	[ReflectivePortableHashing(Explicit = true)]
	class MinimapRules
	{
		/// <summary>
		/// Only this field carries PortableHash, so only it affects the portable hash, and changes
		/// to sprites, colours or the material leave the hash unchanged.
		/// </summary>
		[Serialize] [PortableHash] public float WorldRectInflate;
		[Serialize] public NineSlice ViewRectNineSlice;
		[Serialize] public ISprite PipSprite;
		/// <summary>
		/// The pips of friendly, enemy and neutral objects.
		/// </summary>
		[Serialize] public ISprite FriendlyPipSprite;
		[Serialize] public ISprite EnemyPipSprite;
		[Serialize] public ISprite NeutralPipSprite;
		[Serialize] public ISprite ArrowPipSprite;
		[Serialize] public Color GridLineColor;
		[Serialize] public int GridResolution;
		[Serialize] public Material ShroudMaterial;
		[Serialize] public float SightMaskEdgeSize;
	}
}
