/*
 * Draws a grid of blended sprites for one part, with one quad per cell. Quads exist only while the
 * part is operational. Location, rotation and color events are copied onto every live quad. Each
 * cell's sprite comes from its code, a per-cell hash and a damage fraction. The damage fraction
 * comes either from the part's health or from its construction progress.
 */
using System;
using System.Runtime.CompilerServices;
using Garvetix.Data;
using Garvetix.Ships.Parts.Construction;
using Garvetix.Ships.Rendering;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Performance;
using Halfling.Serialization;

namespace Garvetix.Ships.Parts.Graphics;

/// <summary>
/// This display component behaves like BlendSprite, except it displays a grid of many blended sprites.
/// Each grid square has an independent blend sprite calculation.
/// </summary>
partial class PartBlendSpriteGrid : OperationalChainablePartComponent, IGeometryRefreshable
{
	/// <summary>
	/// Unsafe.As skips the type check; this is valid because the constructor accepts only
	/// PartBlendSpriteGridRules.
	/// </summary>
	public PartBlendSpriteGridRules Rules
	{
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		get => Unsafe.As<PartBlendSpriteGridRules>(base.Rules);
	}
	
	
	public PartBlendSpriteGrid(PartBlendSpriteGridRules rules) : base(rules)
	{
		var gridSize = rules.GridSize;
		// The grid is sized once from GridSize. A zero size leaves every loop below with nothing
		// to do.
		_grid = new Fast2DArray<SpriteInfo>(gridSize.X, gridSize.Y);
	}

	/// <summary>
	/// The adjacency handlers and the color source subscribed here are undone in
	/// OnRemovedFromPart3.
	/// </summary>
	protected sealed override void OnAddedToPart3(Part part)
	{
		part.AdjacentPartAdded += this.OnAdjacentPartAddedOrRemoved;
		part.AdjacentPartRemoved += this.OnAdjacentPartAddedOrRemoved;

		if (Rules.GetColorFrom.HasValue)
		{
			// The component found by this ID supplies the color applied to every quad.
			this._getColorFrom = part.GetComponent<IPartComponentColor>(Rules.GetColorFrom.Value);
			this._getColorFrom.ColorChanged += this.OnColorChanged;
		}
	}

	protected sealed override void OnRemovedFromPart3(Part part)
	{
		part.AdjacentPartAdded -= this.OnAdjacentPartAddedOrRemoved;
		part.AdjacentPartRemoved -= this.OnAdjacentPartAddedOrRemoved;

		// unregister from color changed event on _getColorFrom
		if (_getColorFrom is not null)
		{
			_getColorFrom.ColorChanged -= this.OnColorChanged;
			_getColorFrom = null;
		}
	}

	/// <summary>
	/// The damage source chosen here must match the branch in OnNonOperational, so that the handler
	/// is removed from the same event it was added to.
	/// </summary>
	protected override void OnOperational()
	{
		if (Rules.UseConstructionProgressAsDamage)
			PartConstructionTracker.GetConstructionTracker(Part).ColorChanged += this.OnConstructionColorChanged;
		else Part.HealthChanged += this.OnPartHealthChanged;
		
		// Each cell gets a fresh quad with a null sprite.
		CreateQuads();
		Ship!.Renderer.RegisterGeometryRefresh(this);
	}

	protected override void OnNonOperational()
	{
		// Undoes OnOperational in reverse order: refresh registration, then quads, then the damage
		// subscription.
		Ship!.Renderer.UnregisterGeometryRefresh(this);
		ClearQuads();
		if (Rules.UseConstructionProgressAsDamage)
			PartConstructionTracker.GetConstructionTracker(Part).ColorChanged -= this.OnConstructionColorChanged;
		else Part.HealthChanged -= this.OnPartHealthChanged;
	}

	private void OnPartHealthChanged(Part part, int oldHealth, int newHealth)
	{
		UpdateSprites();
	}

	private void OnConstructionColorChanged(object? sender, EventArgs e) => UpdateSprites();

	/// <summary>
	/// Cells without a quad, that is, before the part becomes operational or after ClearQuads, are
	/// skipped here and in the other loops.
	/// </summary>
	protected override void OnLocationChanged()
	{
		for (int y = 0; y < _grid.Height; y++)
		{
			for (int x = 0; x < _grid.Width; x++)
			{
				ref var spriteInfo = ref _grid[x, y];
				if (spriteInfo.Quad is not null)
					spriteInfo.Quad.Location = GetSpriteLocation(x, y);
			}
		}
	}
	
	protected override void OnRotationChanged()
	{
		// The ship angle is converted to a Direction once and shared by every cell.
		var direction = (Direction)ShipAngle;
		for (int y = 0; y < _grid.Height; y++)
		{
			for (int x = 0; x < _grid.Width; x++)
			{
				ref var spriteInfo = ref _grid[x, y];
				if (spriteInfo.Quad is not null)
					spriteInfo.Quad.Rotation = direction;
			}
		}
	}
	
	private void OnColorChanged(object? sender, EventArgs e)
	{
		// Falls back to white when no color source is configured.
		var color = _getColorFrom?.Color ?? Color.White;
		for (int y = 0; y < _grid.Height; y++)
		{
			for (int x = 0; x < _grid.Width; x++)
			{
				ref var spriteInfo = ref _grid[x, y];
				if (spriteInfo.Quad is not null)
					spriteInfo.Quad.Color = color;
			}
		}
	}

	/// <summary>
	/// Only queues a geometry refresh instead of rebuilding the quads inside the event.
	/// </summary>
	private void OnAdjacentPartAddedOrRemoved(CommonBasePart adjPart)
	{
		// defer updates
		Ship!.Renderer.RegisterGeometryRefresh(this);
	}
	
	private void CreateQuads()
	{
		var color = _getColorFrom?.Color ?? Color.White;
		for (int y = 0; y < _grid.Height; y++)
		{
			for (int x = 0; x < _grid.Width; x++)
			{
				ref var spriteInfo = ref _grid[x, y];
				// Each quad goes on the rule's layer and takes that layer's Inflate from the
				// ship's render layer settings.
				spriteInfo.Quad = new ManagedShipQuad(
					Ship!.Renderer.GetLayerQuads(Rules.Layer), 
					null,
					false,
					GetSpriteLocation(x, y), 
					Vector2.Zero,
					(Direction)ShipAngle, 
					color,
					Ship.Rules.RenderLayers[Rules.Layer].Inflate,
					1, 
					Part.Sim?.Clock
				);
			}
		}
	}

	private void ClearQuads()
	{
		for (int y = 0; y < _grid.Height; y++)
		{
			for (int x = 0; x < _grid.Width; x++)
			{
				ref var spriteInfo = ref _grid[x, y];
				if (spriteInfo.Quad is not null)
				{
					// The sprite is cleared before the quad reference is dropped.
					spriteInfo.Quad.Sprite = null;
					spriteInfo.Quad = null;
				}
			}
		}
	}

	private void UpdateSprites()
	{
		var color = _getColorFrom?.Color ?? Color.White;
		for (int y = 0; y < _grid.Height; y++)
		{
			for (int x = 0; x < _grid.Width; x++)
			{
				ref var spriteInfo = ref _grid[x, y];
				if (spriteInfo.Quad is not null)
				{
					// The sprite entry is chosen by the cell's code.
					var sprite = Rules.GetUnambiguousSprite(spriteInfo.SitCode);
					// Picks a damage variant by taking the cell hash modulo the number of random
					// damage sprites, or modulo 1 when there are none, which always gives 0. Abs
					// fixes a negative remainder: a hash of -7 with 3 variants gives -1, then 1.
					var damageRandomLevel = Mathx.Abs(GetRulesCellHash(x, y) % (sprite.RandomDamageLevelSprites?.Length ?? 1));
					// In construction mode, the red channel of the tracker's color serves as the
					// damage fraction.
					float damageFraction = Rules.UseConstructionProgressAsDamage
						? PartConstructionTracker.GetConstructionTracker(Part).Color.R
						: Part.DamageFraction;
					spriteInfo.Quad.SetSprite(
						sprite.GetAtlasSpriteForDamage(damageRandomLevel, damageFraction), 
						Part.Sim?.Clock
					);
					spriteInfo.Quad.Color = color;
				}
			}
		}
	}

	private readonly Fast2DArray<SpriteInfo> _grid;

	private IPartComponentColor? _getColorFrom;

	/// <summary>
	/// Per-cell state: the cell's quad and the code passed to GetUnambiguousSprite.
	/// </summary>
	struct SpriteInfo
	{
		public ManagedShipQuad Quad;
		public byte SitCode;
	}
}
