/*
 * While attached to a scene node, a destroyed door shows its orientation's blueprint sprite as a
 * quad at the door centre in the redprint door layer. Detaching clears the sprite and drops the
 * quad.
 */
#nullable enable
using Garvetix.Ships.Doors;
using Garvetix.Ships.Rendering;
using Halfling.Geometry;
using Halfling.Scene2D;

namespace Garvetix.Ships.Repairs;

internal class DestroyedDoor : CommonBaseDoor
{
	private ManagedShipQuad? _quad;

	public DestroyedDoor(DoorRules rules, DoorLocation loc)
		: base(rules, loc)
	{
	}

	protected override void OnComponentAttached(SceneNode node)
	{
		_quad = new ManagedShipQuad(base.Ship.RedprintRenderer.DoorQuads, base.Rules.GetBlueprintAtlasSprite(base.Location.Orientation), false, base.Location.Center, Vector2.Zero, Direction.Zero, Halfling.Graphics.Color.White, 0f, 1f, base.Ship.Root?.Clock);
	}

	protected override void OnComponentDetaching(SceneNode node)
	{
		_quad!.Sprite = null;
		_quad = null;
	}
}
