/*
 * Draws the redprint sprite for a destroyed part, choosing its tile from which of the eight
 * neighbouring cells hold destroyed parts it may blend with. When the part is attached, it creates
 * a quad with no sprite and queues itself with the ship's redprint renderer. Adjacent parts being
 * added or removed queue it again. When the renderer next draws, it calls RefreshGeometry, which
 * rebuilds the neighbour code and then sets the sprite; detaching removes it from the queue and
 * clears the quad's sprite.
 */
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Rendering;
using Halfling.Geometry;
using Halfling.Scene2D;
using System;
using System.Linq;

namespace Garvetix.Ships.Repairs
{
	internal class RedprintPartBlendSprite : IGeometryRefreshable
	{
		private readonly DestroyedPart _part;
		private readonly BlueprintPartBlendSpriteRules _rules;
		private ManagedShipQuad? _quad;
		/// <summary>
		/// Eight-bit neighbour mask built by RecalculateSitCode: bit 128 stands for offset (-1,-1),
		/// and the bits halve while walking the ring of neighbours until bit 1 stands for offset
		/// (-1,0).
		/// </summary>
		private byte _sitCode = 0;

		public RedprintPartBlendSprite(DestroyedPart part, BlueprintPartBlendSpriteRules rules)
		{
			if (part == null)
				throw new ArgumentNullException(nameof(part));
			if (rules == null)
				throw new ArgumentNullException(nameof(rules));

			_part = part;
			_rules = rules;
			_part.Attached += OnPartAttached;
			_part.Detaching += OnPartDetaching;
			_part.AdjacentPartAdded += OnAdjacentPartAddedOrRemoved;
			_part.AdjacentPartRemoved += OnAdjacentPartAddedOrRemoved;
		}

		void IGeometryRefreshable.RefreshGeometry(Ship callingShip)
		{
			// The code must be rebuilt before UpdateSprites, because the sprite is looked up by
			// it.
			RecalculateSitCode();
			UpdateSprites();
		}

		private void OnPartAttached(object? sender, NodeEventArgs e)
		{
			CreateQuads();
			// Registering only queues the refresh, so the new quad stays without a sprite until
			// the renderer's next draw runs the queue.
			_part.Ship.RedprintRenderer.RegisterGeometryRefresh(this);
		}

		private void OnPartDetaching(object? sender, NodeEventArgs e)
		{
			// Unregistering first keeps a pending refresh from setting a sprite on a quad this
			// object has already dropped.
			_part.Ship.RedprintRenderer.UnregisterGeometryRefresh(this);
			ClearSprites();
			_quad = null;
		}

		private void OnAdjacentPartAddedOrRemoved(CommonBasePart adjPart)
		{
			// The renderer keeps a set, so several adjacency changes before one draw cause a
			// single refresh.
			_part.Ship.RedprintRenderer.RegisterGeometryRefresh(this);
		}

		private void ClearSprites()
		{
			if (_quad != null) _quad.Sprite = null;
		}

		private void CreateQuads()
		{
			_quad = new ManagedShipQuad(
				_part.Ship.RedprintRenderer.PartQuads,
				null,
				false,
				_part.TransformPointFromRules(_rules.Location),
				Vector2D.Zero,
				Halfling.Geometry.Direction.Zero,
				0, 1,
				_part.RootNode?.Clock);
		}

		private void UpdateSprites()
		{
			// The null-conditional skips the update when no quad exists, for example before
			// attachment or after detaching.
			_quad?.SetSprite(_rules.GetUnambiguousSprite(_sitCode).GetAtlasSpriteForDamage(0), _part.RootNode?.Clock);
		}

		private void RecalculateSitCode()
		{
			_sitCode = 0;

			// Every neighbour is tested relative to this cell, not relative to the part's own
			// location.
			IntVector2D origin = _part.Location + _rules.CellOffset;

			// Each neighbour must expose the wall on the side facing this cell. For example, if
			// only the cells at (+1,0) and (0,+1) blend, the code is 16 | 4 = 20.
			if (CanBlendWith(origin + new IntVector2D(-1, -1), AdjacencyFlags.BottomRight)) _sitCode |= 128;
			if (CanBlendWith(origin + new IntVector2D(+0, -1), AdjacencyFlags.Bottom)) _sitCode |= 64;
			if (CanBlendWith(origin + new IntVector2D(+1, -1), AdjacencyFlags.BottomLeft)) _sitCode |= 32;
			if (CanBlendWith(origin + new IntVector2D(+1, +0), AdjacencyFlags.Left)) _sitCode |= 16;
			if (CanBlendWith(origin + new IntVector2D(+1, +1), AdjacencyFlags.TopLeft)) _sitCode |= 8;
			if (CanBlendWith(origin + new IntVector2D(+0, +1), AdjacencyFlags.Top)) _sitCode |= 4;
			if (CanBlendWith(origin + new IntVector2D(-1, +1), AdjacencyFlags.TopRight)) _sitCode |= 2;
			if (CanBlendWith(origin + new IntVector2D(-1, +0), AdjacencyFlags.Right)) _sitCode |= 1;
		}

		private bool CanBlendWith(IntVector2D cell, AdjacencyFlags checkWalls)
		{
			DestroyedPart? other = _part.Ship.DestroyedParts[cell, _rules.BlendCheckRectType];

			// An empty cell never blends.
			if (other == null)
				return false;

			if (_rules.RequireExternalWallsToBlend)
			{
				AdjacencyFlags otherExternalWalls = other.Rules.GetExternalWalls(cell, other.Location, other.Rotation);
				// Every bit in checkWalls must be set on the neighbour's external walls; a partial
				// match fails.
				if ((otherExternalWalls & checkWalls) != checkWalls)
					return false;
			}

			// A null category list disables this filter; otherwise the neighbour needs at least
			// one category in common.
			if (_rules.BlendsWithCategories != null &&
				!other.Rules.TypeCategories.Any(c => _rules.BlendsWithCategories.Contains(c)))
			{
				return false;
			}

			return true;
		}

	}
}
