/*
 * Builds the build toolbox's tool buttons: a brush button with a popout menu of brush choices,
 * plus repair, grab, remove and select-parts tool buttons. Each Add method makes a 50x50 button,
 * adds it to the given box and, for the four part tools, registers a state object in
 * gameGui.SelectionStates keyed by that button, all sharing gameGui.StateSelectionManager. The
 * brush items use their own local selection manager, and picking one writes Brush and mirrors its
 * icon and label onto the main brush button. The grab and select-parts methods also append
 * handlers to _updatingUIState that fall back to the configured default tool and react to
 * select-all and paste input. The repair button's Selected handler reads _blueprintsToggle, so
 * that field must be set before the repair tool can be selected.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Garvetix.Gui;
using Garvetix.Input;
using Garvetix.Localization;
using Halfling.Events;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Gui.Components;
using Halfling.Gui.Components.Children;
using Halfling.Gui.Components.Droppers;
using Halfling.Gui.Components.Focus;
using Halfling.Gui.Components.Menus;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Triggers.TweenTriggers;
using Halfling.Input;

namespace Garvetix.Game.Gui.Build
{
    internal partial class BuildToolbox : LayoutBox, IBuildModeProvider, IShipToolbox
    {
        /// <summary>
        /// Creates the brush button and its popout menu. The popout holds one tile row per group in
        /// gameGui.Rules.Brushes, with separators between rows. Selecting an item sets Brush,
        /// copies that item's icon and label onto _brushBtn and closes the popout. Brush is
        /// declared non-null on exit because the first item of the first group is selected while
        /// the items are built.
        /// </summary>
        [MemberNotNull(nameof(_brushBtn))]
        [MemberNotNull(nameof(Brush))]
        private void AddBrushButton(LayoutBox box, GameGui gameGui)
        {
            // The main button shows the current brush's icon and short label, and clicking it
            // toggles the popout.
            _brushBtn = new ImageButton(Garvetix.Gui.WidgetRules.Instance.FlatPopoutButton);
            _brushBtn.Size = new Vector2(50, 50);
            _brushBtn.ToolTips.TextProvider = Strings.KeyString("BuildBox/BrushTip");
            _brushBtn.ToolTips.InputDisabledTextProvider = Strings.KeyString("BuildBox/BrushDisabledTip");

            // All four state renderers get the same font, size, bottom-right alignment and
            // padding, so the brush label stays in the same corner whether the button is normal,
            // highlighted, pressed or disabled.
            _brushBtn.StateNormalTextRenderer.FontSize = 12;
            _brushBtn.StateNormalTextRenderer.Font = Garvetix.Gui.WidgetRules.Instance.ShadowFont;
            _brushBtn.StateNormalTextRenderer.HAlignment = Halfling.Graphics.Text.HAlignment.Right;
            _brushBtn.StateNormalTextRenderer.VAlignment = Halfling.Graphics.Text.VAlignment.Bottom;
            _brushBtn.StateNormalTextRenderer.Padding = new Borders(3);

            _brushBtn.StateHighlightedTextRenderer.FontSize = 12;
            _brushBtn.StateHighlightedTextRenderer.Font = Garvetix.Gui.WidgetRules.Instance.ShadowFont;
            _brushBtn.StateHighlightedTextRenderer.HAlignment = Halfling.Graphics.Text.HAlignment.Right;
            _brushBtn.StateHighlightedTextRenderer.VAlignment = Halfling.Graphics.Text.VAlignment.Bottom;
            _brushBtn.StateHighlightedTextRenderer.Padding = new Borders(3);

            _brushBtn.StatePressedTextRenderer.FontSize = 12;
            _brushBtn.StatePressedTextRenderer.Font = Garvetix.Gui.WidgetRules.Instance.ShadowFont;
            _brushBtn.StatePressedTextRenderer.HAlignment = Halfling.Graphics.Text.HAlignment.Right;
            _brushBtn.StatePressedTextRenderer.VAlignment = Halfling.Graphics.Text.VAlignment.Bottom;
            _brushBtn.StatePressedTextRenderer.Padding = new Borders(3);

            _brushBtn.StateDisabledTextRenderer.FontSize = 12;
            _brushBtn.StateDisabledTextRenderer.Font = Garvetix.Gui.WidgetRules.Instance.ShadowFont;
            _brushBtn.StateDisabledTextRenderer.HAlignment = Halfling.Graphics.Text.HAlignment.Right;
            _brushBtn.StateDisabledTextRenderer.VAlignment = Halfling.Graphics.Text.VAlignment.Bottom;
            _brushBtn.StateDisabledTextRenderer.Padding = new Borders(3);


            box.AddChild(_brushBtn);

            // While the button is input-inactive its icon is drawn with the disabled shader, and
            // the shader is cleared again when input returns.
            _brushBtn.SelfInputActivated += delegate { _brushBtn.ImageSprite.Shader = null; };
            _brushBtn.SelfInputDeactivated += delegate
            {
                _brushBtn.ImageSprite.Shader = Garvetix.Gui.WidgetRules.Instance.DisabledIconShader;
            };

            #region Brush popout

            // Popout container sized to its content that stacks the group rows and separators from
            // top to bottom.
            LayoutBox brushBox = new LayoutBox();

            brushBox.AutoSize.AutoWidthMode = AutoSizeMode.Content;
            brushBox.AutoSize.AutoHeightMode = AutoSizeMode.Content;
            brushBox.Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;
            brushBox.RenderSettings.TransformAnchor = new Vector2(0, 1);

            Garvetix.Gui.WidgetRules.AddBlur(brushBox);

            // Open and close tween of 0.1 each way. Both influencers use 1 - weight, so at weight
            // 0 the box is fully transparent white and scaled to zero, and at weight 1 neither has
            // any effect. Example: at weight 0.25 each influencer is applied at 0.75.
            brushBox.Triggers.Add(new WidgetSelfActiveTweenTrigger(
              (widget, weightFunc) =>
              {
                  widget.Animator.AddActiveInfluencer(
                   new Halfling.Gui.Animation.ColorInfluencer(Halfling.Graphics.Color.TransparentWhite, () => 1 - weightFunc()));

                  widget.Animator.AddActiveInfluencer(
                   new Halfling.Gui.Animation.ScaleInfluencer(new Vector2(0, 0), () => 1 - weightFunc(), true, Halfling.Gui.Animation.DimensionMask.XY));
              })
            { InTime = 0.1f, OutTime = 0.1f, DontAnimateAtFull = true });

            // Connector image held as the box's single extra child, drawn between the popout and
            // the button.
            Image connector = new Image(Garvetix.Gui.WidgetRules.Instance.PopoutConnector);
            brushBox.Components.Add(new WidgetSingleChild<Image>(brushBox, connector));

            // Keeps the popout's rectangle tied to _brushBtn by pairing the TopLeft and BottomLeft
            // corners, with a 10-unit vertical offset.
            var connectorRelativeRectController = new WidgetRelativeRectController(_brushBtn)
            {
                RestrictAutoSizeBounds = true,
                SourceCorner = Corner.TopLeft,
                TargetCorner = Corner.BottomLeft,
                PositionOffset = new Vector2(0, -10)
            };
            brushBox.Components.Add(connectorRelativeRectController);

            // Menu focus for the popout. _brushBtn toggles it, a click outside closes it, and
            // clicks inside leave focus alone, so only item selection or RelinquishFocus closes it
            // from within.
            var brushBoxFocusController = new WidgetMenuFocusController(new FocusedWidgetManager(), brushBox.Children)
            {
                ToggleTrigger = _brushBtn,
                EnableClickInsideToFocus = false,
                EnableClickOutsideToDefocus = true,
                EnableClickInsideToDefocus = false,
                EnableChainedWidgetChecking = true,
            };
            _brushBtn.Components.Add(brushBoxFocusController);

            // Makes the focus controller open brushBox as the button's drop-down target.
            _brushBtn.Components.Add(new WidgetDropTargetController(brushBoxFocusController) { DropTarget = brushBox });

            int brushI = 0;

            // One selection manager is shared by every brush item in every group, so the items
            // across all rows act as a single choice.
            var selectionManager = new Halfling.Gui.Components.Selection.SelectionManager();

            for (; brushI < gameGui.Rules.Brushes.Length; brushI++)
            {
                // Separators go only between groups, never before the first row.
                if (brushI > 0)
                    brushBox.AddChild(new MenuSeparator());

                // Each group becomes a horizontal tile row with 10 units of border padding and 10
                // units of spacing between buttons.
                LayoutBox buildButtonsLayout = new LayoutBox();
                buildButtonsLayout.NineSlice.Flags = Halfling.Gui.NineSliceFlags.None;

                buildButtonsLayout.AutoSize.AutoWidthMode = AutoSizeMode.Content;
                buildButtonsLayout.AutoSize.AutoHeightMode = AutoSizeMode.Content;
                buildButtonsLayout.Children.LayoutAlgorithm =
                    new Halfling.Gui.Layout.LayoutTileAlgorithm(Halfling.Gui.Layout.LayoutTileAlgorithm.LayoutDirection.Horizontal, false, 5);

                buildButtonsLayout.Children.BorderPadding = new Borders(10);
                buildButtonsLayout.Children.WidgetPadding = new Vector2(10, 10);

                brushBox.AddChild(buildButtonsLayout);

                var brushRulesGroup = gameGui.Rules.Brushes[brushI];

                for (int brushRuleI = 0; brushRuleI < brushRulesGroup.Length; brushRuleI++)
                {
                    var brush = brushRulesGroup[brushRuleI];
                    // Item built from the rule's icon, using the same text styling as the main
                    // button plus a style for the selected state.
                    ImageListItem button = new ImageListItem(brush.Icon, Garvetix.Gui.WidgetRules.Instance.ToolButton);

                    button.StateNormalTextRenderer.FontSize = 12;
                    button.StateNormalTextRenderer.Font = Garvetix.Gui.WidgetRules.Instance.ShadowFont;
                    button.StateNormalTextRenderer.HAlignment = Halfling.Graphics.Text.HAlignment.Right;
                    button.StateNormalTextRenderer.VAlignment = Halfling.Graphics.Text.VAlignment.Bottom;

                    button.StateHighlightedTextRenderer.FontSize = 12;
                    button.StateHighlightedTextRenderer.Font = Garvetix.Gui.WidgetRules.Instance.ShadowFont;
                    button.StateHighlightedTextRenderer.HAlignment = Halfling.Graphics.Text.HAlignment.Right;
                    button.StateHighlightedTextRenderer.VAlignment = Halfling.Graphics.Text.VAlignment.Bottom;

                    button.StatePressedTextRenderer.FontSize = 12;
                    button.StatePressedTextRenderer.Font = Garvetix.Gui.WidgetRules.Instance.ShadowFont;
                    button.StatePressedTextRenderer.HAlignment = Halfling.Graphics.Text.HAlignment.Right;
                    button.StatePressedTextRenderer.VAlignment = Halfling.Graphics.Text.VAlignment.Bottom;

                    button.StateDisabledTextRenderer.FontSize = 12;
                    button.StateDisabledTextRenderer.Font = Garvetix.Gui.WidgetRules.Instance.ShadowFont;
                    button.StateDisabledTextRenderer.HAlignment = Halfling.Graphics.Text.HAlignment.Right;
                    button.StateDisabledTextRenderer.VAlignment = Halfling.Graphics.Text.VAlignment.Bottom;

                    button.SelectedTextRenderer.FontSize = 12;
                    button.SelectedTextRenderer.Font = Garvetix.Gui.WidgetRules.Instance.ShadowFont;
                    button.SelectedTextRenderer.HAlignment = Halfling.Graphics.Text.HAlignment.Right;
                    button.SelectedTextRenderer.VAlignment = Halfling.Graphics.Text.VAlignment.Bottom;

                    button.Size = new Vector2(50, 50);

                    // Items without an IconNameKey show no label, and selecting one leaves
                    // _brushBtn's previous label in place.
                    if (brush.IconNameKey != null)
                        button.TextProvider = brush.IconNameKey;
                    button.ToolTips.TextProvider = brush.GetTooltipText();

                    button.SelectionController.SelectionManager = selectionManager;

                    buildButtonsLayout.AddChild(button);

                    // Runs when this item becomes selected, whether by click, hotkey or the
                    // initial selection below.
                    button.Selected += delegate
                    {
                        Brush = brush.Brush;
                        if (brush.IconNameKey != null)
                            _brushBtn.TextProvider = brush.IconNameKey;
                        _brushBtn.ImageSprite.CopySpriteFrom(brush.Icon);
                        // Re-applies the shader that matches the button's current input state, so
                        // a brush picked while the button is input-inactive still shows the
                        // disabled icon.
                        _brushBtn.ImageSprite.Shader = _brushBtn.IsInputActive ? null : Garvetix.Gui.WidgetRules.Instance.DisabledIconShader;
                        // Closes the popout once a choice is made.
                        brushBoxFocusController.RelinquishFocus();
                    };

                    // Clicking the item that is already selected still closes the popout, which
                    // the Selected handler alone would not do.
                    button.Clicked += delegate
                    {
                        if (button.IsSelected)
                            brushBoxFocusController.RelinquishFocus();
                    };

                    // Each brush's hotkey is polled before input while _brushBtn is input-active.
                    // Pressing it selects the item, and through the Selected handler switches
                    // Brush, even when the popout is closed.
                    _brushBtn.BeforeInputWhileActive(delegate
                    {
                        if (Inputs.GetBrushHotkey(brush).WasPressed)
                        {
                            button.IsSelected = true;
                        }
                    });

                    // Only the first item of the first group starts selected. Children.Count is
                    // read just after this button was added, so it is 1 only for a row's first
                    // button. Example: group 0, second item gives brushI 0 but count 2, so false.
                    button.IsSelected = brushI == 0 && buildButtonsLayout.Children.Count == 1;
                }
            }
            #endregion
        }

        /// <summary>
        /// Creates the repair tool button and links it to a RepairPartState through the shared
        /// state selection manager.
        /// </summary>
        [MemberNotNull(nameof(_repairToolBtn))]
        private void AddRepairToolButton(LayoutBox box, GameGui gameGui)
        {
            _repairToolBtn = new ImageListItem(Rules.RepairToolSprite, Garvetix.Gui.WidgetRules.Instance.ToolButton);
            _repairToolBtn.ImageSprite.ScaleMode = Halfling.Gui.SpriteScaleMode.Fit;
            _repairToolBtn.Size = new Vector2(50, 50);

            _repairToolBtn.ToolTips.TextProvider = Strings.KeyString("BuildBox/RepairTip");
            _repairToolBtn.Hotkey = (IInputButton)Garvetix.Input.Inputs.Design.RepairTool;

            // The tool joins the shared state manager, drops its selection when it becomes
            // input-inactive, and can be deselected by the user.
            _repairToolBtn.SelectionController.SelectionManager = gameGui.StateSelectionManager;
            _repairToolBtn.SelectionController.DeselectWhenDeactivated = true;
            _repairToolBtn.SelectionController.EnableDeselect = true;

            box.AddChild(_repairToolBtn);

            // Registering the button as a key in SelectionStates links it to its RepairPartState.
            gameGui.SelectionStates.Add(_repairToolBtn, new RepairPartState(Game, this));

            // Make sure the repair tool and the blueprints toggle are not selected at the same time
            _repairToolBtn.Selected += (_, _) => _blueprintsToggle.IsSelected = false;

            // Same disabled-icon shader handling as the brush button.
            _repairToolBtn.SelfInputActivated += delegate { _repairToolBtn.ImageSprite.Shader = null; };
            _repairToolBtn.SelfInputDeactivated += delegate
            {
                _repairToolBtn.ImageSprite.Shader = Garvetix.Gui.WidgetRules.Instance.DisabledIconShader;
            };
        }

        /// <summary>
        /// Creates the grab tool button and registers its GrabPartState. The state's flag is true
        /// whenever grab is not the configured default tool.
        /// </summary>
        private void AddGrabPartButton(LayoutBox box, GameGui gameGui)
        {
            ImageListItem grabBtn = new ImageListItem(Rules.GrabPartSprite, Garvetix.Gui.WidgetRules.Instance.ToolButton);
            grabBtn.ImageSprite.ScaleMode = Halfling.Gui.SpriteScaleMode.Fit;
            grabBtn.Size = new Vector2(50, 50);

            grabBtn.ToolTips.TextProvider = Strings.KeyString("BuildBox/GrabTip");
            grabBtn.Hotkey = (IInputButton)Garvetix.Input.Inputs.Design.GrabTool;

            grabBtn.SelectionController.SelectionManager = gameGui.StateSelectionManager;
            grabBtn.SelectionController.DeselectWhenDeactivated = true;
            grabBtn.SelectionController.EnableDeselect = true;

            box.AddChild(grabBtn);

            gameGui.SelectionStates.Add(grabBtn, new GrabPartState(Game, this, () => Settings.DefaultBuildTool != DefaultBuildTool.Grab));

            // On each UI state update, if grab is the default tool and nothing in the state
            // manager is selected, the grab button is selected again, so the default tool takes
            // over after any tool is deselected.
            _updatingUIState += () =>
            {
                if (Settings.DefaultBuildTool == DefaultBuildTool.Grab && Game.Gui.StateSelectionManager.SelectedCount == 0)
                    grabBtn.IsSelected = true;
            };
        }

        /// <summary>
        /// Creates the remove (erase) tool button and registers its RemovePartState. Unlike grab
        /// and select, it adds no default-tool fallback.
        /// </summary>
        private void AddRemovePartButton(LayoutBox box, GameGui gameGui)
        {
            ImageListItem removeBtn = new ImageListItem(Rules.RemovePartSprite, Garvetix.Gui.WidgetRules.Instance.ToolButton)
            { Size = new Vector2(50, 50) };
            removeBtn.ImageSprite.ScaleMode = Halfling.Gui.SpriteScaleMode.Fit;

            removeBtn.ToolTips.TextProvider = Strings.KeyString("BuildBox/RemoveTip");
            removeBtn.Hotkey = (IInputButton)Garvetix.Input.Inputs.Design.EraseTool;

            removeBtn.SelectionController.SelectionManager = gameGui.StateSelectionManager;
            removeBtn.SelectionController.DeselectWhenDeactivated = true;
            removeBtn.SelectionController.EnableDeselect = true;

            box.AddChild(removeBtn);

            gameGui.SelectionStates.Add(removeBtn, new RemovePartState(Game, this));
        }

        /// <summary>
        /// Creates the select-parts button and keeps its state in _selectPartsState, because the
        /// update handler below calls that state directly for select-all and paste.
        /// </summary>
        [MemberNotNull(nameof(_selectPartsBtn))]
        [MemberNotNull(nameof(_selectPartsState))]
        private void AddSelectPartsButton(LayoutBox box, GameGui gameGui)
        {
            _selectPartsBtn = new ImageListItem(Rules.SelectPartsSprite, Garvetix.Gui.WidgetRules.Instance.ToolButton);
            _selectPartsBtn.ImageSprite.ScaleMode = Halfling.Gui.SpriteScaleMode.Fit;
            _selectPartsBtn.Size = new Vector2(50, 50);

            _selectPartsBtn.ToolTips.TextProvider = Strings.KeyString("BuildBox/SelectTip");
            _selectPartsBtn.Hotkey = (IInputButton)Garvetix.Input.Inputs.Design.SelectionTool;

            _selectPartsBtn.SelectionController.SelectionManager = gameGui.StateSelectionManager;
            _selectPartsBtn.SelectionController.DeselectWhenDeactivated = true;
            _selectPartsBtn.SelectionController.EnableDeselect = true;

            box.AddChild(_selectPartsBtn);

            // The flag passed in is true whenever select is not the configured default tool, the
            // same pattern as the grab state.
            _selectPartsState = new SelectPartsState(Game, gameGui, this, () => Settings.DefaultBuildTool != DefaultBuildTool.Select);
            gameGui.SelectionStates.Add(_selectPartsBtn, _selectPartsState);
            // The update handler runs in order: default-tool fallback, then select-all, then
            // paste. A paste in the same update therefore comes after any select-all.
            _updatingUIState += () =>
            {
                if (Settings.DefaultBuildTool == DefaultBuildTool.Select && Game.Gui.StateSelectionManager.SelectedCount == 0)
                    _selectPartsBtn.IsSelected = true;

                // Selecting the button first makes select-parts the active tool before SelectAll
                // runs on its state.
                if (Inputs.Design.SelectAll)
                {
                    _selectPartsBtn.IsSelected = true;
                    _selectPartsState.SelectAll();
                }

                // Paste is handled only on the press itself. The tool button is selected only if
                // SwitchToPasteMode reports success with the zero offset, so a failed paste leaves
                // the current tool active.
                if (Inputs.Design.Paste.WasPressed)
                {
                    if (_selectPartsState.SwitchToPasteMode(Vector2.Zero))
                    {
                        _selectPartsBtn.IsSelected = true;
                    }
                }
            };
        }
    }
}
