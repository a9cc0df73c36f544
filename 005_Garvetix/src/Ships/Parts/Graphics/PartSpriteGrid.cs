/*
 * Draws a part as a grid of sprite quads, one per cell. Each cell picks a sprite variant from a
 * hash of its ship cell and the part's rotation, then picks a damage level from the part's health
 * or its construction progress. OnAddedToPart3 hooks the optional animation-reset trigger and
 * color source. OnOperational creates the quads and subscribes to damage changes, and
 * OnNonOperational undoes both. Location, rotation, color, damage and reset events all go through
 * RefreshQuads, which rewrites quad data in place.
 */
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Performance;
using System;
using System.Runtime.CompilerServices;

namespace Garvetix.Ships.Parts.Graphics
{
    internal partial class PartSpriteGrid : OperationalChainablePartComponent
    {
		public new PartSpriteGridRules Rules { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => Unsafe.As<PartSpriteGridRules>(base.Rules); }

		/// <summary>
		/// The grid is sized from the rules' GridSize. Each entry holds the cell's quad, which is
		/// null while not operational, and its animation start time.
		/// </summary>
		private readonly Fast2DArray<SpriteInfo> _grid;

        private Logic.IPartComponentTrigger _resetAnimationTrigger;
        private IPartComponentColor _getColorFrom;

        public PartSpriteGrid(PartSpriteGridRules rules)
            : base(rules)
        {
            var size = rules.GridSize;
            _grid = new Fast2DArray<SpriteInfo>(size.X, size.Y);
        }

        protected sealed override void OnAddedToPart3(Part part)
        {
            if (Rules.ResetAnimationTrigger.HasValue)
            {
                // Looked up by the ID in the rules. These subscriptions are undone in
                // OnRemovedFromPart3, which also clears the fields.
                _resetAnimationTrigger = part.GetComponent<Logic.IPartComponentTrigger>(Rules.ResetAnimationTrigger.Value);
                _resetAnimationTrigger.Triggered += OnResetAnimation;
            }

            if (Rules.GetColorFrom.HasValue)
            {
				_getColorFrom = part.GetComponent<IPartComponentColor>(Rules.GetColorFrom.Value);
				_getColorFrom.ColorChanged += OnColorChanged;
			}
        }

        protected sealed override void OnRemovedFromPart3(Part part)
        {
            if (_resetAnimationTrigger != null)
            {
                _resetAnimationTrigger.Triggered -= OnResetAnimation;
                _resetAnimationTrigger = null;
            }

            if (_getColorFrom != null)
            {
                _getColorFrom.ColorChanged -= OnColorChanged;
                _getColorFrom = null;
            }
        }

        protected sealed override void OnOperational()
        {
            // With no color source the tint defaults to white.
            var color = _getColorFrom?.Color ?? Color.White;

            for (int y = 0; y < _grid.Height; y++)
            {
                for (int x = 0; x < _grid.Width; x++)
                {
                    ref var spriteInfo = ref _grid[x, y];

                    int rulesCellHash = GetRulesCellHash(x, y);
                    // C# remainder keeps the sign of the hash, hence Abs. For example, a hash of
                    // -7 with 3 variants gives -7 % 3 = -1, which becomes index 1.
                    int randomDamageLevelSpriteIndex = Mathx.Abs(rulesCellHash % Rules.RandomDamageLevelSprites.Length);
                    // Construction progress is read from the tracker color's red channel. A red
                    // value of 0.25 gives a damage of 0.75.
                    float damage = Rules.UseConstructionProgressAsDamage
                        ? (1 - Construction.PartConstructionTracker.GetConstructionTracker(Part).Color.R)
                        : Part.DamageFraction;
                    var sprite = Rules.GetAtlasSpriteForDamage(randomDamageLevelSpriteIndex, damage);
                    spriteInfo.AnimStartTime = (float)sprite.GetAnimationStartTime(Part.Sim?.Clock);

                    spriteInfo.Quad = Ship.Renderer.GetLayerQuads(Rules.Layer).CreateQuad(MakeQuad(sprite, in spriteInfo, x, y, rulesCellHash, color), sprite.SubLayerIndex);
                }
            }

            // Only variants with more than one sprite can change with damage, so a grid without
            // damage levels skips these subscriptions.
            if (Rules.HasDamageLevels)
            {
                if (Rules.UseConstructionProgressAsDamage)
                {
                    Construction.PartConstructionTracker.GetConstructionTracker(Part).ColorChanged += OnConstructionColorChanged;
				}
                else
                {
					Part.HealthChanged += OnHealthChanged;
				}
            }
        }

        protected sealed override void OnNonOperational()
        {
            // This must take the same branch as OnOperational so that the handler that was added
            // is the one removed.
            if (Rules.HasDamageLevels)
            {
				if (Rules.UseConstructionProgressAsDamage)
				{
					Construction.PartConstructionTracker.GetConstructionTracker(Part).ColorChanged -= OnConstructionColorChanged;
				}
                else
                {
					Part.HealthChanged -= OnHealthChanged;
				}
            }

            for (int y = 0; y < _grid.Height; y++)
            {
                for (int x = 0; x < _grid.Width; x++)
                {
                    ref var spriteInfo = ref _grid[x, y];
                    // The null check means cells without a quad are skipped; after disposal the
                    // field is cleared.
                    if (spriteInfo.Quad != null)
                    {
						spriteInfo.Quad.Dispose();
                        spriteInfo.Quad = null;
					}
                }
            }
        }

        protected override void OnLocationChanged()
        {
			RefreshQuads();
		}

        protected override void OnRotationChanged()
        {
			RefreshQuads();
		}

        private void OnColorChanged(object sender, EventArgs e)
        {
			RefreshQuads();
		}

        private void OnResetAnimation(object sender, EventArgs e)
        {
            // The trigger can fire when the component has no part or the part is in no sim.
            // Without this guard, Part.Sim below would throw.
            if (Part?.Sim == null)
            {
                return;
            }

			for (int y = 0; y < _grid.Height; y++)
			{
				for (int x = 0; x < _grid.Width; x++)
				{
					ref var spriteInfo = ref _grid[x, y];
					// Every cell restarts at the current sim time; RefreshQuads then writes the
					// new start time into each quad.
					spriteInfo.AnimStartTime = (float)Part.Sim.Clock.Time;
				}
			}

			RefreshQuads();
		}

        private void OnHealthChanged(Part part, int oldHealth, int newHealth)
        {
			RefreshQuads();
		}

        private void OnConstructionColorChanged(object sender, EventArgs e)
        {
			RefreshQuads();
		}

		private void RefreshQuads()
        {
			var color = _getColorFrom?.Color ?? Color.White;

			for (int y = 0; y < _grid.Height; y++)
			{
				for (int x = 0; x < _grid.Width; x++)
				{
					ref var spriteInfo = ref _grid[x, y];
					// Only cells that have a quad are updated, so before OnOperational or after
					// OnNonOperational a refresh changes nothing.
					if (spriteInfo.Quad != null)
					{
						int rulesCellHash = GetRulesCellHash(x, y);
						int randomDamageLevelSpriteIndex = Mathx.Abs(rulesCellHash % Rules.RandomDamageLevelSprites.Length);
						float damage = Rules.UseConstructionProgressAsDamage
							? (1 - Construction.PartConstructionTracker.GetConstructionTracker(Part).Color.R)
							: Part.DamageFraction;
						var sprite = Rules.GetAtlasSpriteForDamage(randomDamageLevelSpriteIndex, damage);
						spriteInfo.Quad.Data = MakeQuad(sprite, in spriteInfo, x, y, rulesCellHash, color);
					}
				}
			}
		}

		/// <summary>
		/// A number fixed for cell (<paramref name="x"/>, <paramref name="y"/>) of the grid of a
		/// part at its place, so each cell keeps its sprite variant and texture turn.
		/// </summary>
		private int GetRulesCellHash(int x, int y)
		{
			IntVector2 loc = Part.Location;
			// Combines the ship cell of (x, y) with the rotation. The same cell and rotation
			// always give the same number, and unchecked lets the products wrap instead of
			// throwing.
			return unchecked((loc.X + x) * 73856093 ^ (loc.Y + y) * 19349663 ^ Part.Rotation * 83492791);
		}

		/// <summary>
		/// The center of cell (<paramref name="x"/>, <paramref name="y"/>) in ship space: the grid
		/// is centered on the component, its cells <see cref="PartSpriteGridRules.GridSpacing"/>
		/// apart, and turns with it.
		/// </summary>
		private Vector2 GetSpriteLocation(int x, int y)
		{
			// Offsets are centered on the component. With a width of 3, the cells sit at -1, 0 and
			// +1 times GridSpacing.X; with a width of 2, at -0.5 and +0.5.
			var offset = new Vector2((x - (_grid.Width - 1) / 2f) * Rules.GridSpacing.X, (y - (_grid.Height - 1) / 2f) * Rules.GridSpacing.Y);
			return Location + offset.RotateAroundOrigin(Rotation);
		}

		/// <summary>
		/// The quad of <paramref name="sprite"/> for cell (<paramref name="x"/>, <paramref name="y"/>),
		/// turned with the component (and a quarter-turn texture turn picked by the cell's hash when
		/// the rules ask for random turns), tinted by <paramref name="color"/>.
		/// </summary>
		private Rendering.AtlasQuad MakeQuad(Rendering.AtlasSprite sprite, in SpriteInfo spriteInfo, int x, int y, int rulesCellHash, Color color)
		{
			float radians = Rotation.ToRadians();
			// The sprite's own offset turns with the component as well.
			Vector2 center = GetSpriteLocation(x, y) + sprite.Offset.RotateAroundOrigin(radians);
			// The texture turn is 0 to 3 quarter-turns, taken from the hash when RandomUVRotation
			// is set. Abs keeps negative remainders in range.
			int uvRotation = Rules.RandomUVRotation ? Mathx.Abs(rulesCellHash % 4) : 0;
			var quad = new Rendering.AtlasQuad(Rect.CenteredOn(center, sprite.Size), radians, 1f, spriteInfo.AnimStartTime, sprite, uvRotation);
			quad.MultiplyColor(color);
			return quad;
		}

		private struct SpriteInfo
		{
			public Rendering.ManagedAtlasQuad Quad;
            public float AnimStartTime;
		}
	}
}
