/*
 * Represents a blueprint door that shows its sprite in one of two quad sets, valid or invalid, and
 * tracks the physical door it is matched with. The blueprint doors manager calls the explicit
 * OnMatched and OnUnmatched members, and each one sets MatchingPhysicalDoor and then raises its
 * event. The IsValid setter moves the sprite between the two quads. Those quads exist only between
 * OnComponentAttached and OnComponentDetaching.
 */
using Halfling.Graphics;
using System;

namespace Garvetix.Ships.Blueprints
{
	internal class BlueprintDoor :
	Doors.CommonBaseDoor, BlueprintDoorsManager.IBlueprintDoorMembers
	{
		private Rendering.ManagedShipQuad _validQuad;
		private Rendering.ManagedShipQuad _invalidQuad;

		public bool IsValid
		{
			get
			{
				return p_isValid;
			}
			set
			{
				// Only a real change swaps the sprites and raises IsValidChanged, so setting the
				// same value again does nothing.
				if (value != p_isValid)
				{
					p_isValid = value;
					// Only one quad holds the orientation's sprite at a time, and the other quad
					// gets null.
					if (value)
					{
						_validQuad.Sprite = Rules.GetBlueprintAtlasSprite(Location.Orientation);
						_invalidQuad.Sprite = null;
					}
					else
					{
						_validQuad.Sprite = null;
						_invalidQuad.Sprite = Rules.GetBlueprintAtlasSprite(Location.Orientation);
					}
					IsValidChanged?.Invoke(this, EventArgs.Empty);
				}
			}
		}
		/// <summary>
		/// Starts true, so a new door is first drawn in the valid set.
		/// </summary>
		private bool p_isValid = true;

		public Ships.Doors.Door MatchingPhysicalDoor
		{
			get;
			private set;
		}

		public event EventHandler<EventArgs> IsValidChanged;
		public event EventHandler<EventArgs> Matched;
		public event EventHandler<EventArgs> Unmatched;

		public BlueprintDoor(Doors.DoorRules rules, Doors.DoorLocation loc)
		:	base(rules, loc)
		{ }

		void BlueprintDoorsManager.IBlueprintDoorMembers.OnMatched(Doors.Door matchingDoor)
		{
			MatchingPhysicalDoor = matchingDoor;
			Matched?.Invoke(this, EventArgs.Empty);
		}

		void BlueprintDoorsManager.IBlueprintDoorMembers.OnUnmatched()
		{
			MatchingPhysicalDoor = null;
			Unmatched?.Invoke(this, EventArgs.Empty);
		}

		protected override void OnComponentAttached(Halfling.Scene2D.SceneNode node)
		{
			// Each quad gets the sprite only if it matches the current IsValid, which is the same
			// rule the setter follows.
			_validQuad = new Rendering.ManagedShipQuad(
					Ship.BlueprintRenderer.DoorQuads, IsValid ? Rules.GetBlueprintAtlasSprite(Location.Orientation) : null,
					false, Location.Center, Halfling.Geometry.Vector2.Zero, Halfling.Geometry.Direction.Zero,
					Color.White, 0, 1, Ship.Root?.Clock);
			_invalidQuad = new Rendering.ManagedShipQuad(
					Ship.BlueprintRenderer.InvalidDoorQuads, IsValid ? null : Rules.GetBlueprintAtlasSprite(Location.Orientation),
					false, Location.Center, Halfling.Geometry.Vector2.Zero, Halfling.Geometry.Direction.Zero,
					Color.White, 0, 1, Ship.Root?.Clock);
		}

		protected override void OnComponentDetaching(Halfling.Scene2D.SceneNode node)
		{
			_validQuad.Sprite = null;
			_validQuad = null;
			_invalidQuad.Sprite = null;
			_invalidQuad = null;
		}
	}
}
