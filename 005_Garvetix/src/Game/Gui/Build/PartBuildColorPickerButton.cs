/*
 * Provides an image button that opens a popout containing a color picker and, when the rules allow
 * alpha, an alpha picker. The chosen value lives in the Color property. Picker change and commit
 * events rebuild a color from the picker's color plus the alpha picker's alpha, or the current
 * alpha, and assign it to Color. The setter pushes the value back into the pickers, tints the
 * button sprite, and raises ColorChanged only when the value really differs. A commit also raises
 * ColorChangeCommitted and plays the rules' sound when one is set.
 */
namespace Garvetix.Game.Gui.Build
{
    #region Using Directives

    using System;
    using Garvetix.Gui;
    using Halfling;
    using Halfling.Geometry;
    using Halfling.Graphics;
    using Halfling.Gui;
    using Halfling.Gui.Animation;
    using Halfling.Gui.Components.Audio;
    using Halfling.Gui.Components.Children;
    using Halfling.Gui.Components.Droppers;
    using Halfling.Gui.Components.Focus;
    using Halfling.Gui.Components.Menus;
    using Halfling.Gui.Triggers.TweenTriggers;

    #endregion

    // Popout button with a ColorPicker (and an optional AlphaPicker) for choosing a part's color
    internal class PartBuildColorPickerButton : ImageButton
    {
        #region Fields

        private readonly ColorPicker _colorPicker;
        /// <summary>
        /// Null when rules.AllowAlpha is false; every use checks for that.
        /// </summary>
        private readonly AlphaPicker _alphaPicker;

        #endregion

        #region Constructors and Destructors
        public PartBuildColorPickerButton(GameGui gameGui, PartColorGuiRules rules) :
            base(rules.ColoredSprite, WidgetRules.Instance.PopoutButton)
        {
            if (rules == null)
            {
                throw new ArgumentNullException("rules");
            }

            Size = new Vector2(50, 50);
            TextProvider = rules.ButtonTextKey;
            ToolTips.TextProvider = rules.ButtonToolTipKey;

            Rules = rules;
            UserData = rules.SortOrder;

            StateNormalTextRenderer.XmlFormatting = true;
            StateHighlightedTextRenderer.XmlFormatting = true;
            StatePressedTextRenderer.XmlFormatting = true;
            StateDisabledTextRenderer.XmlFormatting = true;

            // Color is still its initializer value White here, so the button starts with a white
            // tint.
            ImageSprite.VertexColor = Color;

            // The popup sizes to its content within the app window and lays children out in a row
            // from the bottom-left, with 10-pixel padding.
            LayoutBox popup = new LayoutBox
            {
                AutoSize =
                {
                    AutoWidthMode   = AutoSizeMode.MinAndPreferred,
                    AutoHeightMode  = AutoSizeMode.MinAndPreferred,
                    Bounds          = App.Window
                },
                Children =
                {
                    LayoutAlgorithm = LayoutAlgorithms.TileBottomLeftHorizontal,
                    BorderPadding   = new Borders(10),
                    WidgetPadding   = new Vector2(10, 10)
                },
                ToolTipDisplay = gameGui.ToolTipLabelAbove,
                RenderSettings =
                {
                    TransformAnchor = new Vector2(0, 1),
                }
            };

            WidgetRules.AddBlur(popup);

            // As the active weight goes from 0 to 1 over 0.1 s, the popup fades in from
            // transparent and scales up from zero; closing reverses this. DontAnimateAtFull skips
            // the influencers once fully shown.
            popup.Triggers.Add(new WidgetSelfActiveTweenTrigger((widget, weightFunc) =>
            {
                widget.Animator.AddActiveInfluencer(
                    new ColorInfluencer(
                        Color.TransparentWhite,
                        () => 1 - weightFunc(),
                        true));

                widget.Animator.AddActiveInfluencer(
                    new ScaleInfluencer(new Vector2(0, 0), () => 1 - weightFunc(), true));
            })
            {
                InTime              = 0.1f,
                OutTime             = 0.1f,
                DontAnimateAtFull   = true
            });

            Image connector = new Image(WidgetRules.Instance.PopoutConnector);
            popup.Components.Add(new WidgetSingleChild<Image>(popup, connector));
            // Keeps the popup attached to this button, pairing the button's bottom-left with the
            // popup's top-left and shifting 10 pixels on y.
            popup.Components.Add(new WidgetRelativeRectController(this)
            {
                RestrictAutoSizeBounds  = true,

                SourceCorner            = Corner.BottomLeft,
                TargetCorner            = Corner.TopLeft,

                PositionOffset          = new Vector2(0, -10)
            });

            WidgetMenuFocusController popupFocusController
                = new WidgetMenuFocusController(new FocusedWidgetManager(), popup.Children)
                {
                    EnableClickInsideToFocus        = false,
                    EnableClickOutsideToDefocus     = true,
                    EnableClickInsideToDefocus      = false,
                    EnableChainedWidgetChecking     = true
                };
            popupFocusController.ToggleTrigger = this;
            Components.Add(popupFocusController);

            Components.Add(new WidgetDropTargetController(popupFocusController) { DropTarget = popup });
            Components.Add(new WidgetFocusStateAudio(popupFocusController).CopySettingsFrom(WidgetRules.Instance.MenuCategory.FocusStateAudio));

            // Starts from the current Color and limits hue, saturation and value to the ranges in
            // the rules.
            _colorPicker = new ColorPicker(gameGui.Game, Color)
            {
                Size            = new Vector2(150, 150),
                NineSlice       = { Flags = NineSliceFlags.None },
                HueRange        = rules.HueRange,
                SaturationRange = rules.SaturationRange,
                ValueRange      = rules.ValueRange
            };

            _colorPicker.ColorChanged       += OnColorChanged;
            _colorPicker.ColorChangeCommitted += OnColorCommitted;

            popup.AddChild(_colorPicker);

            if (rules.AllowAlpha)
            {
                _alphaPicker = new AlphaPicker(gameGui.Game, Color.A)
                {
                    Size            = new Vector2(32, 150),
                    NineSlice       = { Flags = NineSliceFlags.None },
                    AlphaRange = rules.AlphaRange,
                };

                _alphaPicker.AlphaChanged += OnColorChanged;
                _alphaPicker.AlphaChangeCommitted += OnColorCommitted;

                popup.AddChild(_alphaPicker);
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Backing value for Color, starting at White.
        /// </summary>
        private Color p_color = Color.White;

        public Color Color
        {
            get => p_color;
            set
            {
                // The equality guard ends echo loops: if setting a picker makes it raise its
                // change event, OnColorChanged assigns the same value and nothing further happens.
                if (!value.Equals(p_color))
                {
                    p_color = value;
                    _colorPicker.Color = value;

                    if (_alphaPicker != null)
                    {
                        _alphaPicker.Alpha = value.A;
                    }
                    ImageSprite.VertexColor = value;

                    ColorChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        #region Events

        public event EventHandler<EventArgs> ColorChanged;

        public event EventHandler<EventArgs> ColorChangeCommitted;

        private void OnColorChanged(object sender, EventArgs e)
        {
            Color = GetNewColor();
        }

        /// <summary>
        /// Applies the final color first, then raises the commit event and plays the optional
        /// sound.
        /// </summary>
        private void OnColorCommitted(object sender, EventArgs e)
        {
            Color = GetNewColor();
            ColorChangeCommitted?.Invoke(this, EventArgs.Empty);

            if (Rules.ColorChangeSound != null)
            {
                App.Audio.Play(Rules.ColorChangeSound, AudioGroups.Interface, false);
            }
        }

        /// <summary>
        /// Combines the picker's color with the alpha picker's alpha, or the current alpha when
        /// there is no alpha picker. For example, picker red with current A 128 and no alpha picker
        /// gives red with A 128.
        /// </summary>
        private Color GetNewColor()
        {
            Color newColor = _colorPicker.Color;
            newColor.A = _alphaPicker?.Alpha ?? Color.A;
            return newColor;
        }

        #endregion

        #endregion

        #region Nested Types

        public PartColorGuiRules Rules { get; }

        #endregion
    }
}
