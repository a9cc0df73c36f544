/*
 * Serialized settings for PartValueAccumulator, read under "ValueAccumulator". Every field takes
 * part in the portable hash, and CreateComponent builds the component.
 */
using Garvetix.Data;
using Garvetix.Ships.Buffs;
using Garvetix.Ships.Parts.Construction;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.ObjectText;

namespace Garvetix.Ships.Parts.Logic;

[SerialDerivedType(TypeName = "ValueAccumulator")]
[ReflectiveSerialization(Explicit = true)]
[ReflectivePortableHashing(Explicit = true)]
class PartValueAccumulatorRules : OperationalPartComponentRules
{
	/// <summary>
	/// Without a toggle, no fixed update is registered, so the rates have no effect; only triggers
	/// change the value.
	/// </summary>
	[Serialize(Optional = true), PortableHash]
	public ID<PartComponentRules>? AccumulatingToggle;

	/// <summary>
	/// Amount per unit of fixed-update interval, applied while the toggle is on.
	/// </summary>
	[Serialize(Optional = true), PortableHash]
	public BuffableFloat AccumulationRate = 0;

	[Serialize(Optional = true), PortableHash]
	public BuffableFloat DissipationRate = 0;

	/// <summary>
	/// Initial value for newly added parts, the target for dissipation, and the value restored by
	/// Reset.
	/// </summary>
	[Serialize(Optional = true), PortableHash]
	public float BaseValue;
    
	/// <summary>
	/// The default, Nothing, unregisters the update and keeps the current value.
	/// </summary>
	[Serialize(Optional = true), PortableHash]
	public AccumulatorBehaviour NonOperationalBehaviour = AccumulatorBehaviour.Nothing;

	[Serialize(Optional = true), PortableHash]
	public BuffableFloat? MinValue;

	[Serialize(Optional = true), PortableHash]
	public BuffableFloat? MaxValue;

	[Serialize(Optional = true), PortableHash]
	public AccumulationTriggerRules[]? AccumulationTriggers;
	
	public override PartComponent CreateComponent() => new PartValueAccumulator(this);

	public enum AccumulatorBehaviour
	{
		Nothing,
		Dissipate,
		Reset,
	}

	public enum TriggerOperation
	{
		Accumulate,
		Dissipate,
		Set,
	}

	[ReflectiveSerialization(Explicit = true)]
	[ReflectivePortableHashing(Explicit = true)]
	public class AccumulationTriggerRules
	{
		[Serialize, PortableHash]
		public ID<PartComponentRules> Trigger;

		[Serialize, PortableHash]
		public BuffableFloat Value;

		/// <summary>
		/// Defaults to Accumulate, the first enum member.
		/// </summary>
		[Serialize(Optional = true), PortableHash]
		public TriggerOperation Operation;

		/// <summary>
		/// A trigger is applied only when both the flag for the toggle state and the flag for the
		/// operational state allow it, and all four default to true.
		/// </summary>
		[Serialize(Optional = true), PortableHash]
		public bool AllowWhenOn = true;

		[Serialize(Optional = true), PortableHash]
		public bool AllowWhenOff = true;
        
		[Serialize(Optional = true), PortableHash]
		public bool AllowWhenOperational = true;

		[Serialize(Optional = true), PortableHash]
		public bool AllowWhenNonOperational = true;
	}
}
