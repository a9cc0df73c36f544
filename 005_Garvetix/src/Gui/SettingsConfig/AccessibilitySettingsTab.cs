/*
 * Holds pending copies of the three team colors and the dialog-dimming flag, seeded from Settings
 * when the tab is built. HasChanges compares them with Settings, and only ApplySettings writes
 * them back. CreateSettingsGui wires a preset drop list, a list of color widgets and a color
 * picker to these fields. Editing the picker writes into the selected widget's color, and picking
 * a preset overwrites all three. After either, UpdatePresetToSelection brings the drop list,
 * swatches and picker back in line with the fields. A null color means the rules' default is used.
 */
using System;
using System.Collections.Generic;
using Garvetix.Game;
using Garvetix.Game.Gui;
using Garvetix.Localization;
using Halfling.Gui;
using Halfling.Gui.Components;
using Halfling.Gui.Components.DataBinding;
using Halfling.Gui.Components.Graphics;
using Halfling.Gui.Components.Rects;
using Halfling.Gui.Components.Text;
using Halfling.Graphics;
using Halfling.Geometry;

namespace Garvetix.Gui.SettingsConfig;

internal partial class AccessibilitySettingsTab : SettingsTab
{
	/// <summary>
	/// Pending value; null keeps the rules' default, and it reaches Settings only through
	/// ApplySettings.
	/// </summary>
	private Color? _playerColor = Settings.PlayerColor;

	private Color? _enemyColor = Settings.EnemyColor;

	private Color? _neutralColor = Settings.NeutralColor;

	private bool _dontDimBackgrounds = Settings.DontDimDialogBackgrounds;

	public override bool HasChanges()
	{
		// Lifted nullable comparison: two nulls count as equal, and null against any color counts
		// as a change.
		return _playerColor != Settings.PlayerColor
			|| _enemyColor != Settings.EnemyColor
			|| _neutralColor != Settings.NeutralColor
			|| _dontDimBackgrounds != Settings.DontDimDialogBackgrounds;
	}

	public override void ApplySettings()
	{
		Settings.PlayerColor = _playerColor;
		Settings.EnemyColor = _enemyColor;
		Settings.NeutralColor = _neutralColor;
		Settings.DontDimDialogBackgrounds = _dontDimBackgrounds;
	}

	public override void CreateSettingsGui(ScrollBox page)
	{
		Halfling.Gui.LayoutBox layoutBox = SettingsTab.CreateCategoryBox(page, Strings.KeyString("Settings/Accessibility/ColorBlindLbl"));
		layoutBox.AddChild(new Label
		{
			AutoSize = 
			{
				AutoHeightMode = AutoSizeMode.Always
			},
			TextProvider = Strings.KeyString("Settings/Accessibility/Description"),
			TextRenderer = 
			{
				FontSize = 14,
				HAlignment = Halfling.Graphics.Text.HAlignment.Left
			}
		});
		DropList presets = new DropList();
		presets.ToolTips.TextProvider = Strings.KeyString("Settings/Accessibility/PresetTip");
		// The binding is used later in both directions: widget to preset when one is picked,
		// preset to widget when the current colors match one.
		DataBinder<SelectableButton, ColorblindPreset> presetsBinding = presets.ListBox.Children.BindToData(GameApp.Rules.Game.GameGui.Colors.ColorblindPresets, (ColorblindPreset preset) => new ListItem
		{
			TextProvider = preset.NameKey
		});
		layoutBox.AddChild(presets.WrapInLabeledBox(Strings.KeyString("Settings/Accessibility/Preset"), 40f, 32f));
		Halfling.Gui.LayoutBox colorsEditBox = new Halfling.Gui.LayoutBox
		{
			NineSlice = 
			{
				Flags = NineSliceFlags.None
			},
			AutoSize = 
			{
				AutoHeightMode = AutoSizeMode.Always
			},
			DockedChildren = 
			{
				BorderPadding = new Borders(10f, 10f, 10f, 0f)
			}
		};
		layoutBox.AddChild(colorsEditBox);
		ListBox<ColorTypeWidget> colorsBox = new ListBox<ColorTypeWidget>
		{
			Width = 200f,
			AutoSize = 
			{
				AutoHeightMode = AutoSizeMode.Always
			},
			NineSlice = 
			{
				Flags = NineSliceFlags.None
			},
			Children = 
			{
				LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom,
				WidgetPadding = new Vector2(10f, 10f)
			},
			ScrollBarController = 
			{
				ShowHorizontal = ScrollBarShowMode.IfNeeded,
				ShowVertical = ScrollBarShowMode.IfNeeded
			}
		};
		colorsEditBox.AddChild(colorsBox);
		// The white starting color is replaced by the selected widget's color in the first
		// UpdatePresetToSelection call.
		ColorPicker colorPicker = new ColorPicker(null, Color.White)
		{
			NineSlice = 
			{
				Flags = NineSliceFlags.None
			},
			PercentileRect = new Halfling.Geometry.Rect(0f, 0f, 100f, 0f),
			Left = 210f,
			Height = 200f
		};
		colorsEditBox.AddChild(colorPicker);
		// Runs on every picker change. It updates the selected swatch and that team's pending
		// color, then lets UpdatePresetToSelection pick whichever preset, if any, now matches.
		void update()
		{
			// Relies on a color widget being selected; the first one is selected once the list is
			// filled.
			ColorTypeWidget colorTypeWidget = colorsBox.SelectedWidget;
			colorTypeWidget.Sprite.VertexColor = colorPicker.Color;
			colorTypeWidget.ColorType.SetColor(colorPicker.Color);
			UpdatePresetToSelection();
		}
		colorPicker.ColorChanged += delegate
		{
			update();
		};
		foreach (ColorType colorType in GetColorTypes())
		{
			ColorTypeWidget colorTypeWidget = new ColorTypeWidget(colorType)
			{
				TextProvider = colorType.Name
			};
			colorTypeWidget.Sprite.VertexColor = colorType.GetColor();
			colorsBox.AddChild(colorTypeWidget);
			colorTypeWidget.Selected += delegate
			{
				// Selecting a color widget loads its effective color, default included, into the
				// picker.
				colorPicker.Color = colorType.GetColor();
			};
		}
		// Index 0 exists because GetColorTypes always returns three entries.
		colorsBox.Children[0].IsSelected = true;
		presets.ListBox.SelectionManager.WidgetSelected += delegate
		{
			ColorblindPreset colorblindPreset = presetsBinding.GetDataForWidget(presets.SelectedWidget);
			_playerColor = colorblindPreset.PlayerColor;
			_enemyColor = colorblindPreset.EnemyColor;
			_neutralColor = colorblindPreset.NeutralColor;
			// The swatches and picker still show the old colors until this resync reads them back
			// through the getters.
			UpdatePresetToSelection();
		};
		// Called both after a manual edit and after a preset is picked. A hand-made mix that
		// equals a preset therefore shows that preset as selected.
		void UpdatePresetToSelection()
		{
			ColorblindPreset matchingColorblindPreset = GetMatchingColorblindPreset();
			// Only a preset with a drop-list widget can be shown as selected; otherwise the list
			// is cleared and labelled as a custom preset.
			if (presetsBinding.HasWidgetForData(matchingColorblindPreset))
			{
				presets.SelectedWidget = presetsBinding.GetWidgetForData(matchingColorblindPreset);
			}
			else
			{
				presets.SelectedWidget = null;
				presets.TextProvider = Strings.KeyString("Settings/Accessibility/CustomPreset");
			}
			// Every swatch is refreshed, not just the selected one, because a preset can change
			// all three colors at once.
			foreach (ColorTypeWidget child in colorsBox.Children)
			{
				child.Sprite.VertexColor = child.ColorType.GetColor();
			}
			colorPicker.Color = colorsBox.SelectedWidget.ColorType.GetColor();
		}
		// Initial sync, so the drop list, swatches and picker reflect the pending colors before
		// the user touches anything.
		UpdatePresetToSelection();
		Halfling.Gui.LayoutBox box = SettingsTab.CreateCategoryBox(page, Strings.KeyString("Settings/Accessibility/PhotosensitiveLbl"));
		ToggleButton dontDimBackgrounds = new ToggleButton(ToggleButton.Style.Checkbox)
		{
			TextProvider = Strings.KeyString("Settings/Accessibility/DontDimBackgrounds"),
			ToolTips = 
			{
				TextProvider = Strings.KeyString("Settings/Accessibility/DontDimBackgroundsTip")
			},
			Height = 32f,
			IsSelected = _dontDimBackgrounds
		};
		box.AddChild(dontDimBackgrounds);
		dontDimBackgrounds.SelectionChanged += delegate
		{
			_dontDimBackgrounds = dontDimBackgrounds.IsSelected;
		};
		page.Children.AddChildrenLocationTweens();
	}

	/// <summary>
	/// The first preset whose three colors equal the pending ones, or null when none does. A color
	/// left on the rules' default (null) matches no preset.
	/// </summary>
	private ColorblindPreset? GetMatchingColorblindPreset()
	{
		foreach (ColorblindPreset preset in GameApp.Rules.Game.GameGui.Colors.ColorblindPresets)
		{
			// Nullable equality per color, so a preset whose colors are null would match pending
			// colors left on the default.
			if (preset.PlayerColor == _playerColor && preset.EnemyColor == _enemyColor && preset.NeutralColor == _neutralColor)
				return preset;
		}
		return null;
	}

	private IEnumerable<ColorType> GetColorTypes()
	{
		// Getters resolve null to the rules' default each time they are called, so swatches and
		// picker follow later changes to the fields. Setters write the fields directly.
		return new ColorType[3]
		{
			new ColorType(Strings.KeyString("Settings/Accessibility/Friendly"), () => _playerColor ?? GameApp.Rules.Game.GameGui.Colors.DefaultPlayerColor, delegate(Color? c)
			{
				_playerColor = c;
			}),
			new ColorType(Strings.KeyString("Settings/Accessibility/Enemy"), () => _enemyColor ?? GameApp.Rules.Game.GameGui.Colors.DefaultEnemyColor, delegate(Color? c)
			{
				_enemyColor = c;
			}),
			new ColorType(Strings.KeyString("Settings/Accessibility/Neutral"), () => _neutralColor ?? GameApp.Rules.Game.GameGui.Colors.DefaultNeutralColor, delegate(Color? c)
			{
				_neutralColor = c;
			})
		};
	}
}
