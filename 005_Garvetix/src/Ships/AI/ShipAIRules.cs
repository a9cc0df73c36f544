/*
 * Serialized base for ship AI rule sets: the "Type" field picks the derived class. Each rule set
 * lists module rules of five kinds and builds AI instances through CreateAI. Fields marked for
 * portable hashing feed the rule set's hash; the name key and the ID do not. The ID is not read
 * from the data but taken from the current serialization operation's "Key" object.
 */
using Halfling;
using Garvetix.Game;
using Garvetix.Localization;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using Garvetix.Data;

namespace Garvetix.Ships.AI
{
	[ReflectiveSerialization(Explicit = true)]
	[ReflectivePortableHashing(Explicit = true)]
	[SerialBaseType(TypeFieldName = "Type", ValueFieldName = "")]
	abstract class ShipAIRules
	{
		[Serialize] public KeyString NameKey;

		[Serialize]
		[PortableHash]
		public Range<Time> UpdateInterval;

		/// <summary>
		/// Optional flags that are absent keep their default of false, so a rule set is neither
		/// offered nor chosen by default in creative mode or multiplayer unless the data says so.
		/// </summary>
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


		/// <summary>
		/// The modules each AI of these rules is made of (see <see cref="ShipAI"/>); the stasis
		/// modules run the ship while its sector is in stasis.
		/// </summary>
		[Serialize(Optional = true)]
		[PortableHash]
		public List<AIStrategyModuleRules> StrategyModules = new List<AIStrategyModuleRules>();

		/// <summary>
		/// Each module list starts empty, so a rule set without that section has an empty list
		/// rather than null.
		/// </summary>
		[Serialize(Optional = true)]
		[PortableHash]
		public List<AICommsModuleRules> CommsModules = new List<AICommsModuleRules>();

		[Serialize(Optional = true)]
		[PortableHash]
		public List<AITacticsModuleRules> TacticsModules = new List<AITacticsModuleRules>();

		[Serialize(Optional = true)]
		[PortableHash]
		public List<AITargetingModuleRules> TargetingModules = new List<AITargetingModuleRules>();

		[Serialize(Optional = true)]
		[PortableHash]
		public List<AIStasisModuleRules> StasisModules = new List<AIStasisModuleRules>();


		public abstract ShipAI CreateAI();


		public ID<ShipAIRules> ID;


		[GenericConstructor]
		protected ShipAIRules(GenericSerialReader reader)
		{
			reader.ReflectiveRead(this, false);

			// Requires the deserializing operation to supply a "Key" object that casts to
			// ID<ShipAIRules>; otherwise the cast fails.
			ID = (ID<ShipAIRules>)SerialState.CurrentOperation.GetCustomObject<object>("Key");
		}
	}
}
