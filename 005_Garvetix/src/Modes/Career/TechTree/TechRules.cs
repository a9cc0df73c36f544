/*
 * Describes one career tech as it is loaded from data. It has a primary ID and optional alias IDs,
 * a cost, prerequisite techs, and the parts, doors and toggle choices it unlocks. Reflective
 * reading fills the fields marked Serialize, and the constructor then fills the editor groups by
 * hand.
 */
using System.Collections.Generic;
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Localization;
using Garvetix.Ships.Doors;
using Garvetix.Ships.Parts;
using Garvetix.Simulation;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Modes.Career.TechTree
{
	[ReflectiveSerialization(Explicit = true)]
	[ReflectivePortableHashing(Explicit = true)]
	class TechRules
	{
		[Serialize, PortableHash]
		public ID<TechRules> ID;
		[Serialize(Optional = true), PortableHash]
		public ID<TechRules>[] OtherIDs;
		[Serialize]
		public KeyString NameKey;
		[Serialize]
		public KeyString DescriptionKey;
		[Serialize(Optional = true)]
		public Halfling.Graphics.ISprite Icon;
		/// <summary>
		/// This field has no Serialize attribute, so ReflectiveRead leaves it alone and the
		/// constructor fills it.
		/// </summary>
		public List<ID<EditorGroupRules>> EditorGroups;
		[Serialize(Optional = true), PortableHash]
		public HashSet<ID<PartRules>> PartsUnlocked;
		[Serialize(Optional = true), PortableHash]
		public HashSet<ID<DoorRules>> DoorsUnlocked;
		[Serialize(Optional = true), PortableHash]
		public HashSet<(ID<PartToggleGuiRules> toggleID, int choice)> ToggleChoicesUnlocked;
		[Serialize(Optional = true), PortableHash]
		public HashSet<ID<TechRules>> UpgradedFrom;

		[Serialize, PortableHash]
		public int Cost;
		[Serialize(Optional = true), PortableHash]
		public HashSet<ID<TechRules>> Prerequisites;

		[GenericConstructor]
		public TechRules(GenericSerialReader reader, ProgressTracker pt)
		{
			reader.ReflectiveRead(this, false, pt);

			EditorGroups = new List<ID<EditorGroupRules>>();
			// Data may give one "EditorGroup" or an "EditorGroups" array. If the single key is
			// present, the array is not read.
			if(reader.HasValueAt("EditorGroup"))
				EditorGroups.Add(reader.ReadFromPath<ID<EditorGroupRules>>("EditorGroup"));
			else
				EditorGroups.AddRange(reader.ReadFromPath<ID<EditorGroupRules>[]>("EditorGroups"));
		}

		/// <summary>
		/// Yields the primary ID first and then any alias IDs, in their stored order.
		/// </summary>
		public IEnumerable<ID<TechRules>> GetAllIDs()
		{
			yield return ID;
			if (OtherIDs is not null)
				foreach (var id in OtherIDs)
					yield return id;
		}

		/// <summary>
		/// Returns true when id equals the primary ID or any of the alias IDs.
		/// </summary>
		public bool MatchesID(ID<TechRules> id)
		{
			if (ID == id) return true;

			if (OtherIDs is not null)
				foreach (var other in OtherIDs)
					if (other == id) return true;

			return false;
		}
	}
}
