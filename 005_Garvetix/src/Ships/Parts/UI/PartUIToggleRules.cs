/*
 * Holds the settings for a UI toggle, read under the type name "UIToggle". Besides building a
 * PartUIToggle, it answers mode and on/off questions for a blueprint, where no component exists.
 * For that, the caller supplies a function that maps a toggle ID to its mode. The on/off test
 * matches PartUIToggle.IsToggleOn.
 */
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Ships.Parts.Logic;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Ships.Parts.UI
{
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "UIToggle")]
	[ReflectivePortableHashing(Explicit = true)]
	class PartUIToggleRules : OperationalPartComponentRules, IBlueprintComponentMode, IBlueprintComponentToggle
	{
		[Serialize]
		[PortableHash]
		public ID<PartToggleGuiRules> ToggleID;

		/// <summary>
		/// The starting mode. PartUIToggle also treats this value as having nothing to remember in
		/// ship metadata.
		/// </summary>
		[Serialize]
		[PortableHash]
		public int Default;

		[Serialize(Optional = true)]
		[PortableHash]
		public bool RememberValue = true;

		[Serialize(Optional = true)]
		[PortableHash]
		public List<int> AvailableChoices;

		[Serialize(Optional = true)]
		[PortableHash]
		public List<int> ToggledOnChoices;

		[Serialize(Optional = true)]
		[PortableHash]
		public bool RequiresCommand = true;

		[Serialize(Optional = true)]
		[PortableHash]
		public bool AlwaysAllowInBuildMode = true;

		[Serialize(Optional = true)]
		[PortableHash]
		public ID<PartComponentRules>? AutoOnTrigger;

		[Serialize(Optional = true)]
		[PortableHash]
		public ID<PartComponentRules>? AutoOffTrigger;

		public override PartComponent CreateComponent()
		{
			return new PartUIToggle(this);
		}

		public int GetBlueprintMode(PartRules partRules, Func<ID<PartToggleGuiRules>, int> getToggleMode)
		{
			if(getToggleMode == null)
				throw new ArgumentNullException(nameof(getToggleMode));

			return getToggleMode(ToggleID);
		}

		public bool IsBlueprintToggleOn(PartRules partRules, Func<ID<PartToggleGuiRules>, int> getToggleMode)
		{
			if(getToggleMode == null)
				throw new ArgumentNullException(nameof(getToggleMode));

			int toggleMode = getToggleMode(ToggleID);
			// Example: with no ToggledOnChoices, a looked-up mode of 2 counts as on. With [1],
			// mode 2 counts as off.
			return ToggledOnChoices?.Contains(toggleMode) ?? toggleMode != default;
		}
	}
}
