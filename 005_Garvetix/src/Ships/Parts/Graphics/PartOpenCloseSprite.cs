/*
 * Shows one sprite on a ship render layer; it plays the open sprite while the component is
 * operational and the closed sprite otherwise. Each sprite is picked by the part's damage
 * fraction. The quad is created when the part attaches and released on detach. An operational
 * change swaps the sprite and moves the animation start time so the new animation continues from
 * the matching point of the interrupted one. Health changes re-pick the sprite, and location and
 * rotation changes move the quad.
 */
using System.Runtime.CompilerServices;
using Garvetix.Ships.Parts.Logic;
using Garvetix.Ships.Rendering;
using Halfling;
using Halfling.Gui.Quick;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Timing;
using Color = Halfling.Graphics.Color;

namespace Garvetix.Ships.Parts.Graphics;

internal class PartOpenCloseSprite : OperationalChainablePartComponent
{
	private ManagedShipQuad _quad;

	public PartOpenCloseSpriteRules Rules
	{
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		get
		{
			return Unsafe.As<PartOpenCloseSpriteRules>(base.Rules);
		}
	}

	public PartOpenCloseSprite(PartOpenCloseSpriteRules rules)
		: base(rules)
	{
	}

	protected override void OnPartAttached()
	{
		// The first sprite matches the current operational state; the clock is null when the ship
		// has no root.
		_quad = new ManagedShipQuad(this.Ship.Renderer.GetLayerQuads(Rules.Layer), this.IsOperational ? Rules.GetOpenAtlasSpriteForDamage(this.Part.DamageFraction) : Rules.GetClosedAtlasSpriteForDamage(this.Part.DamageFraction), false, this.ShipLocation, Vector2.Zero, this.ShipAngle, Color.White, this.Ship.Rules.RenderLayers[Rules.Layer].Inflate, 1f, this.Ship.Root?.Clock);
		// Only several damage levels can make health change the sprite; the detach test must stay
		// identical so the handler is removed.
		if (Rules.OpenDamageLevelSprites.Length > 1 || Rules.ClosedDamageLevelSprites.Length > 1)
		{
			this.Part.HealthChanged += OnHealthChanged;
		}
	}

	protected override void OnPartDetaching()
	{
		if (Rules.OpenDamageLevelSprites.Length > 1 || Rules.ClosedDamageLevelSprites.Length > 1)
		{
			this.Part.HealthChanged -= OnHealthChanged;
		}
		_quad.Sprite = null;
		_quad = null;
	}

	protected override void OnOperational()
	{
		if (_quad != null)
		{
			float damageFraction = this.Part.DamageFraction;
			AtlasSprite openAtlasSpriteForDamage = Rules.GetOpenAtlasSpriteForDamage(damageFraction);
			AtlasSprite closedAtlasSpriteForDamage = Rules.GetClosedAtlasSpriteForDamage(damageFraction);
			_quad.Sprite = openAtlasSpriteForDamage;
			Time time = this.Ship.Sim.Clock.Time;
			// Example: closing started at 10 and lasts 2, now 11, so progress 0.5; an open
			// duration of 4 gives a start of 11 − 0.5×4 = 9, halfway through opening, mirroring
			// how far closing had come.
			float closingProgress = Mathx.InverseLerp((float)_quad.AnimationStartTime, (float)(_quad.AnimationStartTime + closedAtlasSpriteForDamage.AnimationDuration), (float)time);
			_quad.AnimationStartTime = time - (Time)((1f - closingProgress) * (float)openAtlasSpriteForDamage.AnimationDuration);
		}
	}

	protected override void OnNonOperational()
	{
		if (_quad != null)
		{
			float damageFraction = this.Part.DamageFraction;
			AtlasSprite openAtlasSpriteForDamage = Rules.GetOpenAtlasSpriteForDamage(damageFraction);
			AtlasSprite closedAtlasSpriteForDamage = Rules.GetClosedAtlasSpriteForDamage(damageFraction);
			_quad.Sprite = closedAtlasSpriteForDamage;
			Time time = this.Ship.Sim.Clock.Time;
			// Mirror of OnOperational: how far opening got sets how far closing starts.
			float openingProgress = Mathx.InverseLerp((float)_quad.AnimationStartTime, (float)(_quad.AnimationStartTime + openAtlasSpriteForDamage.AnimationDuration), (float)time);
			_quad.AnimationStartTime = time - (Time)((1f - openingProgress) * (float)closedAtlasSpriteForDamage.AnimationDuration);
		}
	}

	private void OnHealthChanged(Part arg1, int arg2, int arg3)
	{
		if (_quad != null)
		{
			// Only swaps the sprite; the animation start time is kept, so the current animation
			// keeps playing.
			if (this.IsOperational)
			{
				_quad.Sprite = Rules.GetOpenAtlasSpriteForDamage(this.Part.DamageFraction);
			}
			else
			{
				_quad.Sprite = Rules.GetClosedAtlasSpriteForDamage(this.Part.DamageFraction);
			}
		}
	}

	protected override void OnLocationChanged()
	{
		if (_quad != null)
		{
			_quad.Location = this.ShipLocation;
		}
	}

	protected override void OnRotationChanged()
	{
		if (_quad != null)
		{
			_quad.Rotation = this.ShipAngle;
		}
	}
}
