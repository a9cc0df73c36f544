/*
 * Draws a line under the ship from a turret weapon to its current target. The weapon is resolved
 * by rules ID when the overlay is added to a part.
 */
using Garvetix.Ships.Parts.Weapons;
using Halfling;
using Halfling.Gui.Quick;
using Halfling.Graphics;

namespace Garvetix.Ships.Parts.Overlays;

internal class WeaponTargetOverlay : PartOverlay
{
	private TurretWeapon _weapon;
	
	public new WeaponTargetOverlayRules Rules { get; }
	
	public WeaponTargetOverlay(WeaponTargetOverlayRules rules)
		: base(rules)
	{
		Rules = rules;
	}
	
	public override void DrawUnderlay(float camScale)
	{
		// Draws nothing when the line colour is fully transparent, when the weapon has no target,
		// or when the target is not in this overlay's simulation.
		if (Rules.TargetLineColor.A > 0f && _weapon.Target != null && _weapon.Target.ExistsInSim(Sim))
		{
			App.Graphics.SetToMaterial(null);
			App.Graphics.Draw(new Seg(_weapon.WorldLocation, _weapon.Target.InterpolatedWorldCenter, Rules.TargetLineColor));
		}
	}
	
	protected sealed override void OnAddedToPart3(Part part)
	{
		_weapon = part.GetComponent<TurretWeapon>(Rules.Weapon);
	}
	
	protected sealed override void OnRemovedFromPart3(Part part)
	{
		_weapon = null;
	}
}
