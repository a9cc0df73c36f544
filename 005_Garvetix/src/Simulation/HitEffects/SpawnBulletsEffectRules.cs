/*
 * Declares the SpawnBullets hit effect's settings: the bullet rules, a count range, and optional
 * distance, spread, arc and scaling flags. Each field is read from the rules and included in the
 * portable hash. Optional fields keep their defaults when left out.
 */
#region using
using System;
using Garvetix.Bullets;
using Garvetix.Ships;
using Garvetix.Ships.Parts;
using Halfling;
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Serialization;
using static System.FormattableString;
#endregion

namespace Garvetix.Simulation.HitEffects
{
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "SpawnBullets")]
	[ReflectivePortableHashing(Explicit = true)]
	internal partial class SpawnBulletsEffectRules : HitEffectRules
	{
		[Serialize, PortableHash]
		public BulletRules Bullet;
		[Serialize, PortableHash]
		public Range<int> Count;
		[Serialize(Optional = true), PortableHash]
		public Range<float> Distance;
		[Serialize(Optional = true), PortableHash]
		public Range<Angle> Spread;
		[Serialize(Optional = true), PortableHash]
		public bool InheritVelocity;
		/// <summary>
		/// Left out, the arc is a full circle.
		/// </summary>
		[Serialize(Optional = true), PortableHash]
		public Arc Arc = Arc.ThreeSixty;
		[Serialize(Optional = true), PortableHash]
		public bool RandomizeTarget;
		[Serialize(Optional = true), PortableHash]
		public bool ScaleCount;
		[Serialize(Optional = true), PortableHash]
		public bool ScaleHealth;
	}
}
