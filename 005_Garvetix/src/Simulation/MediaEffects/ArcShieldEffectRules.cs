using Garvetix.Ships.Buffs;
using Garvetix.Ships.Parts;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;

namespace Garvetix.Simulation.MediaEffects
{
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "ArcShield")]
	class ArcShieldEffectRules : MediaEffectRules
	{
		[Serialize(Optional = true)] public float FadeInTime;
		[Serialize(Optional = true)] public float HoldTime;
		[Serialize(Optional = true)] public float FadeOutTime;

		[Serialize] public float Radius;
		[Serialize] public Angle Arc;

		[Serialize] public ISprite ArcSprite;
		/// <summary>
		/// Number of pieces the arc sprite is split into along the arc.
		/// </summary>
		[Serialize] public int ArcSpriteSegments;

		[Serialize] public MediaEffectBucket Bucket;

		/// <summary>
		/// Not serialized; filled at runtime.
		/// </summary>
		public readonly GraphicsArray<Quad> ArcQuads = new GraphicsArray<Quad>();

		[Serialize(Optional = true)] public Color FadeFromColor;
		[Serialize(Optional = true)] public Color FadeToColor;

		[Serialize(Optional = true)] public float FadeFromScale;
		[Serialize(Optional = true)] public float FadeToScale;

		public override MediaEffect CreateEffect(MultiMediaEffectNode node)
		{
			return new ArcShieldEffect(this) { Node = node };
		}
	}
}
