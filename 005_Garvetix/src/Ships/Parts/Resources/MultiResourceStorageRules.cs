/*
 * Holds the data settings of the combined store: which part components it joins, an optional buff
 * proxy that supplies more stores, the add and remove split modes, and whether the child order
 * rotates after each add or remove. Every field is optional in serialized data. CreateComponent
 * builds the matching runtime component.
 */
using Garvetix.Data;
using Garvetix.Ships.Parts.Logic;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Ships.Parts.Resources;

[ReflectiveSerialization(Explicit = true)]
[ReflectivePortableHashing(Explicit = true)]
[SerialDerivedType(TypeName = "MultiResourceStorage")]
internal class MultiResourceStorageRules : BaseResourceStorageRules
{
	[Serialize(Optional = true)]
	[PortableHash]
	public ID<PartComponentRules>[] ResourceStorages;

	[Serialize(Optional = true)]
	[PortableHash]
	public BuffMultiProxyRules ViaBuffs;

	[Serialize(Optional = true)]
	[PortableHash]
	public MultiResourceStorageMode AddMode;

	[Serialize(Optional = true)]
	[PortableHash]
	public bool CycleStorageOnAdd;

	[Serialize(Optional = true)]
	[PortableHash]
	public bool CycleStorageOnRemove;

	[Serialize(Optional = true)]
	[PortableHash]
	public MultiResourceStorageMode RemoveMode = MultiResourceStorageMode.InReverseOrder;

	/// <summary>
	/// Each call builds a new component that reads back these rules.
	/// </summary>
	public override PartComponent CreateComponent()
	{
		return new MultiResourceStorage(this);
	}
}
