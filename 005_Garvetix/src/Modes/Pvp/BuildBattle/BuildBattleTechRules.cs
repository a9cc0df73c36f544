/*
 * Serializable definition of one Build Battle tech: localized name and description keys, an
 * optional icon, and its unlock cost. It also lists what it unlocks (parts, resources, toggle
 * choices), prerequisite techs, categories and a funds threshold.
 */
using System.Collections.Generic;
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Localization;
using Garvetix.Resources;
using Garvetix.Ships.Parts;
using Halfling.Graphics;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Modes.Pvp.BuildBattle
{
	/// <summary>
	/// Only the members marked PortableHash feed the portable hash, so the name, description and
	/// icon don't affect it.
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	[ReflectivePortableHashing(Explicit = true)]
	internal class BuildBattleTechRules
	{
		[Serialize, PortableHash]
		public ID<BuildBattleTechRules> ID;
		[Serialize]
		public KeyString NameKey;
		[Serialize]
		public KeyString DescriptionKey;
		[Serialize(Optional = true)]
		public ISprite? Icon;
		[Serialize(Optional = true), PortableHash]
		public HashSet<ID<BuildBattleTechCategory>>? Category;
		[Serialize(Optional = true), PortableHash]
		public HashSet<ID<PartRules>>? PartsUnlocked;
		[Serialize(Optional = true), PortableHash]
		public HashSet<ID<ResourceRules>>? ResourcesUnlocked;
		[Serialize(Optional = true), PortableHash]
		public HashSet<(ID<PartToggleGuiRules> GroupID, int ChoiceIndex)>? ToggleChoicesUnlocked;
		[Serialize, PortableHash]
		public int Cost;
		[Serialize, PortableHash]
		public int FundsThresholdBeforeOffered;
		[Serialize(Optional = true), PortableHash]
		public HashSet<ID<BuildBattleTechRules>>? Prerequisites;
	}

	/// <summary>
	/// Used as the type argument of ID for tech categories; the private constructor prevents
	/// creating instances outside the class.
	/// </summary>
	internal class BuildBattleTechCategory
	{
		private BuildBattleTechCategory()
		{
		}
	}
}
