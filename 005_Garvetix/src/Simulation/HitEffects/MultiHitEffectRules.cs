/*
 * Runs each listed hit effect in array order on the same params object, so a later effect sees any
 * changes an earlier one made to it.
 */
#region using
using Halfling.PortableHashing;
using Halfling.Serialization;
using JetBrains.Annotations;
#endregion

namespace Garvetix.Simulation.HitEffects
{
	[UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
	[ReflectiveSerialization(Explicit = true)]
	[ReflectivePortableHashing(Explicit = true)]
	internal class MultiHitEffectRules
	{
		[Serialize(Alias = ""), PortableHash]
		public HitEffectRules[] Effects;

		public void DoEffect(HitEffectParams effectParams)
		{
			foreach (var effect in Effects)
				effect.DoEffect(effectParams);
		}
	}
}
