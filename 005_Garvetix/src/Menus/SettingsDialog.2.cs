/*
 * Builds the settings pages for repairs, saves and ship colors, and commits pending control
 * bindings. Each settings group copies the current Settings values into private fields when it is
 * constructed. CreateSettingsGui builds the widgets from those fields, and the widget event
 * handlers write user edits back into the same fields only. Settings itself changes only when
 * ApplySettings copies the fields back, so edits stay local to the group until then. Text fields
 * are parsed and clamped on every keystroke and redrawn from the clamped value when they lose
 * focus.
 */
using Garvetix.Game.Gui;
using Garvetix.Input;
using Garvetix.Localization;
using Halfling;
using Halfling.Events;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.Gui.Components.Graphics;
using Halfling.Gui.Components.Rects;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Components.Toggles;
using Halfling.Gui.Dialogs;
using Halfling.Input;
using Halfling.Timing;
using System;
using System.Collections.Generic;
using GameColors = GameApp.Rules.Game.GameGui.Colors;
using MenusIcons = GameApp.Rules.Menus;

namespace Garvetix.Menus
{
    internal partial class SettingsDialog : DialogBase
    {
        private partial class RepairSettings : SettingsGroup
        {
            /// <summary>
            /// Snapshots of the repair options taken when the group is created; the toggles below
            /// start from these values and update them.
            /// </summary>
            private bool _repairAutoFocus = Settings.RepairAutoFocus;
            private bool _repairAutoRotate = Settings.RepairAutoRotate;
            private bool _repairAutoDoors = Settings.RepairAutoDoors;

            /// <summary>
            /// Adds three toggle rows, each starting from its snapshot field and writing its new
            /// selection back into that field.
            /// </summary>
            public override void CreateSettingsGui(ScrollBox page)
            {
                var repairAutoFocus = new ToggleButton
                {
                    TextProvider = Strings.KeyString("Settings/Repairs/RepairAutoFocus"),
                    ToolTips =
                    {
                        TextProvider = Strings.KeyString("Settings/Repairs/RepairAutoFocusTip"),
                    },
                    Height = 32,
                    IsSelected = this._repairAutoFocus,
                };
                page.AddChild(repairAutoFocus);
                repairAutoFocus.SelectionChanged += delegate { this._repairAutoFocus = repairAutoFocus.IsSelected; };

                var repairAutoRotate = new ToggleButton
                {
                    TextProvider = Strings.KeyString("Settings/Repairs/RepairAutoRotate"),
                    ToolTips =
                    {
                        TextProvider = Strings.KeyString("Settings/Repairs/RepairAutoRotateTip"),
                    },
                    Height = 32,
                    IsSelected = this._repairAutoRotate,
                };
                // Registers a SelectionStateToggle in the rotate button's own ComponentToggles,
                // keyed on the rotate button itself. It follows the focus button's
                // SelectionController with true, so auto-rotate tracks the auto-focus selection.
                repairAutoRotate.ComponentToggles[repairAutoRotate] = new SelectionStateToggle(repairAutoFocus.SelectionController, true);
                page.AddChild(repairAutoRotate);
                repairAutoRotate.SelectionChanged += delegate { this._repairAutoRotate = repairAutoRotate.IsSelected; };

                var repairAutoDoors = new ToggleButton
                {
                    TextProvider = Strings.KeyString("Settings/Repairs/RepairAutoDoors"),
                    ToolTips =
                    {
                        TextProvider = Strings.KeyString("Settings/Repairs/RepairAutoDoorsTip"),
                    },
                    Height = 32,
                    IsSelected = this._repairAutoDoors,
                };
                page.AddChild(repairAutoDoors);
                repairAutoDoors.SelectionChanged += delegate { this._repairAutoDoors = repairAutoDoors.IsSelected; };

                // Runs only after every row has been added to the page.
                page.Children.AddChildrenLocationTweens();
            }
        }

        private class SaveSettings : SettingsGroup
        {
            /// <summary>
            /// Pending save options, copied from Settings at construction; the fields below edit
            /// these, and ApplySettings writes them back.
            /// </summary>
            private bool _autoSave = Settings.AutoSave;
            private Time _autoSaveInterval = Settings.AutoSaveInterval;
            private bool _ftlAutoSave = Settings.FtlAutoSave;
            private int _autoSavesToKeep = Settings.AutoSavesToKeep;
            private int _quickSavesToKeep = Settings.QuickSavesToKeep;

            /// <summary>
            /// Copies all five pending save values into Settings. The values were already clamped
            /// by the text handlers: interval at least MIN_AUTO_SAVE_INTERVAL, and both counts at
            /// least 1.
            /// </summary>
            public override void ApplySettings()
            {
                Settings.AutoSave = this._autoSave;
                Settings.AutoSaveInterval = this._autoSaveInterval;
                Settings.FtlAutoSave = this._ftlAutoSave;
                Settings.AutoSavesToKeep = this._autoSavesToKeep;
                Settings.QuickSavesToKeep = this._quickSavesToKeep;
            }

            public override void CreateSettingsGui(ScrollBox page)
            {
                var autoSave = new ToggleButton
                {
                    TextProvider = Strings.KeyString("Settings/Saves/AutoSave"),
                    ToolTips =
                    {
                        TextProvider = Strings.KeyString("Settings/Saves/AutoSaveTip"),
                    },
                    Height = 32,
                    IsSelected = this._autoSave,
                };
                page.AddChild(autoSave);
                autoSave.SelectionChanged += delegate { this._autoSave = autoSave.IsSelected; };

                // Horizontal row holding the "auto save every [n] minutes" label, field and label.
                // Its 32-pixel left padding indents it under the auto-save toggle.
                var autoSaveEvery = new LayoutBox
                {
                    Height = 28,
                    NineSlice =
                    {
                        Flags = NineSliceFlags.None,
                    },
                    Children =
                    {
                        LayoutAlgorithm = LayoutAlgorithms.StretchLeftToRight,
                    },
                };
                autoSaveEvery.Children.BorderPadding = new Borders(32, 0, 0, 0);
                page.AddChild(autoSaveEvery);

                // Links this row to the auto-save toggle's selection state, so the interval row
                // follows whether auto-save is on.
                autoSave.ComponentToggles[autoSaveEvery] = new SelectionStateToggle(autoSave.SelectionController, true);

                var autoSaveEveryLabel = new Label
                {
                    TextProvider = Strings.KeyString("Settings/Saves/AutoSaveEvery"),
                    AutoSize =
                    {
                        AutoWidthMode = AutoSizeMode.Grow,
                    },
                };
                autoSaveEvery.AddChild(autoSaveEveryLabel);

                // Shows the interval in minutes. The filter allows only unsigned decimal
                // characters, so the text cannot be negative.
                var autoSaveInterval = new TextEditField
                {
                    Width = 50,
                    Text = this._autoSaveInterval.Minutes.ToString(),
                    ToolTips =
                    {
                        TextProvider = Strings.KeyString("Settings/Saves/AutoSaveEveryMinutesTip"),
                    },
                    TextEditController =
                    {
                        CharFilter = CharFilters.UnsignedDecimal,
                    },
                };
                autoSaveEvery.AddChild(autoSaveInterval);
                // Re-parses on every text change. A failed parse, such as empty text, leaves n at
                // 0, which the clamp raises to the minimum. "7.5" gives 7.5 minutes, unless that
                // is below the minimum. The field's text is not rewritten here.
                autoSaveInterval.TextChanged += delegate(object sender, ValueChangedEventArgs<string> changedArgs)
                {
                    float n;
                    float.TryParse(autoSaveInterval.Text, out n);
                    Time t = Time.FromMinutes(n);
                    // Both sides pass through the same float conversion of Time. The larger of the
                    // typed interval and MIN_AUTO_SAVE_INTERVAL is kept.
                    this._autoSaveInterval = (Time)Mathx.Max((float)t, (float)Settings.MIN_AUTO_SAVE_INTERVAL);
                };
                // On losing focus, the text is replaced with the clamped value, so "0" or an empty
                // field shows the minimum afterwards.
                autoSaveInterval.FocusController.Defocused += delegate { autoSaveInterval.Text = this._autoSaveInterval.Minutes.ToString(); };

                var autoSaveEveryMinutesLabel = new Label
                {
                    TextProvider = Strings.KeyString("Settings/Saves/AutoSaveEveryMinutes"),
                    AutoSize =
                    {
                        AutoWidthMode = AutoSizeMode.Grow,
                    },
                };
                autoSaveEvery.AddChild(autoSaveEveryMinutesLabel);

                var ftlAutoSave = new ToggleButton
                {
                    TextProvider = Strings.KeyString("Settings/Saves/FtlAutoSave"),
                    ToolTips =
                    {
                        TextProvider = Strings.KeyString("Settings/Saves/FtlAutoSaveTip"),
                    },
                    Height = 32,
                    IsSelected = this._ftlAutoSave,
                };
                page.AddChild(ftlAutoSave);
                ftlAutoSave.SelectionChanged += delegate { this._ftlAutoSave = ftlAutoSave.IsSelected; };

                // Row for "keep [n] auto saves". It has no indent and, unlike the interval row, is
                // not linked to the auto-save toggle.
                var autoSavesToKeepBox = new LayoutBox
                {
                    Height = 28,
                    NineSlice =
                    {
                        Flags = NineSliceFlags.None,
                    },
                    Children =
                    {
                        LayoutAlgorithm = LayoutAlgorithms.StretchLeftToRight,
                    },
                };
                page.AddChild(autoSavesToKeepBox);

                var autoSavesToKeepLabel1 = new Label
                {
                    TextProvider = Strings.KeyString("Settings/Saves/AutoSavesToKeep1"),
                    AutoSize =
                    {
                        AutoWidthMode = AutoSizeMode.Grow,
                    },
                };
                autoSavesToKeepBox.AddChild(autoSavesToKeepLabel1);

                // Only unsigned integer characters can be typed, so the parse below never sees a
                // sign or a decimal point.
                var autoSavesToKeep = new TextEditField
                {
                    Width = 50,
                    Text = this._autoSavesToKeep.ToString(),
                    ToolTips =
                    {
                        TextProvider = Strings.KeyString("Settings/Saves/AutoSavesToKeepTip"),
                    },
                    TextEditController =
                    {
                        CharFilter = CharFilters.UnsignedInteger,
                    },
                };
                autoSavesToKeepBox.AddChild(autoSavesToKeep);
                // A failed parse leaves n at 0, and the result is clamped to at least 1. Empty
                // text gives 1. Text too large for an int, such as "99999999999", also fails to
                // parse and gives 1.
                autoSavesToKeep.TextChanged += delegate(object sender, ValueChangedEventArgs<string> changedArgs)
                {
                    int n;
                    int.TryParse(autoSavesToKeep.Text, out n);
                    this._autoSavesToKeep = Mathx.Max(n, 1);
                };
                // Redraws the field from the clamped count when focus leaves, so an empty or zero
                // entry shows 1.
                autoSavesToKeep.FocusController.Defocused += delegate { autoSavesToKeep.Text = this._autoSavesToKeep.ToString(); };

                var autoSavesToKeepLabel2 = new Label
                {
                    TextProvider = Strings.KeyString("Settings/Saves/AutoSavesToKeep2"),
                    AutoSize =
                    {
                        AutoWidthMode = AutoSizeMode.Grow,
                    },
                };
                autoSavesToKeepBox.AddChild(autoSavesToKeepLabel2);

                var quickSavesToKeepBox = new LayoutBox
                {
                    Height = 28,
                    NineSlice =
                    {
                        Flags = NineSliceFlags.None,
                    },
                    Children =
                    {
                        LayoutAlgorithm = LayoutAlgorithms.StretchLeftToRight,
                    },
                };
                page.AddChild(quickSavesToKeepBox);

                var quickSavesToKeepLabel = new Label
                {
                    TextProvider = Strings.KeyString("Settings/Saves/QuickSavesToKeep1"),
                    AutoSize =
                    {
                        AutoWidthMode = AutoSizeMode.Grow,
                    },
                };
                quickSavesToKeepBox.AddChild(quickSavesToKeepLabel);

                // Same layout and rules as the auto-save count: integer-only input, parsed on
                // change, minimum 1.
                var quickSavesToKeep = new TextEditField
                {
                    Width = 50,
                    Text = this._quickSavesToKeep.ToString(),
                    ToolTips =
                    {
                        TextProvider = Strings.KeyString("Settings/Saves/QuickSavesToKeepTip"),
                    },
                    TextEditController =
                    {
                        CharFilter = CharFilters.UnsignedInteger,
                    },
                };
                quickSavesToKeepBox.AddChild(quickSavesToKeep);
                // Empty, zero or overflowing text all become 1 through the failed parse and the
                // Max clamp.
                quickSavesToKeep.TextChanged += delegate(object sender, ValueChangedEventArgs<string> changedArgs)
                {
                    int n;
                    int.TryParse(quickSavesToKeep.Text, out n);
                    this._quickSavesToKeep = Mathx.Max(n, 1);
                };
                // Normalises the shown text to the stored, clamped count when the field loses
                // focus.
                quickSavesToKeep.FocusController.Defocused += delegate { quickSavesToKeep.Text = this._quickSavesToKeep.ToString(); };

                var quickSavesToKeepLabel2 = new Label
                {
                    TextProvider = Strings.KeyString("Settings/Saves/QuickSavesToKeep2"),
                    AutoSize =
                    {
                        AutoWidthMode = AutoSizeMode.Grow,
                    },
                };
                quickSavesToKeepBox.AddChild(quickSavesToKeepLabel2);

                page.Children.AddChildrenLocationTweens();
            }
        }

        private class ColorSettings : SettingsGroup
        {
            /// <summary>
            /// Pending team colors. Null means no custom color; the getters in GetColorTypes then
            /// return the matching default.
            /// </summary>
            private Color? _playerColor = Settings.PlayerColor;
            private Color? _enemyColor = Settings.EnemyColor;
            private Color? _neutralColor = Settings.NeutralColor;

            /// <summary>
            /// Writes the three nullable colors back to Settings, including null for any color
            /// never edited.
            /// </summary>
            public override void ApplySettings()
            {
                Settings.PlayerColor = this._playerColor;
                Settings.EnemyColor = this._enemyColor;
                Settings.NeutralColor = this._neutralColor;
            }

            public override void CreateSettingsGui(ScrollBox page)
            {
                // Description text above the color editor. Its height grows with the text, and its
                // renderer gets 10 pixels of top padding.
                var desc = new Label
                {
                    AutoSize =
                    {
                        AutoHeightMode = AutoSizeMode.Grow,
                    },
                    TextProvider = Strings.KeyString("Settings/Colors/Description"),
                };
                desc.TextRenderer.Padding = new Borders(0, 10, 0, 0);
                page.AddChild(desc);

                // Container for the color list and the picker side by side. Its height grows with
                // its content.
                var rightBox = new LayoutBox
                {
                    AutoSize =
                    {
                        AutoHeightMode = AutoSizeMode.Grow,
                    },
                    NineSlice =
                    {
                        Flags = NineSliceFlags.None,
                    },
                };
                rightBox.DockedChildren.BorderPadding = new Borders(10, 20, 10, 0);
                page.AddChild(rightBox);

                // Radio list of color types, 200 pixels wide. Scroll bars are never shown, and the
                // list grows in height to fit its entries.
                var colorsBox = new ListBox<ColorTypeWidget>
                {
                    Width = 200,
                    AutoSize =
                    {
                        AutoHeightMode = AutoSizeMode.Grow,
                    },
                    NineSlice =
                    {
                        Flags = NineSliceFlags.None,
                    },
                    Children =
                    {
                        LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom,
                        WidgetPadding = new Vector2D(10, 10),
                    },
                    ScrollBarController =
                    {
                        ShowHorizontal = ScrollBarShowMode.Never,
                        ShowVertical = ScrollBarShowMode.Never,
                    },
                };
                rightBox.AddChild(colorsBox);

                // The picker sits at Left 210, leaving a 10-pixel gap after the 200-wide list, and
                // is 200 pixels high.
                var colorPicker = new ColorPicker(null, Color.White)
                {
                    NineSlice =
                    {
                        Flags = NineSliceFlags.None,
                    },
                    PercentileRect = new Rect(0.0f, 0.0f, 100.0f, 0.0f),
                    Left = 210,
                    Height = 200,
                };
                rightBox.AddChild(colorPicker);

                // Pushes each picker change to the selected entry's swatch and to its pending
                // field through SetColor. This needs a selected widget, which CreateSettingsGui
                // ensures by selecting the first entry at its end.
                colorPicker.ColorChanged += delegate
                {
                    var selectedCt = colorsBox.SelectedWidget;
                    selectedCt.Sprite.VertexColor = colorPicker.Color;
                    selectedCt.ColorType.SetColor(colorPicker.Color);
                };

                // Adds a reset entry to the picker's options menu.
                var resetButton = colorPicker.OptionsMenu.AddItem(Strings.KeyString("Settings/Colors/Reset"), null, null);
                // Restores the selected type's default color in the picker, the swatch and the
                // pending field. The field then holds the default color itself, not null.
                resetButton.Clicked += delegate
                {
                    var selectedCt = colorsBox.SelectedWidget;
                    colorPicker.Color = selectedCt.ColorType.DefaultColor;
                    selectedCt.Sprite.VertexColor = selectedCt.ColorType.DefaultColor;
                    selectedCt.ColorType.SetColor(selectedCt.ColorType.DefaultColor);
                };

                // One radio entry per color type. Its swatch is tinted with the type's current
                // color. Selecting the entry loads that color into the picker. Each iteration's
                // closure captures its own ct.
                foreach (ColorType ct in this.GetColorTypes())
                {
                    var ctw = new ColorTypeWidget(ct)
                    {
                        TextProvider = ct.Name,
                    };
                    ctw.Sprite.VertexColor = ct.GetColor();
                    colorsBox.AddChild(ctw);
                    ctw.Selected += delegate { colorPicker.Color = ct.GetColor(); };
                }

                // Selects the first entry so the picker starts on a type. Index 0 exists because
                // GetColorTypes returns three entries.
                colorsBox.Children[0].IsSelected = true;
            }

            /// <summary>
            /// Returns the friendly, enemy and neutral types. The delegates close over this group,
            /// so reads and writes go to its pending fields. Each getter returns the default when
            /// its field is null.
            /// </summary>
            private IEnumerable<ColorType> GetColorTypes()
            {
                return new[]
                {
                    new ColorType(
                        Strings.KeyString("Settings/Colors/Friendly"),
                        GameColors.DefaultPlayerColor,
                        delegate { return this._playerColor ?? GameColors.DefaultPlayerColor; },
                        delegate(Color? c) { this._playerColor = c; }),
                    new ColorType(
                        Strings.KeyString("Settings/Colors/Enemy"),
                        GameColors.DefaultEnemyColor,
                        delegate { return this._enemyColor ?? GameColors.DefaultEnemyColor; },
                        delegate(Color? c) { this._enemyColor = c; }),
                    new ColorType(
                        Strings.KeyString("Settings/Colors/Neutral"),
                        GameColors.DefaultNeutralColor,
                        delegate { return this._neutralColor ?? GameColors.DefaultNeutralColor; },
                        delegate(Color? c) { this._neutralColor = c; }),
                };
            }

            /// <summary>
            /// Bundles a color type's display name and default color with delegates that read and
            /// write its pending value.
            /// </summary>
            private class ColorType
            {
                public readonly ITextProvider Name;
                public readonly Color DefaultColor;
                public readonly Func<Color> GetColor;
                public readonly Action<Color?> SetColor;

                public ColorType(ITextProvider name, Color defaultColor, Func<Color> getColor, Action<Color?> setColor)
                {
                    this.Name = name;
                    this.DefaultColor = defaultColor;
                    this.GetColor = getColor;
                    this.SetColor = setColor;
                }
            }

            /// <summary>
            /// Radio-style toggle that shows a color swatch sprite beside its text.
            /// </summary>
            private class ColorTypeWidget : ToggleButton
            {
                public ColorType ColorType { get; }
                public WidgetSingleSprite Sprite { get; }

                /// <summary>
                /// Throws ArgumentNullException on a null colorType. Builds a 64-pixel-high row
                /// whose swatch is carved from the toggle's remainder rect.
                /// </summary>
                public ColorTypeWidget(ColorType colorType)
                    : base(Style.RadioButton)
                {
                    if (colorType == null)
                    {
                        throw new ArgumentNullException("colorType");
                    }
                    this.ColorType = colorType;

                    this.Height = 64;

                    // Takes a 64 by 64 inner rect, scaled to ratio by ResizeWholeToRatio, from the
                    // area left after the toggle mark. The swatch sprite is drawn in it with
                    // proportional scaling.
                    var colorRectProvider = new InnerRectProvider(this.ToggleRectController.RemainderRectProvider);
                    colorRectProvider.InnerRectSize = new Vector2D(64, 64);
                    colorRectProvider.InnerRectMode = InnerRectMode.ResizeWholeToRatio;
                    this.Sprite = new WidgetSingleSprite(colorRectProvider, MenusIcons.ShipColorSprite);
                    this.Sprite.ScaleMode = SpriteScaleMode.ScaleProportional;
                    this.Components.Add(this.Sprite);

                    // All four state text renderers use the space left after the swatch, so the
                    // label does not overlap it in any button state.
                    this.StateNormalTextRenderer.RectProvider = colorRectProvider.RemainderRectProvider;
                    this.StateHighlightedTextRenderer.RectProvider = colorRectProvider.RemainderRectProvider;
                    this.StatePressedTextRenderer.RectProvider = colorRectProvider.RemainderRectProvider;
                    this.StateDisabledTextRenderer.RectProvider = colorRectProvider.RemainderRectProvider;
                }
            }
        }

        private partial class ControlBindings : SettingsGroup
        {
            /// <summary>
            /// Pending binding state per custom input; ApplySettings commits each entry.
            /// </summary>
            private readonly Dictionary<CustomInput, CustomInputState> _inputStates;

            /// <summary>
            /// Calls Apply on every pending input state. The order follows the dictionary's value
            /// enumeration.
            /// </summary>
            public override void ApplySettings()
            {
                foreach (CustomInputState state in this._inputStates.Values)
                {
                    state.Apply();
                }
            }
        }
    }
}
