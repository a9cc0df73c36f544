using Garvetix.Data;
using Garvetix.Game.Multiplayer;
using Garvetix.Game.Multiplayer.MPInputs;
using Garvetix.Game.SelectionStates;
using Garvetix.Gui;
using Garvetix.Input;
using Garvetix.Localization;
using Garvetix.Ships;
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Doors;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Graphics;
using Garvetix.Simulation.Cameras;
using Halfling;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Graphics.Text;
using Halfling.Gui;
using Halfling.Gui.Animation;
using Halfling.Gui.Components;
using Halfling.Gui.Components.Animation;
using Halfling.Gui.Components.Children;
using Halfling.Gui.Components.Droppers;
using Halfling.Gui.Components.Focus;
using Halfling.Gui.Components.Graphics;
using Halfling.Gui.Components.Hierarchy;
using Halfling.Gui.Components.Input;
using Halfling.Gui.Components.Menus;
using Halfling.Gui.Components.Rects;
using Halfling.Gui.Components.Selection;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Components.ToolTips;
using Halfling.Gui.Components.Toggles;
using Halfling.Gui.Components.Triggers;
using Halfling.Gui.Dialogs;
using Halfling.Gui.Layout;
using Halfling.Gui.Triggers;
using Halfling.Gui.Triggers.TweenTriggers;
using Halfling.Input;
using Halfling.Logging;
using Halfling.Pooling;
using Halfling.Timing;
using Halfling.Windows;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Vector2 = Halfling.Geometry.Vector2;

namespace Garvetix.Game.Gui
{
	internal partial class BuildToolbox : LayoutBox, IBuildModeProvider
	{
		/// <summary>
		/// Upper bound used to clamp Settings.RowsOfParts; each group's scroll box is then 84 *
		/// rows + 10 * (rows - 1) tall, so 3 rows gives 272.
		/// </summary>
		public const int MAX_PART_ROWS = 3;

		/// <summary>
		/// Holds one tab list per ship class, keyed by every ShipRules in GameApp.Rules.Ships at
		/// construction. OnUpdatingUIState looks up the selected ship's rules here to map the group
		/// hotkeys.
		/// </summary>
		readonly Dictionary<ShipRules, ListBox> _groupButtonsBoxes = new();
		/// <summary>
		/// A part listed in several editor groups gets a button in each group, but only the first
		/// one created is kept here, so SelectPartType always targets that button.
		/// </summary>
		readonly Dictionary<PartRules, SelectableButton> _partButtons = new();
		/// <summary>
		/// Follows the same first-button-wins rule as _partButtons, but for doors.
		/// </summary>
		readonly Dictionary<DoorRules, SelectableButton> _doorButtons = new();
		/// <summary>
		/// Set whenever one of the group scroll boxes is activated. The part-number hotkeys index
		/// into its children, and they do nothing while it is still null.
		/// </summary>
		private ScrollBox? _selectedPartsBox = null;

		/// <summary>
		/// Kept in the same order as Rules.StatBars, so index i of this list matches
		/// Rules.StatBars[i] in OnUpdatingUIState.
		/// </summary>
		private readonly List<ShipStatBar> _statBars = new();
		/// <summary>
		/// Shared template for part and door buttons, built once in the static constructor.
		/// </summary>
		private static readonly ImageListItem PART_BUTTON;
		/// <summary>
		/// Added to the GUI root and not to this panel. The adjuster is shown only while mirroring
		/// is on with the Vertical axis flag, and _centerlineY only with the Horizontal flag.
		/// </summary>
		private readonly CenterlineAdjuster _centerlineX;
		private readonly CenterlineAdjuster _centerlineY;
		/// <summary>
		/// Shown only while blueprints are being edited; the blueprint editing handlers switch it
		/// on and off.
		/// </summary>
		private readonly Image _blueprintUnderlay;
		/// <summary>
		/// Its children are rebuilt on every update from the context buttons that the current build
		/// state supplies.
		/// </summary>
		private readonly LayoutBox _contextBox;
		private Button _undoBtn = default!;
		private Button _redoBtn = default!;
		private MenuCategory _menu = default!;
		private MenuItem _saveSelectedBtn = default!;
		private MenuItem _discardBtn = default!;
		private MenuItem _clearBtn = default!;
		private MenuItem _clearInvalidBtn = default!;
		private MenuItem _recenterBtn = default!;
		private SelectableButton _blueprintsToggle = default!;
		private ImageButton _brushBtn = default!;
		private readonly Button _constructBtn;

		/// <summary>
		/// The menu items that load a saved ship in place of this one, or into it; modes that forbid
		/// loading ships take them out.
		/// </summary>
		public MenuItem LoadReplaceButton { get; private set; }
		public MenuItem LoadIntoButton { get; private set; }
		/// <summary>
		/// Has two behaviours. In blueprint mode it stays on and pulses while the design is
		/// unaffordable. In live mode its pulse animator is off and it blinks only after
		/// FlashInsufficientFunds.
		/// </summary>
		private readonly Label _insufficientFundsLbl;
		private readonly Label _hudInfoLbl;
		private ToggleButton _hireCrewToggle = default!;
		private ScrollBar _numCrewScrollBar = default!;
		/// <summary>
		/// Shows the total blueprint cost in blueprint mode and the physical value of the ship in
		/// live mode.
		/// </summary>
		private readonly Label _totalValue;
		private readonly Label _coordsLbl;
		/// <summary>
		/// Appears only while the current build state reports pending FTL drives; OnDrawOverlays
		/// fills it.
		/// </summary>
		private readonly ShipStatBar _ftlOverlayBar;
		private ImageListItem _selectPartsBtn = default!;
		private SelectPartsState _selectPartsState = default!;
		/// <summary>
		/// Starts at Time.MinValue. FlashInsufficientFunds stamps the current time, and the
		/// live-mode update blinks the label from the time elapsed since then.
		/// </summary>
		private Time _flashingNoFundsSince = Time.MinValue;
		/// <summary>
		/// Captured when blueprint editing starts with auto-pause on, and restored when it ends.
		/// </summary>
		private bool _wasPaused;
		/// <summary>
		/// Saved on activation only when BuildAutoInteriors is set. The two flags below are also
		/// saved on activation and restored on deactivation.
		/// </summary>
		private bool _wasShowingInteriors;
		private bool _wasInDirectControlMode;
		/// <summary>
		/// Holds the camera's target rotation from before the panel opened, or Direction.Zero if a
		/// frame of rotation was already in use. It is restored on close only when BuildAutoRotate
		/// is set.
		/// </summary>
		private Direction _prevCameraTargetRot;
		/// <summary>
		/// A multicast chain of per-widget refresh steps added during construction. It is invoked
		/// at the end of each OnUpdatingUIState pass, after _ship has been checked against the
		/// current selection.
		/// </summary>
		private Action? _updatingUIState;
		/// <summary>
		/// Non-null only between OnSelfActivated and OnSelfDeactivated. Most handlers dereference
		/// it without a check and rely on the panel being active.
		/// </summary>
		private Ship? _ship;
		/// <summary>
		/// Holds one texel per tile of _largestShipBounds; RecalculateFtlEfficiency writes it and
		/// OnDrawOverlays draws it.
		/// </summary>
		private readonly Texture _ftlOverlayTex;
		/// <summary>
		/// The union of every ship class's MaxBorders, so a single overlay texture fits any class.
		/// </summary>
		private readonly IntRect _largestShipBounds;
		/// <summary>
		/// A copy of the pending drive list last used to build the overlay, compared item by item
		/// on each draw.
		/// </summary>
		private List<PendingFtlDrive>? _cachedPendingFtlDrives;
		/// <summary>
		/// Set by activation and by blueprint changes, and cleared once the overlay has been
		/// recalculated.
		/// </summary>
		private bool _needRecalculateFtlEfficiency;

		public GameRoot Game { get; }

		public Simulation.SimRoot Sim => Game.Sim;

		public BuildGuiRules Rules => Game.Rules.GameGui.Build;

		public Widget PrimaryWidget { get; }

		/// <summary>
		/// The toggle's selected state is the only record of blueprint mode; nothing else stores
		/// it.
		/// </summary>
		public bool IsEditingBlueprints => _blueprintsToggle.IsSelected;

		/// <summary>
		/// Set by the Selected handler of a brush item. The first item of the first brush group is
		/// selected during construction, so this is assigned before the panel is used.
		/// </summary>
		public Brushes.TileBrush Brush { get; private set; }

		/// <summary>
		/// Gives every state of the template the same small, bottom-left, shrink-to-fit label, so
		/// the label does not jump when the button changes state.
		/// </summary>
		static BuildToolbox()
		{
			PART_BUTTON = new ImageListItem(WidgetRules.Instance.ToolButton)
			{
				ImageRectController =
				{
					InnerRectMode = InnerRectMode.Scaled
				},
				ImageSprite =
				{
					ScaleMode = SpriteScaleMode.Scale,
					Clipped = true
				},
				StateNormalTextRenderer =
				{
					HAlignment = HAlignment.Left,
					VAlignment = VAlignment.Bottom,
					OversizeMode = OversizeMode.Shrink,
					FontSize = 12,
					Padding = new Borders(2),
					Font = WidgetRules.Instance.ShadowFont
				},
				StateHighlightedTextRenderer =
				{
					HAlignment = HAlignment.Left,
					VAlignment = VAlignment.Bottom,
					OversizeMode = OversizeMode.Shrink,
					FontSize = 12,
					Padding = new Borders(2),
					Font = WidgetRules.Instance.ShadowFont
				},
				StatePressedTextRenderer =
				{
					HAlignment = HAlignment.Left,
					VAlignment = VAlignment.Bottom,
					OversizeMode = OversizeMode.Shrink,
					FontSize = 12,
					Padding = new Borders(2),
					Font = WidgetRules.Instance.ShadowFont
				},
				StateDisabledTextRenderer =
				{
					HAlignment = HAlignment.Left,
					VAlignment = VAlignment.Bottom,
					OversizeMode = OversizeMode.Shrink,
					FontSize = 12,
					Padding = new Borders(2),
					Font = WidgetRules.Instance.ShadowFont
				},
				SelectedTextRenderer =
				{
					HAlignment = HAlignment.Left,
					VAlignment = VAlignment.Bottom,
					OversizeMode = OversizeMode.Shrink,
					FontSize = 12,
					Padding = new Borders(2),
					Font = WidgetRules.Instance.ShadowFont
				}
			};
		}

		/// <summary>
		/// Builds the whole widget tree. The AddXxx helpers are called in an order that later steps
		/// depend on, and the panel starts hidden with its event handlers wired at the end.
		/// </summary>
		public BuildToolbox(GameRoot game, GameGui gameGui)
		{
			if (game == null)
				throw new ArgumentNullException(nameof(game));

			if (gameGui == null)
				throw new ArgumentNullException(nameof(gameGui));

			Game = game;

			_largestShipBounds = IntRect.Zero;

			// Grows the bounds rectangle class by class so it ends up covering the MaxBorders of
			// every ship class.
			foreach (ShipRules rules in GameApp.Rules.Ships)
				_largestShipBounds = IntRect.BoundRects(ref _largestShipBounds, ref rules.MaxBorders);

			// Point sampling keeps each texel a hard-edged tile when the texture is stretched over
			// the ship.
			_ftlOverlayTex = App.Graphics.Textures.Create(_largestShipBounds.Size, 1, TextureSampleMode.Point);

			AnchorRect = AnchorPresets.Fill;
			NineSlice.Flags = NineSliceFlags.None;
			InputBlockMode = InputBlockMode.Inside;
			// Starts hidden; setting SelfActive to true later raises SelfActivated, which binds
			// the ship.
			SelfActive = false;
			WindowBox shipSelectionBox;

			// On show or hide, fades the alpha and slides the panel by 50 units over 0.1 seconds;
			// DontAnimateAtFull is set.
			Triggers.Add(new WidgetSelfActiveTweenTrigger(delegate (Widget widget, InfluencerWeightFunc weightFunc)
			{
				widget.Animator.AddActiveInfluencer(new ColorInfluencer(Color.TransparentWhite, () => 1f
						- weightFunc.Invoke(), true,
					ColorChannelMask.RGBAlpha));
				widget.Animator.AddActiveInfluencer(new OffsetInfluencer(new Vector2(0f, 50f), () => 1f
						- weightFunc.Invoke(), true,
					DimensionMask.XY));
			})
			{
				InTime = 0.1f,
				OutTime = 0.1f,
				DontAnimateAtFull = true,
			});

			// Plays the dialog open and close sounds whenever the panel is activated or
			// deactivated.
			Triggers.Add(new WidgetActivatedTrigger(delegate
			{
				App.Audio.Play(WidgetRules.Instance.DialogOpenSoundEffect, AudioGroups.Interface);
			}));
			Triggers.Add(new WidgetDeactivatedTrigger(delegate
			{
				App.Audio.Play(WidgetRules.Instance.DialogCloseSoundEffect, AudioGroups.Interface);
			}));

			ToolTipDisplay =
				gameGui.ToolTipLabelAbove;
			// Reads _ship through a lambda so the adjuster always sees the ship bound at that
			// moment and not the null present during construction.
			_centerlineX = new CenterlineAdjuster(gameGui, Rules.MirrorLine, CenterlineAdjuster.Centerline.BuildX,
				() => _ship)
			{
				PercentileRect = new Rect(0f, 0f, 100f, 100f),
				SelfActive = false
			};
			gameGui.RootWidget.AddChild(_centerlineX);
			_centerlineY = new CenterlineAdjuster(gameGui, Rules.MirrorLine, CenterlineAdjuster.Centerline.BuildY,
				() => _ship)
			{
				PercentileRect = new Rect(0f, 0f, 100f, 100f),
				SelfActive = false
			};
			gameGui.RootWidget.AddChild(_centerlineY);
			// A fixed window docked at the bottom, with its title hidden and resize, drag, raise
			// and scroll bars disabled. Its height fits its contents and is anchored at the bottom
			// edge.
			shipSelectionBox = new WindowBox(WidgetRules.Instance.FixedWindowBox)
			{
				DockMode = DockMode.Bottom,
				TitleLabel =
				{
					SelfActive = false
				},
				AutoSize =
				{
					AutoHeightMode = AutoSizeMode.FitContents,
					Anchor = new Vector2(0f, 1f)
				},
				NineSlice =
				{
					Flags = (NineSliceFlags)18
				},
				ResizeController =
				{
					SelfActive = false
				},
				DragController =
				{
					SelfActive = false
				},
				Children =
				{
					ClipChildren = false,
					ClipPadding = new Borders(0f, -34f, 0f, 0f)
				},
				DockedChildren =
				{
					BorderPadding = new Borders(0f, 0f, 0f, 10f),
					WidgetPadding = new Vector2(10f, 10f),
					ClipChildren = false
				},
				ScrollBarController =
				{
					ShowVertical = ScrollBarShowMode.OnContentOverflow,
					ShowHorizontal = ScrollBarShowMode.OnContentOverflow
				},
				HorizontalScrollBar =
				{
					SelfActive = false
				},
				VerticalScrollBar =
				{
					SelfActive = false
				},
				RaiseController =
				{
					SelfActive = false
				},
			};
			// Turns automatic closing off, so the close button and its hotkey both go through
			// OnCloseClicked and RequestClose, which can ask for confirmation.
			shipSelectionBox.AutoClose = false;
			shipSelectionBox.CloseButton.Clicked += OnCloseClicked;
			shipSelectionBox.CloseButton.Hotkey = Inputs.Design.BuildClose;
			DockedChildren.Add(shipSelectionBox);
			gameGui.IndicatorBlockers.Add(shipSelectionBox);
			// AdjustViewingRect uses this widget to keep the view above the window.
			PrimaryWidget = shipSelectionBox;

			_blueprintUnderlay = new Image
			{
				Sprite =
				{
					VertexColor = Rules.BlueprintUnderlayColor
				},
				PercentileRect = new Rect(0f, 0f, 100f, 100f),
				SelfActive = false
			};
			// Inserted just ahead of the DockedChildren component, so the underlay comes before
			// the docked children in the component list.
			shipSelectionBox.Components.Insert(shipSelectionBox.Components.IndexOf(shipSelectionBox.DockedChildren),
				new WidgetSingleChild<Image>(shipSelectionBox, _blueprintUnderlay));

			_contextBox = new LayoutBox
			{
				AnchorRect = AnchorPresets.BottomStretch,
				Top = -60f,
				NineSlice =
				{
					Flags = NineSliceFlags.None
				},
				InputBlockMode = InputBlockMode.Inside,
				Children =
				{
					LayoutAlgorithm = LayoutAlgorithms.CenterBottom,
					BorderPadding = new Borders(0f, 0f, 0f, 10f),
					WidgetPadding = new Vector2(10f, 10f),
					ClipChildren = false
				},
				DockedChildren =
				{
					ClipChildren = false,
					CullChildren = false
				}
			};
			AddChild(_contextBox);

			// Has zero height, clipping off and bottom-aligned text, so its text draws above its
			// docked slot without taking layout space.
			_insufficientFundsLbl = new Label
			{
				DockMode = DockMode.Top,
				Height = 0f,
				TextProvider = Strings.KeyString("BuildBox/InsufficientFunds"),
				TextRenderer =
				{
					Color = WidgetRules.Instance.InsufficientMoneyTextColor,
					FontSize = 24,
					HAlignment = HAlignment.Center,
					VAlignment = VAlignment.Bottom,
					OversizeMode = OversizeMode.None,
					Clip = false,
					Padding = new Borders(0f, 0f, 0f, 5f)
				}
			};
			// Wave-modulates the label's colour and alpha over clock time. The influencer lives on
			// the label's Animator, which only blueprint mode enables.
			_insufficientFundsLbl.Animator.AddActiveInfluencer(new ColorInfluencer(new Color(1f, 1f, 1f, 0.35f),
				() => Mathx.Wave((float)App.Clock.Time, 1.5f), false,
				ColorChannelMask.RGBAlpha));
			_contextBox.DockedChildren.Add(_insufficientFundsLbl);
			// The right-hand column, which stretches its children from the bottom upward and sizes
			// its width to its contents.
			LayoutBox bottomBox = new LayoutBox
			{
				AnchorRect = AnchorPresets.RightStretch,
				AutoSize =
				{
					AutoWidthMode = AutoSizeMode.FitContents,
					Anchor = new Vector2(1f, 0f)
				},
				NineSlice =
				{
					Flags = NineSliceFlags.None
				},
				InputBlockMode = InputBlockMode.Inside,
				Children =
				{
					LayoutAlgorithm = LayoutAlgorithms.StretchBottomToTop,
					BorderPadding = new Borders(10f),
					WidgetPadding = new Vector2(10f, 10f),
					ClipChildren = false,
					CullChildren = false
				},
				DockedChildren =
				{
					ClipChildren = false,
					CullChildren = false,
				},
				ToolTipDisplay = gameGui.ToolTipLabelRight,
			};
			AddChild(bottomBox);
			gameGui.IndicatorBlockers.Add(bottomBox);
			// Walks the rules backwards and inserts each bar at the front. With three rules the
			// bars are added as 2, 1, 0, while _statBars becomes [2], then [1, 2], then [0, 1, 2],
			// matching the rules' order again.
			for (int i = Rules.StatBars.Length - 1; i >= 0; i--)
			{
				StatBarRules statBarRules = Rules.StatBars[i];
				ShipStatBar bar = new ShipStatBar(statBarRules.NameKey, statBarRules.Icon)
				{
					IdealExtraSpaceFactor = statBarRules.IdealExtraSpaceFactor,
					RoundToInts = statBarRules.RoundUp,
					BlocksPerValue = statBarRules.BlocksPerValue
				};
				// Without a NumberFormat the bar's own formatting is kept.
				if (statBarRules.NumberFormat != null)
					bar.ProvidedValueFormatter = delegate (float val) { return val.ToString(statBarRules.NumberFormat); };
				bottomBox.AddChild(bar);
				_statBars.Insert(0, bar);
			}

			// Shows only the provided value, formatted as a whole percentage such as "135%"; no
			// ideal value is drawn.
			_ftlOverlayBar = new ShipStatBar(Strings.KeyString("BuildBox/FtlEfficiency"), Rules.FtlStatSprite)
			{
				ShowIdeal = false,
				ProvidedValueFormatter = delegate (float f) { return $"{f:0}%"; },
			};

			// Wraps a widget in a box whose self-active state follows the widget's own, so hiding
			// the widget hides its box too. An inner aligner anchored top-right and 150 wide
			// centres the widget in a column.
			Widget _WrapInCenteredBox(Widget widget)
			{
				SimpleBox box = new SimpleBox
				{
					NineSlice =
					{
						Flags = NineSliceFlags.None
					},
					AutoSize =
					{
						AutoHeightMode = AutoSizeMode.FitContents,
						AutoWidthMode = AutoSizeMode.FitContents
					},
					InputBlockMode = InputBlockMode.Inside
				};
				box.ComponentToggles[box] = new SelfActiveStateToggle(widget, true);

				LayoutBox verticalAligner = new LayoutBox
				{
					NineSlice =
					{
						Flags = NineSliceFlags.None
					},
					AnchorRect = AnchorPresets.TopRight,
					Left = -150f,
					AutoSize =
					{
						AutoHeightMode = AutoSizeMode.FitContents
					},
					Children = { LayoutAlgorithm = LayoutAlgorithms.CenterMiddleByColumn }
				};
				box.AddChild(verticalAligner);
				verticalAligner.AddChild(widget);

				return box;
			}

			// Added after the stat bars, so in a bottom-to-top stack it sits above them.
			bottomBox.AddChild(_ftlOverlayBar);

			// Creates _numCrewScrollBar and _hireCrewToggle. It has to run before
			// AddBlueprintsToggle, which attaches toggles to both.
			AddConfigOptions(bottomBox, gameGui);

			_hudInfoLbl = new Label
			{
				TextRenderer =
				{
					HAlignment = HAlignment.Center,
					OversizeMode = OversizeMode.Shrink,
					XmlFormatting = true
				}
			};
			_hudInfoLbl.AutoSize.AutoHeightMode = AutoSizeMode.FitContents;
			bottomBox.AddChild(_hudInfoLbl);

			// Its selection shows or hides the coordinate label, the total value label and the
			// direction chooser together.
			ToggleButton infoToggle =
				new ToggleButton(WidgetRules.Instance.VerticalCategoryButton) { Size = new Vector2(50f, 25f) };
			bottomBox.AddChild(_WrapInCenteredBox(infoToggle));

			_coordsLbl = new Label
			{
				PercentileWidth = 100f,
				AutoSize =
				{
					AutoHeightMode = AutoSizeMode.FitContents
				}
			};
			_coordsLbl.ComponentToggles[_coordsLbl] = new SelectionStateToggle(infoToggle.SelectionController, true);

			bottomBox.AddChild(_WrapInCenteredBox(_coordsLbl));

			_totalValue = new Label
			{
				PercentileWidth = 100f,
				AutoSize =
				{
					AutoHeightMode = AutoSizeMode.FitContents
				},
				TextRenderer = { XmlFormatting = true }
			};
			_totalValue.ComponentToggles[_totalValue] = new SelectionStateToggle(infoToggle.SelectionController, true);
			bottomBox.AddChild(_WrapInCenteredBox(_totalValue));

			ShipDirectionChooser directionChooser = new ShipDirectionChooser(game)
			{
				ToolTips =
				{
					TextProvider = Strings.KeyString("BuildBox/FlightDirectionTip")
				}
			};
			directionChooser.ComponentToggles[directionChooser] = new SelectionStateToggle(infoToggle.SelectionController, true);

			bottomBox.AddChild(_WrapInCenteredBox(directionChooser));

			// The tool column on the left of the window, where the remove, select, grab, brush,
			// blueprint and mirror buttons are tiled.
			LayoutBox requiredPartsBoxOuter = new LayoutBox
			{
				DockMode = DockMode.Left,
				AutoSize =
				{
					AutoWidthMode = AutoSizeMode.FitContents
				},
				NineSlice =
				{
					Flags = NineSliceFlags.None
				},
				Children =
				{
					LayoutAlgorithm = new LayoutTileAlgorithm(LayoutTileAlgorithm.LayoutDirection.VerticalLeft, false, 3),
					BorderPadding = new Borders(10f, 0f, 0f, 0f),
					WidgetPadding = new Vector2(10f, 10f)
				},
			};

			shipSelectionBox.DockedChildren.Add(requiredPartsBoxOuter);

			AddRemovePartButton(requiredPartsBoxOuter, gameGui);
			AddSelectPartsButton(requiredPartsBoxOuter, gameGui);
			AddGrabPartButton(requiredPartsBoxOuter, gameGui);
			AddBrushButton(requiredPartsBoxOuter, gameGui);
			// Must run before the side bar toggle and AddMenus, both of which read
			// _blueprintsToggle.
			AddBlueprintsToggle(requiredPartsBoxOuter);
			AddMirrorModeButton(requiredPartsBoxOuter);

			LayoutBox sideBar = new LayoutBox
			{
				DockMode = DockMode.Right,
				Width = 160f,
				NineSlice =
				{
					Flags = NineSliceFlags.None
				},
				Children =
				{
					LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom,
					BorderPadding = new Borders(0f, 0f, 10f, 10f)
				}
			};
			// Shows the side bar that holds the Construct button only while blueprint mode is on.
			_blueprintsToggle.ComponentToggles[sideBar] = new SelectionStateToggle(_blueprintsToggle.SelectionController, true);

			shipSelectionBox.DockedChildren.Add(sideBar);

			// The space in the tooltip texts is a placeholder. The real cost is written into Text
			// by OnConstructTooltipsDisplaying just before the tooltip shows.
			_constructBtn = new Button
			{
				Height = 75f,
				TextProvider = Strings.KeyString("BuildBox/Construct"),
				Hotkey = Inputs.Design.Construct,
				ToolTips =
				{
					Text = " ",
					InputDisabledText = " "
				},
				ToolTipDisplay = gameGui.ToolTipLabelAboveNoWrap,
				StateNormalTextRenderer =
				{
					FontStyle = FontStyle.Bold,
					XmlFormatting = true
				},
				StateHighlightedTextRenderer =
				{
					FontStyle = FontStyle.Bold,
					XmlFormatting = true
				},
				StatePressedTextRenderer =
				{
					FontStyle = FontStyle.Bold,
					XmlFormatting = true
				},
				StateDisabledTextRenderer =
				{
					FontStyle = FontStyle.Bold,
					XmlFormatting = true
				}
			};
			_constructBtn.Clicked += OnConstructClicked;
			_constructBtn.ToolTips.AboutToBeDisplayed += OnConstructTooltipsDisplaying;
			sideBar.AddChild(_constructBtn);

			// Must run before the ship-class loop, because UpdateGroupButtonsPadding reads _menu's
			// screen rect.
			AddMenus(shipSelectionBox.TitleBox);

			// Creates one inactive box for each ship class, holding its ungrouped sidebox and its
			// group tabs. Only the box matching the bound ship's class is shown, through
			// UpdateUIState.
			foreach (ShipRules shipRules in GameApp.Rules.Ships)
			{
				LayoutBox shipRulesBox = new LayoutBox
				{
					AnchorRect = AnchorPresets.Fill,
					NineSlice =
					{
						Flags = NineSliceFlags.None
					},
					SelfActive = false,
					AutoSize =
					{
						AutoHeightMode = AutoSizeMode.FillContainer
					},
					DockedChildren =
					{
						BorderPadding = new Borders(10f, 44f, 10f, 0f),
						WidgetPadding = new Vector2(10f, 10f)
					},
					Children =
					{
						LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom,
						ClipPadding = new Borders(0f, -34f, 0f, 0f),
						BorderPadding = new Borders(10f, 0f, 10f, 0f),
						WidgetPadding = new Vector2(10f, 10f)
					}
				};
				shipSelectionBox.AddChild(shipRulesBox);

				MenuSeparator sep = new MenuSeparator
				{
					DockMode = DockMode.Left,
					Width = 2f
				};

				shipRulesBox.DockedChildren.Add(sep);

				LayoutBox sideBox = new LayoutBox
				{
					DockMode = DockMode.Left,
					AutoSize =
					{
						AutoWidthMode = AutoSizeMode.FitContents
					},
					NineSlice =
					{
						Flags = NineSliceFlags.None
					},
					Children =
					{
						LayoutAlgorithm = new LayoutTileAlgorithm(LayoutTileAlgorithm.LayoutDirection.VerticalRight, true, 2),
						WidgetPadding = new Vector2(10f, 10f)
					}
				};
				shipRulesBox.DockedChildren.Add(sideBox);

				MenuSeparator sepp = new MenuSeparator()
				{
					DockMode = DockMode.Left,
					Width = 2f
				};
				shipRulesBox.DockedChildren.Add(sepp);

				ListBox groupButtonsBox = new ListBox(WidgetRules.Instance.TabBox.TabsListBox)
				{
					Children = { BorderPadding = new Borders(0f) }
				};
				shipRulesBox.AddChild(groupButtonsBox);
				// Keyed by class; a ShipRules listed twice in GameApp.Rules.Ships would make Add
				// throw.
				_groupButtonsBoxes.Add(shipRules, groupButtonsBox);

				Widget groupButtonsPadding = new Widget
				{
					DockMode = DockMode.Left
				};
				groupButtonsBox.DockedChildren.Add(groupButtonsPadding);

				// Pushes the first tab 5 units to the right of the menu's right edge. With the
				// menu ending at x=200 and the padding starting at x=150, its right edge becomes
				// 205. The Max keeps the width from going negative.
				void UpdateGroupButtonsPadding(object? sender, RectEventArgs? e)
				{
					Rect rect = groupButtonsPadding.ScreenRect;
					rect.Right = Mathx.Max(_menu.ScreenRect.Right + 5f, rect.Left);
					groupButtonsPadding.ScreenRect = rect;
				}

				// Rerun whenever the menu moves, and once immediately so the tabs start in place.
				_menu.ScreenRectChanged += UpdateGroupButtonsPadding;
				UpdateGroupButtonsPadding(null, null);

				Dictionary<ID<EditorGroupRules>, ScrollBox> groupBoxes = new Dictionary<ID<EditorGroupRules>, ScrollBox>();
				// Skips unbuildable parts. A part with editor groups gets a button in each of
				// those groups, while a part with none goes into the ungrouped sideBox, because
				// GetPartGroup returns the default box for a null id.
				foreach (PartRules part in shipRules.Parts)
				{
					if (!part.IsBuildable)
						continue;

					if (part.EditorGroups != null)
						foreach (ID<EditorGroupRules> editorGroup in part.EditorGroups)
							AddPartButton(part, GetPartGroup(groupBoxes, sideBox, editorGroup, shipRulesBox, groupButtonsBox), gameGui);
					else
						AddPartButton(part, GetPartGroup(groupBoxes, sideBox, null, shipRulesBox, groupButtonsBox), gameGui);
				}
				foreach (DoorRules door in shipRules.Doors)
				{
					if (!door.IsBuildable)
						continue;

					if (door.EditorGroups != null)
						foreach (ID<EditorGroupRules> editorGroup in door.EditorGroups)
							AddDoorButton(door, GetPartGroup(groupBoxes, sideBox, editorGroup, shipRulesBox, groupButtonsBox), gameGui);
					else
						AddDoorButton(door, GetPartGroup(groupBoxes, sideBox, null, shipRulesBox, groupButtonsBox), gameGui);
				}

				// A class with no ungrouped parts or doors hides the sidebox and the separator
				// that follows it.
				if (sideBox.Children.Count == 0)
				{
					sideBox.SelfActive = false;
					sepp.SelfActive = false;
				}

				// Selects the first tab so that one group's scroll box is visible from the start.
				if (groupButtonsBox.Children.Count > 0)
					groupButtonsBox.Children[0].IsSelected = true;

				// Runs only through the chain, after OnUpdatingUIState has confirmed _ship is the
				// selected ship, so _ship is non-null here.
				void UpdateUIState()
				{
					shipRulesBox.SelfActive = shipRules == _ship.Rules;
				}

				_updatingUIState += UpdateUIState;
			}

			SelfActivated += OnSelfActivated;
			SelfDeactivated += OnSelfDeactivated;
			// Runs OnUpdatingUIState before each input pass while the panel is active.
			this.BeforeInputWhileActive(OnUpdatingUIState);
			gameGui.DragEnter += OnDragEnter;
		}

		/// <summary>
		/// Moves the bottom edge of the view to the top of the docked window, so the part of the
		/// screen covered by the panel is left out of the view.
		/// </summary>
		public void AdjustViewingRect(ref Rect viewRect)
		{
			viewRect.Bottom = PrimaryWidget.ScreenRect.Top;
		}

		/// <summary>
		/// Forces blueprint mode unless all four conditions hold. A ship with local optimistic
		/// network updates still pending counts as matching its blueprints.
		/// </summary>
		public bool RequiresBlueprintsMode(Ship ship)
		{
			if (ship == null) throw new ArgumentNullException(nameof(ship));

			return !(
				(ship.PhysicalMatchesBlueprints || MPUpdateShipInput.HasPendingLocalOptimisticUpdates(ship))
				&& ship.AreBlueprintsValid
				&& !ship.NeedsRebuild
				&& ship.IsConstructionLegal);
		}

		public bool DesiresBlueprintsMode(Ship ship)
		{
			if (ship == null) throw new ArgumentNullException(nameof(ship));

			// Returns true when the player prefers blueprint mode, or when constructing now would
			// do more than a plain rebuild.
			return Settings.PreferBlueprintMode || !ship.ConstructionEqualsRebuild();
		}

		public void FlashInsufficientFunds()
			=> _flashingNoFundsSince = App.Clock.Time;

		/// <summary>
		/// Asks for confirmation only when the ship has blueprints but no physical parts. If the
		/// player declines, the ship is reselected and false is returned; otherwise the panel
		/// hides, which runs OnSelfDeactivated, and true is returned.
		/// </summary>
		public async Task<bool> RequestClose()
		{
			if (_ship != null && _ship.Sim == Sim)
			{
				if (_ship.Parts.Count == 0 && _ship.BlueprintParts.Count > 0)
				{
					var r = await TwoButtonDialog.Show(Strings.GetText("BuildBox/ConfirmClose"));
					if (r != TwoButtonDialog.DialogResponse.Button1)
					{
						// Checked again after the await, because the panel can be closed or
						// rebound while the dialog is open.
						if (_ship != null && _ship.Sim == Sim)
							Sim.PlayerInput.SelectSingleShip(_ship);

						return false;
					}
				}
			}

			SelfActive = false;
			return true;
		}

		/// <summary>
		/// Parts the toolbox has no button for are ignored without an error.
		/// </summary>
		public void SelectPartType(PartRules part)
		{
			if (part == null) throw new ArgumentNullException(nameof(part));

			if (_partButtons.TryGetValue(part, out SelectableButton partButton))
			{
				// Group scroll boxes store their tab button in UserData, so selecting the tab
				// first makes the box that holds the part visible. Buttons in the ungrouped
				// sidebox have no tab.
				if (partButton.Parent.Widget.UserData is SelectableButton groupButton)
					groupButton.IsSelected = true;

				partButton.IsSelected = true;
			}
		}

		public void SelectDoorType(DoorRules door)
		{
			if (door == null) throw new ArgumentNullException(nameof(door));

			if (_doorButtons.TryGetValue(door, out SelectableButton doorButton))
			{
				if (doorButton.Parent.Widget.UserData is SelectableButton groupButton)
					groupButton.IsSelected = true;

				doorButton.IsSelected = true;
			}
		}

		/// <summary>
		/// The loaded ship is disposed when the method ends; a failed load returns null and nothing
		/// happens.
		/// </summary>
		public void LoadFileIntoPasteMode(string filename)
		{
			using Ship? pasteShip = Ship.TryLoad(filename, true, 0);
			if (pasteShip != null)
				LoadShipIntoPasteMode(pasteShip);
		}

		public void LoadShipIntoPasteMode(Ship prototype)
		{
			if (prototype == null)
				throw new ArgumentNullException(nameof(prototype));

			// Only ships of the same class can be pasted; an empty blueprint set is silently
			// ignored.
			if (prototype.Rules != _ship.Rules)
			{
				OneButtonDialog.Show(Strings.GetText("Misc/ShipClassIncompatible"));
				return;
			}

			if (prototype.BlueprintParts.Count == 0)
				return;

			// Copies the prototype's blueprint parts into a pooled set before handing them to the
			// select state. The select tool is chosen only if the switch into paste mode succeeds.
			using (TempHashSet<BlueprintPart> parts = TempHashSet<BlueprintPart>.Alloc(prototype.BlueprintParts))
			{
				_selectPartsState.CopyParts(parts, _ship.Rules);
				if (_selectPartsState.SwitchToPasteMode(default))
					_selectPartsBtn.IsSelected = true;
			}
		}

		/// <summary>
		/// Builds the title bar: undo and redo docked on the left, then the hamburger menu with
		/// save, load and edit items.
		/// </summary>
		private void AddMenus(LayoutBox box)
		{
			_undoBtn = new Button
			{
				DockMode = DockMode.Left,
				TextProvider = Strings.KeyString("BuildBox/Undo"),
				StateNormalNineSlice =
				{
					Flags = (NineSliceFlags)16
				},
				StateHighlightedNineSlice =
				{
					Flags = (NineSliceFlags)16
				},
				StatePressedNineSlice =
				{
					Flags = (NineSliceFlags)16
				},
				StateDisabledNineSlice =
				{
					Flags = (NineSliceFlags)16
				},
				AutoSize =
				{
					AutoWidthMode = AutoSizeMode.FitContents
				}
			};
			_undoBtn.Clicked += OnUndoClicked;
			box.DockedChildren.Add(_undoBtn);

			_redoBtn = new Button
			{
				DockMode = DockMode.Left,
				TextProvider = Strings.KeyString("BuildBox/Redo"),
				StateNormalNineSlice =
				{
					Flags = (NineSliceFlags)16
				},
				StateHighlightedNineSlice =
				{
					Flags = (NineSliceFlags)16
				},
				StatePressedNineSlice =
				{
					Flags = (NineSliceFlags)16
				},
				StateDisabledNineSlice =
				{
					Flags = (NineSliceFlags)16
				},
				AutoSize =
				{
					AutoWidthMode = AutoSizeMode.FitContents
				}
			};
			_redoBtn.Clicked += OnRedoClicked;
			box.DockedChildren.Add(_redoBtn);

			_menu = new MenuCategory(WidgetRules.Instance.HamburgerMenu)
			{
				DockMode = DockMode.Left
			};
			box.DockedChildren.Add(_menu);

			MenuItem item = _menu.AddItem(Strings.KeyString("BuildBox/SaveShip"));
			item.ToolTips.TextProvider = Strings.KeyString("BuildBox/SaveShipTip");
			item.Clicked += OnSaveClicked;

			_saveSelectedBtn = _menu.AddItem(Strings.KeyString("BuildBox/SaveSelected"));
			_saveSelectedBtn.ToolTips.TextProvider = Strings.KeyString("BuildBox/SaveSelectedTip");
			_saveSelectedBtn.Clicked += OnSaveSelectedClicked;

			MenuItem loadShipReplace = _menu.AddItem(Strings.KeyString("BuildBox/LoadShipReplace"));
			loadShipReplace.ToolTips.TextProvider = Strings.KeyString("BuildBox/LoadShipReplaceTip");
			loadShipReplace.Clicked += OnLoadShipReplaceClicked;
			LoadReplaceButton = loadShipReplace;

			MenuItem loadShipInto = _menu.AddItem(Strings.KeyString("BuildBox/LoadShipInto"));
			loadShipInto.ToolTips.TextProvider = Strings.KeyString("BuildBox/LoadShipIntoTip");
			loadShipInto.Clicked += OnLoadShipIntoClicked;
			LoadIntoButton = loadShipInto;

			// The PNG import item exists only when the net manager's AlwaysUpdate is off.
			if (!Game.NetManager.AlwaysUpdate)
			{
				MenuItem importPng = _menu.AddItem(Strings.KeyString("BuildBox/ImportPng"));
				importPng.ToolTips.TextProvider = Strings.KeyString("BuildBox/ImportPngTip");
				importPng.Clicked += OnImportPngClicked;
			}

			var sep = _menu.AddSeparator();
			_discardBtn = _menu.AddItem(Strings.KeyString("BuildBox/Discard"));
			_discardBtn.ToolTips.TextProvider = Strings.KeyString("BuildBox/DiscardTip");
			_discardBtn.ToolTips.InputDisabledTextProvider = Strings.KeyString("BuildBox/CantDiscardTip");
			_discardBtn.Clicked += (_, _) => DiscardBlueprintChanges();
			_clearBtn = _menu.AddItem(Strings.KeyString("BuildBox/Clear"));
			_clearBtn.ToolTips.TextProvider = Strings.KeyString("BuildBox/ClearTip");
			_clearBtn.ToolTips.InputDisabledTextProvider = Strings.KeyString("BuildBox/CantClearTip");
			_clearBtn.Clicked += (_, _) => ClearBlueprints();
			_clearInvalidBtn = _menu.AddItem(Strings.KeyString("BuildBox/ClearInvalid"));
			_clearInvalidBtn.ToolTips.TextProvider = Strings.KeyString("BuildBox/ClearInvalidTip");
			_clearInvalidBtn.ToolTips.InputDisabledTextProvider = Strings.KeyString("BuildBox/CantClearInvalidTip");
			_clearInvalidBtn.Clicked += (_, _) => ClearInvalidBlueprints();
			_recenterBtn = _menu.AddItem(Strings.KeyString("BuildBox/Recenter"));
			_recenterBtn.ToolTips.TextProvider = Strings.KeyString("BuildBox/RecenterTip");
			_recenterBtn.ToolTips.InputDisabledTextProvider = Strings.KeyString("BuildBox/CantRecenterTip");
			_recenterBtn.Clicked += (_, _) => RecenterBlueprints();

			// One shared toggle shows the separator and the four blueprint editing items only
			// while blueprint mode is on.
			SelectionStateToggle toggle = new SelectionStateToggle(_blueprintsToggle.SelectionController, true);

			_blueprintsToggle.ComponentToggles[sep] = toggle;
			_blueprintsToggle.ComponentToggles[_discardBtn] = toggle;
			_blueprintsToggle.ComponentToggles[_clearBtn] = toggle;
			_blueprintsToggle.ComponentToggles[_clearInvalidBtn] = toggle;
			_blueprintsToggle.ComponentToggles[_recenterBtn] = toggle;
		}

		/// <summary>
		/// The blueprint toggle whose selection defines blueprint mode.
		/// </summary>
		private void AddBlueprintsToggle(LayoutBox box)
		{
			_blueprintsToggle = new SelectableButton
			{
				Size = new Vector2(50, 50),
				ToolTips = { TextProvider = Strings.KeyString("BuildBox/EditBlueprintsTip") }
			};
			_blueprintsToggle.Selected += OnBlueprintEditingActivated;
			_blueprintsToggle.Deselected += OnBlueprintEditingDeactivated;
			// Disables both select and deselect, so a click never flips the state directly.
			// OnBlueprintsToggled decides and sets IsSelected itself, after any dialogs.
			_blueprintsToggle.SelectionController.EnableSelect = false;
			_blueprintsToggle.SelectionController.EnableDeselect = false;
			_blueprintsToggle.Hotkey = Inputs.Design.ToggleBlueprints;
			_blueprintsToggle.Clicked += OnBlueprintsToggled;
			box.AddChild(_blueprintsToggle);

			// Two sprites on the normal frame, each toggled by the selection state, show the off
			// and on looks.
			var off = new WidgetSingleSprite(_blueprintsToggle.StateNormalNineSlice, Rules.BlueprintsOffSprite);
			_blueprintsToggle.ComponentToggles[off] = new SelectionStateToggle(_blueprintsToggle.SelectionController, false);
			_blueprintsToggle.Components.Add(off);

			var on = new WidgetSingleSprite(_blueprintsToggle.StateNormalNineSlice, Rules.BlueprintsOnSprite);
			_blueprintsToggle.ComponentToggles[on] = new SelectionStateToggle(_blueprintsToggle.SelectionController, true);
			_blueprintsToggle.Components.Add(on);

			// Shows the crew count bar and the hire toggle only in blueprint mode; both already
			// exist because AddConfigOptions ran earlier.
			_numCrewScrollBar.ComponentToggles[_numCrewScrollBar] = new SelectionStateToggle(_blueprintsToggle.SelectionController, true);
			_hireCrewToggle.ComponentToggles[_hireCrewToggle] = new SelectionStateToggle(_blueprintsToggle.SelectionController, true);
		}

		/// <summary>
		/// A mirror on/off button with a drop-down menu for the mirror axis and for resetting the
		/// centerlines.
		/// </summary>
		private void AddMirrorModeButton(LayoutBox box)
		{
			float arrowWidth = WidgetRules.Instance.ButtonOptionsMenu.Size.X;
			LayoutBox clickBox = new LayoutBox
			{
				NineSlice =
				{
					Flags = NineSliceFlags.None
				},
				Size = new Vector2(50f + arrowWidth, 50f)
			};
			box.AddChild(clickBox);

			// The starting icon is taken from the saved setting; the click handler keeps the two
			// in step from then on.
			ISprite image = Settings.BuildMirrorEnabled ? Rules.MirrorOnSprite : Rules.MirrorOffSprite;
			ImageButton mirrorBtn = new ImageButton(image)
			{
				AnchorRect = AnchorPresets.Fill,
				ImageSprite =
				{
					ScaleMode = SpriteScaleMode.Fit
				},
				ToolTips =
				{
					TextProvider = Strings.KeyString("BuildBox/MirrorToggleTip")
				},
				Hotkey = Inputs.Design.ToggleMirrorMode
			};

			// Extends each state's frame and rect padding by the arrow width, so the button frame
			// also covers the menu arrow docked in the same click box.
			mirrorBtn.StateNormalNineSlice.Bleed += new Borders(arrowWidth, 0f, 0f, 0f);
			mirrorBtn.StateNormalNineSlice.ProvidedRectPadding += new Borders(arrowWidth, 0f, 0f, 0f);
			mirrorBtn.StateHighlightedNineSlice.Bleed += new Borders(arrowWidth, 0f, 0f, 0f);
			mirrorBtn.StateHighlightedNineSlice.ProvidedRectPadding += new Borders(arrowWidth, 0f, 0f, 0f);
			mirrorBtn.StatePressedNineSlice.Bleed += new Borders(arrowWidth, 0f, 0f, 0f);
			mirrorBtn.StatePressedNineSlice.ProvidedRectPadding += new Borders(arrowWidth, 0f, 0f, 0f);
			mirrorBtn.StateDisabledNineSlice.Bleed += new Borders(arrowWidth, 0f, 0f, 0f);
			mirrorBtn.StateDisabledNineSlice.ProvidedRectPadding += new Borders(arrowWidth, 0f, 0f, 0f);

			clickBox.AddChild(mirrorBtn);
			// Flips the setting and swaps the icon together.
			mirrorBtn.Clicked += delegate
			{
				if (Settings.BuildMirrorEnabled)
				{
					mirrorBtn.ImageSprite.CopySpriteFrom(Rules.MirrorOffSprite);
					Settings.BuildMirrorEnabled = false;
				}
				else
				{
					mirrorBtn.ImageSprite.CopySpriteFrom(Rules.MirrorOnSprite);
					Settings.BuildMirrorEnabled = true;
				}
			};

			var menu = new MenuCategory(WidgetRules.Instance.ButtonOptionsMenu)
			{
				DockMode = DockMode.Left,
				MenuBoxRectController = { SourceRectProvider = clickBox }
			};
			clickBox.DockedChildren.Add(menu);

			// The selection manager makes the axis items act as radio buttons, one per MirrorAxis
			// value.
			SelectionManager toggleSelection = new SelectionManager();
			Dictionary<MirrorAxis, MenuToggleItem> togglesByAxis = new Dictionary<MirrorAxis, MenuToggleItem>();

			foreach (MirrorAxis axis in Enum.GetValues(typeof(MirrorAxis)))
			{
				MenuToggleItem item = menu.AddToggleItem(ToggleButton.Style.RadioButton, Strings.KeyString("MirrorAxis/" + axis.ToString()));
				item.SelectionController.SelectionManager = toggleSelection;
				item.IsSelected = (Settings.BuildMirrorAxis == axis);
				item.Selected += delegate { Settings.BuildMirrorAxis = axis; };

				togglesByAxis.Add(axis, item);
			}

			menu.AddSeparator();
			MenuItem resetItem = menu.AddItem(Strings.KeyString("BuildBox/ResetMirrorLines"));
			resetItem.ToolTips.TextProvider = Strings.KeyString("BuildBox/ResetMirrorLinesTip");
			// Clearing both stored centerlines lets the adjusters fall back to their default
			// position. Like other handlers, it assumes a bound ship.
			resetItem.Clicked += delegate
			{
				_ship.Metadata.BuildCenterlineX = null;
				_ship.Metadata.BuildCenterlineY = null;
			};
			// Each time the menu box takes input, it reselects the axis stored in the settings,
			// which can change elsewhere. The reset item is enabled only if a centerline has been
			// stored.
			menu.MenuBox.BeforeInputWhileActive(delegate
			{
				togglesByAxis[Settings.BuildMirrorAxis].IsSelected = true;
				resetItem.SelfInputActive =
					_ship.Metadata.BuildCenterlineX.HasValue || _ship.Metadata.BuildCenterlineY.HasValue;
			});
		}

		/// <summary>
		/// A brush picker button that opens a popout grid of brushes. The popout's focus controller
		/// is toggled by the button and closes when the user clicks outside it.
		/// </summary>
		private void AddBrushButton(LayoutBox box, GameGui gameGui)
		{
			_brushBtn = new ImageButton
			{
				Size = new Vector2(50f, 50f),
				ToolTips =
				{
					TextProvider = Strings.KeyString("BuildBox/BrushTip"),
					InputDisabledTextProvider = Strings.KeyString("BuildBox/BrushDisabledTip")
				},
				StateNormalTextRenderer =
				{
					FontSize = 12,
					Font = WidgetRules.Instance.ShadowFont,
					HAlignment = HAlignment.Right,
					VAlignment = VAlignment.Bottom,
					Padding = new Borders(3f)
				},
				StateHighlightedTextRenderer =
				{
					FontSize = 12,
					Font = WidgetRules.Instance.ShadowFont,
					HAlignment = HAlignment.Right,
					VAlignment = VAlignment.Bottom,
					Padding = new Borders(3f)
				},
				StatePressedTextRenderer =
				{
					FontSize = 12,
					Font = WidgetRules.Instance.ShadowFont,
					HAlignment = HAlignment.Right,
					VAlignment = VAlignment.Bottom,
					Padding = new Borders(3f)
				},
				StateDisabledTextRenderer =
				{
					FontSize = 12,
					Font = WidgetRules.Instance.ShadowFont,
					HAlignment = HAlignment.Right,
					VAlignment = VAlignment.Bottom,
					Padding = new Borders(3f)
				}
			};
			box.AddChild(_brushBtn);
			// Shows the icon greyed out while the button cannot take input.
			_brushBtn.SelfInputActivated += delegate
			{
				_brushBtn.ImageSprite.Shader = null;
			};
			_brushBtn.SelfInputDeactivated += delegate
			{
				_brushBtn.ImageSprite.Shader = WidgetRules.Instance.DisabledIconShader;
			};

			LayoutBox brushesBox = new LayoutBox
			{
				AutoSize =
				{
					AutoWidthMode = AutoSizeMode.FitContents,
					AutoHeightMode = AutoSizeMode.FitContents
				},
				Children =
				{
					LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom
				},
				RenderSettings = { TransformAnchor = new Vector2(0f, 1f) }
			};
			// Fades and scales the popout in from its transform anchor over 0.1 seconds.
			brushesBox.Triggers.Add(new WidgetSelfActiveTweenTrigger(delegate (Widget widget, InfluencerWeightFunc weightFunc)
			{
				widget.Animator.AddActiveInfluencer(new ColorInfluencer(Color.TransparentWhite, () => 1f
						- weightFunc.Invoke(), true,
					ColorChannelMask.RGBAlpha));
				widget.Animator.AddActiveInfluencer(new ScaleInfluencer(new Vector2(0f, 0f),() => 1f
						- weightFunc.Invoke(), true,
					DimensionMask.XY));
			})
			{
				InTime = 0.1f,
				OutTime = 0.1f,
				DontAnimateAtFull = true,
			});
			Image brushesBoxImage = new Image(gameGui.Rules.PopoutConnector)
			{
				AnchorRect = new Rect(0f, 1f, 0f, 0f),
				Rect = new Rect(0f, 0f, 50f, 10f)
			};
			brushesBox.Components.Add(new WidgetSingleChild<Image>(brushesBox, brushesBoxImage));

			// Keeps the popout placed against the button, offset by 10 units vertically.
			WidgetRelativeRectController brushBoxRectController = new WidgetRelativeRectController(_brushBtn)
			{
				RestrictAutoSizeBounds = true,
				SourceCorner = Corner.BottomLeft,
				TargetCorner = Corner.TopLeft,
				PositionOffset = new Vector2(0f, -10f)
			};

			brushesBox.Components.Add(brushBoxRectController);

			WidgetMenuFocusController brushBoxFocusController = new WidgetMenuFocusController(new FocusedWidgetManager(), brushesBox.Children);
			brushBoxFocusController.ToggleTrigger = _brushBtn;
			brushBoxFocusController.EnableClickInsideToFocus = false;
			brushBoxFocusController.EnableClickOutsideToDefocus = true;
			brushBoxFocusController.EnableClickInsideToDefocus = false;
			brushBoxFocusController.EnableChainedWidgetChecking = true;
			_brushBtn.Components.Add(brushBoxFocusController);

			// Makes the button a drop target that forwards to the popout through the focus
			// controller.
			WidgetDropTargetController brushBoxDropTargetController = new WidgetDropTargetController(brushBoxFocusController);
			brushBoxDropTargetController.DropTarget = brushesBox;
			_brushBtn.Components.Add(brushBoxDropTargetController);

			// One selection manager spans every brush group, so only one brush is selected at a
			// time.
			SelectionManager selectionManager = new SelectionManager();

			// Each brush group gets its own tile box, with a separator before every group after
			// the first.
			for (int i = 0; i < gameGui.Rules.Brushes.Length; i++)
			{
				if (i != 0)
				{
					brushesBox.AddChild(new MenuSeparator());
				}

				LayoutBox tileBox = new LayoutBox
				{
					NineSlice =
					{
						Flags = NineSliceFlags.None
					},
					AutoSize =
					{
						AutoWidthMode = AutoSizeMode.FitContents,
						AutoHeightMode = AutoSizeMode.FitContents
					},
					Children =
					{
						LayoutAlgorithm = new LayoutTileAlgorithm(LayoutTileAlgorithm.LayoutDirection.Horizontal, false, 5),
						BorderPadding = new Borders(10),
						WidgetPadding = new Vector2(10f, 10f)
					}
				};
				brushesBox.AddChild(tileBox);

				BrushRules[] brushTile = gameGui.Rules.Brushes[i];
				for (int j = 0; j < brushTile.Length; j++)
				{
					BrushRules brush = brushTile[j];

					ImageListItem item = new ImageListItem(brush.Icon)
					{
						StateNormalNineSlice =
						{
							Flags = (NineSliceFlags)31
						},
						StateHighlightedNineSlice =
						{
							Flags = (NineSliceFlags)31
						},
						StatePressedNineSlice =
						{
							Flags = (NineSliceFlags)31
						},
						StateDisabledNineSlice =
						{
							Flags = (NineSliceFlags)31
						},
						SelectedNineSlice =
						{
							Flags = (NineSliceFlags)31
						},
						StateNormalTextRenderer =
						{
							FontSize = 12,
							Font = WidgetRules.Instance.ShadowFont,
							HAlignment = HAlignment.Right,
							VAlignment = VAlignment.Bottom
						},
						StateHighlightedTextRenderer =
						{
							FontSize = 12,
							Font = WidgetRules.Instance.ShadowFont,
							HAlignment = HAlignment.Right,
							VAlignment = VAlignment.Bottom
						},
						StatePressedTextRenderer =
						{
							FontSize = 12,
							Font = WidgetRules.Instance.ShadowFont,
							HAlignment = HAlignment.Right,
							VAlignment = VAlignment.Bottom
						},
						StateDisabledTextRenderer =
						{
							FontSize = 12,
							Font = WidgetRules.Instance.ShadowFont,
							HAlignment = HAlignment.Right,
							VAlignment = VAlignment.Bottom
						},
						SelectedTextRenderer =
						{
							FontSize = 12,
							Font = WidgetRules.Instance.ShadowFont,
							HAlignment = HAlignment.Right,
							VAlignment = VAlignment.Bottom
						},
						Size = new Vector2(50f, 50f),
					};
					if (brush.IconNameKey != null)
					{
						item.TextProvider = brush.IconNameKey;
					}

					item.ToolTips.TextProvider = brush.GetTooltipText();
					item.SelectionController.SelectionManager = selectionManager;

					tileBox.AddChild(item);

					// Choosing a brush sets Brush, copies its icon and label onto the main button,
					// and closes the popout. The shader is reapplied because copying the sprite
					// resets it.
					item.Selected += delegate
					{
						Brush = brush.Brush;
						if (brush.IconNameKey != null)
						{
							_brushBtn.TextProvider = brush.IconNameKey;
						}

						_brushBtn.ImageSprite.CopySpriteFrom(brush.Icon);
						_brushBtn.ImageSprite.Shader = _brushBtn.IsInputActive ? null : WidgetRules.Instance.DisabledIconShader;
						brushBoxFocusController.RelinquishFocus();
					};

					// Clicking a brush that is already selected raises no Selected event, so this
					// handler still closes the popout.
					item.Clicked += delegate
					{
						if (item.IsSelected)
						{
							brushBoxFocusController.RelinquishFocus();
						}
					};

					// Brush hotkeys are polled only while the brush button takes input.
					_brushBtn.BeforeInputWhileActive(delegate
					{
						if (Inputs.GetBrushHotkey(brush).WasPressed)
						{
							item.IsSelected = true;
						}
					});

					// Only the very first brush starts selected. For i=0 and j=0 the tile box has
					// 1 child; from j=1 on it has 2 or more.
					item.IsSelected = i == 0 && tileBox.Children.Count == 1;
				}
			}
		}

		/// <summary>
		/// The grab tool joins the GUI's shared state selection. It is also reselected on each
		/// update when it is the default tool and nothing else is selected.
		/// </summary>
		private void AddGrabPartButton(LayoutBox box, GameGui gameGui)
		{
			ImageListItem grabBtn = new ImageListItem(Rules.GrabPartSprite,
				WidgetRules.Instance.ToolButton)
			{
				ImageSprite = { ScaleMode = SpriteScaleMode.Fit },
				Size = new Vector2(50f, 50f),
				ToolTips = { TextProvider = Strings.KeyString("BuildBox/GrabTip") },
				Hotkey = Inputs.Design.GrabTool,
				SelectionController =
				{
					SelectionManager = gameGui.StateSelectionManager,
					DeselectWhenDeactivated = true
				},
			};
			box.AddChild(grabBtn);

			// The lambda passed to the state compares Settings.DefaultBuildTool with Grab, so it
			// follows the setting at each call.
			gameGui.SelectionStates.Add(grabBtn,
				new GrabPartState(Game, this, () => Settings.DefaultBuildTool != DefaultBuildTool.Grab));
			_updatingUIState += delegate
			{
				if (Settings.DefaultBuildTool == DefaultBuildTool.Grab)
					if (Game.Gui.StateSelectionManager.SelectedCount == 0)
						grabBtn.IsSelected = true;
			};
		}

		/// <summary>
		/// The remove tool, which maps its button to a RemovePartState; it adds nothing to the
		/// update chain.
		/// </summary>
		private void AddRemovePartButton(LayoutBox box, GameGui gameGui)
		{
			ImageListItem removeBtn = new ImageListItem(Rules.RemovePartSprite,
				WidgetRules.Instance.ToolButton)
			{
				ImageSprite = { ScaleMode = SpriteScaleMode.Fit },
				Size = new Vector2(50f, 50f),
				ToolTips = { TextProvider = Strings.KeyString("BuildBox/RemoveTip") },
				Hotkey = Inputs.Design.EraseTool,
				SelectionController =
				{
					SelectionManager = gameGui.StateSelectionManager,
					DeselectWhenDeactivated = true,
					EnableDeselect = true
				},
			};
			box.AddChild(removeBtn);

			gameGui.SelectionStates.Add(removeBtn, new RemovePartState(Game, this));
		}

		/// <summary>
		/// The select tool, which also handles the select-all and paste inputs on each update.
		/// </summary>
		private void AddSelectPartsButton(LayoutBox box, GameGui gameGui)
		{
			_selectPartsBtn =
				new ImageListItem(Rules.SelectPartsSprite, WidgetRules.Instance.ToolButton)
				{
					ImageSprite = { ScaleMode = SpriteScaleMode.Fit },
					Size = new Vector2(50f, 50f),
					ToolTips = { TextProvider = Strings.KeyString("BuildBox/SelectTip") },
					Hotkey = Inputs.Design.SelectionTool,
					SelectionController =
					{
						SelectionManager = gameGui.StateSelectionManager,
						DeselectWhenDeactivated = true,
						EnableDeselect = true
					}
				};
			box.AddChild(_selectPartsBtn);

			// The state is kept in a field because paste, save-selected and LoadShipIntoPasteMode
			// call it directly.
			_selectPartsState = new SelectPartsState(Game, gameGui, this,
				() => Settings.DefaultBuildTool != DefaultBuildTool.Select);
			gameGui.SelectionStates.Add(_selectPartsBtn, _selectPartsState);
			_updatingUIState += delegate
			{
				if (Settings.DefaultBuildTool == DefaultBuildTool.Select)
					if (Game.Gui.StateSelectionManager.SelectedCount == 0)
						_selectPartsBtn.IsSelected = true;

				// Select-all chooses the select tool before telling the state to select
				// everything.
				if (Inputs.Design.SelectAll)
				{
					_selectPartsBtn.IsSelected = true;
					_selectPartsState.SelectAll();
				}

				// The tool is chosen only if the state actually enters paste mode.
				if (Inputs.Design.Paste.WasPressed)
				{
					if (_selectPartsState.SwitchToPasteMode(default))
						_selectPartsBtn.IsSelected = true;
				}
			};
		}

		/// <summary>
		/// Adds the crew count bar and the hire toggle to the right-hand column.
		/// </summary>
		private void AddConfigOptions(LayoutBox configBox, GameGui gameGui)
		{
			// The range starts at 0..0; UpdateHireCrewGui raises MaxValue to the free crew room.
			// The interval of 1 keeps the value whole for the int cast in
			// GetConstructionConfiguration.
			_numCrewScrollBar = new ScrollBar(ScrollBar.Direction.Horizontal)
			{
				Height = 24f,
				MinValue = 0,
				MaxValue = 0,
				Value = 0f,
				Interval = 1f,
				Paddle =
				{
					ShowValueText = true
				},
				ToolTips = { TextProvider = Strings.KeyString("BuildBox/NumCrewTip") },
				NineSlice =
				{
					Flags = NineSliceFlags.None
				}
			};
			configBox.AddChild(_numCrewScrollBar);
			// Checked by default, so constructing hires crew unless the player turns it off.
			_hireCrewToggle = new ToggleButton(ToggleButton.Style.Checkbox)
			{
				Height = 32f,
				AutoSize =
				{
					AutoWidthMode = AutoSizeMode.FitContents
				},
				ToolTips =
				{
					TextProvider = Strings.KeyString("BuildBox/HireCrewTip")
				},
				IsSelected = true,
				StateNormalNineSlice =
				{
					Flags = (NineSliceFlags)16
				},
				StateHighlightedNineSlice =
				{
					Flags = (NineSliceFlags)16
				},
				StatePressedNineSlice =
				{
					Flags = (NineSliceFlags)16
				},
				SelectedDisabledNineSlice =
				{
					Flags = (NineSliceFlags)16
				},
				StateNormalTextRenderer =
				{
					HAlignment = HAlignment.Left,
					XmlFormatting = true
				},
				StateHighlightedTextRenderer =
				{
					HAlignment = HAlignment.Left,
					XmlFormatting = true
				},
				StatePressedTextRenderer =
				{
					HAlignment = HAlignment.Left,
					XmlFormatting = true
				},
				StateDisabledTextRenderer =
				{
					HAlignment = HAlignment.Left,
					XmlFormatting = true
				}
			};
			// The disabled tooltip reuses the normal text, so the same hint shows when the toggle
			// cannot take input.
			_hireCrewToggle.ToolTips.InputDisabledText = _hireCrewToggle.ToolTips.Text;
			configBox.AddChild(_hireCrewToggle);
		}

		/// <summary>
		/// Returns the default box for a null id. Otherwise it creates the group's tab and scroll
		/// box on first use and caches them in the dictionary passed in, which is local to one ship
		/// class.
		/// </summary>
		private LayoutBox<Widget, Widget> GetPartGroup(
			Dictionary<ID<EditorGroupRules>, ScrollBox> groupBoxes, LayoutBox defaultBox,
			ID<EditorGroupRules>? groupID, LayoutBox parent, ListBox groupButtonsBox)
		{
			if (!groupID.HasValue)
				return defaultBox;

			if (!groupBoxes.TryGetValue(groupID.Value, out ScrollBox? groupBox))
				groupBoxes.Add(groupID.Value, groupBox = AddPartGroup(groupID.Value, parent, groupButtonsBox));

			return groupBox;
		}

		/// <summary>
		/// Adds a tab to groupButtonsBox and a hidden scroll box to parent, linked so that
		/// selecting the tab shows the box. The box keeps the tab in UserData for part buttons and
		/// hotkeys.
		/// </summary>
		private ScrollBox AddPartGroup(ID<EditorGroupRules> groupdID, LayoutBox parent, ListBox groupButtonsBox)
		{
			EditorGroupRules groupRules = Rules.EditorGroups[groupdID];

			ImageListItem groupButton = new ImageListItem(groupRules.Icon);
			groupButton.CopySettingsFrom(WidgetRules.Instance.TabButton);
			groupButton.Size = new Vector2(50f, 50f);
			groupButton.AutoSize.AutoWidthMode = AutoSizeMode.Disable;
			// Escapes the group name so the XML-formatted tooltip shows it literally.
			groupButton.ToolTips.TextProvider = new ReloadableFuncString(() => StringTools.EscapeForXml(groupRules.NameKey.ToString()));
			groupButton.ImageRectController.InnerRectMode = InnerRectMode.Scaled;
			groupButton.ImageSprite.ScaleMode = SpriteScaleMode.Fit;

			groupButtonsBox.AddChild(groupButton);

			// One scroll step of 94 equals an 84-unit button plus 10 units of padding, so the
			// wheel and the bar move by one row.
			ScrollBox partsBox = new ScrollBox
			{
				Height = 84f,
				NineSlice =
				{
					Flags = NineSliceFlags.None
				},
				Children =
				{
					LayoutAlgorithm = LayoutAlgorithms.TileTopLeftHorizontalWrap,
					WidgetPadding = new Vector2(10f, 10f),
					BorderPadding = new Borders(8f),
					ClipPadding = new Borders(-8f),
					ChildrenForceParentRendering = true
				},
				VerticalScrollBar =
				{
					IncrementAmount = 94f,
					SelfActive = false
				},
				ScrollWheelController =
				{
					IncrementAmount = -94f
				},
				SelfActive = false,
				ScrollBarController =
				{
					ShowVertical = ScrollBarShowMode.Always,
					ShowHorizontal = ScrollBarShowMode.OnContentOverflow
				},
				HorizontalScrollBar =
				{
					SelfActive = false
				},
				UserData = groupButton
			};
			// Activation of the box marks it as the target of the part-number hotkeys.
			partsBox.Activated += (object a, EventArgs b) => _selectedPartsBox = partsBox;

			parent.AddChild(partsBox);
			groupButton.ComponentToggles[partsBox] = new SelectionStateToggle(groupButton.SelectionController, true);
			// Runs on each input pass. It writes the clamped row count back into Settings and
			// resizes the box; for example, 2 rows give 84 * 2 + 10 = 178.
			parent.BeforeInputWhileActive((a,b) =>
			{
				Settings.RowsOfParts = Mathx.Clamp(Settings.RowsOfParts, 1, MAX_PART_ROWS);
				partsBox.Height = 84 * Settings.RowsOfParts + 10 * (Settings.RowsOfParts - 1);
			});

			return partsBox;
		}

		/// <summary>
		/// Creates one button and its own PartBrushState for a part in one box; the cost label and
		/// the affordability refresh are attached here too.
		/// </summary>
		private void AddPartButton(PartRules part, LayoutBox<Widget, Widget> box, GameGui gameGui)
		{
			ImageListItem item = new ImageListItem(part.EditorIcon, PART_BUTTON)
			{
				TextProvider = part.IconNameKey ?? part.NameKey,
				Size = part.EditorGroups == null ? new Vector2(50, 50) : new Vector2(84, 84),
				ToolTips =
				{
					TextProvider = part.GetTooltipText()
				},
				SelectionController =
				{
					SelectionManager = gameGui.StateSelectionManager,
					DeselectWhenDeactivated = true,
					EnableDeselect = true
				},
				ClickController =
				{
					ClickMode = ClickMode.OnPressAndRepeat,
					HotkeyMode = ClickMode.OnPressAndRepeat
				}
			};
			// While the button cannot take input, its tooltip shows the part's normal text; the
			// update step swaps in the lock reason when the part is locked.
			item.ToolTips.InputDisabledTextProvider = item.ToolTips.TextProvider;
			box.AddChild(item);

			// Every button, including a duplicate in another group, gets its own brush state.
			gameGui.SelectionStates.Add(item, new PartBrushState(Game, gameGui, this, part, 0, default, true, null));
			if (!_partButtons.ContainsKey(part))
				_partButtons.Add(part, item);

			// The button's self-active state follows its box's, so hiding a group also starts the
			// buttons' hide animation.
			item.ComponentToggles[item] = new SelfActiveStateToggle(box, true);
			item.Triggers.Add(new WidgetSelfActiveTweenTrigger(delegate (Widget widget, InfluencerWeightFunc weightFunc)
			{
				widget.Animator.AddActiveInfluencer(new ColorInfluencer(Color.TransparentWhite, () => 1f
						- weightFunc.Invoke(), true,
					ColorChannelMask.RGBAlpha));
				widget.Animator.AddActiveInfluencer(new OffsetInfluencer(new Vector2(0f, 100f), () => 1f
						- weightFunc.Invoke(), true,
					DimensionMask.XY));
			})
			{
				// Staggers the entrance by the square root of the button's position. The 4th
				// button, with Children.Count = 4, waits 0.04 * 2 = 0.08 s. The delay is fixed
				// when the button is created.
				InTime = 0.1f,
				InDelay = 0.04f * Mathx.Pow(box.Children.Count, 0.5f),
				OutTime = 0.1f,
				DontAnimateAtFull = true,
			});
			WidgetTextRenderer costText = new WidgetTextRenderer(item.StateNormalNineSlice)
			{
				Text = part.Cost.ToMoneyString(),
				HAlignment = HAlignment.Left,
				VAlignment = VAlignment.Top,
				FontSize = 12,
				Font = WidgetRules.Instance.ShadowFont,
				Padding = new Borders(2f)
			};
			item.Components.Add(costText);

			// The hotkey is looked up once; the update step polls it.
			Garvetix.Input.CustomInput ci = Inputs.GetPartHotkey(part);
			_updatingUIState += delegate
			{
				var canPurchase = IsEditingBlueprints || part.Cost <= Game.LocalPlayerSpendableMoney;
				// A part the mode locks cannot be used at all, and its tooltip then says why.
				var isLocked = Game.Mode.IsPartLocked(part, false, false, out var lockedTooltip);
				item.ToolTips.InputDisabledTextProvider = isLocked ? lockedTooltip : item.ToolTips.TextProvider;

				costText.Color = canPurchase ? WidgetRules.Instance.MoneyTextColor : WidgetRules.Instance.InsufficientMoneyTextColor;
				// A selected button stays usable even when the player can no longer afford it, so
				// the active tool is not cut off.
				item.SelfInputActive = !isLocked && (canPurchase || item.IsSelected);
				item.ImageSprite.Shader = canPurchase ? null : WidgetRules.Instance.GrayscaleIconShader;

				// Hotkeys act only for parts of the bound ship's class, because every class's
				// buttons run this step.
				if (ci.WasPressed && item.SelfInputActive && part.ShipRules == _ship.Rules)
				{
					if (item.Parent.Widget.UserData is SelectableButton groupButton)
						groupButton.IsSelected = true;
					item.IsSelected = true;
				}
			};
		}

		/// <summary>
		/// Builds door buttons in the same way as part buttons, with a DoorBrushState, but without
		/// the lock check or the entrance animation.
		/// </summary>
		private void AddDoorButton(DoorRules door, LayoutBox<Widget, Widget> box, GameGui gameGui)
		{
			ImageListItem item = new ImageListItem(door.EditorIcon, PART_BUTTON)
			{
				TextProvider = door.IconNameKey ?? door.NameKey,
				Size = door.EditorGroups == null ? new Vector2(50, 50) : new Vector2(84, 84),
				ToolTips = { TextProvider = door.GetTooltipText() },
				SelectionController =
				{
					SelectionManager = gameGui.StateSelectionManager,
					DeselectWhenDeactivated = true,
					EnableDeselect = true
				},
				ClickController =
				{
					ClickMode = ClickMode.OnPressAndRepeat,
					HotkeyMode = ClickMode.OnPressAndRepeat
				}
			};
			item.ToolTips.InputDisabledTextProvider = item.ToolTips.TextProvider;
			box.AddChild(item);

			gameGui.SelectionStates.Add(item, new DoorBrushState(Game, this, door, new Vector2()));
			if (!_doorButtons.ContainsKey(door))
				_doorButtons.Add(door, item);

			WidgetTextRenderer costText = new WidgetTextRenderer(item.StateNormalNineSlice)
			{
				Text = door.Cost.ToMoneyString(),
				HAlignment = HAlignment.Left,
				VAlignment = VAlignment.Top,
				FontSize = 12,
				Font = WidgetRules.Instance.ShadowFont,
				Padding = new Borders(2f)
			};
			item.Components.Add(costText);

			Garvetix.Input.CustomInput ci = Inputs.GetDoorHotkey(door);
			_updatingUIState += delegate
			{
				var canPurchase = IsEditingBlueprints || door.Cost <= Game.LocalPlayerSpendableMoney;

				costText.Color = canPurchase ? WidgetRules.Instance.MoneyTextColor : WidgetRules.Instance.InsufficientMoneyTextColor;
				// Affordability alone decides input, with the same exception for a selected
				// button.
				item.SelfInputActive = canPurchase || item.IsSelected;
				item.ImageSprite.Shader = canPurchase ? null : WidgetRules.Instance.GrayscaleIconShader;

				if (ci.WasPressed && item.SelfInputActive && door.ShipRules == _ship.Rules)
				{
					if (item.Parent.Widget.UserData is SelectableButton groupButton)
						groupButton.IsSelected = true;
					item.IsSelected = true;
				}
			};
		}

		/// <summary>
		/// Handles clicks on the blueprint toggle; the toggle cannot change itself.
		/// </summary>
		private async void OnBlueprintsToggled(object sender, EventArgs e)
		{
			// Leaving blueprint mode is refused while construction is not legal, and uncommitted
			// blueprint changes must be discarded first. Destroyed parts are offered for repair
			// before the mode switches.
			if (_blueprintsToggle.IsSelected)
			{
				if (!_ship.IsConstructionLegal)
					return;

				if (!_ship.ConstructionEqualsRebuild())
				{
					var r = await TwoButtonDialog.Show(Strings.GetText("BuildBox/UncomittedModifications"), Strings.GetText("BuildBox/DiscardModifications"));
					if (r == TwoButtonDialog.DialogResponse.Button2)
						return;
					// The await may outlast the panel, which sets _ship to null on close.
					if (_ship == null)
						return;

					DiscardBlueprintChanges();
				}

				if (!await CheckForDestroyedParts(Strings.GetText("BuildBox/MustRepair")))
					return;

				// Setting IsSelected raises Deselected, which runs OnBlueprintEditingDeactivated;
				// the preference is saved for DesiresBlueprintsMode.
				_blueprintsToggle.IsSelected = false;
				Settings.PreferBlueprintMode = false;
			}
			else
			{
				// Entering blueprint mode needs no checks.
				_blueprintsToggle.IsSelected = true;
				Settings.PreferBlueprintMode = true;
			}
		}

		/// <summary>
		/// Returns true when nothing needs repair or when a repair has been sent, and false when
		/// the player cancels, construction is blocked, or the debt check fails.
		/// </summary>
		private async Task<bool> CheckForDestroyedParts(string msg)
		{
			if (_ship.NeedsRebuild)
			{
				using (ShipUpdateInfo sui = ShipUpdateInfo.Alloc(_ship))
				{
					// When the first attempt is refused, the same construction is tried again with
					// blockedOK set to false before the cost is read.
					bool canRepair = sui.TryConstruct(ConstructionFlags.RebuildDestroyed);
					if (!canRepair)
						sui.TryConstruct(ConstructionFlags.RebuildDestroyed, blockedOK: false);

					// The cost is shown under the repair button using the game's cost formatting.
					int cost = sui.GetTotalPhysicalCost();
					string repairButtonText = Strings.GetText("BuildBox/Repair") + "\n" + cost.ToXmlCostString(Game);

					// Button2 is the cancel answer here, as in the other two-button dialogs.
					var r = await TwoButtonDialog.Show(msg, repairButtonText);
					if (r == TwoButtonDialog.DialogResponse.Button2)
						return false;
					if (!canRepair)
					{
						OneButtonDialog.Show(Strings.GetText("BuildBox/ConstructionBlocked"));
						return false;
					}

					if (!await Game.Gui.ValidateRepairDebt(cost))
						return false;

					// The repair is sent as a network input and is not registered in BuildHistory.
					Game.NetManager.EnqueueInput(new MPUpdateShipInput(sui, UpdateShipFlags.Repair | UpdateShipFlags.DestroyBlocking));
					App.Audio.Play(Game.Rules.GameGui.Repairs.RepairAllSound, AudioGroups.Interface);
				}
			}

			return true;
		}

		/// <summary>
		/// The per-input refresh. It unbinds on a selection change, forces blueprint mode when
		/// required, and otherwise refreshes every control before running the chain.
		/// </summary>
		private void OnUpdatingUIState(object sender, EventArgs e)
		{
			// If another ship, or none, is selected for building, the crew bar is zeroed and the
			// panel asks to close; the rest of the pass is skipped.
			if (Sim.PlayerInput.GetSingleSelectedShip(forBuild: true) != _ship)
			{
				_numCrewScrollBar.MaxValue = 0;
				_numCrewScrollBar.Value = 0;
				OnCloseClicked(null, null);
				return;
			}

			_blueprintsToggle.SelfInputActive = _ship.IsConstructionLegal;
			if (!_blueprintsToggle.SelfInputActive)
				_blueprintsToggle.ToolTips.InputDisabledText = Strings.GetText("BuildBox/CantModifyInCombat");
			// The brush picker is usable only when the current tool is a build state that accepts
			// brushes.
			_brushBtn.SelfInputActive =
				(Game.Gui.GetSelectionState() as SelectionStates.BaseBuildState)?.IsBrushCompatible ?? false;
			// The Vertical and Horizontal axis flags map to the X and Y centerlines; an axis value
			// that holds both flags shows both.
			_centerlineX.SelfActive = Settings.BuildMirrorEnabled && (Settings.BuildMirrorAxis & MirrorAxis.Vertical) != 0;
			_centerlineY.SelfActive = Settings.BuildMirrorEnabled && (Settings.BuildMirrorAxis & MirrorAxis.Horizontal) != 0;

			// Converts the world mouse position into ship space and then into a grid cell for the
			// coordinate label.
			IntVector2 shipLoc = Ship.GetCellFromShipLoc(_ship.TransformPointFromWorld(Sim.WorldMouseLoc));
			_coordsLbl.Text = Strings.FormatText("BuildBox/CoordsFmt", shipLoc.X, shipLoc.Y);

			// Switching into blueprint mode raises Selected, and the rest of the refresh waits for
			// the next pass.
			if (!IsEditingBlueprints && RequiresBlueprintsMode(_ship))
			{
				_blueprintsToggle.IsSelected = true;
				return;
			}

			string? hudInfo = (Game.Gui.GetSelectionState() as SelectionStates.BaseBuildState)?.HudInfo;
			_hudInfoLbl.Text = hudInfo ?? "";
			_hudInfoLbl.SelfActive = _hudInfoLbl.Text.Length > 0;

			// Pending hires are counted only in blueprint mode; in live mode the value stays 0.
			int numPendingCrewToHire = 0;

			if (IsEditingBlueprints)
				OnBlueprintModeUpdatingUIState(false, out numPendingCrewToHire);
			else
				OnLiveModeUpdatingUIState();

			for (int i = 0; i < _statBars.Count; i++)
			{
				ShipStatBar bar = _statBars[i];
				if (Settings.ShowStatBars)
				{
					StatBarRules rules = Rules.StatBars[i];
					// Stat totals always come from the blueprint parts, in either mode.
					var totals = _ship.BlueprintParts.GetStatTotals(rules);
					// Adds current crew plus pending hires; 4 crew and 2 pending hires add 6 to
					// the provided value.
					if (rules.AddCrewToProvidedStat)
					{
						totals.Provided += _ship.Crew.Count + numPendingCrewToHire;
					}

					// A stat whose totals are all zero is hidden.
					if (totals.IsNonZero)
					{
						bar.Update(totals);
						bar.SelfActive = true;
					}
					else
					{
						bar.SelfActive = false;
					}
				}
				else
				{
					bar.SelfActive = false;
				}
			}

			// There are three cases. A physical undo is allowed only while construction is legal
			// and shows its cost; a blueprint-only undo is always allowed; with no history the
			// button is disabled.
			if (_ship.BuildHistory.HasUndo)
				if (_ship.BuildHistory.LatestUndo.HasPhysicalModifications)
				{
					if (_ship.IsConstructionLegal)
					{
						_undoBtn.SelfInputActive = true;

						int cost = _ship.BuildHistory.LatestUndo.GetTotalPhysicalCost();
						_undoBtn.ToolTips.Text = cost.ToXmlCostString(Game) + "\n\n" + Strings.GetText("BuildBox/UndoTip");
					}
					else
					{
						_undoBtn.SelfInputActive = false;
						_undoBtn.ToolTips.Text = Strings.GetText("BuildBox/CantUndoInCombat");
					}
				}
				else
				{
					_undoBtn.SelfInputActive = true;
					_undoBtn.ToolTips.Text = Strings.GetText("BuildBox/UndoTip");
				}
			else
			{
				_undoBtn.SelfInputActive = false;
				_undoBtn.ToolTips.InputDisabledText = Strings.GetText("BuildBox/NothingToUndo");
			}

			// The undo hotkey follows the button's enabled state.
			if (_undoBtn.SelfInputActive && Inputs.Design.Undo.WasPressed)
				OnUndoClicked(null, null);

			// Mirrors the undo logic for redo.
			if (_ship.BuildHistory.HasRedo)
				if (_ship.BuildHistory.LatestRedo.HasPhysicalModifications)
				{
					if (_ship.IsConstructionLegal)
					{
						_redoBtn.SelfInputActive = true;

						int cost = _ship.BuildHistory.LatestRedo.GetTotalPhysicalCost();
						_redoBtn.ToolTips.Text = cost.ToXmlCostString(Game) + "\n\n" + Strings.GetText("BuildBox/RedoTip");
					}
					else
					{
						_redoBtn.SelfInputActive = false;
						_redoBtn.ToolTips.Text = Strings.GetText("BuildBox/CantRedoInCombat");
					}
				}
				else
				{
					_redoBtn.SelfInputActive = true;
					_redoBtn.ToolTips.Text = Strings.GetText("BuildBox/RedoTip");
				}
			else
			{
				_redoBtn.SelfInputActive = false;
				_redoBtn.ToolTips.InputDisabledText = Strings.GetText("BuildBox/NothingToRedo");
			}

			if (_redoBtn.SelfInputActive && Inputs.Design.Redo.WasPressed)
				OnRedoClicked(null, null);

			// Save-selected appears in the menu only while the select tool has a selection.
			_saveSelectedBtn.SelfActive = _selectPartsBtn.IsSelected && _selectPartsState.HasSelectedParts;

			// Merges the current state's context buttons into _contextBox in order. Children that
			// match the next wanted widget are kept, the others are removed, and any remaining
			// wanted widgets are appended. Children [A,B,C] with wanted [A,C,D] keep A and C, drop
			// B and add D.
			using (TempList<Widget> wards = TempList<Widget>.Alloc())
			{
				if (Game.Gui.GetSelectionState() is SelectionStates.BaseBuildState selectionsState)
					selectionsState.GetContextButtons(wards);

				using (List<Widget>.Enumerator wardEnumerator = wards.GetEnumerator())
				{
					Widget nextWard = wardEnumerator.MoveNext() ? wardEnumerator.Current : null;

					for (int i = 0; i < _contextBox.Children.Count; i++)
					{
						Widget child = _contextBox.Children[i];
						if (child == nextWard)
						{
							nextWard = wardEnumerator.MoveNext() ? wardEnumerator.Current : null;
							continue;
						}

						// Removed widgets also leave the GUI's indicator blockers, so the two
						// lists stay in step.
						Game.Gui.IndicatorBlockers.Remove(child);
						_contextBox.Children.RemoveAt(i);
						i--;
					}

					while (nextWard != null)
					{
						_contextBox.AddChild(nextWard);
						Game.Gui.IndicatorBlockers.Add(nextWard);

						nextWard = wardEnumerator.MoveNext() ? wardEnumerator.Current : null;
					}
				}
			}

			// Group hotkey i selects tab i, for as many hotkeys as there are tabs.
			ListBox partGroupButtonsBox = _groupButtonsBoxes[_ship.Rules];
			for (int i = 0; i < Mathx.Min(Inputs.Parts.SelectPartGroup.Length, partGroupButtonsBox.Children.Count); i++)
				if (Inputs.Parts.SelectPartGroup[i].WasPressed)
					partGroupButtonsBox.Children[i].IsSelected = true;

			// Part hotkey i selects the i-th button of the last activated group box.
			if(_selectedPartsBox != null)
			{
				for (int i = 0; i < Mathx.Min(Inputs.Parts.SelectPart.Length, _selectedPartsBox.Children.Count); i++)
					if (Inputs.Parts.SelectPart[i].WasPressed)
						((SelectableButton)_selectedPartsBox.Children[i]).IsSelected = true;
			}

			// Runs last, so the per-button steps see this pass's blueprint mode and ship.
			_updatingUIState?.Invoke();
		}

		/// <summary>
		/// Blueprint mode: works out what Construct would do now and shows its cost on the
		/// construct button, the crew it would hire or fire on the hire toggle, and whether the
		/// player can pay for it. With forCost only the construct button's tooltip (the cost) is
		/// refreshed, as it is about to show.
		/// </summary>
		private void OnBlueprintModeUpdatingUIState(bool forCost, out int numPendingCrewToHire)
		{
			// Uses the same flags and crew limit as Construct, so the preview matches what a click
			// would do.
			GetConstructionConfiguration(out var flags, out int maxCrewToHire);
			using (ShipUpdateInfo sui = ShipUpdateInfo.Alloc(_ship))
			{
				bool blocked = !sui.TryConstruct(flags, maxCrewToHire);
				int cost = sui.GetTotalPhysicalCost();
				// Firing shows as a negative count; only hires add to the crew the stat bars count.
				numPendingCrewToHire = Mathx.Max(sui.CrewToHireOrFire, 0);

				_constructBtn.ToolTips.Text = cost.ToXmlCostString(Game);
				if (forCost)
					return;

				// Construct is enabled only when construction is legal, nothing blocks it and
				// there is something to change. Its disabled tooltip gives the first reason that
				// applies, or the cost.
				_constructBtn.SelfInputActive = _ship.IsConstructionLegal && !blocked && sui.HasModifications;
				_constructBtn.ToolTips.InputDisabledText = !_ship.IsConstructionLegal
					? Strings.GetText("BuildBox/CantModifyInCombat")
					: blocked
						? Strings.GetText("BuildBox/ConstructionBlocked")
						: _constructBtn.ToolTips.Text;

				// The label pulses (its wave influencer) for as long as the design costs more than
				// the player can spend; a free or negative cost never counts as unaffordable.
				_insufficientFundsLbl.SelfActive = cost > 0 && cost > Game.LocalPlayerSpendableMoney;
				_insufficientFundsLbl.Animator.SelfActive = true;

				// Free crew room is blueprint crew capacity minus current crew, floored at 0; a
				// capacity of 10 with 7 crew gives 3.
				UpdateHireCrewGui(sui.CrewToHireOrFire, Mathx.Max(_ship.BlueprintParts.TotalCrewCapacity - _ship.Crew.Count, 0));
			}

			// In blueprint mode the label shows the value of the whole design.
			_totalValue.Text = Strings.FormatText("BuildBox/TotalValueFmt", _ship.TotalBlueprintCost.ToXmlMoneyString());
		}

		/// <summary>
		/// Shows the hire toggle while the mode lets crew be added and the blueprints have room
		/// for more, labelled with the crew Construct would hire (and their cost) or fire; the
		/// count bar is capped at the free room.
		/// </summary>
		private void UpdateHireCrewGui(int crewToHireOrFire, int extraCrewCapacity)
		{
			// When the mode forbids adding crew, both crew controls are hidden and the rest is
			// skipped.
			if (!Sim.Mode.AllowAddCrew(_ship, true))
			{
				_numCrewScrollBar.SelfActive = false;
				_hireCrewToggle.SelfActive = false;
				return;
			}

			_hireCrewToggle.SelfActive = extraCrewCapacity > 0;
			// A negative count means Construct would fire crew, shown as a positive number.
			if (crewToHireOrFire < 0)
			{
				_hireCrewToggle.Text = Strings.FormatText("BuildBox/FireCrewFmt", -crewToHireOrFire);
			}
			else
			{
				// Crew cost nothing where construction is free; e.g. 3 hires at 50 each shows 150.
				var crewCost = Sim.Mode.GetConstructionMode(_ship) == Garvetix.Modes.ConstructionMode.InstantFree ? 0 : GameApp.Rules.Crew.CostPerCrew;
				_hireCrewToggle.Text = Strings.FormatText("BuildBox/HireCrewFmt", crewToHireOrFire, (crewToHireOrFire * crewCost).ToXmlCostString(Game));
			}

			// The bar is shown with the toggle but takes input only while the toggle is checked.
			_numCrewScrollBar.SelfActive = _hireCrewToggle.SelfActive;
			if (_hireCrewToggle.SelfActive && _hireCrewToggle.IsSelected)
			{
				_numCrewScrollBar.SelfInputActive = true;
				// A value at the old maximum follows the new one, so "all" stays chosen as the
				// room changes; the Value setter keeps it within the range.
				bool atMax = _numCrewScrollBar.Value.Equals(_numCrewScrollBar.MaxValue);
				_numCrewScrollBar.MaxValue = extraCrewCapacity;
				_numCrewScrollBar.Value = atMax ? extraCrewCapacity : _numCrewScrollBar.Value;
			}
			else
			{
				_numCrewScrollBar.SelfInputActive = false;
			}
		}

		private void OnLiveModeUpdatingUIState()
		{
			// Shows the label while the blink value for the time since the last flash is above
			// 0.5; the wave pulse is switched off and the colour scale reset.
			_insufficientFundsLbl.SelfActive = Mathx.Blink((float)(App.Clock.Time - _flashingNoFundsSince), 0.1f, 0.1f) > 0.5;
			_insufficientFundsLbl.Animator.SelfActive = false;
			_insufficientFundsLbl.RenderSettings.ColorScale = Color.White;

			// In live mode the label shows what is physically built.
			_totalValue.Text = Strings.FormatText("BuildBox/TotalValueFmt", _ship.TotalPhysicalValue.ToXmlMoneyString());
		}

		/// <summary>
		/// Refreshes only the cost before the tooltip draws, and only while the bound ship is still
		/// selected.
		/// </summary>
		private void OnConstructTooltipsDisplaying(object sender, EventArgs e)
		{
			if (Sim.PlayerInput.SelectedShips.Contains(_ship))
			{
				OnBlueprintModeUpdatingUIState(forCost: true, out int _);
			}
		}

		/// <summary>
		/// Builds the blueprint design for real. It checks blocking, cost and legality, then
		/// registers the update in history and sends it over the network.
		/// </summary>
		private void OnConstructClicked(object sender, EventArgs e)
		{
			if (_ship == null || _ship.Sim != Sim)
				return;

			// Uses the same configuration as the preview, so the result matches the tooltip.
			GetConstructionConfiguration(out var flags, out int maxCrewToHire);
			using (ShipUpdateInfo sui = ShipUpdateInfo.Alloc(_ship))
			{
				if (!sui.TryConstruct(flags, maxCrewToHire))
				{
					OneButtonDialog.Show(Strings.GetText("BuildBox/ConstructionBlocked"));
					return;
				}

				int cost = sui.GetTotalPhysicalCost();
				int money = Game.LocalPlayerSpendableMoney;
				// A cost of zero or less, such as a net refund, is always allowed. An unaffordable
				// cost returns without any message.
				if (cost <= money || cost <= 0)
				{
					if (_ship.IsConstructionLegal)
					{
						// When destroyed parts must be rebuilt, the history entry leaves out the
						// rebuild portion, so undo reverts only the player's own changes. The full
						// update is still sent.
						if (_ship.NeedsRebuild)
						{
							using (ShipUpdateInfo sui2 = ShipUpdateInfo.Alloc(_ship))
							{
								// The rebuild is worked out separately, and a failure here is
								// treated as an error.
								if (!sui2.TryConstruct(ConstructionFlags.RebuildDestroyed, maxCrewToHire: 0, blockedOK: false))
									throw new Exception("Needed to rebuild before "
										+ "constructing but failed for some reason.");

								using (ShipUpdateInfo cleaned = sui.Clone())
								{
									cleaned.Exclude(sui2);
									_ship.BuildHistory.RegisterUpdate(cleaned);
								}
							}
						}
						else
							_ship.BuildHistory.RegisterUpdate(sui);

						MPUpdateShipInput requiredParts = new MPUpdateShipInput(sui,
							UpdateShipFlags.Build
							| UpdateShipFlags.DestroyBlocking | UpdateShipFlags.ClearDestroyed);

						// Runs once the network has applied the update. Depending on the
						// ConstructExitsBuild setting, it either closes the panel or drops back to
						// live mode.
						requiredParts.ShipUpdated += delegate
						{
							if (Settings.ConstructExitsBuild)
							{
								SelfActive = false;
							}
							else
							{
								_blueprintsToggle.IsSelected = false;
								Settings.PreferBlueprintMode = false;
							}
						};

						Game.NetManager.EnqueueInput(requiredParts);

						// The change is enqueued, and the ship is marked as having unsaved
						// changes.
						_ship.Metadata.HasUnsavedChanges = true;
						App.Audio.Play(Rules.MakeItSoSound, AudioGroups.Effects);
					}
				}
			}
		}

		/// <summary>
		/// Always repairs, matches blueprints and fires surplus crew. Hiring is added only while
		/// the toggle is checked and usable, and the scroll bar value is truncated to the hire
		/// limit.
		/// </summary>
		private void GetConstructionConfiguration(out ConstructionFlags flags, out int maxCrewToHire)
		{
			flags = ConstructionFlags.RepairExisting | ConstructionFlags.MatchBlueprints
				| ConstructionFlags.FireCrew;

			if (_hireCrewToggle.IsSelected && _hireCrewToggle.SelfInputActive)
				flags |= ConstructionFlags.HireCrew;

			maxCrewToHire = (int)_numCrewScrollBar.Value;
		}

		/// <summary>
		/// Binds the panel to the selected ship and prepares the view. A ship must be selected for
		/// building when the panel is shown, because _ship is used without a check.
		/// </summary>
		private void OnSelfActivated(object sender, EventArgs e)
		{
			_ship = Sim.PlayerInput.GetSingleSelectedShip(forBuild: true);
			// Unhooked in OnSelfDeactivated; changes mark the FTL overlay for recalculation.
			_ship.BlueprintParts.PartsChanged += OnShipDesignChanged;
			// Setting the toggle here raises Selected when blueprint mode is wanted, which pauses
			// the game and shows the blueprints.
			_blueprintsToggle.IsSelected = RequiresBlueprintsMode(_ship) || DesiresBlueprintsMode(_ship);
			if (Settings.BuildAutoInteriors)
			{
				_wasShowingInteriors = Settings.ShowInteriors;
				Settings.ShowInteriors = true;
			}

			_wasInDirectControlMode = Game.Gui.ShipGui.ShipsCard.DirectControlEnabled;
			// Clears any tool left selected from earlier.
			Game.Gui.StateSelectionManager.ClearSelected();

			_prevCameraTargetRot = Sim.Camera.ViewController.FrameOfRotation != null
				? Direction.Zero
				: Sim.Camera.ViewController.FRTargetRotation;

			// Deferred to just before the next draw; _ship is checked again in case the panel has
			// closed by then.
			Root.AddOneTimePreDrawCallback(delegate
			{
				if (_ship != null)
				{
					// Fits a square of the blueprint diameter plus 2 tiles; a radius of 10 gives a
					// 22-tile fit.
					float partsDiameter = _ship.BlueprintParts.BoundingRadius * 2f + 2f;
					// The fit zooms at the view's centre, not where the cursor last clicked.
					Sim.Camera.ViewController.TempSuppressZoomAtCursor = true;
					bool changedZoom = Sim.Camera.ViewController.ZoomInToFit(new Vector2(partsDiameter, partsDiameter));
					if (!changedZoom)
					{
						Circle shipWorldCircle = _ship.WorldBoundingCircle;
						Vector2 cameraLoc = Sim.Camera.WorldLocation;

						// If the zoom did not change and the camera lies outside the ship, the
						// camera moves to the ship instead.
						if (!shipWorldCircle.Contains(ref cameraLoc))
							Sim.Camera.ViewController.FocusOn(_ship);
					}

					// Locks the camera to the ship; with auto-rotate on, it also rotates with the
					// ship, turned 90 degrees from the flight direction.
					Sim.Camera.ViewController.SetFrameOfReference(new UnbreakableFrameOfReference(_ship));
					Sim.Camera.ViewController.SetFrameOfRotation(
						Settings.BuildAutoRotate ? new UnbreakableFrameOfRotation(_ship) : null,
						Settings.BuildAutoRotate);
					if (Settings.BuildAutoRotate)
						Sim.Camera.ViewController.FRTargetRotation = _ship.FlightDirection + Angle.Ninety;
				}
			});
			// Turns on the build overlays and the FTL overlay drawing; the overlay is recalculated
			// on the next draw.
			Sim.Overlays.ShowProhibitedZones = true;
			Sim.Overlays.DimBackground = true;
			Sim.Overlays.ShowShipGrid = true;
			Sim.Overlays.DrawingCustomOverlays += OnDrawOverlays;
			PartIndicatorSprites.OnBuildModeToggled(_ship);
			_needRecalculateFtlEfficiency = true;
		}

		/// <summary>
		/// Reverses OnSelfActivated and clears _ship last, after every step that reads it.
		/// </summary>
		private void OnSelfDeactivated(object sender, EventArgs e)
		{
			// Restores the previous interiors setting only if auto-interiors is on and the player
			// has not turned interiors off meanwhile.
			if (Settings.BuildAutoInteriors && Settings.ShowInteriors)
				Settings.ShowInteriors = _wasShowingInteriors;

			Game.Gui.ShipGui.ShipsCard.DirectControlEnabled = _wasInDirectControlMode;
			// The camera stays attached to the ship only if it is still focused on it.
			Sim.Camera.ViewController.SetFrameOfReference(Sim.Camera.ViewController.IsFocusedOn(_ship, false)
				? _ship
				: null);
			Sim.Camera.ViewController.SetFrameOfRotation(null);
			if (Settings.BuildAutoRotate)
				Sim.Camera.ViewController.FRTargetRotation = _prevCameraTargetRot;
			// Deselecting raises Deselected when blueprint mode was on, which restores the pause
			// state.
			_blueprintsToggle.IsSelected = false;
			_centerlineX.SelfActive = false;
			_centerlineY.SelfActive = false;
			Sim.Overlays.ShowProhibitedZones = false;
			Sim.Overlays.DimBackground = false;
			Sim.Overlays.ShowShipGrid = false;
			Sim.Overlays.DrawingCustomOverlays -= OnDrawOverlays;
			// A disposed ship gets no indicator update, but its event is still unhooked.
			if (!_ship.IsDisposed)
				PartIndicatorSprites.OnBuildModeToggled(_ship);
			_ship.BlueprintParts.PartsChanged -= OnShipDesignChanged;
			_ship = null;
		}

		private void OnBlueprintEditingActivated(object sender, EventArgs eventArgs)
		{
			// Remembers whether the game was already paused before pausing it, and does so only
			// when the net manager allows auto-pause.
			if (Settings.BlueprintAutoPause && Game.NetManager.AllowAutoPause)
			{
				_wasPaused = Sim.IsPaused.Displayed;
				Game.NetManager.EnqueueInput(new MPSetPausedInput(true));
			}

			Sim.Overlays.ShowBlueprints = true;
			_blueprintUnderlay.SelfActive = true;
			OnBlueprintModeUpdatingUIState(false, out int _);
		}

		private void OnBlueprintEditingDeactivated(object sender, EventArgs eventArgs)
		{
			// Unpauses only if the game is still paused, returning it to the state saved on entry.
			if (Settings.BlueprintAutoPause && Sim.IsPaused.Displayed && Game.NetManager.AllowAutoPause)
				Game.NetManager.EnqueueInput(new MPSetPausedInput(_wasPaused));
			Sim.Overlays.ShowBlueprints = false;
			_blueprintUnderlay.SelfActive = false;
		}

		/// <summary>
		/// The returned task is dropped, so its result is not used here.
		/// </summary>
		private void OnCloseClicked(object sender, EventArgs e)
			=> RequestClose();

		private void OnUndoClicked(object sender, EventArgs e)
		{
			// A step is taken only if the history has one and it can still be applied to the ship.
			if (_ship.BuildHistory.HasUndo && _ship.BuildHistory.LatestUndo.CanApply())
				DoHistoryStep(_ship.BuildHistory.LatestUndo, _ship.BuildHistory.PerformUndo);
		}

		private void OnRedoClicked(object sender, EventArgs e)
		{
			if (_ship.BuildHistory.HasRedo && _ship.BuildHistory.LatestRedo.CanApply())
				DoHistoryStep(_ship.BuildHistory.LatestRedo, _ship.BuildHistory.PerformRedo);
		}

		/// <summary>
		/// Applies one undo or redo step after legality and cost checks, plays the matching sound,
		/// and sets blueprint mode from what the step changed.
		/// </summary>
		private void DoHistoryStep(ShipUpdateInfo sui, Action performStep)
		{
			// Retains the update while the step runs, because performStep moves it between the
			// undo and redo stacks.
			using (sui.Retain())
			{
				bool containsPhysicalChanges = sui.HasPhysicalModifications;
				if (containsPhysicalChanges)
				{
					if (!_ship.IsConstructionLegal)
						return;

					// Destroyed parts must be repaired first. The repair dialog starts without
					// being awaited and the step is not taken, so the player has to undo again
					// afterwards.
					if (_ship.NeedsRebuild)
					{
						CheckForDestroyedParts(Strings.GetText("BuildBox/MustRepairContinue"));
						return;
					}
				}

				int cost = sui.GetTotalPhysicalCost();
				// Too costly a step flashes the funds label and plays the error sound instead of
				// applying.
				if (cost > 0 && cost > Game.LocalPlayerSpendableMoney)
				{
					FlashInsufficientFunds();
					Game.Gui.PlayErrorSound();
				}
				else
				{
					performStep();

					if (containsPhysicalChanges)
						App.Audio.Play(Rules.BuildSound, AudioGroups.Effects);

					else if (sui.HasBlueprintAdditions)
						App.Audio.Play(Rules.BlueprintAddSound, AudioGroups.Interface);

					else
						App.Audio.Play(Rules.BlueprintDeleteSound, AudioGroups.Interface);

					// A blueprint-only step leaves blueprint mode on; a physical step returns to
					// live mode unless the ship still requires blueprint mode.
					_blueprintsToggle.IsSelected = !containsPhysicalChanges || RequiresBlueprintsMode(_ship);
				}
			}
		}

		private void OnSaveClicked(object sender, EventArgs e)
		{
			_ship.ShowSaveDialog(true);
		}

		/// <summary>
		/// Checks the same conditions that show the menu item.
		/// </summary>
		private void OnSaveSelectedClicked(object sender, EventArgs e)
		{
			if (_selectPartsBtn.IsSelected && _selectPartsState.HasSelectedParts)
				_selectPartsState.SaveSelectedParts();
		}

		/// <summary>
		/// Replaces the ship's blueprints with those of a saved ship of the same class, as one
		/// undoable update.
		/// </summary>
		private async void OnLoadShipReplaceClicked(object sender, EventArgs e)
		{
			string filename = await ShipLibraryDialog.Show(ShipDialogMode.Load);
			if (filename != null && _ship.Sim == Sim)
			{
				using (Ship? prototype = Ship.TryLoad(filename, true, 0))
				{
					if (prototype == null)
						return;

					if (prototype.Rules != _ship.Rules)
					{
						OneButtonDialog.Show(Strings.GetText("Misc/ShipClassIncompatible"), null);
						return;
					}

					// Builds metadata for every blueprint part of the prototype, keyed by its save
					// data; it is sent with the update.
					Dictionary<PartSaveData, PartMetadata> partMeta = new Dictionary<PartSaveData, PartMetadata>();
					foreach (BlueprintPart part in prototype.BlueprintParts)
					{
						partMeta.Add(new PartSaveData(part), new PartMetadata(prototype, part, p => true));
					}

					using (ShipUpdateInfo sui = ShipUpdateInfo.Alloc(_ship))
					{
						sui.CopyBlueprintsFromShip(prototype);
						_ship.BuildHistory.RegisterUpdate(sui);

						Game.NetManager.EnqueueInput(new MPUpdateShipInput(sui, UpdateShipFlags.Build, partMeta));
						_ship.Metadata.HasUnsavedChanges = true;
						App.Audio.Play(Rules.BlueprintAddSound, AudioGroups.Interface);
						// The new design exists only as blueprints, so the panel switches to
						// blueprint mode.
						_blueprintsToggle.IsSelected = true;
					}
				}
			}
		}

		/// <summary>
		/// Loads a saved ship and drops its blueprints into the select tool's paste mode.
		/// </summary>
		private async void OnLoadShipIntoClicked(object sender, EventArgs e)
		{
			string filename = await ShipLibraryDialog.Show(ShipDialogMode.Load);
			if (filename != null && _ship.Sim == Sim)
			{
				LoadFileIntoPasteMode(filename);
			}
		}

		/// <summary>
		/// Creates blueprint tiles from a PNG, one tile per counted pixel, using the class's first
		/// part type.
		/// </summary>
		private async void OnImportPngClicked(object sender, EventArgs eventArgs)
		{
			var resp = await ThreeButtonDialog.Show(Strings.GetText("BuildBox/ImportPngInstructions"),
				Strings.GetText("BuildBox/ImportPngBrightness"), Strings.GetText("BuildBox/ImportPngOpacity"));
			if (resp == ThreeButtonDialog.DialogResponse.Neither)
				return;

			// Brightness mode counts a pixel when alpha > 127 and any colour channel > 127;
			// opacity mode only needs alpha > 127. (200,20,20,255) passes both, while
			// (50,50,50,255) passes only the opacity mode.
			Predicate<IntColor> pixelCheck = resp == ThreeButtonDialog.DialogResponse.Button1
				? c => c.A > 127 && (c.R > 127 || c.G > 127 || c.B > 127)
				: c => c.A > 127;

			System.Windows.Forms.OpenFileDialog fileDialog = new System.Windows.Forms.OpenFileDialog
			{
				InitialDirectory = Directory.GetCurrentDirectory(),
				RestoreDirectory = true,
				Filter = Strings.GetText("BuildBox/ImportPngFileType") + "|*.png"
			};

			// The file dialog blocks until the player picks a file or cancels.
			if (fileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
			{
				using (ShipUpdateInfo sui = ShipUpdateInfo.Alloc(_ship))
				{
					try
					{
						using (FileStream stream = File.OpenRead(fileDialog.FileName))
						using (TextureData td = TextureData.LoadFrom(stream))
						{
							// An image larger than the class's MaxBorders asks for confirmation
							// before import; declining ends without changes.
							if (td.PixelSize.X > _ship.Rules.MaxBorders.Width
								|| td.PixelSize.Y > _ship.Rules.MaxBorders.Height)
							{
								string msg = Strings.FormatText("BuildBox/ImportPngSizeWarningFmt",
									_ship.Rules.MaxBorders.Width, _ship.Rules.MaxBorders.Height);
								var confirmed = await TwoButtonDialog.Show(msg);
								if (confirmed == TwoButtonDialog.DialogResponse.Button2)
									return;
							}

							sui.CopyShapeFromTextureData(td, _ship.Rules.Parts[0], pixelCheck);
						}
					}
					catch (Exception e)
					{
						// A failed read or load is logged and shown, and nothing is registered or
						// sent.
						Logger.Log(e.ToString());
						OneButtonDialog.Show(StringTools.EscapeForXml(e.Message));
						return;
					}

					_ship.BuildHistory.RegisterUpdate(sui);
					Game.NetManager.EnqueueInput(new MPUpdateShipInput(sui, UpdateShipFlags.Build));
					_ship.Metadata.HasUnsavedChanges = true;
					App.Audio.Play(Rules.BlueprintAddSound, AudioGroups.Interface);
					_blueprintsToggle.IsSelected = true;
				}
			}
		}

		/// <summary>
		/// When text is dragged onto the GUI while the panel is active, it is treated as a PNG ship
		/// source and loaded into paste mode.
		/// </summary>
		private async void OnDragEnter(object sender, DragEventArgs e)
		{
			if (e.Text == null || !IsActive)
				return;

			try
			{
				// The download and decode run on the thread pool, so the GUI does not stall.
				Ship blueprint = await Task.Run(async delegate
				{
					using (MemoryStream ms = new MemoryStream())
					{
						await Util.DownloadFileAsync(e.Text, ms);
						// Rewinds the stream so the decoder reads from the start.
						ms.Position = 0;
						using (TextureData png = TextureData.LoadFrom(ms))
						{
							string name = Ship.GetNameFromFilename(e.Text);
							return Ship.Load(png, name, Game.LocalPlayerIndex);
						}
					}
				});

				// The panel may have closed during the load, so the paste happens only if it is
				// still active.
				if (IsActive)
					Game.Gui.ShipGui.BuildToolbox.LoadShipIntoPasteMode(blueprint);
			}
			catch (Exception ex)
			{
				// Waits until the game state is on top of the director before showing the error
				// dialog.
				while (App.Director.PeekState() != Game)
					await Game.UntilInput();
				OneButtonDialog.Show(Strings.FormatText("Misc/LoadShipError", StringTools.EscapeForXml(ex.Message)));
			}
		}

		/// <summary>
		/// Empties the blueprints as one update, using the same steps as the other edits: register
		/// in history, send, mark unsaved, play the sound and revalidate.
		/// </summary>
		private void ClearBlueprints()
		{
			using (ShipUpdateInfo sui = ShipUpdateInfo.Alloc(_ship))
			{
				sui.ClearBlueprints();
				_ship.BuildHistory.RegisterUpdate(sui);
				Game.NetManager.EnqueueInput(new MPUpdateShipInput(sui, UpdateShipFlags.Build));
				_ship.Metadata.HasUnsavedChanges = true;
				App.Audio.Play(Rules.BlueprintDeleteSound, AudioGroups.Interface);
				_ship.UpdateBlueprintValidity();
			}
		}

		private void ClearInvalidBlueprints()
		{
			using (ShipUpdateInfo sui = ShipUpdateInfo.Alloc(_ship))
			{
				// Removes only the blueprint parts that are currently invalid.
				sui.RemoveInvalidBlueprints();
				_ship.BuildHistory.RegisterUpdate(sui);
				Game.NetManager.EnqueueInput(new MPUpdateShipInput(sui, UpdateShipFlags.Build));
				_ship.Metadata.HasUnsavedChanges = true;
				App.Audio.Play(Rules.BlueprintDeleteSound, AudioGroups.Interface);
				_ship.UpdateBlueprintValidity();
			}
		}

		private void DiscardBlueprintChanges()
		{
			// Nothing is recorded when the blueprints already match a plain rebuild.
			if (!_ship.ConstructionEqualsRebuild())
			{
				using (ShipUpdateInfo sui = ShipUpdateInfo.Alloc(_ship))
				{
					// Resets the blueprints to match the physical ship.
					sui.MatchBlueprintsToPhysical(true);
					_ship.BuildHistory.RegisterUpdate(sui);
					Game.NetManager.EnqueueInput(new MPUpdateShipInput(sui, UpdateShipFlags.Build));
					_ship.Metadata.HasUnsavedChanges = true;
					App.Audio.Play(Rules.BlueprintDeleteSound, AudioGroups.Interface);
					_ship.UpdateBlueprintValidity();
				}
			}
		}

		private void RecenterBlueprints()
		{
			using (ShipUpdateInfo sui = ShipUpdateInfo.Alloc(_ship))
			{
				Dictionary<PartSaveData, PartMetadata> metadata = new Dictionary<PartSaveData, PartMetadata>();
				// RecenterBlueprints fills the metadata dictionary, which is then sent with the
				// update.
				sui.RecenterBlueprints(metadata);
				_ship.BuildHistory.RegisterUpdate(sui);
				Game.NetManager.EnqueueInput(new MPUpdateShipInput(sui, UpdateShipFlags.Build, metadata));
				_ship.Metadata.HasUnsavedChanges = true;
				App.Audio.Play(Rules.BlueprintAddSound, AudioGroups.Interface);
				_ship.UpdateBlueprintValidity();
			}
		}

		/// <summary>
		/// While an FTL drive is being placed, tints each blueprint tile by how strongly the drives
		/// (those in the blueprints and those being placed) reach it, and shows on the FTL bar how
		/// much they cut the ship's jump fuel cost. The tint is worked out again only when the
		/// design or the drives being placed change.
		/// </summary>
		private void OnDrawOverlays(object sender, EventArgs e)
		{
			var pendingDrives = (Game.Gui.GetSelectionState() as BaseBuildState)?.PendingFtlDrives;
			// With no ship or no drives being placed, the overlay is hidden and the cache cleared,
			// so the next placement starts a fresh recalculation.
			if (_ship == null || pendingDrives == null || pendingDrives.Count == 0)
			{
				_ftlOverlayBar.SelfActive = false;
				_cachedPendingFtlDrives = null;
				return;
			}

			// Recalculates when the design has changed or when the pending drives differ item by
			// item from the cached copy.
			if (_needRecalculateFtlEfficiency || _cachedPendingFtlDrives == null || !_cachedPendingFtlDrives.SequenceEqual(pendingDrives))
			{
				_needRecalculateFtlEfficiency = false;
				// Copies the list, because the state's own list can change after this call.
				_cachedPendingFtlDrives = new List<PendingFtlDrive>(pendingDrives);
				RecalculateFtlEfficiency();
			}

			_ftlOverlayBar.SelfActive = true;
			// The texture has one texel per cell of the largest ship bounds, in ship space.
			using (App.Graphics.PushTransformMultiply(_ship.WorldTransform))
			{
				App.Graphics.SetToMaterial(_ftlOverlayTex);
				// Draws one quad over the largest ship bounds; the ship's world transform places
				// it on the ship.
				var quad = new Quad((Rect)_largestShipBounds, Color.White, _ftlOverlayTex.SourceUVRect);
				App.Graphics.Draw(ref quad);
			}
		}

		/// <summary>
		/// Each drive adds 1 to a tile inside the near end of its distance range, falling to 0 past
		/// the far end, and several drives add up; a tile then costs its density scaled along the
		/// ship's efficiency factor range by that sum. The efficiency is the plain mass over that
		/// cost, so it is above 100% where drives lower the cost.
		/// </summary>
		private void RecalculateFtlEfficiency()
		{
			using var drives = TempList<(Vector2 Location, Range<float> DistanceRange)>.Alloc();
			foreach (var part in _ship.BlueprintParts)
			{
				// Collects every FTL drive component of every blueprint part, moved into ship
				// space by the part's location and rotation.
				foreach (var driveRules in part.Rules.Components.OfType<Garvetix.Ships.Parts.Ftl.FtlDriveRules>())
				{
					var location = part.Rules.TransformPointToShip(driveRules.GetTotalLocation(part.Rules), part.Location, part.Rotation);
					drives.Add((location, driveRules.JumpEfficiencyDistanceRange));
				}
			}
			foreach (var pending in _cachedPendingFtlDrives)
				drives.Add((pending.Location, pending.Rules.JumpEfficiencyDistanceRange));

			var texRect = new IntRect(IntVector2.Zero, _largestShipBounds.Size);
			// Clears every texel, so tiles without a part stay transparent.
			for (int y = 0; y < texRect.Height; y++)
				for (int x = 0; x < texRect.Width; x++)
					_ftlOverlayTex[x, y] = default;

			float effCost = 0f;
			float totMass = 0f;
			foreach (var part in _ship.BlueprintParts)
			{
				foreach (var tile in part.PhysicalRect)
				{
					// Measures from the tile centre; tile (3,4) is measured from (3.5,4.5).
					var center = (Vector2)tile + new Vector2(0.5f, 0.5f);
					float drivePower = 0f;
					// Sums the reach of all drives. Two drives reaching a tile at 0.5 and 1 give a
					// power of 1.5.
					foreach (var drive in drives)
						drivePower += 1f - Mathx.InverseLerp(drive.DistanceRange, center.DistanceTo(drive.Location));
					// Cost is weighted by density, so heavy parts count more in the efficiency
					// ratio.
					effCost += Mathx.Lerp(_ship.Rules.FtlEfficiencyFactorRange, drivePower) * part.Rules.Density;
					totMass += part.Rules.Density;

					var texel = tile - _largestShipBounds.Location;
					// Tiles outside the texture still count toward the efficiency, but are not
					// drawn.
					if (texRect.Contains(texel))
					{
						// Colour is clamped at a power of 1, so a power of 1.5 shows the same hue
						// as 1.
						float hue = Mathx.Lerp(Rules.FtlOverlayHueRange, Mathx.Clamp(drivePower, 0f, 1f));
						_ftlOverlayTex[texel.X, texel.Y] = (IntColor)Color.FromHSVA(hue, 1f, 1f, Rules.FtlOverlayAlpha);
					}
				}
			}

			// A design with no tiles gives 0% instead of dividing by zero.
			float efficiency = effCost > 0f ? totMass / effCost : 0f;
			_ftlOverlayBar.Update(new Garvetix.Ships.Blueprints.Stats.UIStatTotals(0f, efficiency * 100f));
		}

		/// <summary>
		/// Marks the FTL overlay for recalculation when the blueprints change.
		/// </summary>
		private void OnShipDesignChanged(object sender, EventArgs e)
		{
			// Temporary validity check updates are ignored, so they do not trigger a
			// recalculation.
			if (!_ship.BlueprintParts.IsDoingTempValidityCheckUpdate)
				_needRecalculateFtlEfficiency = true;
		}
	}
}
