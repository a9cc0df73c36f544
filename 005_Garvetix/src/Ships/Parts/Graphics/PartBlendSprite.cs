/*
 * Draws a part as one quad whose sprite is picked by a situation code and then by the part's
 * damage. Attaching creates the quad on the rules' render layer and registers the component with
 * the ship renderer, whose RefreshGeometry call recalculates the code and re-picks the sprite.
 * Adjacent parts being added or removed register the refresh again, while health changes re-pick
 * the sprite with the current code. Detaching undoes these steps and drops the quad, so later
 * sprite or location updates do nothing.
 */
using System;
using Halfling.Geometry;
using Halfling.Gui.Quick;
using System.Linq;
using Garvetix.Ships.Rendering;

namespace Garvetix.Ships.Parts.Graphics {
    partial class PartBlendSprite : ChainablePartComponent, IGeometryRefreshable {
        public PartBlendSpriteRules Rules { get; }

        ManagedShipQuad _quad;
        /// <summary>
        /// Bit pattern describing the part's surroundings; it is the key into the rules' sprite
        /// table and is shown in binary on the debug GUI.
        /// </summary>
        byte _sitCode;
        
        public PartBlendSprite(PartBlendSpriteRules rules) : base(rules) {
            Rules = rules;
        }

        void IGeometryRefreshable.RefreshGeometry(Ship callingShip) {
            RecalculateSitCode();
            UpdateSprite();
        }

        public override void DoExpandedDebugGui(Halfling.Gui.Quick.QuickGui gui) {
            base.DoExpandedDebugGui(gui);
            // Pads to eight digits so every bit shows; for example, a code of 5 displays as
            // 00000101.
            gui.Label($"<white>Situation Code:</white> {Convert.ToString(_sitCode, 2).PadLeft(8, '0')}");
        }

        protected override void OnAddedToPart2(Part part) {
            part.AdjacentPartAdded += OnAdjacentPartAddedOrRemoved;
            part.AdjacentPartRemoved += OnAdjacentPartAddedOrRemoved;
        }

        protected override void OnRemovedFromPart2(Part part) {
            part.AdjacentPartAdded -= OnAdjacentPartAddedOrRemoved;
            part.AdjacentPartRemoved -= OnAdjacentPartAddedOrRemoved;
        }

        protected override void OnPartAttached() {
            Part.HealthChanged += OnPartHealthChanged;
            CreateQuad();
            Ship.Renderer.RegisterGeometryRefresh(this);
        }

        protected override void OnPartDetaching() {
            Ship.Renderer.UnregisterGeometryRefresh(this);
            ClearSprite();
            _quad = null;
            Part.HealthChanged -= OnPartHealthChanged;
        }

        private void OnPartHealthChanged(Part part, int oldHealth, int newHealth) {
            UpdateSprite();
        }

        protected override void OnLocationChanged() {
            if(_quad is not null) {
                _quad.Location = Location;
            }
        }

        private void OnAdjacentPartAddedOrRemoved(CommonBasePart adjPart) {
            Ship.Renderer.RegisterGeometryRefresh(this);
        }

        private void ClearSprite() {
            if(_quad is not null) {
                _quad.Sprite = null;
            }
        }

        private void CreateQuad() {
            _quad = new ManagedShipQuad(Ship.Renderer.GetLayerQuads(Rules.Layer), null, false, Location,
                Vector2.Zero, Direction.Zero, Halfling.Graphics.Color.White, Ship.Rules.RenderLayers[Rules.Layer].Inflate, 1f, Part.RootNode?.Clock);
        }

        private void UpdateSprite() {
            // Does nothing while there is no quad; the sprite is chosen by situation code first,
            // then by the damage level for Part.DamageFraction.
            _quad?.SetSprite(Rules.GetUnambiguousSprite(_sitCode).GetAtlasSpriteForDamage(Part.DamageFraction), Part.RootNode?.Clock);
        }

        /// <summary>
        /// True when a part occupies the cell, its external walls there cover every bit of
        /// checkWalls if the rules require that, and it shares a category with BlendsWithCategories
        /// or that list is null, in which case any part qualifies.
        /// </summary>
        private bool CanBlendWith(IntVector2 cell, AdjacencyFlags checkWalls) {
            var otherPart = Ship.Parts[cell, Rules.BlendCheckRectType];
            if(otherPart is null) {
                return false;
            }

            if(Rules.RequireExternalWallsToBlend) {
                var otherExternalWalls = otherPart.Rules.GetExternalWalls(cell, otherPart.Location, otherPart.Rotation);
                if((otherExternalWalls & checkWalls) != checkWalls) {
                    return false;
                }
            }

            return Rules.BlendsWithCategories is null || otherPart.Rules.TypeCategories.Any(c => Rules.BlendsWithCategories.Contains(c));
        }
    }
}
