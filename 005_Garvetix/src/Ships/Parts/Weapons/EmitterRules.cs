/*
 * Abstract settings shared by emitters. They cover which ammo storages to draw from and how much,
 * the fire trigger, the target source, fire delay, recoil and bursts. Subclasses must compute
 * range and ideal range from a buff table. The constructor first reads all fields reflectively. It
 * then also accepts a single top-level AmmoStorage entry, with its own AmmoUsed and MinAmmoUsed
 * keys, and appends it to the AmmoUsage list.
 */
using System.Collections.Generic;
using Garvetix.Data;
using Garvetix.Ships.Buffs;
using Halfling;
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;

namespace Garvetix.Ships.Parts.Weapons;

[ReflectiveSerialization(Explicit = true)]
[ReflectivePortableHashing(Explicit = true)]
internal abstract class EmitterRules : OperationalChainablePartComponentRules
{
	[ReflectiveSerialization(Explicit = true)]
	[ReflectivePortableHashing(Explicit = true)]
	public class AmmoUsageRules
	{
		[Serialize]
		[PortableHash]
		public ID<PartComponentRules> AmmoStorage;

		[Serialize(Optional = true)]
		[PortableHash]
		public BuffableInt AmmoUsed = 1;

		[Serialize(Optional = true)]
		[PortableHash]
		public BuffableInt? MinAmmoUsed;
	}

	[Serialize(Optional = true, ReadContentOnly = true)]
	[PortableHash]
	public List<AmmoUsageRules> AmmoUsage = new List<AmmoUsageRules>();

	[Serialize]
	[PortableHash]
	public ID<PartComponentRules>? FireTrigger;

	[Serialize]
	[PortableHash]
	public ID<PartComponentRules>? GetTargetFrom;

	[Serialize(Optional = true)]
	[PortableHash]
	public BuffableTime FireDelay;

	[Serialize(Optional = true)]
	[PortableHash]
	public ID<PartComponentRules>? DynamicDelayPredictor;

	[Serialize(Optional = true)]
	[PortableHash]
	public BuffableFloat Recoil;

	[Serialize(Optional = true)]
	[PortableHash]
	public Range<BuffableInt> Burst = new Range<BuffableInt>(1);

	[Serialize(Optional = true)]
	[PortableHash]
	public BuffableFloat BurstDelay;

	[Serialize(Optional = true)]
	[PortableHash]
	public bool UseAmmoPerShotInBurst;

	[Serialize(Optional = true)]
	[PortableHash]
	public ID<PartComponentRules>? AmmoScaleFactor;

	protected EmitterRules(GenericSerialReader reader)
	{
		reader.ReflectiveRead(this);
		// This check runs after the reflective read, so the top-level entry is appended after any
		// entries the AmmoUsage list already holds.
		if (reader.HasValueAt("AmmoStorage"))
		{
			AmmoUsage.Add(new AmmoUsageRules
			{
				AmmoStorage = reader.ReadFromPath<ID<PartComponentRules>>("AmmoStorage"),
				AmmoUsed = reader.HasValueAt("AmmoUsed") ? reader.ReadFromPath<BuffableInt>("AmmoUsed") : (BuffableInt)1,
				MinAmmoUsed = reader.ReadOptionalFromPath<BuffableInt?>("MinAmmoUsed")
			});
		}
	}

	/// <summary>
	/// Each concrete emitter must derive its range from the given buff table.
	/// </summary>
	public abstract float GetRange(IDictionary<BuffType, float> buffs);

	public abstract float GetIdealRange(float targetRadius, IDictionary<BuffType, float> buffs);
}
