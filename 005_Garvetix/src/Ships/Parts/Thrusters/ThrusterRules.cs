/*
 * Serialized, portably hashed settings for a thruster: base force, the buffed activation range,
 * the range held while the ship takes no commands, ramp times and fuel use. CreateComponent builds
 * a Thruster from them.
 */
using Garvetix.Data;
using Garvetix.Ships.Buffs;
using Garvetix.Ships.Parts.Ammo;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using JetBrains.Annotations;
using System.Collections.Generic;

namespace Garvetix.Ships.Parts.Thrusters;

[UsedImplicitly]
[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "Thruster")]
[ReflectivePortableHashing(Explicit = true)]
class ThrusterRules : OperationalChainablePartComponentRules
{
	[Serialize]
	[PortableHash]
	public BuffableFloat Force;

	[Serialize]
	[PortableHash]
	public BuffableFloat MinActivation;

	[Serialize]
	[PortableHash]
	public BuffableFloat MaxActivation;

	[Serialize]
	[PortableHash]
	public BuffableFloat MinUncommandedActivation;

	[Serialize]
	[PortableHash]
	public BuffableFloat MaxUncommandedActivation;

	/// <summary>
	/// Optional ramp times; the manager divides the fixed interval by them, and a zero increase
	/// time leaves the solver's range unramped.
	/// </summary>
	[Serialize(Optional = true)]
	[PortableHash]
	public BuffableTime ActivationIncreaseTime;

	[Serialize(Optional = true)]
	[PortableHash]
	public BuffableTime ActivationRecoveryTime;

	/// <summary>
	/// One entry per fuel storage; a thruster keeps its storages and accumulators at the same
	/// indexes.
	/// </summary>
	[Serialize(Optional = true, ReadContentOnly = true)]
	[PortableHash]
	public List<FuelUsageRules> FuelUsage = new();

	[GenericConstructor]
	protected ThrusterRules(GenericSerialReader reader)
	{
		reader.ReflectiveRead(this);
		// A single storage and rate written at the top level are also accepted, and appended as
		// one more entry.
		if (reader.HasValueAt(nameof(FuelUsageRules.FuelStorage)))
		{
			FuelUsage.Add(new()
			{
				FuelStorage = reader.ReadFromPath<ID<PartComponentRules>>(nameof(FuelUsageRules.FuelStorage)),
				FuelUsagePerSecond = reader.ReadFromPath<BuffableFloat>(nameof(FuelUsageRules.FuelUsagePerSecond)),
			});
		}
	}

	public override PartComponent CreateComponent()
	{
		return new Thruster(this);
	}

	[ReflectiveSerialization(Explicit = true)]
	[ReflectivePortableHashing(Explicit = true)]
	public class FuelUsageRules
	{
		[Serialize]
		[PortableHash]
		public ID<PartComponentRules> FuelStorage;

		[Serialize]
		[PortableHash]
		public BuffableFloat FuelUsagePerSecond;
	}
}
