/*
 * Serialized, hash-covered settings for a storage with fixed capacity: its maximum, starting
 * amount, fill target, readiness delay and the switches for draining and dropping. The constructor
 * marks the storage drainable before reading. CreateComponent builds the ResourceStorage, and
 * GetStoredResourcesCosts prices a filled storage.
 */
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Resources;
using Halfling.Serialization;
using Halfling.Timing;
using Halfling.PortableHashing;
using Halfling.Serialization.Generic;

namespace Garvetix.Ships.Parts.Resources;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "ResourceStorage")]
[ReflectivePortableHashing(Explicit = true)]
internal class ResourceStorageRules : BaseResourceStorageRules
{
	[Serialize]
	[PortableHash]
	public int MaxResources;

	[Serialize(Optional = true)]
	[PortableHash]
	public int StartingResources;

	/// <summary>
	/// When this is set, InitializeToMax and the cost calculation use it in place of MaxResources.
	/// </summary>
	[Serialize(Optional = true)]
	[PortableHash]
	public int? InitToMaxResources;

	[Serialize(Optional = true)]
	[PortableHash]
	public Time DelayBeforeReadyToUse;

	[Serialize(Optional = true)]
	[PortableHash]
	public bool DrainOnFtlJump;

	[Serialize(Optional = true)]
	[PortableHash]
	public bool DropResourcesWhenDestroyed;

	[Serialize(Optional = true)]
	[PortableHash]
	public bool DropResourcesWhenRemoved;

	[GenericConstructor]
	protected ResourceStorageRules(GenericSerialReader reader)
	{
		base.IsDrainable = true;
		reader.ReflectiveRead(this);
	}

	public override PartComponent CreateComponent()
	{
		return new ResourceStorage(this);
	}

	public override void GetStoredResourcesCosts(out int unconditionalCost, out ConditionalResourceCost conditionalCost)
	{
		// With no InitToMaxResources, MaxResources 200 and BuyPrice 3, the cost is 600. With
		// InitToMaxResources 50 it is 150. There is no conditional cost.
		unconditionalCost = (InitToMaxResources ?? MaxResources) * ResourceTypeRules.BuyPrice;
		conditionalCost = null;
	}
}
