/*
 * Provides a command-card button that opens a popout with a colour picker, plus an alpha picker
 * when the rules allow it, to recolour one part colour slot (Rules.ColorID). While dragging,
 * OnColorChanged sets the colours only on local parts. On commit, OnColorCommitted sets them
 * again, sends one network input with every slot and colour pair, and plays a sound. GetUIColors
 * collects the targets, preferring selected parts over selected ships. The Color property keeps
 * the button tint and both pickers in step.
 */
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.Gui.Animation;
using Halfling.Gui.Components.Animation;
using Halfling.Gui.Components.Children;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Components.Triggers;
using Halfling.Pooling;
using Garvetix.Game.Multiplayer.MPInputs;
using Garvetix.Ships;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.UI;
using Garvetix.Simulation;
using System;
using System.Collections.Generic;
using System.Linq;
using Halfling.Gui.Triggers.TweenTriggers;
using Garvetix.Gui;
using Halfling.Gui.Components.Focus;
using Halfling.Gui.Components.Droppers;
using Halfling.Gui.Components.Menus;
using Halfling.Gui.Components.Audio;

namespace Garvetix.Game.Gui;

internal partial class PartColorPickerButton : ImageButton
{
	public GameRoot Game { get; }
	public SimRoot Sim => Game.Sim;
	public PartColorGuiRules Rules { get; }

	public Color Color
	{
		get => p_color;
		set {
			// Setting an equal colour does nothing, so the pickers and the sprite are only touched
			// on a real change.
			if (!value.Equals(p_color))
			{
				p_color = value;
				_colorPicker.Color = value;
				if (_alphaPicker != null)
					_alphaPicker.Alpha = value.A;
				ImageSprite.VertexColor = value;
			}
		}
	}
	private Color p_color = Color.White;

	private readonly ColorPicker _colorPicker;
	private readonly AlphaPicker? _alphaPicker;

	public PartColorPickerButton(BaseCommandCard commandCard, GameGui gameGui, PartColorGuiRules rules)
		: base(rules.ColoredSprite, ShipGui.SHIP_POPOUT_BUTTON)
	{
		ArgumentNullException.ThrowIfNull(commandCard);
		ArgumentNullException.ThrowIfNull(rules);

		TextProvider = rules.ButtonTextKey;
		ToolTips.TextProvider = rules.ButtonToolTipKey;
		Game = commandCard.Game;
		Rules = rules;
		// Rules.SortOrder is stored as UserData, where it can serve as the button's sort key.
		UserData = rules.SortOrder;
		StateNormalTextRenderer.XmlFormatting = true;
		StateHighlightedTextRenderer.XmlFormatting = true;
		StatePressedTextRenderer.XmlFormatting = true;
		StateDisabledTextRenderer.XmlFormatting = true;

		// The button image is tinted with the current colour, white until Color is set.
		ImageSprite.VertexColor = Color;

		LayoutBox popout = new();
		popout.AutoSize.AutoWidthMode = AutoSizeMode.PreferredSize;
		popout.AutoSize.AutoHeightMode = AutoSizeMode.PreferredSize;
		popout.AutoSize.Bounds = App.Window;
		popout.Children.LayoutAlgorithm = LayoutAlgorithms.TileBottomLeftHorizontal;
		popout.Children.BorderPadding = new(10);
		popout.Children.WidgetPadding = new(10, 10);
		popout.ToolTipDisplay = gameGui.ToolTipLabelAbove;
		popout.RenderSettings.TransformAnchor = new(0f, 1f);
		WidgetRules.AddBlur(popout);

		// Popout fading in/out
		popout.Triggers.Add(new WidgetSelfActiveTweenTrigger(
			(widget, weightFunc) => {
				// At full weight both influencers have no effect; at zero weight the popout is
				// transparent and collapsed to zero size, so it fades and grows over the 0.1 s in
				// and out times.
				widget.Animator.AddActiveInfluencer(new ColorInfluencer(Color.TransparentWhite, () => 1 - weightFunc(), true, ColorChannelMask.All));
				widget.Animator.AddActiveInfluencer(new ScaleInfluencer(new Vector2(0f, 0f), () => 1 - weightFunc(), true, DimensionMask.XY));
			}
		) {
			InTime = 0.1f,
			OutTime = 0.1f,
			DontAnimateAtFull = true
		});

		// The connector that connects the popout to the actual button
		Image popoutConnector = new(WidgetRules.Instance.PopoutConnector);
		popout.Components.Add(new WidgetSingleChild<Image>(popout, popoutConnector));

		// Position the popout
		WidgetRelativeRectController relativeRectController = new(this);
		relativeRectController.RestrictAutoSizeBounds = true;
		relativeRectController.SourceCorner = Corner.TopLeft;
		relativeRectController.TargetCorner = Corner.BottomLeft;
		relativeRectController.PositionOffset = new(0f, -10f);
		popout.Components.Add(relativeRectController);

		// Show popout only when we have focus
		WidgetMenuFocusController menuFocusController = new(new FocusedWidgetManager(), popout.Children);
		// The button toggles focus, which shows or hides the popout. Clicking outside closes it,
		// while clicks inside neither open nor close it.
		menuFocusController.ToggleTrigger = this;
		menuFocusController.EnableClickInsideToFocus = false;
		menuFocusController.EnableClickOutsideToDefocus = true;
		menuFocusController.EnableClickInsideToDefocus = false;
		menuFocusController.EnableChainedWidgetChecking = true;
		Components.Add(menuFocusController);

		// Drop the popout while focused
		WidgetDropTargetController dropTargetController = new(menuFocusController);
		dropTargetController.DropTarget = popout;
		Components.Add(dropTargetController);

		// Add sound on focus in/out
		WidgetFocusStateAudio focusStateAudio = new(menuFocusController);
		focusStateAudio.CopySettingsFrom(WidgetRules.Instance.MenuCategory.FocusStateAudio);
		Components.Add(focusStateAudio);

		// The picker starts at the button's colour and is limited to the rules' hue, saturation
		// and value ranges.
		_colorPicker = new ColorPicker(commandCard.Game, Color) {
			Size = new Vector2(150, 150),
			NineSlice = { Flags = NineSliceFlags.None },
			HueRange = rules.HueRange,
			SaturationRange = rules.SaturationRange,
			ValueRange = rules.ValueRange,
		};
		_colorPicker.ColorChanged += OnColorChanged;
		_colorPicker.ColorChangeCommitted += OnColorCommitted;
		popout.AddChild(_colorPicker);

		if (rules.AllowAlpha)
		{
			_alphaPicker = new AlphaPicker(commandCard.Game, Color.A) {
				Size = new Vector2(32, 150),
				NineSlice = { Flags = NineSliceFlags.None },
				AlphaRange = rules.AlphaRange,
			};
			// Alpha edits go through the same handlers as hue and value edits, so both end in one
			// combined colour.
			_alphaPicker.AlphaChanged += OnColorChanged;
			_alphaPicker.AlphaChangeCommitted += OnColorCommitted;
			popout.AddChild(_alphaPicker);
		}

		commandCard.BeforeInputWhileActive(OnUpdatingUIState);
	}

	private void OnColorChanged(object? sender, EventArgs e)
	{
		// This is a live preview only: colours change locally and no network input is sent until
		// the commit.
		Color color = GetNewColor();

		using TempList<PartUIColor> uiColors = TempList<PartUIColor>.Alloc();
		GetUIColors(uiColors, true);
		foreach (PartUIColor uiColor in uiColors)
			uiColor.Color = color;
	}

	private void OnColorCommitted(object? sender, EventArgs e)
	{
		Color color = GetNewColor();

		using TempList<PartUIColor> uiColors = TempList<PartUIColor>.Alloc();
		GetUIColors(uiColors, true);
		// One input carries every changed slot with its colour, so a whole selection is applied as
		// a single network step.
		MPSetUIColorsInput input = new();
		foreach (PartUIColor uiColor in uiColors)
		{
			uiColor.Color = color;
			input.ColorValues.Add((uiColor, color));
		}
		Game.NetManager.EnqueueInput(input);

		if (Rules.ColorChangeSound != null)
			App.Audio.Play(Rules.ColorChangeSound, AudioGroups.Interface);
	}

	private Color GetNewColor()
	{
		Color color = _colorPicker.Color;
		// Without an alpha picker the button's current alpha is kept, so picking a hue never
		// changes transparency.
		color.A = _alphaPicker?.Alpha ?? Color.A;
		return color;
	}

	private void GetUIColors(List<PartUIColor> uiColors, bool requireOperational)
	{
		bool
			FilterCommands(PartUIColor uiColor)
		{
			// A slot qualifies only if the local player may command its ship and execute commands
			// on it now; both callers also pass requireOperational as true.
			if (!uiColor.Ship.Commands.IsCommandableByLocalPlayer)
				return false;
			if (!uiColor.Ship.Commands.CanExecuteCommandsFromLocalPlayer)
				return false;

			if (requireOperational && !uiColor.IsOperational)
				return false;

			return true;
		}

		// When any parts are selected, only those parts are used and the selected ships are
		// ignored.
		if (Sim.PlayerInput.SelectedParts.Count > 0)
		{
			foreach (Part part in Sim.PlayerInput.SelectedParts)
			{
				PartUIColor uiColor = PartUIColor.GetOnPart(part, Rules.ColorID);
				// Selected parts without this colour slot are skipped.
				if (uiColor == null)
					continue;
				if (FilterCommands(uiColor))
					uiColors.Add(uiColor);
			}
		}
		else
		{
			foreach (Ship ship in Sim.PlayerInput.SelectedShips)
			{
				using TempList<PartUIColor> shipUIColors = TempList<PartUIColor>.Alloc();
				PartUIColor.GetAllOnShip(ship, Rules.ColorID, shipUIColors);
				// The temporary list is reused per ship, and only slots that pass the filter are
				// copied into the result.
				uiColors.AddRange(shipUIColors.Where(FilterCommands));
			}
		}
	}
}
