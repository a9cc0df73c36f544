/*
 * Builds the whole build-mode toolbox UI in its constructor. The data flow runs from the game
 * rules: every ShipRules entry sizes a shared FTL overlay texture and gets its own palette of part
 * and door buttons, and every stat bar entry gets a ShipStatBar. The widgets are a left-docked
 * window with tool buttons and a construct/repair/cancel column, a right column of stat bars and
 * info labels, a bottom context box, and four centerline adjusters placed on the GUI root. The
 * dictionaries and lists below link rules to the widgets made for them. Call order matters:
 * AddMenus and AddRepairToolButton run before the per-ship loop, because that loop subscribes to
 * _menu and _repairToolBtn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garvetix.Data;
using Garvetix.Gui;
using Garvetix.Input;
using Garvetix.Resources;
using Garvetix.Ships;
using Garvetix.Ships.Doors;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Resources;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics.Text;
using Halfling.Gui;
using Halfling.Gui.Animation;
using Halfling.Gui.Components.Children;
using Halfling.Gui.Components.Toggles;
using Halfling.Gui.Layout;
using Halfling.Gui.Triggers;
using Halfling.Gui.Triggers.TweenTriggers;
using Halfling.Pooling;
using Color = Halfling.Graphics.Color;
using ListBox = Halfling.Gui.ListBox;
using Rect = Halfling.Geometry.Rect;
using Vector2 = Halfling.Geometry.Vector2;

namespace Garvetix.Game.Gui.Build;

internal partial class BuildToolbox : LayoutBox, IBuildModeProvider, IShipToolbox
{
	/// <summary>
	/// One tab ListBox per ship type, filled in the per-ship loop; Dictionary.Add throws if two
	/// entries in GameApp.Rules.Ships are the same ShipRules instance.
	/// </summary>
	private Dictionary<ShipRules, ListBox> _groupButtonsBoxes = new Dictionary<ShipRules, ListBox>();

	private Dictionary<PartRules, SelectableButton> _partButtons = new Dictionary<PartRules, SelectableButton>();

	private Dictionary<Widget, int> _buttonSortIndexes = new Dictionary<Widget, int>();

	private Dictionary<DoorRules, SelectableButton> _doorButtons = new Dictionary<DoorRules, SelectableButton>();

	/// <summary>
	/// Kept in the same order as Rules.StatBars, even though the bars are created in reverse; see
	/// the stat bar loop.
	/// </summary>
	private List<ShipStatBar> _statBars = new List<ShipStatBar>();

	private Dictionary<ID<ResourceRules>, int> _availableResources = new Dictionary<ID<ResourceRules>, int>();

	private Dictionary<ID<ResourceRules>, CostedQuantities> _buyableResources = new Dictionary<ID<ResourceRules>, CostedQuantities>();

	private Dictionary<ID<ResourceRules>, CostedQuantities> _refundableResources = new Dictionary<ID<ResourceRules>, CostedQuantities>();

	public BuildToolbox(GameRoot game, GameGui gameGui)
	{
		// Both arguments are checked before anything is registered with gameGui, so a failed
		// construction leaves no widgets attached to the root or the indicator blockers.
		if (game == null)
		{
			throw new ArgumentNullException("game");
		}
		if (gameGui == null)
		{
			throw new ArgumentNullException("gameGui");
		}
		Game = game;
		// Starts from IntRect.Zero and grows by each ship type's MaxBorders. With no ship types
		// the bounds stay Zero.
		_largestShipBounds = IntRect.Zero;
		ShipRules[] ships = GameApp.Rules.Ships;
		for (int i = 0; i < ships.Length; i++)
		{
			_largestShipBounds = IntRect.BoundRects(ref _largestShipBounds, ref ships[i].MaxBorders);
		}
		// The overlay texture is created once, at the size of the combined bounds, so a single
		// texture can serve the largest ship type.
		_ftlOverlayTex = App.Graphics.Textures.Create(_largestShipBounds.Size);
		base.AnchorRect = AnchorPresets.Fill;
		base.NineSlice.Flags = NineSliceFlags.None;
		base.InputBlockMode = InputBlockMode.None;
		// The toolbox starts hidden; the triggers below animate it and play sounds when it is
		// activated or deactivated.
		base.SelfActive = false;
		base.Triggers.Add(new WidgetSelfActiveTweenTrigger(delegate(Widget widget, InfluencerWeightFunc weightFunc)
		{
			// Both influencers use weight 1 - w, where w comes from the trigger's weight function.
			// At w = 1 they have no effect; at w = 0 the box is fully tinted transparent and
			// shifted by (0, 50). For example, w = 0.25 gives a 0.75 tint and a 37.5 offset. A
			// null weight passes through as null.
			widget.Animator.AddActiveInfluencer(new ColorInfluencer(Color.TransparentWhite, delegate
			{
				float num = 1f;
				float? num2 = weightFunc();
				return (num2.HasValue ? new float?(num - num2.GetValueOrDefault()) : ((float?)null));
			}, add: true, ColorChannelMask.All));
			widget.Animator.AddActiveInfluencer(new OffsetInfluencer(new Vector2(0f, 50f), delegate
			{
				float num3 = 1f;
				float? num4 = weightFunc();
				return (num4.HasValue ? new float?(num3 - num4.GetValueOrDefault()) : ((float?)null));
			}, add: true, DimensionMask.X | DimensionMask.Y));
		})
		{
			// Fades take 0.1 seconds each way; DontAnimateAtFull is set on the trigger for the
			// fully shown state.
			InTime = 0.1f,
			OutTime = 0.1f,
			DontAnimateAtFull = true
		});
		base.Triggers.Add(new WidgetActivatedTrigger(delegate
		{
			App.Audio.Play(WidgetRules.Instance.DialogOpenSoundEffect, AudioGroups.Interface);
		}));
		base.Triggers.Add(new WidgetDeactivatedTrigger(delegate
		{
			App.Audio.Play(WidgetRules.Instance.DialogCloseSoundEffect, AudioGroups.Interface);
		}));
		base.ToolTipDisplay = gameGui.ToolTipLabelAbove;
		// Four full-screen adjusters, one per centerline kind, start hidden and are added to the
		// GUI root rather than to this box. Each reads _ship through a lambda, so it always sees
		// the field's current value, not the value at construction time.
		_centerlineX = new CenterlineAdjuster(gameGui, Rules.MirrorLine, CenterlineAdjuster.Centerline.BuildX, () => _ship);
		_centerlineX.PercentileRect = new Rect(0f, 0f, 100f, 100f);
		_centerlineX.SelfActive = false;
		gameGui.RootWidget.AddChild(_centerlineX);
		_centerlineY = new CenterlineAdjuster(gameGui, Rules.MirrorLine, CenterlineAdjuster.Centerline.BuildY, () => _ship);
		_centerlineY.PercentileRect = new Rect(0f, 0f, 100f, 100f);
		_centerlineY.SelfActive = false;
		gameGui.RootWidget.AddChild(_centerlineY);
		_centerlineNESW = new CenterlineAdjuster(gameGui, Rules.MirrorLine, CenterlineAdjuster.Centerline.BuildNESW, () => _ship);
		_centerlineNESW.PercentileRect = new Rect(0f, 0f, 100f, 100f);
		_centerlineNESW.SelfActive = false;
		gameGui.RootWidget.AddChild(_centerlineNESW);
		_centerlineNWSE = new CenterlineAdjuster(gameGui, Rules.MirrorLine, CenterlineAdjuster.Centerline.BuildNWSE, () => _ship);
		_centerlineNWSE.PercentileRect = new Rect(0f, 0f, 100f, 100f);
		_centerlineNWSE.SelfActive = false;
		gameGui.RootWidget.AddChild(_centerlineNWSE);
		// The main window is docked left and grows in height with its content. Resizing, dragging,
		// raising, scroll bars, the child mask and auto-close are all switched off, so only the
		// code can move or hide it.
		WindowBox windowBox = new WindowBox(WidgetRules.Instance.FixedWindowBox);
		windowBox.DockMode = DockMode.Left;
		windowBox.TitleTextProvider = Garvetix.Localization.Strings.KeyString("BuildBox/Title");
		windowBox.TitleLabel.TextRenderer.HAlignment = HAlignment.Left;
		windowBox.TitleLabel.TextRenderer.Padding = new Borders(10f, 0f, 0f, 0f);
		windowBox.AutoSize.AutoHeightMode = AutoSizeMode.Chain;
		windowBox.AutoSize.Anchor = new Vector2(0f, 1f);
		windowBox.NineSlice.Flags = NineSliceFlags.Fill | NineSliceFlags.DrawHorizontally;
		windowBox.ResizeController.SelfActive = false;
		windowBox.DragController.SelfActive = false;
		windowBox.Children.ClipChildren = false;
		// The -34 top clip padding matches the 34-unit top padding and -34 clip padding set on
		// each ship palette box below; change them together.
		windowBox.Children.ClipPadding = new Borders(0f, -34f, 0f, 0f);
		windowBox.DockedChildren.ClipChildren = false;
		windowBox.TitleBox.DockedChildren.BorderPadding = new Borders(2f, 0f, 2f, 0f);
		windowBox.ScrollBarController.ShowVertical = ScrollBarShowMode.Auto;
		windowBox.ScrollBarController.ShowHorizontal = ScrollBarShowMode.Auto;
		windowBox.HorizontalScrollBar.SelfActive = false;
		windowBox.VerticalScrollBar.SelfActive = false;
		windowBox.RaiseController.SelfActive = false;
		windowBox.AutoClose = false;
		windowBox.ChildMask.SelfActive = false;
		windowBox.CloseButton.Clicked += OnCloseClicked;
		// The close button can also be pressed through the BuildClose hotkey.
		windowBox.CloseButton.Hotkey = Inputs.Design.BuildClose;
		WidgetRules.AddBlur(windowBox);
		base.DockedChildren.Add(windowBox);
		gameGui.IndicatorBlockers.Add(windowBox);
		PrimaryWidget = windowBox;
		_blueprintUnderlay = new Image();
		_blueprintUnderlay.Sprite.VertexColor = Rules.BlueprintUnderlayColor;
		_blueprintUnderlay.PercentileRect = new Rect(0f, 0f, 100f, 100f);
		_blueprintUnderlay.SelfActive = false;
		// The underlay is inserted into the component list directly before DockedChildren rather
		// than appended at the end.
		windowBox.Components.Insert(windowBox.Components.IndexOf(windowBox.DockedChildren), new WidgetSingleChild<Image>(windowBox, _blueprintUnderlay));
		// A bottom-stretched strip 60 units tall that lays out its children centered at the bottom
		// with 10-unit spacing.
		_contextBox = new LayoutBox();
		_contextBox.AnchorRect = AnchorPresets.BottomStretch;
		_contextBox.Top = -60f;
		_contextBox.NineSlice.Flags = NineSliceFlags.None;
		_contextBox.InputBlockMode = InputBlockMode.None;
		_contextBox.Children.LayoutAlgorithm = LayoutAlgorithms.CenterBottom;
		_contextBox.Children.BorderPadding = new Borders(0f, 0f, 0f, 10f);
		_contextBox.Children.WidgetPadding = new Vector2(10f, 10f);
		_contextBox.Children.ClipChildren = false;
		_contextBox.DockedChildren.ClipChildren = false;
		_contextBox.DockedChildren.CullChildren = false;
		AddChild(_contextBox);
		// Bottom-left warning label, 70 units above the bottom edge so it sits above the context
		// strip. It is at most 300 wide, shrinks oversized text to fit, and renders XML-formatted
		// text.
		_vitalWarningLbl = new Label();
		_vitalWarningLbl.AnchorRect = AnchorPresets.BottomLeft;
		_vitalWarningLbl.Location = new Vector2(10f, -70f);
		_vitalWarningLbl.AutoSize.AutoHeightMode = AutoSizeMode.Chain;
		_vitalWarningLbl.AutoSize.AutoWidthMode = AutoSizeMode.Chain;
		_vitalWarningLbl.AutoSize.Anchor = new Vector2(0f, 1f);
		_vitalWarningLbl.AutoSize.MaxWidth = 300f;
		_vitalWarningLbl.TextRenderer.Font = WidgetRules.Instance.ShadowGlowFont;
		_vitalWarningLbl.TextRenderer.Color = WidgetRules.Instance.BadTextColor;
		_vitalWarningLbl.TextRenderer.Shader = WidgetRules.Instance.PulsingTextShader;
		_vitalWarningLbl.TextRenderer.XmlFormatting = true;
		_vitalWarningLbl.TextRenderer.Padding = new Borders(5f);
		_vitalWarningLbl.TextRenderer.HAlignment = HAlignment.Left;
		_vitalWarningLbl.TextRenderer.OversizeMode = OversizeMode.ShrinkToFit;
		_vitalWarningLbl.SelfActive = false;
		AddChild(_vitalWarningLbl);
		// Right-hand column that sizes its width to its children and stacks them bottom to top;
		// every widget added to it is also registered as an indicator blocker.
		LayoutBox layoutBox = new LayoutBox();
		layoutBox.AnchorRect = AnchorPresets.RightStretch;
		layoutBox.AutoSize.AutoWidthMode = AutoSizeMode.Chain;
		layoutBox.AutoSize.Anchor = new Vector2(1f, 0f);
		layoutBox.NineSlice.Flags = NineSliceFlags.None;
		layoutBox.InputBlockMode = InputBlockMode.None;
		layoutBox.Children.LayoutAlgorithm = LayoutAlgorithms.StretchBottomToTop;
		layoutBox.Children.BorderPadding = new Borders(10f);
		layoutBox.Children.WidgetPadding = new Vector2(10f, 10f);
		layoutBox.Children.ClipChildren = false;
		layoutBox.Children.CullChildren = false;
		layoutBox.DockedChildren.ClipChildren = false;
		layoutBox.DockedChildren.CullChildren = false;
		layoutBox.ToolTipDisplay = gameGui.ToolTipLabelRight;
		AddChild(layoutBox);
		// Walks Rules.StatBars backwards and inserts each bar at index 0. With three bars it
		// visits 2, 1, 0, and _statBars ends up as [0, 1, 2] in rules order, while the column
		// receives them in reverse.
		for (int num = Rules.StatBars.Length - 1; num >= 0; num--)
		{
			StatBarRules statBarRules = Rules.StatBars[num];
			ShipStatBar shipStatBar = new ShipStatBar(statBarRules.NameKey, statBarRules.Icon);
			shipStatBar.IdealExtraSpaceFactor = statBarRules.IdealExtraSpaceFactor;
			shipStatBar.RoundToInts = statBarRules.RoundUp;
			shipStatBar.BlocksPerValue = statBarRules.BlocksPerValue;
			if (statBarRules.NumberFormat != null)
			{
				// statBarRules is declared inside the loop, so each formatter captures its own
				// entry's NumberFormat.
				shipStatBar.ProvidedValueFormatter = ((float val) => val.ToString(statBarRules.NumberFormat));
			}
			shipStatBar.CustomValueTextKey = statBarRules.CustomValueTextKey;
			shipStatBar.CustomTooltipTextKey = statBarRules.CustomTooltipTextKey;
			layoutBox.AddChild(shipStatBar);
			gameGui.IndicatorBlockers.Add(shipStatBar);
			_statBars.Insert(0, shipStatBar);
		}
		// The FTL bar has no ideal marker, and its value prints as a rounded whole percentage,
		// e.g. 87.6 shows as "88%".
		_ftlOverlayBar = new ShipStatBar(Garvetix.Localization.Strings.KeyString("BuildBox/FtlEfficiency"), Rules.FtlStatSprite);
		_ftlOverlayBar.ShowIdeal = false;
		_ftlOverlayBar.ProvidedValueFormatter = (float f) => $"{f:0}%";
		// Wraps a widget in an auto-sized SimpleBox whose own active state is bound to the wrapped
		// widget's self-active state. An inner box anchored top-right with Left = -150 centers the
		// widget by column.
		Halfling.Gui.Widget _WrapInCenteredBox(Halfling.Gui.Widget widget)
		{
			SimpleBox simpleBox = new SimpleBox();
			simpleBox.NineSlice.Flags = NineSliceFlags.None;
			simpleBox.AutoSize.AutoHeightMode = AutoSizeMode.Chain;
			simpleBox.AutoSize.AutoWidthMode = AutoSizeMode.Chain;
			simpleBox.InputBlockMode = InputBlockMode.None;
			simpleBox.ComponentToggles[simpleBox] = new SelfActiveStateToggle(widget);
			LayoutBox layoutBox2 = new LayoutBox();
			layoutBox2.NineSlice.Flags = NineSliceFlags.None;
			layoutBox2.AnchorRect = AnchorPresets.TopRight;
			layoutBox2.Left = -150f;
			layoutBox2.AutoSize.AutoHeightMode = AutoSizeMode.Chain;
			layoutBox2.Children.LayoutAlgorithm = LayoutAlgorithms.CenterMiddleByColumn;
			simpleBox.AddChild(layoutBox2);
			layoutBox2.AddChild(widget);
			return simpleBox;
		}
		layoutBox.AddChild(_ftlOverlayBar);
		gameGui.IndicatorBlockers.Add(_ftlOverlayBar);
		// The command point bar inverts both colours and bar direction, does not fade past the
		// ideal, and blends its block colour from the insufficient colour to the sufficient
		// colour.
		_commandPointBar = new ShipStatBar(Garvetix.Localization.Strings.KeyString("BuildBox/CommandPoints"), Rules.CommandPointsSprite);
		_commandPointBar.CustomValueTextKey = "BuildBox/CommandPointsFmt";
		_commandPointBar.CustomTooltipTextKey = "BuildBox/CommandPointsTip";
		_commandPointBar.ShowIdeal = false;
		_commandPointBar.InvertColors = true;
		_commandPointBar.InvertBar = true;
		_commandPointBar.FadePastIdeal = false;
		_commandPointBar.CustomStatBlockColorLerp = new Range<Color>(Rules.CommandPointsInsufficientColor, Rules.CommandPointsSufficientColor);
		layoutBox.AddChild(_commandPointBar);
		gameGui.IndicatorBlockers.Add(_commandPointBar);
		AddConfigOptions(layoutBox, gameGui);
		_hudInfoLbl = new Label();
		_hudInfoLbl.TextRenderer.HAlignment = HAlignment.Center;
		_hudInfoLbl.TextRenderer.OversizeMode = OversizeMode.ShrinkToFit;
		_hudInfoLbl.AutoSize.AutoHeightMode = AutoSizeMode.Chain;
		_hudInfoLbl.TextRenderer.XmlFormatting = true;
		layoutBox.AddChild(_hudInfoLbl);
		gameGui.IndicatorBlockers.Add(_hudInfoLbl);
		// Expander toggle; its selection state controls the coordinates label, total value label,
		// direction chooser and (with one more condition) the total mass label.
		ToggleButton toggleButton = new ToggleButton(WidgetRules.Instance.VerticalExpanderButton);
		toggleButton.Size = new Vector2(50f, 25f);
		layoutBox.AddChild(_WrapInCenteredBox(toggleButton));
		gameGui.IndicatorBlockers.Add(toggleButton);
		_coordsLbl = new Label();
		_coordsLbl.PercentileWidth = 100f;
		_coordsLbl.AutoSize.AutoHeightMode = AutoSizeMode.Chain;
		// The coordinates label shows only while the expander toggle is selected.
		_coordsLbl.ComponentToggles[_coordsLbl] = new SelectionStateToggle(toggleButton.SelectionController);
		layoutBox.AddChild(_WrapInCenteredBox(_coordsLbl));
		gameGui.IndicatorBlockers.Add(_coordsLbl);
		_totalMass = new Label();
		_totalMass.PercentileWidth = 100f;
		_totalMass.AutoSize.AutoHeightMode = AutoSizeMode.Chain;
		_totalMass.TextRenderer.XmlFormatting = true;
		layoutBox.AddChild(_WrapInCenteredBox(_totalMass));
		gameGui.IndicatorBlockers.Add(_totalMass);
		_totalValue = new Label();
		_totalValue.PercentileWidth = 100f;
		_totalValue.AutoSize.AutoHeightMode = AutoSizeMode.Chain;
		_totalValue.TextRenderer.XmlFormatting = true;
		_totalValue.ComponentToggles[_totalValue] = new SelectionStateToggle(toggleButton.SelectionController);
		layoutBox.AddChild(_WrapInCenteredBox(_totalValue));
		gameGui.IndicatorBlockers.Add(_totalValue);
		ShipDirectionChooser shipDirectionChooser = new ShipDirectionChooser(game);
		shipDirectionChooser.ToolTips.TextProvider = Garvetix.Localization.Strings.KeyString("BuildBox/FlightDirectionTip");
		shipDirectionChooser.ComponentToggles[shipDirectionChooser] = new SelectionStateToggle(toggleButton.SelectionController);
		layoutBox.AddChild(_WrapInCenteredBox(shipDirectionChooser));
		gameGui.IndicatorBlockers.Add(shipDirectionChooser);
		// Tool button row docked at the top of the window, tiled horizontally. Buttons appear in
		// the order the Add calls run. AddRepairToolButton must run here, before the per-ship loop
		// uses _repairToolBtn.
		LayoutBox layoutBox2 = new LayoutBox();
		layoutBox2.CopySettingsFrom(WidgetRules.Instance.HollowWidget);
		layoutBox2.DockMode = DockMode.Top;
		layoutBox2.AutoSize.AutoWidthMode = AutoSizeMode.Chain;
		layoutBox2.NineSlice.Flags = NineSliceFlags.DrawVertically;
		layoutBox2.Children.LayoutAlgorithm = new LayoutTileAlgorithm(LayoutTileAlgorithm.LayoutDirection.Horizontal);
		layoutBox2.Children.BorderPadding = new Borders(10f);
		layoutBox2.Children.WidgetPadding = new Vector2(10f, 10f);
		windowBox.DockedChildren.Add(layoutBox2);
		AddGrabPartButton(layoutBox2, gameGui);
		AddMirrorModeButton(layoutBox2);
		AddSelectPartsButton(layoutBox2, gameGui);
		AddBlueprintsToggle(layoutBox2);
		AddRemovePartButton(layoutBox2, gameGui);
		AddBrushButton(layoutBox2, gameGui);
		AddRepairToolButton(layoutBox2, gameGui);
		// Right-docked column, 200 wide, holding the construct, repair-all and cancel-all buttons
		// stretched top to bottom.
		LayoutBox layoutBox3 = new LayoutBox();
		layoutBox3.DockMode = DockMode.Right;
		layoutBox3.Width = 200f;
		layoutBox3.NineSlice.Flags = NineSliceFlags.None;
		layoutBox3.Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;
		layoutBox3.Children.BorderPadding = new Borders(10f);
		windowBox.DockedChildren.Add(layoutBox3);
		// All four text renderer states (normal, highlighted, pressed, disabled) get the same bold
		// shadow font and 10-unit padding, so the label does not change look between states.
		_constructBtn = new Button(WidgetRules.Instance.GoodButton);
		_constructBtn.SelfActive = false;
		_constructBtn.PercentileRect = new Rect(0f, 0f, 100f, 100f);
		_constructBtn.TextProvider = Garvetix.Localization.Strings.KeyString("BuildBox/Construct");
		_constructBtn.Hotkey = Inputs.Design.Construct;
		_constructBtn.ToolTips.Text = " ";
		_constructBtn.ToolTips.InputDisabledText = " ";
		_constructBtn.ToolTipDisplay = gameGui.ToolTipLabelAboveNoWrap;
		_constructBtn.StateNormalTextRenderer.Font = WidgetRules.Instance.ShadowFont;
		_constructBtn.StateNormalTextRenderer.FontStyle = FontStyle.Bold;
		_constructBtn.StateNormalTextRenderer.XmlFormatting = true;
		_constructBtn.StateNormalTextRenderer.Padding = new Borders(10f);
		_constructBtn.StateHighlightedTextRenderer.Font = WidgetRules.Instance.ShadowFont;
		_constructBtn.StateHighlightedTextRenderer.FontStyle = FontStyle.Bold;
		_constructBtn.StateHighlightedTextRenderer.XmlFormatting = true;
		_constructBtn.StateHighlightedTextRenderer.Padding = new Borders(10f);
		_constructBtn.StatePressedTextRenderer.Font = WidgetRules.Instance.ShadowFont;
		_constructBtn.StatePressedTextRenderer.FontStyle = FontStyle.Bold;
		_constructBtn.StatePressedTextRenderer.XmlFormatting = true;
		_constructBtn.StatePressedTextRenderer.Padding = new Borders(10f);
		_constructBtn.StateDisabledTextRenderer.Font = WidgetRules.Instance.ShadowFont;
		_constructBtn.StateDisabledTextRenderer.FontStyle = FontStyle.Bold;
		_constructBtn.StateDisabledTextRenderer.XmlFormatting = true;
		_constructBtn.StateDisabledTextRenderer.Padding = new Borders(10f);
		_constructBtn.Clicked += OnConstructClicked;
		// Tooltip text for construct is supplied when the tooltip is about to be displayed,
		// through OnConstructTooltipsDisplaying.
		_constructBtn.ToolTips.AboutToBeDisplayed += OnConstructTooltipsDisplaying;
		layoutBox3.AddChild(_constructBtn);
		// Built using _constructBtn as its template; only the text provider and the two handlers
		// are set here.
		_repairAllBtn = new Button(_constructBtn);
		_repairAllBtn.TextProvider = Garvetix.Localization.Strings.KeyString("BuildBox/RepairAll");
		_repairAllBtn.Clicked += OnRepairAllClicked;
		_repairAllBtn.ToolTips.AboutToBeDisplayed += OnRepairAllTooltipsDisplaying;
		layoutBox3.AddChild(_repairAllBtn);
		_cancelAllBtn = new Button(WidgetRules.Instance.BadButton);
		_cancelAllBtn.SelfActive = false;
		_cancelAllBtn.PercentileRect = new Rect(0f, 0f, 100f, 100f);
		_cancelAllBtn.TextProvider = Garvetix.Localization.Strings.KeyString("BuildBox/CancelAll");
		// Cancel-all is bound to the same Construct hotkey as the construct button.
		_cancelAllBtn.Hotkey = Inputs.Design.Construct;
		_cancelAllBtn.ToolTips.TextProvider = Garvetix.Localization.Strings.KeyString("BuildBox/CancelAllTip");
		_cancelAllBtn.ToolTipDisplay = gameGui.ToolTipLabelAbove;
		_cancelAllBtn.StateNormalTextRenderer.Font = WidgetRules.Instance.ShadowFont;
		_cancelAllBtn.StateNormalTextRenderer.FontStyle = FontStyle.Bold;
		_cancelAllBtn.StateNormalTextRenderer.XmlFormatting = true;
		_cancelAllBtn.StateNormalTextRenderer.Padding = new Borders(10f);
		_cancelAllBtn.StateHighlightedTextRenderer.Font = WidgetRules.Instance.ShadowFont;
		_cancelAllBtn.StateHighlightedTextRenderer.FontStyle = FontStyle.Bold;
		_cancelAllBtn.StateHighlightedTextRenderer.XmlFormatting = true;
		_cancelAllBtn.StateHighlightedTextRenderer.Padding = new Borders(10f);
		_cancelAllBtn.StatePressedTextRenderer.Font = WidgetRules.Instance.ShadowFont;
		_cancelAllBtn.StatePressedTextRenderer.FontStyle = FontStyle.Bold;
		_cancelAllBtn.StatePressedTextRenderer.XmlFormatting = true;
		_cancelAllBtn.StatePressedTextRenderer.Padding = new Borders(10f);
		_cancelAllBtn.StateDisabledTextRenderer.Font = WidgetRules.Instance.ShadowFont;
		_cancelAllBtn.StateDisabledTextRenderer.FontStyle = FontStyle.Bold;
		_cancelAllBtn.StateDisabledTextRenderer.XmlFormatting = true;
		_cancelAllBtn.StateDisabledTextRenderer.Padding = new Borders(10f);
		_cancelAllBtn.Clicked += OnCancelAllClicked;
		layoutBox3.AddChild(_cancelAllBtn);
		// The column is active while any of its three buttons is self-active, and hidden when all
		// three are.
		layoutBox3.ComponentToggles[layoutBox3] = new OrToggle(new SelfActiveStateToggle(_constructBtn), new SelfActiveStateToggle(_repairAllBtn), new SelfActiveStateToggle(_cancelAllBtn));
		// AddMenus must run before the per-ship loop, which subscribes to _menu.
		AddMenus(windowBox.TitleBox);
		ShipRules[] ships2 = GameApp.Rules.Ships;
		foreach (ShipRules shipRules in ships2)
		{
			// Each ship type gets its own hidden palette box filling the window, with 34 units of
			// top docked padding and a matching -34 clip padding.
			LayoutBox shipRulesBox = new LayoutBox();
			shipRulesBox.AnchorRect = AnchorPresets.Fill;
			shipRulesBox.NineSlice.Flags = NineSliceFlags.None;
			shipRulesBox.SelfActive = false;
			shipRulesBox.AutoSize.AutoHeightMode = AutoSizeMode.Fill;
			shipRulesBox.DockedChildren.BorderPadding = new Borders(0f, 34f, 0f, 0f);
			shipRulesBox.Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;
			shipRulesBox.Children.ClipPadding = new Borders(0f, -34f, 0f, 0f);
			shipRulesBox.InputBlockMode = InputBlockMode.None;
			windowBox.AddChild(shipRulesBox);
			// _repairToolBtn has to exist by this point; AddRepairToolButton above creates it.
			// Every ship type's palette is hidden while the repair tool is active, and each one
			// returns to the state it had when the tool went away.
			bool wasShipRulesBoxActive = false;
			_repairToolBtn.SelfActivated += delegate
			{
				wasShipRulesBoxActive = shipRulesBox.IsSelfActive;
				shipRulesBox.SelfActive = false;
			};
			_repairToolBtn.SelfDeactivated += delegate
			{
				shipRulesBox.SelfActive = wasShipRulesBoxActive;
			};
			// Row of group tiles for this ship type; it is hidden later if no tile was added to
			// it.
			LayoutBox groupTilesBox = new LayoutBox();
			groupTilesBox.CopySettingsFrom(WidgetRules.Instance.HollowWidget);
			groupTilesBox.DockMode = DockMode.Top;
			groupTilesBox.AutoSize.AutoWidthMode = AutoSizeMode.Chain;
			groupTilesBox.NineSlice.Flags = NineSliceFlags.DrawVertically;
			groupTilesBox.Children.LayoutAlgorithm = new LayoutTileAlgorithm(LayoutTileAlgorithm.LayoutDirection.Horizontal, true, 2);
			groupTilesBox.Children.BorderPadding = new Borders(10f);
			groupTilesBox.Children.WidgetPadding = new Vector2(10f, 10f);
			shipRulesBox.DockedChildren.Add(groupTilesBox);
			ListBox listBox = new ListBox(WidgetRules.Instance.TabBox.TabsListBox);
			listBox.Children.BorderPadding = new Borders(10f, 10f, 10f, 0f);
			shipRulesBox.AddChild(listBox);
			// The tab list is registered under its ship type so it can be looked up by rules.
			_groupButtonsBoxes.Add(shipRules, listBox);
			Widget groupButtonsPadding = new Widget();
			groupButtonsPadding.DockMode = DockMode.Top;
			listBox.DockedChildren.Add(groupButtonsPadding);
			// The handler is subscribed inside the loop, once per ship type. The direct call with
			// null sender and args applies the current menu rect immediately instead of waiting
			// for the first change.
			_menu.ScreenRectChanged += OnMenuRectChanged;
			OnMenuRectChanged(null, null);
			// Caches one ScrollBox per editor group for this ship type only, shared by every
			// GetPartGroup call below. tempList collects (index, item) pairs that become the tab
			// entries.
			Dictionary<ID<EditorGroupRules>, ScrollBox> dictionary = new Dictionary<ID<EditorGroupRules>, ScrollBox>();
			using TempList<(int, ImageListItem)> tempList = TempList<(int, ImageListItem)>.Alloc();
			for (int j = 0; j < shipRules.Parts.Length; j++)
			{
				PartRules partRules = shipRules.Parts[j];
				// Parts not marked buildable get no button.
				if (!partRules.IsBuildable)
				{
					continue;
				}
				// A part with several editor groups gets one button in each group. A part with
				// null EditorGroups goes to the group GetPartGroup returns for a null id.
				if (partRules.EditorGroups != null)
				{
					ID<EditorGroupRules>[] editorGroups = partRules.EditorGroups;
					foreach (ID<EditorGroupRules> editorGroup in editorGroups)
					{
						AddPartButton(partRules, GetPartGroup(dictionary, groupTilesBox, editorGroup, shipRulesBox, tempList), gameGui, j);
					}
				}
				else
				{
					AddPartButton(partRules, GetPartGroup(dictionary, groupTilesBox, null, shipRulesBox, tempList), gameGui, j);
				}
			}
			for (int k = 0; k < shipRules.Doors.Length; k++)
			{
				DoorRules doorRules = shipRules.Doors[k];
				// Doors follow the same rules as parts: unbuildable ones are skipped, and each
				// listed group gets its own button.
				if (!doorRules.IsBuildable)
				{
					continue;
				}
				if (doorRules.EditorGroups != null)
				{
					ID<EditorGroupRules>[] editorGroups = doorRules.EditorGroups;
					foreach (ID<EditorGroupRules> editorGroup2 in editorGroups)
					{
						AddDoorButton(doorRules, GetPartGroup(dictionary, groupTilesBox, editorGroup2, shipRulesBox, tempList), gameGui, k);
					}
				}
				else
				{
					AddDoorButton(doorRules, GetPartGroup(dictionary, groupTilesBox, null, shipRulesBox, tempList), gameGui, k);
				}
			}
			// Items are added to the tab list sorted by their stored int. OrderBy is a stable
			// sort, so items with equal values keep the order they were collected in.
			foreach (var potentialButton in tempList.OrderBy(((int Index, ImageListItem Item) t) => t.Index))
			{
				ImageListItem item = potentialButton.Item2;
				listBox.AddChild(item);
			}
			// Hides the tile row when no group placed a tile in it.
			if (groupTilesBox.Children.Count == 0)
			{
				groupTilesBox.SelfActive = false;
			}
			// Selects the first tab so a freshly shown palette always has an open group; an empty
			// tab list is left with nothing selected.
			if (listBox.Children.Count > 0)
			{
				listBox.Children[0].IsSelected = true;
			}
			// Each ship type adds its own padding handler to _updatingUIState.
			_updatingUIState += OnShipRulesBoxOnUpdatingUIState;
			// Ends this ship's iteration. The local function below is only a declaration captured
			// by the subscription above and does not run here.
			continue;

			// Adjusts the space above the tab list to the button column currently showing. With
			// the 34-unit base padding: construct active gives 34, repair-all active gives 105,
			// and neither gives 174. Construct is tested first, so it wins if both are active.
			void OnShipRulesBoxOnUpdatingUIState()
			{
				if (_constructBtn.IsSelfActive)
				{
					groupButtonsPadding.Height = shipRulesBox.DockedChildren.BorderPadding.Y;
				}
				else if (_repairAllBtn.IsSelfActive)
				{
					groupButtonsPadding.Height = shipRulesBox.DockedChildren.BorderPadding.Y + 71f;
				}
				else
				{
					groupButtonsPadding.Height = shipRulesBox.DockedChildren.BorderPadding.Y + 140f;
				}
			}
		}
		// The total mass label shows only while the expander is selected and the blueprints toggle
		// is not selected; this relies on _blueprintsToggle having been created by
		// AddBlueprintsToggle.
		_totalMass.ComponentToggles[_totalMass] = new AndToggle(new SelectionStateToggle(toggleButton.SelectionController), new SelectionStateToggle(_blueprintsToggle.SelectionController, selected: false));
		// Activation handlers are attached last, after every widget they may touch exists.
		SelfActivated += OnSelfActivated;
		SelfDeactivated += OnSelfDeactivated;
		// OnUpdatingUIState is registered through BeforeInputWhileActive, so it is tied to this
		// toolbox's active state.
		this.BeforeInputWhileActive(OnUpdatingUIState);
		// Drag-enter events from the whole GUI are routed to this toolbox.
		gameGui.DragEnter += OnDragEnter;
	}
}
