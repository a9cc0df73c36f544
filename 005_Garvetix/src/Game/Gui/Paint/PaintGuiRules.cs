/*
 * Holds the icons, cursors, frames, line styles and sound used by the ship paint GUI. The class is
 * marked for reflective serialization and every field carries SerializeAttribute, so the values
 * come from data rather than from code. The decal tools read these values through their Rules
 * property, as PaintSchemeDialog does through GameApp.Rules.
 */
using Garvetix.Simulation.Overlays;
using Halfling.Audio;
using Halfling.Graphics;
using Halfling.Serialization;
using Halfling.Windows;

namespace Garvetix.Game.Gui.Paint
{
    [ReflectiveSerializationAttribute(Explicit = true)]
    internal class PaintGuiRules
    {
        [SerializeAttribute]
        public ISprite PaintShipToolIcon;
        [SerializeAttribute]
        public ISprite LayerOnIcon;
        [SerializeAttribute]
        public ISprite LayerOffIcon;
        [SerializeAttribute]
        public CappedLine LayerDragLine;
        [SerializeAttribute]
        public MirrorLineRules MirrorLine;
        [SerializeAttribute]
        public ISprite RemoveDecalSprite;
        [SerializeAttribute]
        public ISprite GrabDecalSprite;
        [SerializeAttribute]
        public ISprite SelectDecalsSprite;
        [SerializeAttribute]
        public ISprite MirrorOffSprite;
        [SerializeAttribute]
        public ISprite MirrorOnSprite;
        [SerializeAttribute]
        public NineSlice RemoveDecalNineSlice;
        [SerializeAttribute]
        public CappedLine RemoveDecalXLine;
        [SerializeAttribute]
        public float RemoveDecalXLineRectDeflate;
        /// <summary>
        /// GrabDecalState draws this frame around the decal under the cursor and around its
        /// mirrored copies, and it shows GrabDecalCursor while nothing is held.
        /// </summary>
        [SerializeAttribute]
        public NineSlice GrabDecalNineSlice;
        [SerializeAttribute]
        public Cursor GrabDecalCursor;
        [SerializeAttribute]
        public Cursor RemoveDecalCursor;
        [SerializeAttribute]
        public Cursor SelectDecalsCursor;

        [SerializeAttribute]
        public NineSlice SelectedDecalNineSlice;
        [SerializeAttribute]
        public NineSlice SelectedMirroredDecalNineSlice;
        [SerializeAttribute]
        public NineSlice TentativeSelectedDecalNineSlice;
        [SerializeAttribute]
        public NineSlice TentativeSelectedMirroredDecalNineSlice;

        [SerializeAttribute]
        public ISprite DecalSelectionOutlineSprite;
        [SerializeAttribute]
        public ISprite DecalSelectionFillSprite;


        /// <summary>
        /// Images for DecalBrushState's rotate and flip context buttons.
        /// </summary>
        [SerializeAttribute]
        public ISprite RotateLeftSprite;
        [SerializeAttribute]
        public ISprite RotateRightSprite;
        [SerializeAttribute]
        public ISprite FlipHorizontalSprite;
        [SerializeAttribute]
        public ISprite FlipVerticalSprite;

        /// <summary>
        /// Image for GrabDecalState's button that drops the held decal.
        /// </summary>
        [SerializeAttribute]
        public ISprite TrashcanSprite;
        [SerializeAttribute]
        public ISprite CopyDecalsSprite;
        [SerializeAttribute]
        public ISprite CutDecalsSprite;
        [SerializeAttribute]
        public ISprite PasteDecalsSprite;
        [SerializeAttribute]
        public ISprite DeleteDecalsSprite;
        [SerializeAttribute]
        public ISprite CancelPasteDecalsSprite;


        [SerializeAttribute]
        public ISoundEffect PaintSound;

        /// <summary>
        /// Base image for each tile in PaintSchemeDialog, which tints it through shader constants
        /// with the scheme's colours and roof texture.
        /// </summary>
        [SerializeAttribute]
        public ISprite PaintSchemeIcon;
    }
}
