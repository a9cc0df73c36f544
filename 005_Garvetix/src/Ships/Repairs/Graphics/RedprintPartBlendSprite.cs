/*
 * Draws a destroyed part's blend sprite in the redprint part layer, choosing the sprite from a
 * situation code. When the part attaches, it creates an empty quad at the rules location, queues a
 * geometry refresh, and subscribes to adjacent parts being added or removed; each such event
 * queues another refresh. A refresh recomputes the code and sets the matching sprite at zero
 * damage. Detaching reverses all of this.
 */
#nullable enable
using System.Linq;
using Garvetix.Ships.Blueprints.Graphics;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Rendering;
using Halfling.Geometry;

namespace Garvetix.Ships.Repairs.Graphics;

internal partial class RedprintPartBlendSprite : DestroyedPartComponent, IGeometryRefreshable
{
	public BlueprintPartBlendSpriteRules Rules { get; }

	private ManagedShipQuad? _quad;

	private byte _sitCode;

	public RedprintPartBlendSprite(BlueprintPartBlendSpriteRules rules)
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
		// The quad has no sprite until the first refresh runs.
		base.Ship.RedprintRenderer.RegisterGeometryRefresh(this);
		base.Part.AdjacentPartAdded += OnAdjacentPartAddedOrRemoved;
		base.Part.AdjacentPartRemoved += OnAdjacentPartAddedOrRemoved;
	}

	protected override void OnPartDetaching()
	{
		// Unregistering first keeps a pending refresh from reaching the dropped quad.
		base.Ship.RedprintRenderer.UnregisterGeometryRefresh(this);
		ClearSprites();
		_quad = null;
		base.Part.AdjacentPartAdded -= OnAdjacentPartAddedOrRemoved;
		base.Part.AdjacentPartRemoved -= OnAdjacentPartAddedOrRemoved;
	}

	private void OnAdjacentPartAddedOrRemoved(CommonBasePart adjPart)
	{
		base.Ship.RedprintRenderer.RegisterGeometryRefresh(this);
	}

	private void ClearSprites()
	{
		if (_quad != null)
		{
			_quad.Sprite = null;
		}
	}

	private void CreateQuads()
	{
		_quad = new ManagedShipQuad(base.Ship.RedprintRenderer.PartQuads, null, false, base.Part.TransformPointFromRules(Rules.Location), Vector2.Zero, Direction.Zero, Halfling.Graphics.Color.White, 0f, 1f, base.Part.RootNode?.Clock);
	}

	private void UpdateSprites()
	{
		_quad?.SetSprite(Rules.GetUnambiguousSprite(_sitCode).GetAtlasSpriteForDamage(0f), base.Part.RootNode?.Clock);
	}

	private bool CanBlendWith(IntVector2 cell, AdjacencyFlags checkWalls)
	{
		DestroyedPart destroyedPart = base.Ship.DestroyedParts[cell, Rules.BlendCheckRectType];
		if (destroyedPart == null)
		{
			return false;
		}
		if (Rules.RequireExternalWallsToBlend)
		{
			AdjacencyFlags externalWalls = destroyedPart.Rules.GetExternalWalls(cell, destroyedPart.Location, destroyedPart.Rotation);
			// Every checked wall must be present; for example, checking two walls against a part
			// that has only one of them blocks blending.
			if ((externalWalls & checkWalls) != checkWalls)
			{
				return false;
			}
		}
		// Null categories means any destroyed part blends. Otherwise it must share at least one
		// category.
		if (Rules.BlendsWithCategories != null)
		{
			return destroyedPart.Rules.TypeCategories.Any(c => Rules.BlendsWithCategories.Contains(c));
		}
		return true;
	}
}
