using Garvetix.Game;
using Garvetix.Localization;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using Garvetix.Data;

namespace Garvetix.Ships.AI
{
	/// <summary>
	/// Explicit serialization and hashing: only members marked Serialize or PortableHash take part,
	/// so NameKey and ID stay out of the portable hash.
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	[ReflectivePortableHashing(Explicit = true)]
	[SerialBaseType(TypeFieldName = "Type", ValueFieldName = "")]
	abstract class ShipAIRules
	{
		[Serialize] public KeyString NameKey;

		[Serialize]
		[PortableHash]
		public Range<Time> UpdateInterval;

		[Serialize(Optional = true)]
		[PortableHash]
		public bool IsAvailableInCreativeMode;

		[Serialize(Optional = true)]
		[PortableHash]
		public bool IsCreativeModeDefault;

		[Serialize(Optional = true)]
		[PortableHash]
		public bool IsAvailableInMultiplayer;

		[Serialize(Optional = true)]
		[PortableHash]
		public bool IsMultiplayerDefault;


		public abstract ShipAI CreateAI();


		public ID<ShipAIRules> ID;


		[GenericConstructor]
		protected ShipAIRules(GenericSerialReader reader)
		{
			reader.ReflectiveRead(this, false);

			// ID is not a serialized field; it is taken from the "Key" custom object of the serial
			// operation currently running, so these rules only get an ID when read through that
			// operation.
			ID = (ID<ShipAIRules>)SerialState.CurrentOperation.GetCustomObject("Key");
		}
	}
}
