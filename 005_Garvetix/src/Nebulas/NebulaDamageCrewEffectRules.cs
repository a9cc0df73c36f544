/*
 * Damages crew inside a nebula of the given type. In a first pass, each crew rolls against the
 * chance scaled by how far inside the logical feather it stands. In a second pass, each chosen
 * crew loses a fixed amount of health, held at or above a floor, and optional media effects play
 * at its location.
 */
#nullable enable
using System.Collections.Generic;
using Garvetix.Crew;
using Garvetix.Simulation;
using Garvetix.Simulation.MediaEffects;
using Halfling;
using Halfling.Pooling;
using Halfling.PortableHashing;
using Halfling.Random;
using Halfling.Serialization;

namespace Garvetix.Nebulas;
[ReflectiveSerialization(Explicit = true), ReflectivePortableHashing(Explicit = true), SerialDerivedType(TypeName = "DamageCrew")]
internal class NebulaDamageCrewEffectRules : NebulaActiveEffectRules
{
	[Serialize(Optional = false), PortableHash]
	public float DamageChancePerCrewPerTick;

	[Serialize(Optional = false), PortableHash]
	public int DamagePerCrewPerTick;

	[Serialize(Optional = true), PortableHash]
	public int MinHealthRemaining;

	[Serialize(Optional = true)]
	public MultiMediaEffectRules? OnDamageMediaEffects;

	public override void DoEffects(SimRoot sim, SimNebulasManager nebulas, NebulaTypeRules nebulaType, ref object? effectsState)
	{
		// A chance of zero or less turns the effect off before any crew query.
		if (DamageChancePerCrewPerTick <= 0f)
		{
			return;
		}
		IReadOnlyList<SpaceCrew> crewInNebula = nebulas.GetCrewInNebula(nebulaType.ID);
		// This pooled list is allocated only once some crew is chosen, so a pass with no hits
		// allocates nothing.
		TempList<SpaceCrew>? result = null;
		for (int i = 0; i < crewInNebula.Count; i++)
		{
			SpaceCrew spaceCrew = crewInNebula[i];
			float insideStrength = nebulas.GetInsideStrength(spaceCrew.DetWorldLocation, nebulaType.ID, NebulaFeatherType.LogicalFeather, 0f, false);
			float damageChance = DamageChancePerCrewPerTick * insideStrength;
			// The positive check matters because the comparison is <=: without it, a roll of
			// exactly 0 would hit a crew at zero strength. For example, a chance of 0.02 at
			// strength 0.5 gives 0.01.
			if (damageChance > 0f && sim.Rand.Single() <= damageChance)
			{
				if (result == null)
				{
					result = TempList<SpaceCrew>.Alloc();
				}
				result.Add(spaceCrew);
			}
		}
		if (result != null)
		{
			foreach (SpaceCrew crew in result)
			{
				// Example: with health 30, damage 25 and floor 10, the new health is max(5, 10) =
				// 10, so the damage is 20. A crew already at 8 gets 10 and damage -2, which the
				// next check skips.
				int newHealth = Mathx.Max(crew.Health - DamagePerCrewPerTick, MinHealthRemaining);
				int damage = crew.Health - newHealth;
				if (damage > 0)
				{
					crew.OnHit(damage);
					if (OnDamageMediaEffects != null)
					{
						MultiMediaEffectNode mediaNode = MultiMediaEffectNode.Alloc(OnDamageMediaEffects, sim, crew.Location, crew.Rotation, 1f, false);
						mediaNode.Parameters.WorldVelocity = crew.Physics.LinearVelocity;
						mediaNode.Parameters.HitCrew = crew;
						mediaNode.PlayOneShot();
					}
				}
			}
		}
	}
}
