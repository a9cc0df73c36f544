/*
 * Shows one fixed atlas sprite for a destroyed part in the redprint renderer's part quads. The
 * quad is centred on the part's cells, turned by its direction, created when the part is attached
 * and cleared when it detaches.
 */
using Garvetix.Ships.Rendering;
using Halfling.Geometry;
using Halfling.Scene2D;
using System;

namespace Garvetix.Ships.Repairs
{
	internal class RedprintPartSprite
	{
		private readonly DestroyedPart _part;
		private readonly AtlasSprite _sprite;
		/// <summary>
		/// Null until the part is attached and again after it detaches.
		/// </summary>
		private ManagedShipQuad? _quad;

		public RedprintPartSprite(DestroyedPart part, AtlasSprite sprite)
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

		private void OnPartAttached(object? sender, NodeEventArgs e)
		{
			// The centre is the location plus half the size: location (2,3) with size (2,1) gives
			// (3,3.5).
			_quad = new ManagedShipQuad(
				_part.Ship.RedprintRenderer.PartQuads,
				_sprite,
				false,
				(Vector2D)_part.Location + (Vector2D)_part.Size / 2f,
				Vector2D.Zero,
				_part.Direction,
				0, 1,
				_part.RootNode?.Clock);
		}

		private void OnPartDetaching(object? sender, NodeEventArgs e)
		{
			_quad.Sprite = null;
			_quad = null;
		}

	}
}
