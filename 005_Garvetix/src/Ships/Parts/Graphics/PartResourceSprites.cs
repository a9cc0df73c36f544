/*
 * Shows a sprite picked from a resource storage's fill level on a render layer, with the animation
 * speed optionally driven by a toggle and a value component. OnAddedToPart2 looks the components
 * up by ID. OnPartAttached then subscribes to the storage and builds the quad, so it depends on
 * the lookups having run first. A resource change re-picks the sprite and reapplies the speed; a
 * toggle or value change only reapplies the speed.
 */
using Garvetix.Ships.Parts.Logic;
using Garvetix.Ships.Parts.Resources;
using Garvetix.Ships.Rendering;
using Halfling;
using Halfling.Gui.Quick;

namespace Garvetix.Ships.Parts.Graphics;

internal class PartResourceSprites : ChainablePartComponent
{
	private ManagedShipQuad _quad;

	private IResourceStorage _resourceStorage;

	private IPartComponentToggle _animationToggle;

	private IPartComponentValue _animationSpeedFactor;

	public PartResourceSpritesRules Rules
	{
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		get
		{
			return System.Runtime.CompilerServices.Unsafe.As<PartResourceSpritesRules>(base.Rules);
		}
	}

	public PartResourceSprites(PartResourceSpritesRules rules)
		: base(rules)
	{
	}

	public override void DoExpandedDebugGui(QuickGui gui)
	{
		base.DoExpandedDebugGui(gui);
		PartDebugger.DoExpandableComponentGui(gui, (PartComponent)(object)_resourceStorage, "ResourceStorage");
		PartDebugger.DoExpandableComponentGui(gui, (PartComponent)(object)_animationToggle, "AnimationToggle");
		PartDebugger.DoExpandableComponentGui(gui, (PartComponent)(object)_animationSpeedFactor, "AnimationSpeedFactor");
	}

	protected override void OnAddedToPart2(Part part)
	{
		_resourceStorage = part.GetComponent<IResourceStorage>(Rules.ResourceStorage);
		if (Rules.AnimationToggle.HasValue)
		{
			_animationToggle = part.GetComponent<IPartComponentToggle>(Rules.AnimationToggle.Value);
			// The toggle and the value share one handler, since both only affect the speed.
			_animationToggle.ToggleChanged += OnAnimationSpeedFactorChanged;
		}
		if (Rules.AnimationSpeedFactor.HasValue)
		{
			_animationSpeedFactor = part.GetComponent<IPartComponentValue>(Rules.AnimationSpeedFactor.Value);
			_animationSpeedFactor.ValueChanged += OnAnimationSpeedFactorChanged;
		}
	}

	protected override void OnRemovedFromPart2(Part part)
	{
		_resourceStorage = null;
		if (_animationToggle != null)
		{
			_animationToggle.ToggleChanged -= OnAnimationSpeedFactorChanged;
			_animationToggle = null;
		}
		if (_animationSpeedFactor != null)
		{
			_animationSpeedFactor.ValueChanged -= OnAnimationSpeedFactorChanged;
			_animationSpeedFactor = null;
		}
	}

	protected override void OnPartAttached()
	{
		_resourceStorage.ResourcesChanged += OnResourceChanged;
		CreateQuad();
		UpdateSprite();
	}

	protected override void OnPartDetaching()
	{
		// After detach the quad is null; the speed handler's null check then skips its work.
		_quad.Sprite = null;
		_quad = null;
		_resourceStorage.ResourcesChanged -= OnResourceChanged;
	}

	private void OnResourceChanged(object sender, System.EventArgs e)
	{
		UpdateSprite();
	}

	protected override void OnLocationChanged()
	{
		if (_quad != null)
		{
			_quad.Location = base.ShipLocation;
		}
	}

	protected override void OnRotationChanged()
	{
		if (_quad != null)
		{
			_quad.Rotation = base.ShipAngle;
		}
	}

	private void OnAnimationSpeedFactorChanged(object sender, System.EventArgs e)
	{
		_quad?.UpdateAnimationSpeedFactor(GetAnimSpeedFactor(), base.Part.Sim?.Clock);
	}

	private void CreateQuad()
	{
		// Created without a sprite; UpdateSprite sets one right after.
		_quad = new ManagedShipQuad(base.Ship.Renderer.GetLayerQuads(Rules.Layer), null, false, base.ShipLocation, Halfling.Geometry.Vector2.Zero, base.ShipAngle, Halfling.Graphics.Color.White, base.Ship.Rules.RenderLayers[Rules.Layer].Inflate, 1f, base.Part.Sim?.Clock);
	}

	private void UpdateSprite()
	{
		// The rules may return null, for example below the lowest level, leaving the quad without
		// a sprite.
		_quad.SetSprite(Rules.GetAtlasSprite(_resourceStorage.Resources, _resourceStorage.MaxResources), base.Part.Sim?.Clock);
		// Reapplies the speed after each sprite change.
		_quad.UpdateAnimationSpeedFactor(GetAnimSpeedFactor(), base.Part.Sim?.Clock);
	}

	private float GetAnimSpeedFactor()
	{
		// A missing toggle counts as on; an off toggle returns 0 directly.
		if (_animationToggle == null || _animationToggle.IsToggleOn)
		{
			float speedFactor = _animationSpeedFactor?.Value ?? 1f;
			// Values within 0.0001 of zero snap to exactly 0 before mapping.
			if (Mathx.Abs(speedFactor) < 0.0001)
			{
				speedFactor = 0f;
			}
			// Maps the factor into the renormalize range: the default (0,1) leaves it as is, while
			// (0.5,2) turns 0.5 into 1.25 and 0 into 0.5.
			return Mathx.UnclampedLerp(Rules.AnimationSpeedFactorRenormalize, speedFactor);
		}
		return 0f;
	}
}
