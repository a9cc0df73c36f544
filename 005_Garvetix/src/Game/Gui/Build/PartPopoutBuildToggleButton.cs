/*
 * Shows a popup box of choice buttons for a build toggle, one button per entry in the rules'
 * Choices. Clicking a choice sets Mode to that choice's ModeNum and raises the mode-changed event,
 * and OnModeChanged then marks the matching button selected. _choiceButtons is filled in the same
 * order as the choices, so index i in every loop here pairs the button with Rules.Choices[i]. A
 * menu focus controller with this button as its toggle trigger manages focus over the box's
 * children. A drop target controller built on that focus controller is pointed at the box.
 */
using System;
using System.Collections.Generic;
using Garvetix.Gui;
using Garvetix.Localization;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.Gui.Animation;
using Halfling.Gui.Components.Audio;
using Halfling.Gui.Components.Children;
using Halfling.Gui.Components.Droppers;
using Halfling.Gui.Components.Focus;
using Halfling.Gui.Components.Menus;
using Halfling.Gui.Components.Rects;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Components.Toggles;
using Halfling.Gui.Components.ToolTips;
using Halfling.Gui.Components.Triggers;
using Halfling.Gui.Triggers.TweenTriggers;

namespace Garvetix.Game.Gui.Build;

class PartPopoutBuildToggleButton : BasePartBuildToggleButton
{
	/// <summary>
	/// Kept in the same order as the rules' Choices, because SetMultipleSelected,
	/// SetAvailableChoices and OnModeChanged match buttons to choices by index only.
	/// </summary>
	private readonly List<ListItem> _choiceButtons = new();
	
	public PartPopoutBuildToggleButton(GameGui gameGui, PartToggleGuiRules rules)
		: base(rules, WidgetRules.Instance.PopoutButton)
	{
		// The box sizes itself to its children, bounded by the app window. It tiles them
		// horizontally from the bottom left, with 10 units of border padding and 10 units between
		// widgets.
		var choiceBox = new LayoutBox
					{
						AutoSize =
						{
							AutoWidthMode = AutoSizeMode.Perpendicular,
							AutoHeightMode = AutoSizeMode.Perpendicular,
							Bounds = Halfling.App.Window
						},
						Children =
						{
							LayoutAlgorithm = LayoutAlgorithms.TileBottomLeftHorizontal,
							BorderPadding = new Borders(10),
							WidgetPadding = new Vector2(10f)
						},
						ToolTipDisplay = gameGui.ToolTipLabelAbove,
						RenderSettings =
						{
							TransformAnchor = new Vector2(0, 1)
						}
					};
		
		WidgetRules.AddBlur(choiceBox);
		// Both influencers use weight 1 - weightFunc(), so they fade out as the tween weight
		// rises. For example, at weightFunc() = 0.25 the box is pulled 0.75 of the way toward
		// transparent white and toward zero scale. At 1 neither applies, and each direction of the
		// tween takes 0.1.
		choiceBox.Triggers.Add(new WidgetSelfActiveTweenTrigger((widget, weightFunc) =>
																{
																	// Show a transparent/shrunken version of tween-in, rather than not show at all 
																	widget.Animator.AddActiveInfluencer(new ColorInfluencer(Color.TransparentWhite, 
																															 () =>
																															 {
																																 return 1 - weightFunc();
																															 }
																															 ));
																	widget.Animator.AddActiveInfluencer(new ScaleInfluencer(Vector2.Zero, 
																															() =>
																															{
																																return 1 - weightFunc();
																															}
																															));
																}
																) 
							  {
								  InTime = .1f,
								  OutTime = .1f,
								  DontAnimateAtFull = true
							  }
							);
		
		
		// connector arrow image
		var connectorImage = new Image(WidgetRules.Instance.PopoutConnector);
		// The connector image is attached to the box as a single child component.
		choiceBox.Components.Add(new WidgetSingleChild<Image>(choiceBox, connectorImage));

		// The box's rect is placed relative to this button, with corner BottomLeft as source and
		// TopLeft as target, shifted by (0, -10). Its auto-size bounds are restricted.
		var placementAdjuster = new WidgetRelativeRectController(this) { RestrictAutoSizeBounds = true };
		placementAdjuster.SourceCorner = Corner.BottomLeft;
		placementAdjuster.TargetCorner = Corner.TopLeft;
		placementAdjuster.PositionOffset = new Vector2(0, -10f);
		choiceBox.Components.Add(placementAdjuster);
		
		// The controller uses its own FocusedWidgetManager over the box's children. This button
		// toggles it, and a click outside defocuses it, but a click inside does not focus it.
		var focusController = new WidgetMenuFocusController(new FocusedWidgetManager(), choiceBox.Children);
		focusController.ToggleTrigger = this;
		focusController.EnableClickInsideToFocus = false;
		focusController.EnableClickOutsideToDefocus = true;
		
		// we need to clik inside an input that's a parent of this Button in the chain to defocus *this*
		// a click inside *this* button is supposed to close the menu, right
		focusController.EnableClickInsideToDefocus = false; 
		focusController.EnableChainedWidgetChecking = true;
		
		Components.Add(focusController);
		// The drop target follows the focus controller's state, and the box is its drop target.
		var chooseDropControl = new WidgetDropTargetController(focusController);
		chooseDropControl.DropTarget = choiceBox;
		Components.Add(chooseDropControl);
		
		// Focus-state sounds are copied from the menu category widget rules.
		var focusAudio = new WidgetFocusStateAudio(focusController);
		focusAudio.CopySettingsFrom(WidgetRules.Instance.MenuCategory.FocusStateAudio);
		Components.Add(focusAudio);
		
		// This button's tooltips are switched on and off by the focus controller's state.
		this.ComponentToggles[ToolTips] = new FocusStateToggle(focusController);


		// choice buttons
		for(int i = 0; i < rules.Choices.Length; i++)
		{
			var choice = rules.Choices[i];
			// Each choice gets an image list item with its sprite. Text and tooltip are set only
			// when the choice provides a key, and otherwise they stay at their defaults.
			var choiceButton = new ImageListItem(choice.ButtonSprite, ShipGui.SHIP_COMMAND_SELECTABLE);
			if(choice.ButtonTextKey != null)
			{
				choiceButton.TextProvider = choice.ButtonTextKey;
			}
			if(choice.ButtonToolTipKey != null)
			{
				choiceButton.ToolTips.TextProvider = choice.ButtonToolTipKey;
			}
			
			// XML formatting is enabled on every state renderer, selected included, so all states
			// format the text the same way.
			choiceButton.StateNormalTextRenderer.XmlFormatting=true;
			choiceButton.StateHighlightedTextRenderer.XmlFormatting = true;
			choiceButton.StatePressedTextRenderer.XmlFormatting = true;
			choiceButton.StateDisabledTextRenderer.XmlFormatting = true;
			choiceButton.SelectedTextRenderer.XmlFormatting = true; // since it inherits default style...

			// The item's own select and deselect are disabled, so IsSelected changes only through
			// Mode. Here it starts from the current Mode.
			choiceButton.SelectionController.EnableSelect = false;
			choiceButton.SelectionController.EnableDeselect = false;
			choiceButton.IsSelected = choice.ModeNum == Mode;
			choiceBox.AddChild(choiceButton);
			_choiceButtons.Add(choiceButton);
			
			// choice is declared inside the loop body, so each handler captures its own choice and
			// not the last one.
			choiceButton.Clicked += (_, _)=>
									{
										Mode = choice.ModeNum;
										InvokeModeChanged();
									};
		}
		
		// This is subscribed after the buttons exist, so every mode change resyncs the selection
		// of all of them.
		ModeChanged += OnModeChanged;
	}
	
	/// <summary>
	/// Selects each button whose choice ModeNum is in modes. With choices 0, 1, 2, 3 and modes {1,
	/// 3}, buttons 1 and 3 are selected and 0 and 2 are cleared.
	/// </summary>
	public override void SetMultipleSelected(HashSet<int> modes)
	{
		base.SetMultipleSelected(modes);
		
		for(int i = 0; i < _choiceButtons.Count; i++)
		{
			_choiceButtons[i].IsSelected = modes.Contains(Rules.Choices[i].ModeNum);
		}
	}

	/// <summary>
	/// Choices whose ModeNum is missing from modes become self-inactive, and the others are
	/// reactivated.
	/// </summary>
	public override void SetAvailableChoices(HashSet<int> modes)
	{
		base.SetAvailableChoices(modes);
		
		for(int i = 0; i < _choiceButtons.Count; i++)
		{
			_choiceButtons[i].SelfActive = modes.Contains(Rules.Choices[i].ModeNum);
		}
	}

	/// <summary>
	/// Selects each button whose choice ModeNum equals Mode and clears the rest. Two choices that
	/// share a ModeNum would both be selected.
	/// </summary>
	private void OnModeChanged(object? sender, EventArgs e)
	{
		for(int i = 0; i < _choiceButtons.Count; i++)
		{
			_choiceButtons[i].IsSelected = Mode == Rules.Choices[i].ModeNum;
		}
	}
}
