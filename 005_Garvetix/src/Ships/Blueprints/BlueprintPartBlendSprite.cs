/*
 * Keeps a blueprint part's blend sprite in step with the cells around it. Part events drive
 * everything: attaching builds two quads at the rule location and asks the renderer for a geometry
 * refresh, and neighbour changes ask again. The renderer's refresh call then recomputes an
 * eight-bit neighbour code and picks the sprite for it. The part's validity decides which quad
 * shows that sprite while the other stays empty. Every handler does nothing while the renderer
 * suppresses blueprint graphics updates.
 */
using System;
using System.Linq;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Rendering;
using Halfling.Geometry;

namespace Garvetix.Ships.Blueprints
{
	/// <summary>
	/// Manages blend sprites of a part placed in a blueprint. Automatically registers the part with the blueprint
	/// renderer and updates its sprite when the blueprint geometry changes.
	/// This class is meant to be simple: You instantiate it with part and rules then it just takes care of things on its
	/// own. Don't create or use instances of this class elsewhere. Instances of this class don't have to be held in your
	/// own code – you can fire-and-forget create an instance and it will manage itself.
	/// </summary>
	internal class BlueprintPartBlendSprite : IGeometryRefreshable
	{
		private readonly BlueprintPart _part;
		private readonly BlueprintPartBlendSpriteRules _rules;

		private ManagedShipQuad _validQuad;
		private ManagedShipQuad _invalidQuad;

		/// <summary>
		/// Holds one bit per neighbouring cell, set when the part blends with that cell, and is
		/// used as the key into the rules' sprite lookup. For example, blending only with the (1,0)
		/// and (0,1) cells gives 0x10 | 0x04 = 0x14.
		/// </summary>
		private byte _sitCode;

		public BlueprintPartBlendSprite(BlueprintPart part, BlueprintPartBlendSpriteRules rules)
		{
			if (part == null)
				throw new ArgumentNullException(nameof(part));
			if (rules == null)
				throw new ArgumentNullException(nameof(rules));

			_part = part;
			_rules = rules;

			// The validity subscription is added on attach and removed on detach, so it exists
			// only while the quads do.
			_part.Attached += OnPartAttached;
			_part.Detaching += OnPartDetaching;
			_part.AdjacentPartAdded += OnAdjacentPartAddedOrRemoved;
			_part.AdjacentPartRemoved += OnAdjacentPartAddedOrRemoved;
		}

		/// <summary>
		/// Runs after this object registers with the renderer. The code must be recalculated first
		/// because UpdateSprites reads _sitCode.
		/// </summary>
		void IGeometryRefreshable.RefreshGeometry(Ship callingShip)
		{
			RecalculateSitCode();
			UpdateSprites();
		}

		private void OnPartAttached(object sender, Halfling.Scene.Dim2.NodeEventArgs e)
		{
			if (_part.Ship.BlueprintRenderer.SuppressBlueprintGraphicsUpdates)
				return;

			CreateQuads();
			_part.Ship.BlueprintRenderer.RegisterGeometryRefresh(this);
			_part.IsValidChanged += OnPartValidityChanged;
		}

		/// <summary>
		/// Clears the sprites and drops both quads, so a later attach builds fresh ones.
		/// </summary>
		private void OnPartDetaching(object sender, Halfling.Scene.Dim2.NodeEventArgs e)
		{
			if (_part.Ship.BlueprintRenderer.SuppressBlueprintGraphicsUpdates)
				return;

			_part.IsValidChanged -= OnPartValidityChanged;
			_part.Ship.BlueprintRenderer.UnregisterGeometryRefresh(this);
			ClearSprites();
			_validQuad = null;
			_invalidQuad = null;
		}

		private void OnPartValidityChanged(object sender, EventArgs e)
		{
			if (_part.Ship.BlueprintRenderer.SuppressBlueprintGraphicsUpdates)
				return;

			UpdateSprites();
		}

		private void OnAdjacentPartAddedOrRemoved(CommonBasePart adjPart)
		{
			if (_part.Ship.BlueprintRenderer.SuppressBlueprintGraphicsUpdates)
				return;

			// Only queues this object; the code and sprite change when the renderer later calls
			// RefreshGeometry.
			_part.Ship.BlueprintRenderer.RegisterGeometryRefresh(this);
		}

		private void ClearSprites()
		{
			if (_validQuad != null)
				_validQuad.Sprite = null;
			if (_invalidQuad != null)
				_invalidQuad.Sprite = null;
		}

		private void CreateQuads()
		{
			var pos = _part.TransformPointFromRules(_rules.Location);

			_validQuad = new ManagedShipQuad(_part.Ship.BlueprintRenderer.PartQuads2, null, false, pos,
				Vector2D.Zero, Direction.Zero, 0f, 1f, _part.RootNode?.Clock);
			_invalidQuad = new ManagedShipQuad(_part.Ship.BlueprintRenderer.InvalidPartQuads2, null, false, pos,
				Vector2D.Zero, Direction.Zero, 0f, 1f, _part.RootNode?.Clock);
		}

		/// <summary>
		/// Both quads are offered the same sprite, at damage 0, for the current code, and only one
		/// keeps it depending on IsValid. The null checks cover the time before attach and after
		/// detach.
		/// </summary>
		private void UpdateSprites()
		{
			if (_validQuad != null)
			{
				if (_part.IsValid)
					_validQuad.SetSprite(_rules.GetUnambiguousSprite(_sitCode).GetAtlasSpriteForDamage(0f),
						_part.RootNode?.Clock);
				else
					_validQuad.Sprite = null;
			}

			if (_invalidQuad != null)
			{
				if (!_part.IsValid)
					_invalidQuad.SetSprite(_rules.GetUnambiguousSprite(_sitCode).GetAtlasSpriteForDamage(0f),
						_part.RootNode?.Clock);
				else
					_invalidQuad.Sprite = null;
			}
		}

		private void RecalculateSitCode()
		{
			_sitCode = 0;

			// CellOffset moves the origin of all eight checks, so the code describes the
			// neighbours of the offset cell.
			var loc = _part.Location + _rules.CellOffset;

			// Bits run from 7 at (-1,-1) through each cell in turn down to 0 at (-1,0). Each flag
			// names the neighbour's side that faces back toward this cell.
			if (CanBlendWith(loc + new IntVector2D(-1, -1), AdjacencyFlags.BottomRight))
				_sitCode |= 0x1 << 7;
			if (CanBlendWith(loc + new IntVector2D(0, -1), AdjacencyFlags.Bottom))
				_sitCode |= 0x1 << 6;
			if (CanBlendWith(loc + new IntVector2D(1, -1), AdjacencyFlags.BottomLeft))
				_sitCode |= 0x1 << 5;
			if (CanBlendWith(loc + new IntVector2D(1, 0), AdjacencyFlags.Left))
				_sitCode |= 0x1 << 4;
			if (CanBlendWith(loc + new IntVector2D(1, 1), AdjacencyFlags.TopLeft))
				_sitCode |= 0x1 << 3;
			if (CanBlendWith(loc + new IntVector2D(0, 1), AdjacencyFlags.Top))
				_sitCode |= 0x1 << 2;
			if (CanBlendWith(loc + new IntVector2D(-1, 1), AdjacencyFlags.TopRight))
				_sitCode |= 0x1 << 1;
			if (CanBlendWith(loc + new IntVector2D(-1, 0), AdjacencyFlags.Right))
				_sitCode |= 0x1 << 0;
		}

		/// <summary>
		/// An empty cell never blends. With RequireExternalWallsToBlend set, every bit of
		/// checkWalls must be among the neighbour's external walls. A null BlendsWithCategories
		/// accepts any neighbour; otherwise one shared category is enough.
		/// </summary>
		private bool CanBlendWith(IntVector2D cell, AdjacencyFlags checkWalls)
		{
			var adjacentPart = _part.Ship.BlueprintParts[cell, _rules.BlendCheckRectType];
			if (adjacentPart == null)
				return false;

			if (_rules.RequireExternalWallsToBlend)
			{
				var extWalls = adjacentPart.Rules.GetExternalWalls(cell, adjacentPart.Location, adjacentPart.Rotation);
				if ((extWalls & checkWalls) != checkWalls)
					return false;
			}

			return _rules.BlendsWithCategories == null
				|| adjacentPart.Rules.TypeCategories.Any(c => _rules.BlendsWithCategories.Contains(c));
		}
	}
}
