/*
 * Builds and runs the ship HUD: a bottom row of tool buttons, the ships and parts cards, and the
 * build, paint, repair, crew and any added toolboxes. The constructor puts each toolbox button
 * into one shared selection manager, so at most one of those toolboxes is open at a time. It also
 * links each toolbox's own activation events back to its button's selection. Every frame before
 * input, OnUpdatingUIState reads the player's selection and the toolbox states. From these it
 * picks which card shows, which buttons are visible or enabled, where the button row sits and what
 * bounds tutorials get, and it slides widgets out and in when the visible card switches. Static
 * button templates get handlers that give each copied button a disabled-icon shader and, for mode
 * buttons, a close icon shown while selected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garvetix.Game.Gui;
using Garvetix.Game.Gui.Crew;
using Garvetix.Game.Gui.Paint;
using Garvetix.Gui;
using Garvetix.Input;
using Garvetix.Localization;
using Garvetix.Ships;
using Halfling;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Gui.Animation;
using Halfling.Gui.Components;
using Halfling.Gui.Components.Graphics;
using Halfling.Gui.Components.Rects;
using Halfling.Gui.Components.Selection;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Components.ToolTips;
using Halfling.Gui.Components.Toggles;
using Halfling.Gui.Triggers.TweenTriggers;
using Halfling.Input;
using Halfling.Timing;
using GameRoot = Garvetix.Game.GameRoot;

namespace Garvetix.Game.Gui
{
	/// <summary>
	/// Starts self-inactive; OnUpdatingUIState turns it on only while the map is not fully shown
	/// and there is a ship or part to display.
	/// </summary>
	internal class ShipGui : LayoutBox
	{
		/// <summary>
		/// Duration and horizontal distance of the card-switch slide used by the TransitionActive
		/// methods.
		/// </summary>
		public const float TWEEN_INTERVAL = 0.15f;
		public const float TWEEN_DISTANCE = 150f;
		public ShipGui(GameRoot game, GameGui gameGui)
		{
			if (game == null)
			{
				throw new ArgumentNullException("game");
			}
			if (gameGui == null)
			{
				throw new ArgumentNullException("gameGui");
			}
			Game = game;
			base.Name = "ShipGui";
			base.NineSlice.Flags = NineSliceFlags.None;
			base.AnchorRect = AnchorPresets.Fill;
			base.InputBlockMode = InputBlockMode.None;
			base.SelfActive = false;
			base.RenderSettings.PerformanceMode = Halfling.Graphics.RenderTrees.RenderPerformanceMode.Dynamic;
			base.Components.Add(WidgetFader.ShowWhenMapHidden(game, false, true, new Vector2(0f, 200f)));
			// With at most one selected and DeselectExisting, selecting a toolbox button deselects
			// the previous one, which closes its toolbox; zero selected means no toolbox open.
			_toolboxSelectionManager = new SelectionManager
			{
				MinSelected = 0,
				MaxSelected = 1,
				MaxSelectedMode = MaxSelectedMode.DeselectExisting
			};
			// The row's screen rect is reassigned every frame in OnUpdatingUIState to sit above
			// the highest card or toolbox; Height 70 is the row height used there.
			_toolButtonsBox = new LayoutBox();
			_toolButtonsBox.Height = 70f;
			_toolButtonsBox.NineSlice.Flags = NineSliceFlags.None;
			_toolButtonsBox.InputBlockMode = InputBlockMode.None;
			_toolButtonsBox.AnchorRect = AnchorPresets.BottomLeft;
			_toolButtonsBox.Children.LayoutAlgorithm = LayoutAlgorithms.TileBottomLeftHorizontal;
			_toolButtonsBox.Children.BorderPadding = new Borders(10f);
			_toolButtonsBox.Children.WidgetPadding = new Vector2(10f, 10f);
			_toolButtonsBox.ToolTipDisplay = gameGui.ToolTipLabelAbove;
			WidgetRules.AddWidgetLocationTweens(_toolButtonsBox, 0.1f);
			AddChild(_toolButtonsBox);
			// Shown only together with the parts card; clicking it clears the selected parts.
			_cancelBtn = new ImageButton(Rules.CancelPartSelectionIcon, ShipGui.SHIP_BUTTON);
			_cancelBtn.StateNormalNineSlice.Flags = NineSliceFlags.All;
			_cancelBtn.StateHighlightedNineSlice.Flags = NineSliceFlags.All;
			_cancelBtn.StatePressedNineSlice.Flags = NineSliceFlags.All;
			_cancelBtn.StateDisabledNineSlice.Flags = NineSliceFlags.All;
			_cancelBtn.ImageRectController.InnerRectMode = InnerRectMode.InToOut;
			_cancelBtn.ImageSprite.ScaleMode = SpriteScaleMode.ScaleFit;
			_cancelBtn.ToolTips.TextProvider = Strings.KeyString("Hud/CancelPartSelectTip");
			_cancelBtn.Clicked += OnCancelClicked;
			_toolButtonsBox.AddChild(_cancelBtn);
			gameGui.IndicatorBlockers.Add(_cancelBtn);
			// Made from the closeable mode template, so the static handlers give it the close icon
			// and the disabled-input shader.
			RepairButton = new ToggledImageButton(Rules.Repairs.ToolIcon, CLOSEABLE_MODE_BUTTON);
			RepairButton.SelectionController.EnableDeselect = true;
			RepairButton.SelectionController.SelectionManager = _toolboxSelectionManager;
			RepairButton.ToolTips.TextProvider = Strings.KeyString("Hud/RepairTip");
			RepairButton.InputStateController.Hotkey = Garvetix.Input.Inputs.Repair.OpenClose;
			_toolButtonsBox.AddChild(RepairButton);
			gameGui.IndicatorBlockers.Add(RepairButton);
			BuildButton = new ToggledImageButton(Rules.Build.EditShipToolIcon, CLOSEABLE_MODE_BUTTON);
			BuildButton.SelectionController.EnableDeselect = true;
			BuildButton.SelectionController.SelectionManager = _toolboxSelectionManager;
			BuildButton.ToolTips.TextProvider = Strings.KeyString("Hud/BuildTip");
			BuildButton.InputStateController.Hotkey = Garvetix.Input.Inputs.Design.BuildOpen;
			// The build button swaps its hotkey between the open and close bindings as it is
			// selected and deselected.
			BuildButton.Selected += delegate
			{
				BuildButton.InputStateController.Hotkey = Garvetix.Input.Inputs.Design.BuildClose;
			};
			BuildButton.Deselected += delegate
			{
				BuildButton.InputStateController.Hotkey = Garvetix.Input.Inputs.Design.BuildOpen;
			};
			_toolButtonsBox.AddChild(BuildButton);
			gameGui.IndicatorBlockers.Add(BuildButton);
			PaintButton = new ToggledImageButton(Rules.Paint.PaintShipToolIcon, CLOSEABLE_MODE_BUTTON);
			PaintButton.SelectionController.EnableDeselect = true;
			PaintButton.SelectionController.SelectionManager = _toolboxSelectionManager;
			PaintButton.ToolTips.TextProvider = Strings.KeyString("Hud/PaintTip");
			PaintButton.ToolTips.InputDisabledTextProvider = Strings.KeyString("Hud/SelectSingleShip");
			PaintButton.InputStateController.Hotkey = Garvetix.Input.Inputs.Design.PaintOpenClose;
			_toolButtonsBox.AddChild(PaintButton);
			gameGui.IndicatorBlockers.Add(PaintButton);
			CrewButton = new ToggledImageButton(Rules.Crew.ToolIcon, CLOSEABLE_MODE_BUTTON);
			CrewButton.StateNormalTextRenderer.HAlignment = Halfling.Graphics.Text.HAlignment.Left;
			CrewButton.StateNormalTextRenderer.VAlignment = Halfling.Graphics.Text.VAlignment.Bottom;
			CrewButton.StateNormalTextRenderer.Color = WidgetRules.Instance.AlertTextColor;
			CrewButton.StateNormalTextRenderer.FontStyle = Halfling.Graphics.Text.FontStyle.Bold;
			CrewButton.StateNormalTextRenderer.Padding = new Borders(2f, 0f, 0f, 0f);
			CrewButton.StateHighlightedTextRenderer.HAlignment = Halfling.Graphics.Text.HAlignment.Left;
			CrewButton.StateHighlightedTextRenderer.VAlignment = Halfling.Graphics.Text.VAlignment.Bottom;
			CrewButton.StateHighlightedTextRenderer.Color = WidgetRules.Instance.AlertTextColor;
			CrewButton.StateHighlightedTextRenderer.Padding = new Borders(2f, 0f, 0f, 0f);
			CrewButton.StateHighlightedTextRenderer.FontStyle = Halfling.Graphics.Text.FontStyle.Bold;
			CrewButton.StatePressedTextRenderer.HAlignment = Halfling.Graphics.Text.HAlignment.Left;
			CrewButton.StatePressedTextRenderer.VAlignment = Halfling.Graphics.Text.VAlignment.Bottom;
			CrewButton.StatePressedTextRenderer.Color = WidgetRules.Instance.AlertTextColor;
			CrewButton.StatePressedTextRenderer.Padding = new Borders(2f, 0f, 0f, 0f);
			CrewButton.StatePressedTextRenderer.FontStyle = Halfling.Graphics.Text.FontStyle.Bold;
			CrewButton.StateDisabledTextRenderer.HAlignment = Halfling.Graphics.Text.HAlignment.Left;
			CrewButton.StateDisabledTextRenderer.VAlignment = Halfling.Graphics.Text.VAlignment.Bottom;
			CrewButton.StateDisabledTextRenderer.FontStyle = Halfling.Graphics.Text.FontStyle.Bold;
			CrewButton.StateDisabledTextRenderer.Padding = new Borders(2f, 0f, 0f, 0f);
			CrewButton.SelectionController.EnableDeselect = true;
			CrewButton.SelectionController.SelectionManager = _toolboxSelectionManager;
			CrewButton.ToolTips.TextProvider = Strings.KeyString("Hud/CrewTip");
			CrewButton.ToolTips.InputDisabledTextProvider = Strings.KeyString("Hud/SelectSingleShip");
			CrewButton.InputStateController.Hotkey = Garvetix.Input.Inputs.Crew.OpenClose;
			_toolButtonsBox.AddChild(CrewButton);
			gameGui.IndicatorBlockers.Add(CrewButton);
			// Not in the toolbox selection manager, so it toggles independently of the toolboxes
			// and CloseOpenToolboxes leaves it alone.
			_shipInteriorToggle = new ToggledImageButton(Rules.RoofToggleOnIcon, ShipGui.TOGGLED_SHIP_BUTTON);
			_shipInteriorToggle.SelectionController.EnableDeselect = true;
			_shipInteriorToggle.ToolTips.TextProvider = Strings.KeyString("Hud/InteriorTip");
			_shipInteriorToggle.ToolTips.InputDisabledTextProvider = Strings.KeyString("Hud/SelectShip");
			_shipInteriorToggle.InputStateController.Hotkey = Garvetix.Input.Inputs.View.ToggleInteriors;
			_toolButtonsBox.AddChild(_shipInteriorToggle);
			gameGui.IndicatorBlockers.Add(_shipInteriorToggle);
			// Fades the toggle over 0.1 s as its self-active state changes: the colour influencer
			// pulls toward transparent with weight 1 minus the trigger weight, so at full weight
			// the toggle is drawn unchanged.
			_shipInteriorToggle.Triggers.Add(new WidgetSelfActiveTweenTrigger(delegate(Widget widget, InfluencerWeightFunc weightFunc)
			{
				widget.Animator.AddActiveInfluencer(new ColorInfluencer(Halfling.Graphics.Color.TransparentWhite, () => 1f - weightFunc(), true, ColorChannelMask.All));
			})
			{
				InTime = new Halfling.Timing.Time(0.1f),
				OutTime = new Halfling.Timing.Time(0.1f),
				DontAnimateAtFull = true
			});
			// A second toggle built with the first as template and placed in the same row;
			// OnUpdatingUIState shows this one with the parts card and the first one otherwise.
			_partInteriorToggle = new ToggledImageButton(_shipInteriorToggle);
			_toolButtonsBox.AddChild(_partInteriorToggle);
			gameGui.IndicatorBlockers.Add(_partInteriorToggle);
			// All four handlers write the shared Settings.ShowInteriors: selecting a toggle shows
			// the roof-off icon and sets it true, deselecting restores the roof-on icon and sets
			// it false.
			_shipInteriorToggle.Selected += delegate
			{
				_shipInteriorToggle.ImageSprite.CopySpriteFrom(Rules.RoofToggleOffIcon);
				Settings.ShowInteriors = true;
			};
			_shipInteriorToggle.Deselected += delegate
			{
				_shipInteriorToggle.ImageSprite.CopySpriteFrom(Rules.RoofToggleOnIcon);
				Settings.ShowInteriors = false;
			};
			_partInteriorToggle.Selected += delegate
			{
				_partInteriorToggle.ImageSprite.CopySpriteFrom(Rules.RoofToggleOffIcon);
				Settings.ShowInteriors = true;
			};
			_partInteriorToggle.Deselected += delegate
			{
				_partInteriorToggle.ImageSprite.CopySpriteFrom(Rules.RoofToggleOnIcon);
				Settings.ShowInteriors = false;
			};
			// Both start in step with the stored setting; OnUpdatingUIState re-syncs them every
			// frame, so toggling one updates the other on the next frame.
			_shipInteriorToggle.IsSelected = Settings.ShowInteriors;
			_partInteriorToggle.IsSelected = Settings.ShowInteriors;
			// Both cards share one bounds provider offset from the game GUI's scaled bounds.
			IRectProvider boundsProvider = new OffsetRectProvider(gameGui.ScaledBoundsProvider, 0f, 0f, -200f, 0f);
			ShipsCard = new ShipsCard(Game, gameGui, boundsProvider);
			ShipsCard.SelfActive = false;
			AddChild(ShipsCard);
			gameGui.IndicatorBlockers.Add(ShipsCard);
			PartsCard = new PartsCard(Game, gameGui, boundsProvider);
			PartsCard.SelfActive = false;
			AddChild(PartsCard);
			gameGui.IndicatorBlockers.Add(PartsCard);
			BuildToolbox = new BuildToolbox(Game, gameGui);
			AddChild(BuildToolbox);
			// Unlike the other toolboxes, the build toolbox is activated from the button's
			// Selected event, and on deselect the handler below awaits RequestClose before acting.
			BuildButton.Selected += delegate
			{
				BuildToolbox.SelfActive = true;
			};
			BuildButton.Deselected += async delegate
			{
				bool result = await BuildToolbox.RequestClose();
				if (!result)
				{
					BuildToolbox.SelfActive = false;
					Garvetix.Ships.Ship singleSelectedShip = Sim.PlayerInput.GetSingleSelectedShip(true);
					if (singleSelectedShip?.Sim == Sim)
					{
						BuildButton.IsSelected = true;
					}
				}
			};
			// The toolbox opening or closing by itself, not through the button, keeps the button's
			// selection in step; each toolbox below uses the same pattern.
			BuildToolbox.SelfActivated += delegate
			{
				BuildButton.IsSelected = true;
			};
			BuildToolbox.SelfDeactivated += delegate
			{
				BuildButton.IsSelected = false;
			};
			PaintToolbox = new PaintToolbox(Game, gameGui);
			AddChild(PaintToolbox);
			// The SelectionStateToggle turns the paint toolbox on and off with the button's
			// selection state; repair and crew below do the same.
			PaintButton.ComponentToggles[PaintToolbox] = new SelectionStateToggle(PaintButton.SelectionController, true);
			PaintToolbox.SelfActivated += delegate
			{
				PaintButton.IsSelected = true;
			};
			PaintToolbox.SelfDeactivated += delegate
			{
				PaintButton.IsSelected = false;
			};
			RepairToolbox = new RepairToolbox(Game, gameGui);
			AddChild(RepairToolbox);
			gameGui.IndicatorBlockers.Add(RepairToolbox);
			RepairButton.ComponentToggles[RepairToolbox] = new SelectionStateToggle(RepairButton.SelectionController, true);
			RepairToolbox.SelfActivated += delegate
			{
				RepairButton.IsSelected = true;
			};
			RepairToolbox.SelfDeactivated += delegate
			{
				RepairButton.IsSelected = false;
			};
			CrewToolbox = new CrewToolbox(Game, gameGui);
			AddChild(CrewToolbox);
			CrewButton.ComponentToggles[CrewToolbox] = new SelectionStateToggle(CrewButton.SelectionController, true);
			CrewToolbox.SelfActivated += delegate
			{
				CrewButton.IsSelected = true;
			};
			CrewToolbox.SelfDeactivated += delegate
			{
				CrewButton.IsSelected = false;
			};
			// The resources toolbox goes through AddToolbox; its button's visibility follows
			// showToolButtons each frame through UpdatingToolboxButtons, since OnUpdatingUIState
			// only sets the built-in buttons directly.
			ToggledImageButton resourcesButton = new ToggledImageButton(Rules.Resources.ToolIcon, CLOSEABLE_MODE_BUTTON);
			resourcesButton.ToolTips.TextProvider = Strings.KeyString("Hud/ResourcesTip");
			resourcesButton.InputStateController.Hotkey = Garvetix.Input.Inputs.Resources.OpenClose;
			AddToolbox(gameGui, resourcesButton, new Garvetix.Game.Gui.Resources.ResourcesToolbox(Game, gameGui));
			UpdatingToolboxButtons += shown => resourcesButton.SelfActive = shown;
			// Runs the per-frame state pass before each frame's input is handled.
			base.BeforeFrameInput += OnUpdatingUIState;
		}

		/// <summary>
		/// Static field initializers run before this body, so the templates declared below already
		/// exist here. The handlers receive the widget the template's settings were copied to as
		/// DestWidget.
		/// </summary>
		static ShipGui()
		{
			CLOSEABLE_MODE_BUTTON.SettingsCopied += OnShipButtonSettingsCopied;
			// Mode buttons also get a close icon drawn on the selected-state nine-slice, enabled
			// only while the button is selected.
			CLOSEABLE_MODE_BUTTON.SettingsCopied += delegate(object sender, SettingsCopiedEventArgs args)
			{
				ToggledImageButton toggledImageButton = (ToggledImageButton)args.DestWidget;
				WidgetSingleSprite widgetSingleSprite = new WidgetSingleSprite(toggledImageButton.StateNormalSelectedNineSlice, GameApp.Rules.Game.GameGui.CloseHudButtonIcon);
				toggledImageButton.Components.Add(widgetSingleSprite);
				toggledImageButton.ComponentToggles[widgetSingleSprite] = new SelectionStateToggle(toggledImageButton.SelectionController, true);
			};
			SHIP_BUTTON.SettingsCopied += OnShipButtonSettingsCopied;
			TOGGLED_SHIP_BUTTON.SettingsCopied += OnShipButtonSettingsCopied;
			SELECTABLE_SHIP_BUTTON.SettingsCopied += OnShipButtonSettingsCopied;
		}

		/// <summary>
		/// Templates passed to the button constructors; each is 50 by 50.
		/// </summary>
		public static readonly ToggledImageButton CLOSEABLE_MODE_BUTTON = new ToggledImageButton(WidgetRules.Instance.HudModeButton)
		{
			Size = new Vector2(50f, 50f)
		};

		public static readonly ImageButton SHIP_BUTTON = new ImageButton(null, WidgetRules.Instance.HudImageButton)
		{
			Size = new Vector2(50f, 50f)
		};

		public static readonly ToggledImageButton TOGGLED_SHIP_BUTTON = new ToggledImageButton(null, WidgetRules.Instance.HudSwitchButton)
		{
			Size = new Vector2(50f, 50f)
		};

		public static readonly ImageListItem SELECTABLE_SHIP_BUTTON = new ImageListItem(null, WidgetRules.Instance.SelectableHudImageButton)
		{
			Size = new Vector2(50f, 50f)
		};

		// The command-card and mode-button names of the templates above.
		public static ToggledImageButton SHIP_UI_MODE_BUTTON => CLOSEABLE_MODE_BUTTON;
		public static ImageButton SHIP_COMMAND_BUTTON => SHIP_BUTTON;
		public static ImageButton SHIP_POPOUT_BUTTON => SHIP_BUTTON;
		public static ImageListItem SHIP_COMMAND_SELECTABLE => SELECTABLE_SHIP_BUTTON;

		/// <summary>
		/// Starts at Rect.Zero; OnUpdatingUIState sets it every frame, to the full scaled bounds
		/// while hidden or to the area above the button row otherwise.
		/// </summary>
		private readonly Halfling.Gui.Components.Rects.SimpleRectProvider _tutorialBoundsProvider = new Halfling.Gui.Components.Rects.SimpleRectProvider(Halfling.Geometry.Rect.Zero, null);

		private readonly SelectionManager _toolboxSelectionManager;

		private readonly LayoutBox _toolButtonsBox;

		private readonly ImageButton _cancelBtn;

		private readonly ToggledImageButton _shipInteriorToggle;

		private readonly ToggledImageButton _partInteriorToggle;

		/// <summary>
		/// Guards FlashCancelButton so a call during a running flash does not start a second flash
		/// loop.
		/// </summary>
		private bool _isFlashingCancelBtn;

		/// <summary>
		/// Toolboxes added through AddToolbox; each also implements IShipToolbox, which the casts
		/// in this class rely on.
		/// </summary>
		private readonly List<Widget> _addedToolboxes = new List<Widget>();

		public GameRoot Game { get; }

		public Garvetix.Simulation.SimRoot Sim => Game.Sim;

		public GameGuiRules Rules => Game.Rules.GameGui;

		/// <summary>
		/// Counts the repair toolbox, unlike HasOpenFullScreenToolbox.
		/// </summary>
		public bool HasOpenToolbox => BuildToolbox.SelfActive || PaintToolbox.SelfActive || RepairToolbox.SelfActive || CrewToolbox.SelfActive || _addedToolboxes.Any(t => t.SelfActive);

		/// <summary>
		/// True while a toolbox that takes the whole screen is open: build, paint, crew, or an added
		/// toolbox that does not leave the ship card showing.
		/// </summary>
		public bool HasOpenFullScreenToolbox => BuildToolbox.SelfActive || PaintToolbox.SelfActive || CrewToolbox.SelfActive || _addedToolboxes.Any(t => t.SelfActive && !((IShipToolbox)t).ShowShipCardWhenVisible);

		/// <summary>
		/// Raised each frame the tool buttons are updated, with whether the ship tool buttons are shown,
		/// so the buttons of added toolboxes can follow.
		/// </summary>
		public event ToolboxButtonsUpdater UpdatingToolboxButtons;

		public ToggledImageButton BuildButton { get; }

		public ToggledImageButton PaintButton { get; }

		public ToggledImageButton RepairButton { get; }

		public ToggledImageButton CrewButton { get; }

		public BuildToolbox BuildToolbox { get; }

		public PaintToolbox PaintToolbox { get; }

		public RepairToolbox RepairToolbox { get; }

		public CrewToolbox CrewToolbox { get; }

		public ShipsCard ShipsCard { get; }

		public PartsCard PartsCard { get; }

		public Halfling.Gui.Components.Rects.IRectProvider TutorialBoundsProvider => _tutorialBoundsProvider;

		/// <summary>
		/// A non-null override wins over the stored setting; null falls back to it.
		/// </summary>
		public bool IsShowingShipInteriors => OverrideShowShipInteriors ?? Settings.ShowInteriors;

		public bool? OverrideShowShipInteriors { get; set; }

		/// <summary>
		/// Adds a mode's toolbox with its button. The button joins the tool button row and the toolbox
		/// selection, so it opens and closes the toolbox like the built-in ones and is deselected when
		/// another toolbox opens; the toolbox opening or closing itself keeps the button in step.
		/// </summary>
		public void AddToolbox<T>(GameGui gameGui, ToggledImageButton button, T toolbox) where T : Widget, IShipToolbox
		{
			if (gameGui == null)
			{
				throw new ArgumentNullException("gameGui");
			}
			if (button == null)
			{
				throw new ArgumentNullException("button");
			}
			if (toolbox == null)
			{
				throw new ArgumentNullException("toolbox");
			}
			button.SelectionController.EnableDeselect = true;
			button.SelectionController.SelectionManager = _toolboxSelectionManager;
			_toolButtonsBox.AddChild(button);
			gameGui.IndicatorBlockers.Add(button);
			AddChild(toolbox);
			button.ComponentToggles[toolbox] = new SelectionStateToggle(button.SelectionController, true);
			toolbox.SelfActivated += delegate
			{
				button.IsSelected = true;
			};
			toolbox.SelfDeactivated += delegate
			{
				button.IsSelected = false;
			};
			// Recorded so HasOpenToolbox, AdjustViewingRect and OnUpdatingUIState include it.
			_addedToolboxes.Add(toolbox);
		}

		/// <summary>
		/// Clearing the selection deselects every toolbox button, and their toggles or Deselected
		/// handlers close the toolboxes. Returns true only if a button was selected; the interior
		/// toggles are not in this manager and stay as they are.
		/// </summary>
		public bool CloseOpenToolboxes()
		{
			if (_toolboxSelectionManager.SelectedCount > 0)
			{
				_toolboxSelectionManager.ClearSelected();
				return true;
			}
			return false;
		}

		/// <summary>
		/// Each active toolbox may change viewRect in turn: build, paint, crew, then added
		/// toolboxes in the order added, each seeing the previous result. The repair toolbox is not
		/// consulted.
		/// </summary>
		public void AdjustViewingRect(ref Rect viewRect)
		{
			if (BuildToolbox.IsActive)
			{
				BuildToolbox.AdjustViewingRect(ref viewRect);
			}
			if (PaintToolbox.IsActive)
			{
				PaintToolbox.AdjustViewingRect(ref viewRect);
			}
			if (CrewToolbox.IsActive)
			{
				CrewToolbox.AdjustViewingRect(ref viewRect);
			}
			foreach (Widget toolbox in _addedToolboxes)
			{
				if (toolbox.IsActive)
				{
					((IShipToolbox)toolbox).AdjustViewingRect(ref viewRect);
				}
			}
		}

		/// <summary>
		/// Plays the error sound on every call but flashes only when no flash is running. Each of
		/// Rules.ErrorFlashCount rounds tints the icon, waits ErrorFlashInterval, restores it and
		/// waits again; 3 rounds at 0.1 s take 0.6 s. Being async void, callers cannot await it.
		/// </summary>
		public async void FlashCancelButton()
		{
			Game.Gui.PlayErrorSound();
			if (!_isFlashingCancelBtn)
			{
				_isFlashingCancelBtn = true;
				// Saved once before the loop so every round restores the same colour.
				Halfling.Graphics.Color originalColor = _cancelBtn.ImageSprite.VertexColor;
				for (int i = 0; i < Rules.ErrorFlashCount; i++)
				{
					_cancelBtn.ImageSprite.VertexColor = new Halfling.Graphics.Color(2f, 0f, 0f, 2f);
					await Halfling.App.Clock.UntilElapsed(Rules.ErrorFlashInterval);
					_cancelBtn.ImageSprite.VertexColor = originalColor;
					await Halfling.App.Clock.UntilElapsed(Rules.ErrorFlashInterval);
				}
				_isFlashingCancelBtn = false;
			}
		}

		/// <summary>
		/// Order matters here: the Off transitions run before the cards' SelfActive changes, to
		/// animate the outgoing widgets. The On transitions run after buttons are updated, to
		/// animate the incoming ones. The button row is placed from card and toolbox rects after
		/// their activity is set.
		/// </summary>
		private void OnUpdatingUIState(object sender, EventArgs e)
		{
			// Each of these counts a toolbox as covering the screen only once it is self-active and
			// its fade-in has reached full alpha (A >= 1), so the global HUD stays visible while
			// the toolbox is still fading in.
			bool buildToolboxShown = BuildToolbox.SelfActive && BuildToolbox.RenderSettings.ColorScale.A >= 1f;
			bool paintToolboxShown = PaintToolbox.SelfActive && PaintToolbox.RenderSettings.ColorScale.A >= 1f;
			bool crewToolboxShown = CrewToolbox.SelfActive && CrewToolbox.RenderSettings.ColorScale.A >= 1f;
			// The global HUD is shown only when no build, paint or crew toolbox (nor an added one
			// that hides the ship card) is fully shown; the repair toolbox never hides it.
			bool addedToolboxShown = _addedToolboxes.Any(t => t.SelfActive && t.RenderSettings.ColorScale.A >= 1f && !((IShipToolbox)t).ShowShipCardWhenVisible);
			bool noToolboxShown = !(buildToolboxShown || paintToolboxShown || crewToolboxShown || addedToolboxShown);
			// Hides the global HUD while a covering toolbox is fully shown.
			Game.Gui.GlobalGui.SelfActive = noToolboxShown;
			bool hasShipsToDisplay = ShipsCard.HasShipsToDisplay();
			bool hasPartsToDisplay = PartsCard.HasPartsToDisplay();
			// The whole GUI shows only while the map is not fully displayed and there is a ship or
			// part to show.
			base.SelfActive = Game.MapDisplayFactor < 1f && (hasShipsToDisplay || hasPartsToDisplay);
			if (!base.SelfActive)
			{
				// While hidden, tutorials get the full bounds, direct control is turned off and
				// any open toolbox is closed, then the pass stops early.
				_tutorialBoundsProvider.ScreenRect = Game.Gui.ScaledBoundsProvider.ScreenRect;
				ShipsCard.DirectControlEnabled = false;
				CloseOpenToolboxes();
				return;
			}
			Garvetix.Ships.Ship singleSelectedShip = Sim.PlayerInput.GetSingleSelectedShip(true);
			// Parts take priority: with both ships and parts, only the parts card shows; neither
			// card shows while a covering toolbox is shown.
			bool showPartsCard = noToolboxShown && hasPartsToDisplay;
			bool showShipsCard = noToolboxShown && !showPartsCard && hasShipsToDisplay;
			bool shipsCardWasActive = ShipsCard.SelfActive;
			bool partsCardWasActive = PartsCard.SelfActive;
			// On a card switch, ships to parts slides the old widgets out to the left and parts to
			// ships slides them out to the right.
			if (shipsCardWasActive && showPartsCard)
			{
				TransitionActiveOffLeft();
			}
			else if (partsCardWasActive && showShipsCard)
			{
				TransitionActiveOffRight();
			}
			ShipsCard.SelfActive = showShipsCard;
			PartsCard.SelfActive = showPartsCard;
			// Tool buttons appear only with ships and no parts to display, and at least one
			// selected commandable ship.
			bool showToolButtons = hasShipsToDisplay && !hasPartsToDisplay && Sim.PlayerInput.SelectedCommandableShips.Any();
			bool anyNeedsRepairs = showToolButtons && Sim.PlayerInput.SelectedCommandableShips.Any((Garvetix.Ships.Ship s) => s.NeedsRepairs);
			bool allConstructionLegal = Sim.PlayerInput.SelectedCommandableShips.All((Garvetix.Ships.Ship s) => s.IsConstructionLegal);
			// Repair shows with no parts selected, some ship needing repair and build closed; with
			// a single commandable ship it is also hidden while the SuppressRepair input reads
			// true. Build is shown only when repair is not, so the two never share the row.
			RepairButton.SelfActive = Sim.PlayerInput.SelectedParts.Count == 0 && anyNeedsRepairs && (Sim.PlayerInput.SelectedCommandableShips.Count() > 1 || !(bool)Garvetix.Input.Inputs.Repair.SuppressRepair) && !BuildToolbox.SelfActive;
			// Enabled only if every selected commandable ship is construction-legal; while enabled
			// it pulses until selected.
			RepairButton.SelfInputActive = anyNeedsRepairs && allConstructionLegal;
			if (RepairButton.SelfInputActive)
			{
				RepairButton.ImageSprite.Shader = (RepairButton.IsSelected ? null : WidgetRules.Instance.PulsingIconShader);
			}
			else if (!anyNeedsRepairs)
			{
				// The disabled tooltip names the first failing reason, repairs needed before
				// construction legality.
				RepairButton.ToolTips.InputDisabledText = Strings.GetText("Hud/NoRepairsNeeded");
			}
			else if (!allConstructionLegal)
			{
				RepairButton.ToolTips.InputDisabledText = Strings.GetText("Hud/CantRepairInCombat");
			}
			BuildButton.SelfActive = showToolButtons && !RepairButton.SelfActive;
			// Build needs exactly one selected ship and either construction legality, the
			// SuppressRepair input, or an already open build toolbox, which keeps it clickable
			// while open.
			BuildButton.SelfInputActive = singleSelectedShip != null && (singleSelectedShip.IsConstructionLegal || (bool)Garvetix.Input.Inputs.Repair.SuppressRepair || BuildToolbox.SelfActive);
			if (!BuildButton.SelfInputActive)
			{
				// Tooltip reasons are checked in order: no single ship, needs rebuild, not
				// construction-legal; if none applies the previous tooltip text stays.
				if (singleSelectedShip == null)
				{
					BuildButton.ToolTips.InputDisabledText = Strings.GetText("Hud/SelectSingleShip");
				}
				else if (singleSelectedShip.NeedsRebuild)
				{
					BuildButton.ToolTips.InputDisabledText = Strings.GetText("Hud/CantBuildNeedsRepair");
				}
				else if (!singleSelectedShip.IsConstructionLegal)
				{
					BuildButton.ToolTips.InputDisabledText = Strings.GetText("Hud/CantBuildInCombat");
				}
			}
			PaintButton.SelfActive = showToolButtons;
			PaintButton.SelfInputActive = singleSelectedShip != null;
			CrewButton.SelfActive = showToolButtons;
			// Lets added toolbox buttons such as resources take the same visibility as the
			// built-in ones.
			UpdatingToolboxButtons?.Invoke(showToolButtons);
			// Crew needs one selected ship that either accepts local commands or is
			// construction-legal.
			CrewButton.SelfInputActive = singleSelectedShip != null && (singleSelectedShip.Commands.CanExecuteCommandsFromLocalPlayer || singleSelectedShip.IsConstructionLegal);
			if (!CrewButton.SelfInputActive)
			{
				CrewButton.Text = "";
			}
			else if (singleSelectedShip.Crew.RemainingCrewCapacity > 0 && singleSelectedShip.IsConstructionLegal)
			{
				// Pulses only while the crew toolbox is closed and the player can afford at least
				// one crew; the label shows remaining capacity, so a capacity of 3 shows "3".
				CrewButton.ImageSprite.Shader = ((!CrewButton.IsSelected && Game.LocalPlayerSpendableMoney >= GameApp.Rules.Crew.CostPerCrew) ? WidgetRules.Instance.PulsingIconShader : null);
				CrewButton.Text = singleSelectedShip.Crew.RemainingCrewCapacity.ToString();
			}
			else
			{
				CrewButton.ImageSprite.Shader = null;
				CrewButton.Text = "";
			}
			// The cancel button shows exactly when the parts card does.
			_cancelBtn.SelfActive = showPartsCard;
			// The button row sits directly above the highest of the active cards and toolboxes.
			// This starts from the bottom of this GUI's own rect (its children's client rect is laid
			// out only after the frame it is shown in) and takes the smallest Top among them. For
			// example, a card at Top 600 and a toolbox at Top 450 give a row at 450 - 70 = 380.
			float highestTop = base.ScreenRect.Bottom;
			if (ShipsCard.IsActive)
			{
				highestTop = Mathx.Min(highestTop, ShipsCard.ScreenRect.Top);
			}
			if (PartsCard.IsActive)
			{
				highestTop = Mathx.Min(highestTop, PartsCard.ScreenRect.Top);
			}
			if (BuildToolbox.IsActive)
			{
				// Toolboxes are measured by their PrimaryWidget, while the cards and the repair
				// toolbox use their own rects.
				highestTop = Mathx.Min(highestTop, BuildToolbox.PrimaryWidget.ScreenRect.Top);
			}
			if (PaintToolbox.IsActive)
			{
				highestTop = Mathx.Min(highestTop, PaintToolbox.PrimaryWidget.ScreenRect.Top);
			}
			if (RepairToolbox.IsActive)
			{
				highestTop = Mathx.Min(highestTop, RepairToolbox.ScreenRect.Top);
			}
			if (CrewToolbox.IsActive)
			{
				highestTop = Mathx.Min(highestTop, CrewToolbox.PrimaryWidget.ScreenRect.Top);
			}
			foreach (Widget toolbox in _addedToolboxes)
			{
				if (toolbox.IsActive)
				{
					highestTop = Mathx.Min(highestTop, ((IShipToolbox)toolbox).PrimaryWidget.ScreenRect.Top);
				}
			}
			// A full-width row of the box's fixed height placed just above highestTop.
			Rect toolButtonsRect = default(Rect);
			toolButtonsRect.X = 0f;
			toolButtonsRect.Y = highestTop - _toolButtonsBox.Height;
			toolButtonsRect.Width = base.ScreenRect.Width;
			toolButtonsRect.Height = _toolButtonsBox.Height;
			_toolButtonsBox.ScreenRect = toolButtonsRect;
			Rect tutorialBounds = Game.Gui.ScaledBoundsProvider.ScreenRect;
			// Tutorials may use the scaled bounds down to the top of the button row.
			tutorialBounds.Bottom = toolButtonsRect.Top;
			_tutorialBoundsProvider.ScreenRect = tutorialBounds;
			// The interior toggles show only if some selected ship is viewable by the local
			// player.
			bool anyViewable = Sim.PlayerInput.SelectedShips.Any((Garvetix.Ships.Ship s) => s.IsViewableByLocalPlayer);
			_partInteriorToggle.SelfActive = (showPartsCard && anyViewable);
			_partInteriorToggle.SelfInputActive = (Sim.PlayerInput.SelectedShips.Count > 0);
			// Re-synced every frame from the setting, which keeps the two toggles agreeing.
			_partInteriorToggle.IsSelected = Settings.ShowInteriors;
			_shipInteriorToggle.SelfActive = (!_partInteriorToggle.SelfActive && anyViewable && !PaintToolbox.SelfActive && !CrewToolbox.SelfActive);
			_shipInteriorToggle.SelfInputActive = (Sim.PlayerInput.SelectedShips.Count > 0);
			_shipInteriorToggle.IsSelected = Settings.ShowInteriors;
			// Runs after the new card and buttons are active, so the incoming set tweens in from
			// the side opposite to where the old set left.
			if (shipsCardWasActive && showPartsCard)
			{
				TransitionActiveOnRight();
			}
			else if (partsCardWasActive && showShipsCard)
			{
				TransitionActiveOnLeft();
			}
		}

		/// <summary>
		/// Fades outgoing widgets to transparent while sliding them TWEEN_DISTANCE to the right
		/// over TWEEN_INTERVAL; the left variant below slides by the negated distance.
		/// </summary>
		private void TransitionActiveOffRight()
		{
			foreach (Widget widget in GetActiveWidgetsToTransition())
			{
				widget.Animator.TweenColorTo(Halfling.Graphics.Color.TransparentWhite, TWEEN_INTERVAL, null, true, ColorChannelMask.All);
				widget.Animator.TweenOffsetTo(new Vector2(TWEEN_DISTANCE, 0f), TWEEN_INTERVAL, null, true, DimensionMask.X | DimensionMask.Y);
			}
		}

		private void TransitionActiveOffLeft()
		{
			foreach (Widget widget in GetActiveWidgetsToTransition())
			{
				widget.Animator.TweenColorTo(Halfling.Graphics.Color.TransparentWhite, TWEEN_INTERVAL, null, true, ColorChannelMask.All);
				widget.Animator.TweenOffsetTo(new Vector2(-TWEEN_DISTANCE, 0f), TWEEN_INTERVAL, null, true, DimensionMask.X | DimensionMask.Y);
			}
		}

		/// <summary>
		/// Incoming widgets start transparent and TWEEN_DISTANCE to the right and tween back to
		/// their normal colour and place, so they arrive from the right; the left variant mirrors
		/// this.
		/// </summary>
		private void TransitionActiveOnRight()
		{
			foreach (Widget widget in GetActiveWidgetsToTransition())
			{
				widget.Animator.TweenColorFrom(Halfling.Graphics.Color.TransparentWhite, TWEEN_INTERVAL, null, false, ColorChannelMask.All);
				widget.Animator.TweenOffsetFrom(new Vector2(TWEEN_DISTANCE, 0f), TWEEN_INTERVAL, null, false, DimensionMask.X | DimensionMask.Y);
			}
		}

		private void TransitionActiveOnLeft()
		{
			foreach (Widget widget in GetActiveWidgetsToTransition())
			{
				widget.Animator.TweenColorFrom(Halfling.Graphics.Color.TransparentWhite, TWEEN_INTERVAL, null, false, ColorChannelMask.All);
				widget.Animator.TweenOffsetFrom(new Vector2(-TWEEN_DISTANCE, 0f), TWEEN_INTERVAL, null, false, DimensionMask.X | DimensionMask.Y);
			}
		}

		/// <summary>
		/// Lazy iterator: the set is read when enumerated, so calls before and after the SelfActive
		/// updates yield the old and new widgets. It includes each self-active button in the row.
		/// </summary>
		private IEnumerable<Widget> GetActiveWidgetsToTransition()
		{
			if (ShipsCard.SelfActive)
			{
				yield return ShipsCard;
			}
			if (PartsCard.SelfActive)
			{
				yield return PartsCard;
			}
			foreach (Widget child in _toolButtonsBox.Children)
			{
				if (child.SelfActive)
				{
					yield return child;
				}
			}
		}

		/// <summary>
		/// OnUpdatingUIState picks up the emptied part selection on the next frame.
		/// </summary>
		private void OnCancelClicked(object sender, EventArgs e)
		{
			Sim.PlayerInput.SelectedParts.Clear();
		}

		/// <summary>
		/// Captures the copied button's sprite once, sets the disabled-icon shader when its input
		/// deactivates and clears the shader when input activates again. The lookup tries
		/// ImageButton, then ImageListItem, then casts to ToggledImageButton, so any other widget
		/// type throws InvalidCastException.
		/// </summary>
		internal static void OnShipButtonSettingsCopied(object sender, SettingsCopiedEventArgs settingsCopiedEventArgs)
		{
			Widget dstWidget = settingsCopiedEventArgs.DestWidget;
			WidgetSprite spriteCopy = ((dstWidget as ImageButton)?.ImageSprite ?? (dstWidget as ImageListItem)?.ImageSprite ?? ((ToggledImageButton)dstWidget).ImageSprite);
			settingsCopiedEventArgs.DestWidget.SelfInputDeactivated += delegate
			{
				spriteCopy.Shader = WidgetRules.Instance.DisabledIconShader;
			};
			settingsCopiedEventArgs.DestWidget.SelfInputActivated += delegate
			{
				spriteCopy.Shader = null;
			};
		}
	}
}
