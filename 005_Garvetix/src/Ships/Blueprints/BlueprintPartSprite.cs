using System;
using Garvetix.Ships.Rendering;
using Halfling.Geometry;

namespace Garvetix.Ships.Blueprints
{
	/// <summary>
	/// Manages part sprite in a blueprint. Automatically registers the part with the blueprint renderer and
	/// updates its sprite when the part's validity changes.
	/// This class is meant to be simple: You instantiate it with part and sprite then it just takes care of things on its
	/// own. Don't create or use instances of this class elsewhere. Instances of this class don't have to be held in your
	/// own code – you can fire-and-forget create an instance and it will manage itself.
	/// </summary>
	internal class BlueprintPartSprite
	{
		/// <summary>
		/// Each instance is held alive by the part's event subscriptions made in the constructor,
		/// which are never removed.
		/// </summary>
		private readonly BlueprintPart _part;
		private readonly AtlasSprite _sprite;

		private ManagedShipQuad _validQuad;
		private ManagedShipQuad _invalidQuad;

		public BlueprintPartSprite(BlueprintPart part, AtlasSprite sprite)
		{
			if (part == null)
				throw new ArgumentNullException(nameof(part));
			if (sprite == null)
				throw new ArgumentNullException(nameof(sprite));

			_part = part;
			_sprite = sprite;

			_part.Attached += OnPartAttached;
			_part.Detaching += OnPartDetaching;
		}

		private void OnPartAttached(object sender, Halfling.Scene.Dim2.NodeEventArgs e)
		{
			if (_part.Ship.BlueprintRenderer.SuppressBlueprintGraphicsUpdates)
				return;

			// The quad is centred on the part, for example Location (2,3) with Size (2,1) gives
			// the position (3,3.5).
			_validQuad = new ManagedShipQuad(_part.Ship.BlueprintRenderer.PartQuads1,
				_part.IsValid ? _sprite : null, false, (Vector2D) _part.Location + (Vector2D) _part.Size / 2f,
				Vector2D.Zero, _part.Direction, 0f, 1f, _part.RootNode?.Clock);
			_invalidQuad = new ManagedShipQuad(_part.Ship.BlueprintRenderer.InvalidPartQuads1,
				_part.IsValid ? null : _sprite, false, (Vector2D) _part.Location + (Vector2D) _part.Size / 2f,
				Vector2D.Zero, _part.Direction, 0f, 1f, _part.RootNode?.Clock);

			_part.IsValidChanged += OnPartValidityChanged;
		}

		private void OnPartValidityChanged(object sender, EventArgs e)
		{
			if (_part.Ship.BlueprintRenderer.SuppressBlueprintGraphicsUpdates)
				return;

			// One quad always takes the sprite and the other gets null, so the part never shows on
			// both layers at once.
			_validQuad.SetSprite(_part.IsValid ? _sprite : null, _part.RootNode?.Clock);
			_invalidQuad.SetSprite(_part.IsValid ? null : _sprite, _part.RootNode?.Clock);
		}

		private void OnPartDetaching(object sender, Halfling.Scene.Dim2.NodeEventArgs e)
		{
			// Skipping while updates are suppressed keeps the subscription and the quads that were
			// made when the part was attached. Nothing is made while attaching under suppression.
			if (_part.Ship.BlueprintRenderer.SuppressBlueprintGraphicsUpdates || _validQuad == null)
				return;

			_part.IsValidChanged -= OnPartValidityChanged;

			// Clearing the sprite takes it off the renderer layer before the reference is dropped.
			_validQuad.Sprite = null;
			_validQuad = null;
			_invalidQuad.Sprite = null;
			_invalidQuad = null;
		}
	}
}
