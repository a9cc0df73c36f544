/*
 * Draws a part's blend sprite in the blueprint, chosen by a sit code. Two quads are made when the
 * part attaches, one in the valid-part layer and one in the invalid-part layer, and only the one
 * matching Part.IsValid shows the sprite. A geometry refresh, queued on attach and whenever an
 * adjacent part is added or removed, recomputes the sit code before updating the sprites; a
 * validity change only swaps the visible quad.
 */
using Garvetix.Ships.Parts;
using Garvetix.Ships.Rendering;
using Halfling.Geometry;
using Halfling.Graphics;
using System;
using System.Linq;

namespace Garvetix.Ships.Blueprints.Graphics
{
	partial class BlueprintPartBlendSprite : BlueprintPartComponent, IGeometryRefreshable
	{
		public BlueprintPartBlendSpriteRules Rules { get; }

		private ManagedShipQuad? _validQuad;
		private ManagedShipQuad? _invalidQuad;

		private byte _sitCode;

		public BlueprintPartBlendSprite(BlueprintPartBlendSpriteRules rules)
			: base(rules)
		{
			Rules = rules;
		}

		void IGeometryRefreshable.RefreshGeometry(Ship callingShip)
		{
			RecalculateSitCode();
			UpdateSprites();
		}

		protected override void OnPartAttached()
		{
			CreateQuads();

			// Queued so the sit code is computed once before the sprites are first set.
			Ship.BlueprintRenderer.RegisterGeometryRefresh(this);

			Part.IsValidChanged += OnPartValidityChanged;
			Part.AdjacentPartAdded += OnAdjacentPartAddedOrRemoved;
			Part.AdjacentPartRemoved += OnAdjacentPartAddedOrRemoved;
		}

		protected override void OnPartDetaching()
		{
			Part.IsValidChanged -= OnPartValidityChanged;
			Ship.BlueprintRenderer.UnregisterGeometryRefresh(this);
			ClearSprites();
			_validQuad = null;
			_invalidQuad = null;

			Part.AdjacentPartAdded -= OnAdjacentPartAddedOrRemoved;
			Part.AdjacentPartRemoved -= OnAdjacentPartAddedOrRemoved;
		}

		private void OnPartValidityChanged(object sender, EventArgs e)
		{
			UpdateSprites();
		}

		private void OnAdjacentPartAddedOrRemoved(CommonBasePart adjPart)
		{
			Ship.BlueprintRenderer.RegisterGeometryRefresh(this);
		}

		private void ClearSprites()
		{
			if (_validQuad is not null)
				_validQuad.Sprite = null;
			if (_invalidQuad is not null)
				_invalidQuad.Sprite = null;
		}

		private void CreateQuads()
		{
			var partPos = Part.TransformPointFromRules(Rules.Location);
			_validQuad = new ManagedShipQuad(Part.Ship.BlueprintRenderer.PartQuads2, null, false,
				partPos, Vector2.Zero, Direction.Zero,
				Color.White, 0f, 1f, Part.RootNode?.Clock);
			_invalidQuad = new ManagedShipQuad(Part.Ship.BlueprintRenderer.InvalidPartQuads2, null, false,
				partPos, Vector2.Zero, Direction.Zero,
				Color.White, 0f, 1f, Part.RootNode?.Clock);
		}

		/// <summary>
		/// Damage level 0 is always used; the null checks cover the time before attach and after
		/// detach, when the quads are null.
		/// </summary>
		private void UpdateSprites()
		{

			if (_validQuad is not null)
			{
				if (Part.IsValid)
				{
					_validQuad.SetSprite(Rules.GetUnambiguousSprite(_sitCode).GetAtlasSpriteForDamage(0), Part.RootNode?.Clock);
				}
				else
				{
					_validQuad.Sprite = null;
				}
			}

			if (_invalidQuad is not null)
			{
				if (!Part.IsValid)
				{ 
					_invalidQuad.SetSprite(Rules.GetUnambiguousSprite(_sitCode).GetAtlasSpriteForDamage(0), Part.RootNode?.Clock);
				}
				else
				{
					_invalidQuad.Sprite = null;
				}
			}
		}

		/// <summary>
		/// Example: with checkWalls holding two flags and a neighbour whose external walls include
		/// only one of them, the masked value differs from checkWalls and blending fails. With no
		/// category list any existing part blends; otherwise the two must share at least one type
		/// category.
		/// </summary>
		private bool CanBlendWith(IntVector2 cell, AdjacencyFlags checkWalls)
		{
			var part = Ship.BlueprintParts[cell, Rules.BlendCheckRectType];

			if (part is null)
				return false;

			if (Rules.RequireExternalWallsToBlend)
			{
				var externalWalls = part.Rules.GetExternalWalls(cell, part.Location, part.Rotation);
				if ((externalWalls & checkWalls) != checkWalls)
					return false;
			}

			return Rules.BlendsWithCategories is null || part.Rules.TypeCategories.Any(c => Rules.BlendsWithCategories.Contains(c));
		}
	}
}
