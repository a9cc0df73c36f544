/*
 * Defines the serialized, hash-covered settings for a part component that converts resources from
 * one set of storages into another. From lists the inputs and To lists the outputs, and each entry
 * names a storage and a quantity. Interval and the optional delays and trigger set the timing. The
 * constructor first reads all fields reflectively, then turns flat single-storage keys into one
 * extra entry each. CreateComponent builds the ResourceConverter that runs these rules.
 */
using System.Collections.Generic;
using Garvetix.Data;
using Halfling.Gui.Quick;
using Halfling.Serialization;
using Garvetix.Ships.Buffs;
using Halfling.PortableHashing;
using Halfling.Serialization.Generic;

namespace Garvetix.Ships.Parts.Resources;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "ResourceConverter")]
[ReflectivePortableHashing(Explicit = true)]
internal class ResourceConverterRules : OperationalPartComponentRules
{
	[ReflectiveSerialization(Explicit = true)]
	[ReflectivePortableHashing(Explicit = true)]
	public class ResourceInfo
	{
		[Serialize]
		[PortableHash]
		public ID<PartComponentRules> Storage;

		[Serialize(Optional = true)]
		[PortableHash]
		public BuffableInt Quantity = (BuffableInt)1;

		[Serialize(Optional = true)]
		[PortableHash]
		public BuffableInt? MinQuantityForConversion;

		[Serialize(Optional = true)]
		[PortableHash]
		public bool CheckAnticipatedCapacity;
	}

	[Serialize]
	[PortableHash]
	public BuffableTime Interval;

	[Serialize(Optional = true)]
	[PortableHash]
	public BuffableTime? InitialDelay;

	[Serialize(Optional = true)]
	[PortableHash]
	public ID<PartComponentRules>? DelayTrigger;

	[Serialize(Optional = true)]
	[PortableHash]
	public BuffableTime DelayAfterTrigger;

	[Serialize(Optional = true)]
	[PortableHash]
	public bool CheckResourceLimits;

	[Serialize(Optional = true, ReadContentOnly = true)]
	[PortableHash]
	public List<ResourceInfo> From = new List<ResourceInfo>();

	[Serialize(Optional = true, ReadContentOnly = true)]
	[PortableHash]
	public List<ResourceInfo> To = new List<ResourceInfo>();

	[GenericConstructor]
	protected ResourceConverterRules(GenericSerialReader reader)
	{
		reader.ReflectiveRead(this);
		// The flat keys FromStorage, FromQuantity and MinFromQuantityForConversion describe one
		// input. That input is appended after any entries already read into From, so both forms
		// can appear together in one definition.
		if (reader.HasValueAt("FromStorage"))
		{
			From.Add(new ResourceInfo
			{
				Storage = reader.ReadFromPath<ID<PartComponentRules>>("FromStorage"),
				Quantity = reader.ReadOptionalFromPath("FromQuantity", (BuffableInt)1),
				MinQuantityForConversion = reader.ReadOptionalFromPath<BuffableInt?>("MinFromQuantityForConversion")
			});
		}
		// The output form also reads CheckAnticipatedCapacity from a flat key, which the input
		// form does not. Quantity falls back to 1 here as well.
		if (reader.HasValueAt("ToStorage"))
		{
			To.Add(new ResourceInfo
			{
				Storage = reader.ReadFromPath<ID<PartComponentRules>>("ToStorage"),
				Quantity = reader.ReadOptionalFromPath("ToQuantity", (BuffableInt)1),
				MinQuantityForConversion = reader.ReadOptionalFromPath<BuffableInt?>("MinToQuantityForConversion"),
				CheckAnticipatedCapacity = reader.ReadOptionalFromPath<bool>("CheckAnticipatedCapacity")
			});
		}
	}

	public override PartComponent CreateComponent()
	{
		return new ResourceConverter(this);
	}
}
