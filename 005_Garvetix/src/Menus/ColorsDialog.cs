/*
 * Builds a modal dialog for editing the friendly, enemy and neutral colors without touching the
 * settings until the user confirms. Each color gets a ColorType holding its default, a working
 * copy and a setter back into Settings, and a list row showing its name and a swatch. Selecting a
 * row loads its working copy into the shared color picker. Picker edits and the Reset menu item
 * write back to the selected row's swatch and working copy. Okay pushes every working copy through
 * its setter and closes the dialog; Cancel closes it and discards them.
 */
using System;
using Halfling;
using Halfling.Math;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Content;
using Halfling.Input;
using Halfling.Collections;
using Halfling.Application;
using Halfling.Gui;
using Halfling.Gui.Dialogs;
using Halfling.Gui.Components;
using Halfling.Gui.Components.Layout;
using Halfling.Gui.Components.Scrolling;
using Halfling.Gui.Components.Children;
using Halfling.Gui.Components.ToolTips;
using Halfling.Gui.Components.Graphics;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Components.Rects;
using Garvetix.Localization;
using Garvetix.Loading;
using Garvetix.Ships;
using Garvetix.Game.Gui;
namespace Garvetix.Menus{
using C = Game.Gui.ColorPicker;
internal class ColorsDialog : DialogBase {
	private readonly ColorType[] _colorTypes;
	public ColorsDialog(){
		// Each entry starts from the saved setting, or from the rules default when that setting is
		// null; the lambda is the only path that writes back into Settings.
		_colorTypes = new[] {
			new ColorType(Strings.KeyString("ColorSettings/Friendly"), GameApp.Rules.Game.GameGui.Colors.DefaultPlayerColor, Settings.PlayerColor ?? GameApp.Rules.Game.GameGui.Colors.DefaultPlayerColor, c => Settings.PlayerColor = c),
			new ColorType(Strings.KeyString("ColorSettings/Enemy"), GameApp.Rules.Game.GameGui.Colors.DefaultEnemyColor, Settings.EnemyColor ?? GameApp.Rules.Game.GameGui.Colors.DefaultEnemyColor, c => Settings.EnemyColor = c),
			new ColorType(Strings.KeyString("ColorSettings/Neutral"), GameApp.Rules.Game.GameGui.Colors.DefaultNeutralColor, Settings.NeutralColor ?? GameApp.Rules.Game.GameGui.Colors.DefaultNeutralColor, c => Settings.NeutralColor = c),
		};
		ToolTipLabel toolTipLabel = new ToolTipLabel();
		AddDropTarget(toolTipLabel);
		ToolTipDisplay = toolTipLabel;
		LayoutBox layoutBox = new LayoutBox();
		layoutBox.AnchorRect = AnchorPresets.Center;
		// A 500 by 400 box centered on its anchor, since the edges run from -250 to 250 and from
		// -200 to 200.
		layoutBox.Rect = Rect.FromEdges(-250, -200, 250, 200);
		AddChild(layoutBox);
		Label label = new Label();
		label.DockMode = DockMode.Top;
		label.AutoSize.AutoHeightMode = AutoSizeMode.ShrinkOrGrowToFit;
		label.TextProvider = Strings.KeyString("ColorSettings/Description");
		label.TextRenderer.Padding = new Borders(10f);
		layoutBox.DockedChildren.Add(label);
		SimpleBox simpleBox = new SimpleBox();
		simpleBox.DockMode = DockMode.Bottom;
		simpleBox.Height = 60f;
		simpleBox.NineSlice.Flags = NineSliceFlags.NoSplitTop;
		simpleBox.Children.BorderPadding = new Borders(10f);
		layoutBox.DockedChildren.Add(simpleBox);
		Button simpleButton = new Button(WidgetRules.Instance.OkayButton);
		simpleButton.PercentileRect = new Rect(0f, 0f, 40f, 100f);
		// Okay covers 0 to 40 percent of the bar and Cancel covers 40 to 80 percent, so trimming 5
		// from each leaves a 10-unit gap between them.
		simpleButton.Right -= 5f;
		simpleButton.TextProvider = Strings.KeyString("Misc/Okay");
		simpleButton.Clicked += delegate {
			foreach (ColorType colorType in _colorTypes){
				// A color equal to its default is saved as null, so the setting falls back to the
				// rules default the next time it is read, as in the ?? at the top of the
				// constructor.
				if (colorType.CurrentColor == colorType.DefaultColor){
					colorType.SetColor(null);
				}
				else{
					colorType.SetColor(colorType.CurrentColor);
				}
			}
			App.Director.PopState(this);
		};
		simpleBox.AddChild(simpleButton);
		Button simpleButton2 = new Button();
		simpleButton2.PercentileRect = new Rect(40f, 0f, 40f, 100f);
		simpleButton2.Left += 5f;
		simpleButton2.TextProvider = Strings.KeyString("Misc/Cancel");
		simpleButton2.Clicked += delegate {
			// Only the Okay handler calls SetColor, so closing here drops every edit made in the
			// dialog.
			App.Director.PopState(this);
		};
		simpleBox.AddChild(simpleButton2);
		ListBox<ColorTypeWidget> colorsBox = new ListBox<ColorTypeWidget>();
		colorsBox.DockMode = DockMode.Left;
		colorsBox.Width = 250f;
		colorsBox.NineSlice.Flags = NineSliceFlags.None;
		colorsBox.Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;
		colorsBox.Children.BorderPadding = new Borders(10f);
		colorsBox.Children.WidgetPadding = new Vector2D(10f, 10f);
		layoutBox.DockedChildren.Add(colorsBox);
		var colorPicker = new C(null, Color.White);
		colorPicker.NineSlice.Flags = NineSliceFlags.None;
		colorPicker.Rect = new Rect(0, 10, 200, 200);
		layoutBox.AddChild(colorPicker);
		// Edits go to whichever row is selected, updating its swatch and working copy together.
		// Settings stay unchanged until Okay.
		colorPicker.ColorChanged += delegate {
			ColorTypeWidget selectedWidget = colorsBox.SelectedWidget;
			selectedWidget.Sprite.VertexColor = colorPicker.Color;
			selectedWidget.ColorType.CurrentColor = colorPicker.Color;
		};
		MenuItem menuItem = colorPicker.OptionsMenu.AddItem(Strings.KeyString("ColorSettings/Reset"), null, null);
		menuItem.Clicked += delegate {
			ColorTypeWidget selectedWidget = colorsBox.SelectedWidget;
			// Reset updates the picker, the swatch and the working copy, so all three show the
			// default.
			colorPicker.Color = selectedWidget.ColorType.DefaultColor;
			selectedWidget.Sprite.VertexColor = selectedWidget.ColorType.DefaultColor;
			selectedWidget.ColorType.CurrentColor = selectedWidget.ColorType.DefaultColor;
		};
		// ct is a fresh variable on each pass of foreach, so each row's Selected handler captures
		// its own entry.
		foreach (ColorType ct in _colorTypes){
			ColorTypeWidget colorTypeWidget = new ColorTypeWidget(ct);
			colorTypeWidget.TextProvider = ct.Name;
			colorTypeWidget.Sprite.VertexColor = ct.CurrentColor;
			colorsBox.AddChild(colorTypeWidget);
			colorTypeWidget.Selected += delegate {
				colorPicker.Color = ct.CurrentColor;
			};
		}
		// Preselects the first row so picker edits have a target from the start.
		colorsBox.Children[0].IsSelected = true;
		WidgetRules.AddDialogTweens(this);
	}
	
	/// <summary>
	/// Holds one color's working state. CurrentColor changes freely while the dialog is open, and
	/// SetColor is called only on Okay.
	/// </summary>
	private class ColorType {
		public readonly ITextProvider Name;
		public readonly Color DefaultColor;
		public Color CurrentColor;
		public readonly Action<Color?> SetColor;
		public ColorType(ITextProvider name, Color defaultColor, Color currentColor, Action<Color?> setColor){
			Name = name;
			DefaultColor = defaultColor;
			CurrentColor = currentColor;
			SetColor = setColor;
		}
	}
	/// <summary>
	/// A toggle row with a 64 by 64 swatch at the left and its label in the remaining space.
	/// </summary>
	private class ColorTypeWidget : ToggleButton {
		public ColorType ColorType { get; }
		public WidgetSingleSprite Sprite { get; }
		public ColorTypeWidget(ColorType colorType) : base(ToggleButton.Style.LongText){
			if (colorType == null){
				throw new ArgumentNullException("colorType");
			}
			ColorType = colorType;
			Height = 64f;
			InnerRectProvider innerRectProvider = new InnerRectProvider(ToggleRectController.RemainderRectProvider);
			innerRectProvider.InnerRectSize = new Vector2D(64f, 64f);
			innerRectProvider.InnerRectMode = InnerRectMode.Left;
			Sprite = new WidgetSingleSprite(innerRectProvider, GameApp.Rules.Menus.ShipColorSprite);
			Sprite.ScaleMode = SpriteScaleMode.ScaleInProportion;
			Components.Add(Sprite);
			// All four state renderers use the remainder rect, so the text never overlaps the
			// swatch in any state.
			StateNormalTextRenderer.RectProvider = innerRectProvider.RemainderRectProvider;
			StateHighlightedTextRenderer.RectProvider = innerRectProvider.RemainderRectProvider;
			StatePressedTextRenderer.RectProvider = innerRectProvider.RemainderRectProvider;
			StateDisabledTextRenderer.RectProvider = innerRectProvider.RemainderRectProvider;
		}
	}
}
}
