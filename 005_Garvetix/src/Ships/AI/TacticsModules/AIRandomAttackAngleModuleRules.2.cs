/*
 * Serialized and hashed rules named "RandomAttackAngle" for a tactics module, holding the timing
 * and size of attack angle changes and a flanking flag. CreateModule hands this object to a new
 * AIRandomAttackAngleModule.
 */
using System;
using Garvetix.Ships.AI.StrategyModules;
using Halfling;
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Random;
using Halfling.Serialization;
using Halfling.Timing;

namespace Garvetix.Ships.AI.TacticsModules;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "RandomAttackAngle")]
[ReflectivePortableHashing(Explicit = true)]
internal class AIRandomAttackAngleModuleRules : AITacticsModuleRules
{
	/// <summary>
	/// Required; the interval between angle changes is given as a range of times.
	/// </summary>
	[Serialize]
	[PortableHash]
	public Range<Time> AttackAngleChangeInterval;

	/// <summary>
	/// The default range runs from minus one-eighty to plus one-eighty, so any change in direction
	/// is allowed.
	/// </summary>
	[Serialize(Optional = true)]
	[PortableHash]
	public Range<Angle> AttackAngleChangeDelta = new Range<Angle>((Angle)(-(float)Angle.OneEighty), Angle.OneEighty);

	[Serialize(Optional = true)]
	[PortableHash]
	public bool CoordinateFlanking;

	public override AITacticsModule CreateModule(AIParameters parameters)
	{
		return new AIRandomAttackAngleModule(this);
	}
}
