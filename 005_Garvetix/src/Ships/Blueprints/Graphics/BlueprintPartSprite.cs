/*
 * Shows a blueprint part's sprite on one of two quads, one for a valid part and one for an invalid
 * part. At most one quad holds the sprite at a time. The quads are redrawn when the part's
 * validity or its UI toggle states change. A toggle mode set in the rules can hide the sprite
 * entirely.
 */
using Garvetix.Ships.Parts;
using Garvetix.Ships.Rendering;
using System;
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Ships.Parts.UI;

namespace Garvetix.Ships.Blueprints.Graphics
{
    class BlueprintPartSprite : BlueprintPartComponent
    {
        ManagedShipQuad _validQuad, _invalidQuad;

        public BlueprintPartSpriteRules Rules { get; }
        public BlueprintPartSprite(BlueprintPartSpriteRules rules) : base(rules)
        {
            Rules = rules;
        }

        public override void OnPartUIToggleStatesChanged()
        {
            RefreshSprites();
        }

        /// <summary>
        /// Clears both sprites before dropping the quads, so nothing is left showing once the part
        /// detaches.
        /// </summary>
        protected override void OnPartDetaching()
        {
            Part.IsValidChanged -= OnPartValidityChanged;
            _validQuad.Sprite = null;
            _validQuad = null;
            _invalidQuad.Sprite = null;
            _invalidQuad = null;
        }

        void OnPartValidityChanged(object sender, EventArgs e)
        {
            RefreshSprites();
        }

        void RefreshSprites()
        {
            bool hasToggle = HasValidToggleMode();
            // A null sprite clears a quad; both become null when the toggle mode hides the sprite.
            _validQuad.SetSprite((Part.IsValid && hasToggle) ? Rules.AtlasSprite : null, Part.RootNode?.Clock);
            _invalidQuad.SetSprite((!Part.IsValid && hasToggle) ? Rules.AtlasSprite : null, Part.RootNode?.Clock);
        }

        /// <summary>
        /// True when the rules set no toggle restriction; otherwise the saved toggle state for this
        /// part and toggle ID must equal the required mode.
        /// </summary>
        bool HasValidToggleMode()
        {
            // Don't have toggle show-or-hide
            if (!Rules.ShowOnlyInToggleMode.HasValue)
            {
                return true;
            }
            
            int toggleState;
            if (!Ship.Metadata.PartUIToggleStates.TryGetValue((new PartSaveData(Part), Rules.ShowOnlyInToggleMode.Value.ToggleID), out toggleState))
            {
                // With no saved state, falls back to the default of the part's toggle component
                // with that ID.
                toggleState = Part.Rules.UIToggleComponentsByID[Rules.ShowOnlyInToggleMode.Value.ToggleID].Default;
            }
            
            return toggleState == Rules.ShowOnlyInToggleMode.Value.Mode;
        }
    }
}
