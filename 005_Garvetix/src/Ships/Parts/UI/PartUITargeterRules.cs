/*
 * Rules for a UI targeter component, read by a constructor that fills the reflective fields and
 * then collects weapon IDs from an optional single "Weapon" value and an optional "Weapons" array.
 * Both may be given: Weapon A with Weapons [B, C] yields [A, B, C]. Data with neither fails with a
 * DeserializeException.
 */
using System.Collections.Generic;
using Garvetix.Data;
using Garvetix.Game;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Ships.Parts.UI
{
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "UITargeter")]
	[ReflectivePortableHashing(Explicit = true)]
	internal class PartUITargeterRules : OperationalPartComponentRules
	{
		[Serialize]
		[PortableHash]
		public ID<PartTargeterGuiRules> TargeterID;

		/// <summary>
		/// Not marked Serialize, so it is filled only by the constructor's explicit reads.
		/// </summary>
		[PortableHash]
		public readonly List<ID<PartComponentRules>> Weapons = new List<ID<PartComponentRules>>();

		[Serialize(Optional = true)]
		[PortableHash]
		public bool RequiresCommand = true;

		[GenericConstructor]
		public PartUITargeterRules(GenericSerialReader reader)
		{
			reader.ReflectiveRead(this);
			if (reader.HasValueAt("Weapon"))
			{
				Weapons.Add(reader.ReadFromPath<ID<PartComponentRules>>("Weapon"));
			}
			if (reader.HasValueAt("Weapons"))
			{
				Weapons.AddRange(reader.ReadFromPath<ID<PartComponentRules>[]>("Weapons"));
			}

			// Runs after both reads, so either key alone is enough to pass.
			if (Weapons.Count == 0)
			{
				throw new DeserializeException("UITargeter must specify at least one weapon.");
			}
		}

		public override PartComponent CreateComponent()
		{
			return new PartUITargeter(this);
		}
	}
}
