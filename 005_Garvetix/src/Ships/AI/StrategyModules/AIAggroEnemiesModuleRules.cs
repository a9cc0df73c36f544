/*
 * Serialized and hashed tuning data named "AggroEnemies" that creates AIAggroEnemiesModule
 * instances sharing this object. The module reads each field while it searches for targets, scores
 * them and chases them.
 */
using Garvetix.Ships.AI.TacticsModules;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Timing;

namespace Garvetix.Ships.AI.StrategyModules;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "AggroEnemies")]
[ReflectivePortableHashing(Explicit = true)]
internal class AIAggroEnemiesModuleRules : AIStrategyModuleRules
{
	/// <summary>
	/// Maximum age of a cached firepower rating. This field is not optional.
	/// </summary>
	[Serialize]
	[PortableHash]
	public Time TargetFirepowerCacheTime;

	[Serialize(Optional = true)]
	[PortableHash]
	public bool AcquireAggroWithinRadar;

	[Serialize(Optional = true)]
	[PortableHash]
	public bool ReleaseAggroWithinRadar;

	/// <summary>
	/// Multiplies the score and tie-break of the current target; the default 1 leaves them
	/// unchanged.
	/// </summary>
	[Serialize(Optional = true)]
	[PortableHash]
	public float TargetSwitchThresholdFactor = 1f;

	/// <summary>
	/// Power applied to the inverse distance; larger values favor nearer ships more strongly.
	/// </summary>
	[Serialize(Optional = true)]
	[PortableHash]
	public float TargetDistanceFactorExponent = 1f;

	[Serialize(Optional = true)]
	[PortableHash]
	public float AlreadyTargetedByAllyFactor = 1f;

	[Serialize(Optional = true)]
	[PortableHash]
	public bool GotoLastKnownTargetLocation = true;

	/// <summary>
	/// Attacks without collision avoidance and disables moving to the last known target location.
	/// </summary>
	[Serialize(Optional = true)]
	[PortableHash]
	public bool RotateOnly;

	public override AIStrategyModule CreateModule(AIParameters parameters)
	{
		return new AIAggroEnemiesModule(this);
	}
}
