/*
 * Lets the player pick one of the paint schemes saved in Settings.PaintSchemes, previewed for a
 * given ship class. Show builds the dialog, awaits Director.PushState, and then returns the scheme
 * only if Response ended as Confirmed, otherwise null. The okay button and double clicks both go
 * through OnConfirmed, which does nothing until a tile has been selected. The close button records
 * Canceled instead. Deleting removes the selected scheme from both the settings list and the tile
 * list, and then disables okay again.
 */
using System;
using System.Threading.Tasks;
using Garvetix.Gui;
using Garvetix.Input;
using Garvetix.Localization;
using Garvetix.Ships;
using Garvetix.Ships.Paint;
using Halfling.Application;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Dialogs;
using Halfling.Input;

namespace Garvetix.Game.Gui.Paint
{
    internal class PaintSchemeDialog : DialogBase
    {
        /// <summary>
        /// Default window size, which is also its minimum.
        /// </summary>
        private const int DEFAULT_WIDTH = 800;
        private const int DEFAULT_HEIGHT = 600;

        private readonly WindowBox _window;
        private readonly Button _okayBtn;
        private readonly ListBox<ImageListItem> _schemes;
        
        public PaintGuiRules Rules => GameApp.Rules.Game.GameGui.Paint;

        /// <summary>
        /// Stays None until the dialog closes one way or the other. Show treats anything other than
        /// Confirmed as no choice.
        /// </summary>
        public DialogResponse Response { get; private set; } = DialogResponse.None;

        /// <summary>
        /// Read from the selected tile's UserData, so it is null when no tile is selected.
        /// </summary>
        public PaintScheme? PaintScheme => (PaintScheme?)_schemes.SelectedWidget?.UserData;

        /// <summary>
        /// One tile for each saved scheme, showing the scheme's roof colours and texture (for this
        /// ship class's roofs) on the scheme icon. Picking a tile enables the okay button; double
        /// clicking confirms it, and the context menu deletes it.
        /// </summary>
        public PaintSchemeDialog(ShipRules shipRules)
        {
            if (shipRules == null)
                throw new ArgumentNullException(nameof(shipRules));

            _window = new WindowBox();
            _window.Size = new Vector2(DEFAULT_WIDTH, DEFAULT_HEIGHT);
            // The starting size is the minimum, so the window can grow but never shrink.
            _window.ResizeController.MinSize = _window.Size;
            _window.TitleTextProvider = Strings.KeyString("LoadPaintScheme/Title");
            _window.CloseButton.Hotkey = Inputs.General.Cancel;
            _window.CloseButton.Clicked += OnCanceled;
            // The close button's click goes to OnCanceled, which records the response and pops the
            // dialog itself.
            _window.AutoClose = false;
            AddChild(_window);

            var windowContents = new LayoutBox
            {
                AnchorRect = AnchorPresets.Fill,
                NineSlice = { Flags = NineSliceFlags.None },
                Children = { BorderPadding = new Borders(0f, 0f, 0f, 10f) },
                DockedChildren = { BorderPadding = new Borders(10f), WidgetPadding = new Vector2(10f, 10f) }
            };
            _window.AddChild(windowContents);

            var bottomPanel = new LayoutBox
            {
                DockMode = DockMode.Bottom,
                Height = 48f,
                NineSlice = { Flags = NineSliceFlags.None },
                Children = { BorderPadding = new Borders(0f, 0f, 10f, 0f) },
                DockedChildren = { WidgetPadding = new Vector2(10f, 10f) }
            };
            windowContents.DockedChildren.Add(bottomPanel);

            _okayBtn = new Button(WidgetRules.Instance.OkayButton);
            _okayBtn.DockMode = DockMode.Right;
            _okayBtn.Width = 128f;
            _okayBtn.TextProvider = Strings.KeyString("LoadPaintScheme/Okay");
            _okayBtn.Hotkey = Inputs.General.Confirm;
            // Okay starts inactive. OnSchemeSelected turns it on, a delete turns it off, and
            // OnConfirmed checks it, so double clicks follow the same rule.
            _okayBtn.SelfInputActive = false;
            _okayBtn.Clicked += OnConfirmed;
            bottomPanel.DockedChildren.Add(_okayBtn);

            _schemes = new ListBox<ImageListItem>();
            _schemes.AnchorRect = AnchorPresets.Fill;
            _schemes.NineSlice.Flags = NineSliceFlags.None;
            // Tiles fill rows from the top left and wrap onto new rows as the window width allows.
            _schemes.Children.LayoutAlgorithm = LayoutAlgorithms.TileTopLeftHorizontalWrap;
            _schemes.Children.WidgetPadding = new Vector2(5f, 5f);
            _schemes.Children.BorderPadding = new Borders(8f);
            _schemes.SelectionManager.WidgetSelected += OnSchemeSelected;
            windowContents.AddChild(_schemes);

            // One menu is shared by all tiles, and its delete acts on whichever tile is selected
            // at that moment.
            var contextMenu = new ContextMenu();
            contextMenu.AddItem(Strings.KeyString("LoadPaintScheme/Delete"), null, OnDeleteClicked);

            foreach (PaintScheme paintScheme in Settings.PaintSchemes)
            {
                var iconItem = new ImageListItem(Rules.PaintSchemeIcon, WidgetRules.Instance.ToolButton);
                iconItem.UserData = paintScheme;
                iconItem.Size = new Vector2(122f, 122f);

                // The texture is looked up in this ship class's roof rules by the scheme's texture
                // key. For example, a 256 by 128 texture at 32 per tile gives a scale of (8, 4)
                // below.
                var texture = shipRules.Roofs.GetRoofTexture(paintScheme.RoofBaseTexture);
                // Creates the constant collection only if the sprite has none yet.
                iconItem.ImageSprite.ShaderConstants ??= new ShaderConstantCollection();
                iconItem.ImageSprite.ShaderConstants.Add(ShaderConstantIDs.RoofBaseColor, ShaderConstantType.Color, paintScheme.RoofBaseColor);
                iconItem.ImageSprite.ShaderConstants.Add(ShaderConstantIDs.RoofBaseTexture, ShaderConstantType.Texture, texture);
                // The texture's size in tiles: pixel size over pixels per tile, or zero without one.
                iconItem.ImageSprite.ShaderConstants.Add(ShaderConstantIDs.RoofBaseTextureScale, ShaderConstantType.Float2,
                    texture != null ? (Vector2)texture.ActualSize / shipRules.Roofs.RoofTextureSizePerTile : Vector2.Zero);
                iconItem.ImageSprite.ShaderConstants.Add(ShaderConstantIDs.RoofDecalColor1, ShaderConstantType.Color, paintScheme.RoofDecalColor1);
                iconItem.ImageSprite.ShaderConstants.Add(ShaderConstantIDs.RoofDecalColor2, ShaderConstantType.Color, paintScheme.RoofDecalColor2);
                // Double clicks pass the same selection guard as the okay button.
                iconItem.DoubleClicked += OnConfirmed;
                // Alt-clicking selects the tile first, so the menu's delete acts on it.
                iconItem.ConfigureAltClick(Inputs.General.UIAltClick, (a, b) =>
                {
                    iconItem.IsSelected = true;
                    contextMenu.ShowNearCursor(this);
                });
                _schemes.AddChild(iconItem);
            }

            WidgetRules.AddDialogTweens(RootWidget, _window);
        }

        public static async Task<PaintScheme?> Show(ShipRules shipRules)
        {
            var psd = new PaintSchemeDialog(shipRules);
            
            await Halfling.App.Director.PushState(psd);

            // Confirming needs okay to be active, and only a selection turns it on.
            return psd.Response == DialogResponse.Confirmed
                ? psd.PaintScheme
                : null;
        }
        
        private void OnCanceled(object sender, EventArgs e)
        {
            // Response is set before popping, so the awaiting Show reads the final value.
            Response = DialogResponse.Canceled;
            Halfling.App.Director.PopState(this);
            Canceled?.Invoke(this, EventArgs.Empty);
        }
        
        private void OnConfirmed(object sender, EventArgs e)
        {
            // Also guards double clicks, which reach this handler without going through the
            // button.
            if (!_okayBtn.SelfInputActive) return;
            
            Response = DialogResponse.Confirmed;
            Halfling.App.Director.PopState(this);
            Confirmed?.Invoke(this, EventArgs.Empty);
        }

        private void OnSchemeSelected(object sender, WidgetEventArgs e)
        {
            _okayBtn.SelfInputActive = true;
        }

        public event EventHandler<EventArgs> Canceled;

        public event EventHandler<EventArgs> Confirmed;


        private async void OnDeleteClicked(object a, EventArgs b)
        {
            var suppressConfirm = Inputs.General.SuppressConfirmation;
            // Holding the suppress-confirmation input skips the yes/no question.
            if (suppressConfirm || await TwoButtonDialog.Show(Strings.GetText("LoadPaintScheme/ConfirmDelete")) == TwoButtonDialog.DialogResponse.Button1)
            {
                // The selected tile is read after the await, so whatever is selected when the
                // question is answered is what gets deleted.
                var schemeWidget = _schemes.SelectedWidget;
                if (schemeWidget != null)
                {
                    var scheme = (PaintScheme) schemeWidget.UserData;
                    // The scheme leaves both the saved list and the tile list, and okay is turned
                    // off until another tile is picked.
                    Settings.PaintSchemes.Remove(scheme);
                    _schemes.Children.Remove(schemeWidget);
                    _okayBtn.SelfInputActive = false;
                }
            }
        }

        public enum DialogResponse
        {
            None,
            Confirmed,
            Canceled
        }
    }
}
