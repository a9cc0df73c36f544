/*
 * Declares serializable, hashable part rules tying one UI stat to optional buffable minimum, ideal
 * and provided amounts, and builds a blueprint component from these rules.
 */
using Garvetix.Ships.Buffs;
using Garvetix.Ships.Parts;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Ships.Blueprints.Stats
{
	[ReflectiveSerialization(Explicit = true), SerialDerivedType(TypeName = "UIStats"), ReflectivePortableHashing(Explicit = true)]
	internal class BlueprintPartUIStatsRules : PartComponentRules
	{
		/// <summary>
		/// Not marked optional, unlike the three amounts below.
		/// </summary>
		[Serialize]
		public UIStat Stat;

		[Serialize(Optional = true)]
		public BuffableFloat Min;

		[Serialize(Optional = true)]
		public BuffableFloat Ideal;

		[Serialize(Optional = true)]
		public BuffableFloat Provided;

		public override BlueprintPartComponent CreateBlueprintComponent()
		{
			return new BlueprintPartUIStats(this);
		}
	}
}
