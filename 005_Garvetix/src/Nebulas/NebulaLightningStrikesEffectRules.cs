#nullable enable
using Garvetix.Simulation;
using Garvetix.Simulation.HitEffects;
using Garvetix.Simulation.MediaEffects;
using System.Linq;
using Halfling;
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Nebulas;
[ReflectiveSerialization(Explicit = true), ReflectivePortableHashing(Explicit = true), SerialDerivedType(TypeName = "LightningStrikes")]
internal partial class NebulaLightningStrikesEffectRules : NebulaActiveEffectRules
{
	/// <summary>
	/// Per-tile chance of a strike each tick.
	/// </summary>
	[Serialize(Optional = false), PortableHash]
	public float LightningChancePerTilePerTick;

	/// <summary>
	/// The distance from the ship at which a strike starts is chosen within this range.
	/// </summary>
	[Serialize(Optional = false), PortableHash]
	public Range<float> OriginDistanceFromShip;

	/// <summary>
	/// HitEffects is part of the hash; MediaEffects is not, as it only changes what is shown and
	/// heard.
	/// </summary>
	[Serialize(Optional = true), PortableHash]
	public MultiHitEffectRules? HitEffects;

	[Serialize(Optional = true)]
	public MultiMediaEffectRules? MediaEffects;

	/// <summary>
	/// Each ship in the nebula is struck with a chance of the per-tile chance times its tiles
	/// and its strength of the nebula. A strike hits a part of the ship picked at random, coming
	/// from a point at a random direction and at a distance within OriginDistanceFromShip: the
	/// hit effects take place at the part, the media effects (the bolt) from the origin to it.
	/// </summary>
	public override void DoEffects(SimRoot sim, SimNebulasManager nebulas, NebulaTypeRules nebulaType, ref object? effectsState)
	{
		if (LightningChancePerTilePerTick <= 0f)
			return;

		var shipsInNebula = nebulas.GetShipsInNebula(nebulaType.ID);
		for (int i = 0; i < shipsInNebula.Count; i++)
		{
			var ship = shipsInNebula[i];
			int partCount = ship.Parts.Count;
			if (partCount == 0)
				continue;

			int tiles = 0;
			foreach (var part in ship.Parts)
				tiles += part.Rect.Width * part.Rect.Height;
			float chance = LightningChancePerTilePerTick * tiles * ship.Nebulas.GetNebulaStrength(nebulaType.ID);
			if (sim.Rand.Single() >= chance)
				continue;

			var hitPart = ship.Parts.ElementAt(sim.Rand.Int32(0, partCount - 1));
			Vector2 target = hitPart.DetWorldCenter;
			Vector2 origin = target + Vector2.FromAngle(sim.Rand.Direction()) * sim.Rand.Single(OriginDistanceFromShip);
			Direction direction = origin.DirectionTo(target);

			if (HitEffects != null)
			{
				using var effectParams = HitEffectParams.Alloc(sim, target);
				effectParams.WorldDirection = direction;
				effectParams.HitShip = ship;
				effectParams.HitPart = hitPart;
				HitEffects.DoEffect(effectParams);
			}

			if (MediaEffects != null)
			{
				float length = origin.DistanceTo(target);
				sim.EnqueueNonDeterministic(() =>
				{
					var node = MultiMediaEffectNode.Alloc(MediaEffects, sim, origin, direction);
					node.Parameters.BeamLength = length;
					node.Parameters.HitShip = ship;
					node.Parameters.HitPart = hitPart;
					node.Parameters.RoofOpacity = ship.Renderer.RoofOpacity;
					node.PlayOneShot();
				});
			}
		}
	}
}
