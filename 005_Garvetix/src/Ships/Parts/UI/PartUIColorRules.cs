/*
 * Serialized rules for a UI color component: they give the color ID, a white default and three
 * flags, and CreateComponent builds a PartUIColor from them.
 */
using Garvetix.Data;
using Garvetix.Game;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Graphics;
using Halfling.Serialization.Generic;

namespace Garvetix.Ships.Parts.UI
{
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "UIColor")]
	[ReflectivePortableHashing(Explicit = true)]
	internal class PartUIColorRules : OperationalPartComponentRules
	{
		[Serialize]
		public ID<PartColorGuiRules> ColorID;

		[Serialize(Optional = true)]
		public Color Default = Color.White;

		/// <summary>
		/// When true, PartUIColor writes non-default colors to ship metadata and reads them back on
		/// attach.
		/// </summary>
		[Serialize(Optional = true)]
		[PortableHash]
		public bool RememberValue = true;

		[Serialize(Optional = true)]
		[PortableHash]
		public bool RequiresCommand = true;

		[Serialize(Optional = true)]
		[PortableHash]
		public bool AlwaysAllowInBuildMode = true;

		public override PartComponent CreateComponent()
		{
			return new PartUIColor(this);
		}
	}
}
