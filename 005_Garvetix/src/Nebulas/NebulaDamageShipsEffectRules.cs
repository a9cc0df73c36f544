/*
 * Applies continuous damage to the ships in a nebula of the given type. Ships that are rule-immune
 * to environmental damage, or invulnerable, are skipped. Each other ship's damage chance is scaled
 * by its own strength of this nebula.
 */
#nullable enable
using Garvetix.Simulation;
using Garvetix.Simulation.MediaEffects;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Nebulas;
[ReflectiveSerialization(Explicit = true), ReflectivePortableHashing(Explicit = true), SerialDerivedType(TypeName = "DamageShips")]
internal class NebulaDamageShipsEffectRules : NebulaActiveEffectRules
{
	[Serialize(Optional = false), PortableHash]
	public float DamageChancePerPartPerTick;

	[Serialize(Optional = false), PortableHash]
	public float DamageFractionPerPartPerTick;

	[Serialize(Optional = true), PortableHash]
	public int MinHealthRemaining;

	[Serialize(Optional = true)]
	public MultiMediaEffectRules? OnDamageMediaEffects;

	public override void DoEffects(SimRoot sim, SimNebulasManager nebulas, NebulaTypeRules nebulaType, ref object? effectsState)
	{
		// A chance of zero or less turns the effect off.
		if (DamageChancePerPartPerTick <= 0f)
		{
			return;
		}
		var shipsInNebula = nebulas.GetShipsInNebula(nebulaType.ID);
		for (int i = 0; i < shipsInNebula.Count; i++)
		{
			var ship = shipsInNebula[i];
			if (!ship.Rules.ImmuneToEnvDamage && !ship.IsInvulnerable)
			{
				// For example, a chance of 0.1 at strength 0.5 gives 0.05. The per-part fraction,
				// the media effects and the health floor pass through unchanged.
				float strengthFactor = DamageChancePerPartPerTick * ship.Nebulas.GetNebulaStrength(nebulaType.ID);
				ship.ApplyContinuousDamage(strengthFactor, DamageFractionPerPartPerTick, OnDamageMediaEffects, null, MinHealthRemaining);
			}
		}
	}
}
