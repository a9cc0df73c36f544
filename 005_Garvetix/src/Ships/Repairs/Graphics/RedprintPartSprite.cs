/*
 * A redprint sprite component for a destroyed part, whose visibility can be tied to a part UI
 * toggle. Detaching clears and drops its quad if one exists.
 */
#nullable enable
using Garvetix.Game;
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Blueprints.Graphics;
using Garvetix.Ships.Rendering;

namespace Garvetix.Ships.Repairs.Graphics;

internal class RedprintPartSprite : DestroyedPartComponent
{
	public BlueprintPartSpriteRules Rules { get; }

	private ManagedShipQuad? _quad;

	public RedprintPartSprite(BlueprintPartSpriteRules rules)
		: base(rules)
	{
		Rules = rules;
	}

	protected override void OnPartDetaching()
	{
		if (_quad != null)
		{
			_quad.Sprite = null;
			_quad = null;
		}
	}

	private bool HasValidToggleMode()
	{
		if (!Rules.ShowOnlyInToggleMode.HasValue)
		{
			return true;
		}
		PartSaveData partData = new PartSaveData(base.Part);
		(PartSaveData, Data.ID<PartToggleGuiRules>) key = (partData, Rules.ShowOnlyInToggleMode.Value.ToggleID);
		if (!base.Ship.Metadata.PartUIToggleStates.TryGetValue(key, out var toggleState))
		{
			toggleState = base.Part.Rules.UIToggleComponentsByID[Rules.ShowOnlyInToggleMode.Value.ToggleID].Default;
		}
		return toggleState == Rules.ShowOnlyInToggleMode.Value.Mode;
	}
}
