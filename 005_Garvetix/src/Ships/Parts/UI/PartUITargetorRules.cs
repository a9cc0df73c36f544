/*
 * Holds the settings for a UI targetor, read under the type name "UITargetor" through a custom
 * constructor. The weapon list is not a serialized field. The constructor fills it from a single
 * "Weapon" value, a "Weapons" array, or both, and rejects rules that name no weapon.
 */
using Garvetix.Data;
using Garvetix.Game;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Ships.Parts.UI
{
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "UITargetor")]
	[ReflectivePortableHashing(Explicit = true)]
	class PartUITargetorRules : OperationalPartComponentRules
	{
		[Serialize]
		[PortableHash]
		public ID<PartTargetorGuiRules> TargetorID;

		/// <summary>
		/// This list is hashed but not serialized; it is filled only by the constructor.
		/// </summary>
		[PortableHash]
		public readonly List<ID<PartComponentRules>> Weapons = new List<ID<PartComponentRules>>();

		[Serialize(Optional = true)]
		[PortableHash]
		public bool RequiresCommand = true;

		#region Construction

		[GenericConstructor]
		public PartUITargetorRules(GenericSerialReader reader)
		{
			reader.ReflectiveRead(this);

			// Both keys may be present, and "Weapon" goes first. Example: Weapon A with Weapons
			// [B, C] gives [A, B, C].
			if(reader.HasValueAt("Weapon"))
				Weapons.Add(reader.ReadFromPath<ID<PartComponentRules>>("Weapon"));

			if(reader.HasValueAt("Weapons"))
				Weapons.AddRange(reader.ReadFromPath<ID<PartComponentRules>[]>("Weapons"));

			// Throws when neither key was present, or when "Weapons" was an empty array.
			if(Weapons.Count == 0)
				throw new DeserializeException("UITargetor must specify at least one weapon.");
		}

		#endregion

		#region Public

		public override PartComponent CreateComponent()
		{
			return new PartUITargetor(this);
		}

		#endregion
	}
}
