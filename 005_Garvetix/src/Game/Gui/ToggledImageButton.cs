/*
 * Selectable image button with a second set of four state nine slices used while it is selected.
 * The main constructor inserts those slices and the image sprite into the component list. It then
 * wraps every state slice's toggle with a selection check, so only the set matching the selection
 * state can show. The desired size combines the image area with the slice and text sizes. A shared
 * Default is built on first use, and the other constructors copy their settings from it.
 * CopySettingsFrom copies the base button's settings and then this type's own parts.
 */
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.Gui.Components.AutoSizing;
using Halfling.Gui.Components.Graphics;
using Halfling.Gui.Components.Rects;
using Halfling.Gui.Components.Selection;
using Halfling.Gui.Components.Toggles;
using Halfling.Input;
using Halfling.Serialization;
using System;
namespace Garvetix.Game.Gui
{
    /// <summary>
    /// Image button that swaps to separate normal, highlighted, pressed and disabled nine slices while it
    /// is selected.
    /// </summary>
    public class ToggledImageButton : SelectableButton
    {

        /// <summary>
        /// Like the parts below, this has no setter and is created in the constructor, so settings
        /// are loaded into and copied onto the existing object.
        /// </summary>
        [Serialize(Optional = true, ReadContentOnly = true)]
        public WidgetNineSlice StateNormalSelectedNineSlice
        {
            get;
        }

        [Serialize(Optional = true, ReadContentOnly = true)]
        public WidgetNineSlice StateHighlightedSelectedNineSlice
        {
            get;
        }

        [Serialize(Optional = true, ReadContentOnly = true)]
        public WidgetNineSlice StatePressedSelectedNineSlice
        {
            get;
        }

        [Serialize(Optional = true, ReadContentOnly = true)]
        public WidgetNineSlice StateDisabledSelectedNineSlice
        {
            get;
        }

        /// <summary>
        /// Places the image inside the normal-state nine slice; its room for text comes from the
        /// largest of the four text renderers.
        /// </summary>
        [Serialize(Optional = true, ReadContentOnly = true)]
        public InnerRectProvider ImageRectController
        {
            get;
        }

        [Serialize(Optional = true, ReadContentOnly = true)]
        public WidgetSingleSprite ImageSprite
        {
            get;
        }

        public ToggledImageButton(ToggledImageButton copySettingsFrom) : base(null)
        {
            // Every insert below goes at this index plus an offset. The four selected slices and
            // then the image end up, in that order, just before the normal text renderer.
            var imageIndex = Components.IndexOf(StateNormalTextRenderer);
            StateNormalSelectedNineSlice = new WidgetNineSlice(this);
            Components.Insert(imageIndex, StateNormalSelectedNineSlice);
            StateHighlightedSelectedNineSlice = new WidgetNineSlice(this);
            Components.Insert(imageIndex + 1, StateHighlightedSelectedNineSlice);
            StatePressedSelectedNineSlice = new WidgetNineSlice(this);
            Components.Insert(imageIndex + 2, StatePressedSelectedNineSlice);
            StateDisabledSelectedNineSlice = new WidgetNineSlice(this);
            Components.Insert(imageIndex + 3, StateDisabledSelectedNineSlice);
            ImageRectController = new InnerRectProvider(StateNormalNineSlice);
            ImageRectController.RemainderContentsDesiredSizeProvider = new DesiredSizeMultiProvider(DesiredSizeMultiOperation.Max, StateNormalTextRenderer, StateHighlightedTextRenderer, StatePressedTextRenderer, StateDisabledTextRenderer);
            ImageSprite = new WidgetSingleSprite(ImageRectController);
            Components.Insert(imageIndex + 4, ImageSprite);
            // Each selected slice shows only when the button is selected and its unselected
            // counterpart's original toggle is on. These are built before the unselected toggles
            // are replaced, so they wrap the original conditions.
            ComponentToggles[StateNormalSelectedNineSlice] = new AndToggle(new SelectionStateToggle(SelectionController, isIncluded: true), ComponentToggles[StateNormalNineSlice]);
            ComponentToggles[StateHighlightedSelectedNineSlice] = new AndToggle(new SelectionStateToggle(SelectionController, isIncluded: true), ComponentToggles[StateHighlightedNineSlice]);
            ComponentToggles[StatePressedSelectedNineSlice] = new AndToggle(new SelectionStateToggle(SelectionController, isIncluded: true), ComponentToggles[StatePressedNineSlice]);
            ComponentToggles[StateDisabledSelectedNineSlice] = new AndToggle(new SelectionStateToggle(SelectionController, isIncluded: true), ComponentToggles[StateDisabledNineSlice]);
            // The unselected slices are now limited to the deselected state. Running these four
            // lines before the ones above would leave the selected slices needing both states at
            // once, so they would never show.
            ComponentToggles[StateNormalNineSlice] = new AndToggle(new SelectionStateToggle(SelectionController, isIncluded: false), ComponentToggles[StateNormalNineSlice]);
            ComponentToggles[StateHighlightedNineSlice] = new AndToggle(new SelectionStateToggle(SelectionController, isIncluded: false), ComponentToggles[StateHighlightedNineSlice]);
            ComponentToggles[StatePressedNineSlice] = new AndToggle(new SelectionStateToggle(SelectionController, isIncluded: false), ComponentToggles[StatePressedNineSlice]);
            ComponentToggles[StateDisabledNineSlice] = new AndToggle(new SelectionStateToggle(SelectionController, isIncluded: false), ComponentToggles[StateDisabledNineSlice]);
            // Adds the image area to the largest of all eight slices and to the largest text
            // renderer or selected slice. For widths of 64, 12 and 30 the button asks for 106.
            AutoSize.DesiredSizeProvider = new DesiredSizeMultiProvider(DesiredSizeMultiOperation.Add, ImageRectController, new DesiredSizeMultiProvider(DesiredSizeMultiOperation.Max, StateNormalNineSlice, StateHighlightedNineSlice, StatePressedNineSlice, StateDisabledNineSlice, StateNormalSelectedNineSlice, StateHighlightedSelectedNineSlice, StatePressedSelectedNineSlice, StateDisabledSelectedNineSlice), new DesiredSizeMultiProvider(DesiredSizeMultiOperation.Max, StateNormalTextRenderer, StateHighlightedTextRenderer, StatePressedTextRenderer, StateDisabledTextRenderer, StateNormalSelectedNineSlice, StateHighlightedSelectedNineSlice, StatePressedSelectedNineSlice, StateDisabledSelectedNineSlice));
            // Null skips copying so the Default getter can build its first instance without
            // reading itself.
            if (copySettingsFrom != null)
            {
                CopySettingsFrom(copySettingsFrom);
            }
        }
        /// <summary>
        /// Copies Default, building it on first use.
        /// </summary>
        public ToggledImageButton()
            : this(Default)
        {
        }
        /// <summary>
        /// The chained constructor copies settings before this body runs, so the given sprite
        /// replaces the copied one instead of being overwritten by it.
        /// </summary>
        public ToggledImageButton(ISprite imageSprite, ToggledImageButton copySettingsFrom)
            : this(copySettingsFrom)
        {
            ImageSprite.CopySpriteFrom(imageSprite);
        }
        /// <summary>
        /// Same order as above, but the settings come from Default.
        /// </summary>
        public ToggledImageButton(ISprite imageSprite)
            : this(Default)
        {
            ImageSprite.CopySpriteFrom(imageSprite);
        }
        private static ToggledImageButton p_default = null;
        public static ToggledImageButton Default
        {
            get
            {
                if (p_default == null)
                {
                    // The cast picks the button overload over the ISprite one, and passing null
                    // keeps the constructor from reading Default while it is still null.
                    p_default = new ToggledImageButton(null as ToggledImageButton);
                    // After taking the base button's look, each selected slice starts as a copy of
                    // its unselected counterpart, so a selected Default button looks the same as
                    // an unselected one until restyled.
                    p_default.CopySettingsFrom(Halfling.Gui.SelectableButton.Default);
                    p_default.StateNormalSelectedNineSlice.CopySettingsFrom(p_default.StateNormalNineSlice);
                    p_default.StateHighlightedSelectedNineSlice.CopySettingsFrom(p_default.StateHighlightedNineSlice);
                    p_default.StatePressedSelectedNineSlice.CopySettingsFrom(p_default.StatePressedNineSlice);
                    p_default.StateDisabledSelectedNineSlice.CopySettingsFrom(p_default.StateDisabledNineSlice);
                    p_default.ImageRectController.InnerRectMode = Halfling.Gui.Components.Rects.InnerRectMode.InnerNineSliceProportional;
                    p_default.ImageSprite.ScaleMode = Halfling.Gui.SpriteScaleMode.FillBestAspectRatioCropping;
                }
                return p_default;
            }
            // A new Default only changes what buttons built afterwards copy.
            set
            {
                p_default = value;
            }
        }
        public void CopySettingsFrom(ToggledImageButton other)
        {
            if (other == null)
            {
                throw new ArgumentNullException(nameof(other));
            }
            // Hands DoCopySettingsFrom the base class copy together with a delegate that copies
            // the four selected slices, the image rectangle and the image sprite from other.
            DoCopySettingsFrom<ToggledImageButton>(base.CopySettingsFrom, other, delegate
            {
                StateNormalSelectedNineSlice.CopySettingsFrom(other.StateNormalSelectedNineSlice);
                StateHighlightedSelectedNineSlice.CopySettingsFrom(other.StateHighlightedSelectedNineSlice);
                StatePressedSelectedNineSlice.CopySettingsFrom(other.StatePressedSelectedNineSlice);
                StateDisabledSelectedNineSlice.CopySettingsFrom(other.StateDisabledSelectedNineSlice);
                ImageRectController.CopySettingsFrom(other.ImageRectController);
                ImageSprite.CopySettingsFrom(other.ImageSprite);
            });
        }
    }
}
