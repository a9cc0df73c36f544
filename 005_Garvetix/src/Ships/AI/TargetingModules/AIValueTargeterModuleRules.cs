/*
 * Tuning values that the part-value targeter reads when it picks and scores parts.
 */
using Halfling;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Ships.AI.TargetingModules
{
	/// <summary>
	/// Rules for how to consider target parts by their <see cref="PartRules.AIValueFactor">value</see>.
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "ValueTargeter")]
	[ReflectivePortableHashing(Explicit = true)]
	internal class AIValueTargeterModuleRules : AITargetingModuleRules
	{
		/// <summary>
		/// Random candidates scored per update, plus the current target.
		/// </summary>
		[Serialize]
		[PortableHash]
		public int TargetChecksPerUpdate;

		/// <summary>
		/// Scales the current target's score; values above 1 discourage switching.
		/// </summary>
		[Serialize]
		[PortableHash]
		public float TargetSwitchThresholdFactor;

		/// <summary>
		/// Applied per unit past the first hit: 0.9 over 2 units gives 0.81.
		/// </summary>
		[Serialize]
		[PortableHash]
		public float TargetValueFactorPerPenetrationDist;

		// Public methods.
		//////////////////

		public override AITargetingModule CreateModule(AIParameters parameters)
			=> new AIValueTargeterModule(this);
	}
}
