/*
 * Builds the game HUD and runs it each frame. The constructor lays out the tool-tip labels, the
 * object indicator layer, the menu bar, the currency labels, the sub-GUIs, the floating window
 * layer and the paused label. Input and Draw both first rebuild and place the indicators from the
 * sim's indicator sources, so hit tests and drawing use this frame's positions. Input settles
 * whether the GUI took the mouse (Reacted), runs the hotkeys and picks a command context from the
 * hovered indicator; InputSelectionState reads Reacted, so it belongs after Input. The single
 * selected widget in StateSelectionManager, looked up in SelectionStates, decides which selection
 * state is current.
 */
using Garvetix.Game.SelectionStates;
using Garvetix.GalaxyMap;
using Garvetix.Gui;
using Garvetix.Input;
using Garvetix.Localization;
using Garvetix.Ships;
using Garvetix.Ships.Blueprints.Graphics;
using Garvetix.Ships.Parts;
using Garvetix.Simulation;
using Garvetix.Simulation.Doodads;
using Halfling.Pooling;
using Garvetix.Ships.Commands;
using Garvetix.Tutorials;
using Halfling;
using Halfling.Audio;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Gui.Components.Selection;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Components.ToolTips;
using Halfling.Gui.Dialogs;
using Halfling.Scene2D;
using Halfling.Graphics;
using Halfling.Graphics.Text;
using Halfling.Windows;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Halfling.Timing;
using Halfling.Application;
using Halfling.Input;
using System.Threading.Tasks;

namespace Garvetix.Game.Gui
{
	partial class GameGui : GuiRoot<LayoutBox>, IDisposable
	{
		/// <summary>
		/// Re-raised from the window's DragEnter, but only between the game's delayed activation
		/// and delayed deactivation, which add and remove that handler.
		/// </summary>
		public event EventHandler<DragEventArgs> DragEnter;

		/// <summary>
		/// One indicator per source in the scene, kept in step by UpdateShipIndicators; its values
		/// are exactly the children of _indicatorsBox.
		/// </summary>
		readonly Dictionary<ObjectIndicatorSource, ObjectIndicator> _indicators = new Dictionary<ObjectIndicatorSource, ObjectIndicator>();
		/// <summary>
		/// Child order here is draw order; hit tests walk it from last to first so the topmost
		/// indicator wins.
		/// </summary>
		readonly SimpleBox<ObjectIndicator> _indicatorsBox;
		/// <summary>
		/// Given the game object and viewport once per Draw, after the widgets are drawn.
		/// </summary>
		readonly GameObjectToolTipSource _gameObjectToolTipSource;
		readonly Label _pausedLbl;

		/// <summary>
		/// Parts whose error flash is still running; HashSet.Add returning false is what stops a
		/// second flash on the same part.
		/// </summary>
		readonly HashSet<CommonBasePart> _flashingParts = new HashSet<CommonBasePart>();

		/// <summary>
		/// The flyout now open, or null; cleared on close, or when that same flyout stops
		/// rendering.
		/// </summary>
		MapNodeFlyOut _mapNodeFlyOut;
		/// <summary>
		/// Non-null while an error sound plays; PlayErrorSound drops any request made meanwhile
		/// rather than queueing it.
		/// </summary>
		SoundInstance _errorSound;

		public GameRoot Game { get; }

		/// <summary>
		/// The "paused" notice; screens shown over the game (the saving dialog) keep it in step with the
		/// sim.
		/// </summary>
		public Label PausedLabel => _pausedLbl;

		/// <summary>
		/// The votes now open, by ID.
		/// </summary>
		public Dictionary<int, Garvetix.Gui.Multiplayer.VoteWindow.Vote> OngoingVotes { get; } = new Dictionary<int, Garvetix.Gui.Multiplayer.VoteWindow.Vote>();
		public Simulation.SimRoot Sim => Game.Sim;
		public GameGuiRules Rules => Game.Rules.GameGui;
		public ToolTipLabel ToolTipLabelRight { get; }
		public ToolTipLabel ToolTipLabelRightNoWrap { get; }
		public ToolTipLabel ToolTipLabelLeft { get; }
		public ToolTipLabel ToolTipLabelBelow { get; }
		public ToolTipLabel ToolTipLabelAbove { get; }
		public ToolTipLabel ToolTipLabelAboveNoWrap { get; }
		public LayoutBox MenuBar { get; }
		public GlobalGui GlobalGui { get; }
		public ShipGui ShipGui { get; }
		public Miniview Miniview { get; }
		public FtlJumpGui FtlJumpGui { get; }
		public TutorialGui TutorialGui { get; }
		public CodexHudGui CodexHudGui { get; }
		public LayoutBox CurrenciesBox { get; }
		public PlayerMoneyLabel PlayerMoneyLabel { get; }
		public PlayerFuelLabel PlayerFuelLabel { get; }
		/// <summary>
		/// MaxSelected 1 keeps at most one state widget selected, which is why GetSelectionState
		/// only reads index 0.
		/// </summary>
		public Halfling.Gui.Components.Selection.SelectionManager StateSelectionManager { get; } = new SelectionManager { MinSelected = 0, MaxSelected = 1 }; // Min needs to be 0 b/c of custom SelectionStates
		/// <summary>
		/// Keyed by the widget that selects the state; ActivateSelectionState searches by value and
		/// the selection events look up by key.
		/// </summary>
		public IDictionary<Widget, ISelectionState> SelectionStates { get; } = new Dictionary<Widget, ISelectionState>();
		/// <summary>
		/// Widgets an indicator must not sit behind; the constructor adds MenuBar, CurrenciesBox
		/// and PlayerResourcesDisplay.
		/// </summary>
		public List<Widget> IndicatorBlockers { get; } = new List<Widget>();
		/// <summary>
		/// Set in Input and read by InputSelectionState to keep world mouse input off for a frame
		/// the GUI handled.
		/// </summary>
		public bool Reacted { get; private set; }
		/// <summary>
		/// Checks every indicator, not only the topmost one under the mouse.
		/// </summary>
		public bool IsMouseOverIndicator => _indicators.Values.Any(i => i.IsActive && i.IsMouseOver);
		public GameSpeedBar GameSpeedBar { get; }
		public PlayerResourcesDisplay PlayerResourcesDisplay { get; }
		public Minimap Minimap => GlobalGui.Minimap;

		/// <summary>
		/// The layer the free windows (config, log, transfer and comm windows) are added to, above the
		/// HUD; a window is brought forward by raising it among this box's children.
		/// </summary>
		public SimpleBox FloatingWindows { get; }

		/// <summary>
		/// The getter hides a ship context whose target has left the sim, so callers get null while
		/// the field itself keeps the stale context until the next assignment.
		/// </summary>
		CommandContext p_uiCommandContext;
		public CommandContext UICommandContext
		{
			get
			{
				if (p_uiCommandContext is CommandContext.ShipContext sc && !sc.Target.ExistsInSim(Sim))
				{
					return null;
				}
				return p_uiCommandContext;
			}
			set
			{
				p_uiCommandContext = value;
			}
		}
		public IGameObjectToolTip GameObjectForToolTip { get; set; }
		public SceneViewport ViewportForGameObjectToolTip { get; set; }
		public AudioGroup InterfaceAudioGroup { get; }

		/// <summary>
		/// The order of the AddChild calls below sets the stacking: the indicator layer goes in
		/// first, then the HUD parts, then FloatingWindows, then the paused label.
		/// </summary>
		public GameGui(GameRoot game) : base(null)
		{
			if (game == null)
			{
				throw new ArgumentNullException(nameof(game));
			}

			Game = game;
			AutoClear = false;
			// Interface sounds play in this group so OnDeactivated and OnActivated can pause and
			// resume them together; Dispose releases it.
			InterfaceAudioGroup = App.Audio.CreateAudioGroup("GameInterface", AudioGroups.Interface);

			_gameObjectToolTipSource = new GameObjectToolTipSource(this);

			RootWidget = new LayoutBox
			{
				AnchorRect = AnchorPresets.Fill,
				NineSlice = { Flags = Halfling.Gui.NineSliceFlags.None },
				InputBlockMode = InputBlockMode.ClickThrough,
			};

			// ToolTipLabelRight is the default tool-tip display; the other labels are built with
			// it passed in and then set only their placement or wrapping.
			ToolTipLabelRight = new ToolTipLabel()
			{
				InputBlockMode = InputBlockMode.ClickThrough,
			};
			AddDropTarget(ToolTipLabelRight);
			ToolTipDisplay = ToolTipLabelRight;

			// A maximum width of 1000000 with OversizeMode.None is far wider than any screen, so
			// the text is laid out on one line.
			ToolTipLabelRightNoWrap = new ToolTipLabel(ToolTipLabelRight)
			{
				AutoSize = { MaxWidth = 1000000 },
				TextRenderer = { OversizeMode = OversizeMode.None }
			};
			AddDropTarget(ToolTipLabelRightNoWrap);

			// The tool-tip's top-right corner is pinned to the source's top-left corner, 5 units
			// to the left; Below and Above do the same on the bottom and top edges with a 5 unit
			// gap.
			ToolTipLabelLeft = new ToolTipLabel(ToolTipLabelRight)
			{
				ToolTipDisplayController = { SourceCorner = Corner.TopLeft, ToolTipCorner = Corner.TopRight, PositionOffset = new Vector2(-5, 0) }
			};
			AddDropTarget(ToolTipLabelLeft);

			ToolTipLabelBelow = new ToolTipLabel(ToolTipLabelRight)
			{
				ToolTipDisplayController = { SourceCorner = Corner.BottomLeft, ToolTipCorner = Corner.TopLeft, PositionOffset = new Vector2(0, 5) }
			};
			AddDropTarget(ToolTipLabelBelow);

			ToolTipLabelAbove = new ToolTipLabel(ToolTipLabelRight)
			{
				ToolTipDisplayController = { SourceCorner = Corner.TopLeft, ToolTipCorner = Corner.BottomLeft, PositionOffset = new Vector2(0, -5) }
			};
			AddDropTarget(ToolTipLabelAbove);

			// Built from ToolTipLabelAbove, so it keeps that placement and only drops wrapping.
			ToolTipLabelAboveNoWrap = new ToolTipLabel(ToolTipLabelAbove)
			{
				AutoSize = { MaxWidth = 1000000 },
				TextRenderer = { OversizeMode = OversizeMode.None }
			};
			AddDropTarget(ToolTipLabelAboveNoWrap);

			// Click-through, so the layer itself takes no input and only the indicators on it do;
			// the fader hides it while the map is shown.
			_indicatorsBox = new SimpleBox<ObjectIndicator>
			{
				AnchorRect = AnchorPresets.Fill,
				NineSlice = { Flags = Halfling.Gui.NineSliceFlags.None },
				InputBlockMode = InputBlockMode.ClickThrough,
				Components = { WidgetFader.ShowWhenMapHidden(game) }
			};
			RootWidget.AddChild(_indicatorsBox);

			// Tool-tips open below because the bar sits at the top of the screen; it is also an
			// indicator blocker.
			MenuBar = new LayoutBox
			{
				AnchorRect = AnchorPresets.TopLeft,
				Location = new Vector2(10, 10),
				Height = 24,
				AutoSize = { AutoWidthMode = AutoSizeMode.Fill },
				InputBlockMode = InputBlockMode.ClickThrough,
				NineSlice = { Flags = Halfling.Gui.NineSliceFlags.None },
				Children = { LayoutAlgorithm = LayoutAlgorithms.StretchLeftToRight, WidgetPadding = new Vector2(10, 0), ClipChildren = false },
				ToolTipDisplay = ToolTipLabelBelow,
				RenderSettings = { PerformanceMode = Halfling.Graphics.RenderTrees.RenderPerformanceMode.StaticWithVisibilityConstraint }
			};
			RootWidget.AddChild(MenuBar);
			IndicatorBlockers.Add(MenuBar);

			var menuBtn = new Button(WidgetRules.Instance.HollowButton)
			{
				AutoSize = { AutoWidthMode = AutoSizeMode.Fill, WidthPadding = 16 },
				TextProvider = Strings.KeyString("Hud/Menu"),
				ToolTips = { TextProvider = Strings.KeyString("Hud/MenuTip") },
			};
			// The same handler runs from the Escape cascade in HandleHotkeys with null arguments.
			menuBtn.Clicked += OnMenuButtonClicked;
			MenuBar.AddChild(menuBtn);

			GameSpeedBar = new GameSpeedBar(Game, this);
			MenuBar.AddChild(GameSpeedBar);

			// Anchored top right with an auto-size anchor of (1, 0); its children tile left to
			// right, fuel first, then money.
			CurrenciesBox = new LayoutBox
			{
				NineSlice = { Flags = Halfling.Gui.NineSliceFlags.None },
				InputBlockMode = InputBlockMode.ClickThrough,
				AnchorRect = AnchorPresets.TopRight,
				AutoSize =
				{
					AutoWidthMode = AutoSizeMode.Fill,
					AutoHeightMode = AutoSizeMode.Fill,
					Anchor = new Vector2(1, 0)
				},
				Children =
				{
					LayoutAlgorithm = LayoutAlgorithms.TileTopLeftHorizontal,
					WidgetPadding = new Vector2(10, 10),
					BorderPadding = new Borders(0, 0, 5, 0)
				},
				ToolTipDisplay = ToolTipLabelBelow
			};
			RootWidget.AddChild(CurrenciesBox);
			IndicatorBlockers.Add(CurrenciesBox);

			// The flags are every NineSlice flag except SkinNeighbors.
			PlayerFuelLabel = new PlayerFuelLabel(Game)
			{
				NineSlice = { Flags = ~Halfling.Gui.NineSliceFlags.SkinNeighbors },
				TextRenderer =
				{
					FontSize = 24,
					OversizeMode = OversizeMode.None,
					Padding = new Borders(10, 3, 10, 3),
					HAlignment = HAlignment.Right,
					VAlignment = VAlignment.Top
				},
				AutoSize =
				{
					AutoHeightMode = AutoSizeMode.Fill,
					AutoWidthMode = AutoSizeMode.Fill,
				}
			};
			CurrenciesBox.AddChild(PlayerFuelLabel);

			PlayerMoneyLabel = new PlayerMoneyLabel(Game)
			{
				NineSlice = { Flags = ~Halfling.Gui.NineSliceFlags.SkinNeighbors },
				TextRenderer =
				{
					FontSize = 28,
					OversizeMode = OversizeMode.None,
					Padding = new Borders(10, 3, 10, 3),
					HAlignment = HAlignment.Right,
					VAlignment = VAlignment.Top
				},
				AutoSize =
				{
					AutoHeightMode = AutoSizeMode.Fill,
					AutoWidthMode = AutoSizeMode.Fill,
				}
			};
			CurrenciesBox.AddChild(PlayerMoneyLabel);

			GlobalGui = new GlobalGui(Game, this);
			RootWidget.AddChild(GlobalGui);

			ShipGui = new ShipGui(Game, this);
			RootWidget.AddChild(ShipGui);

			Miniview = new Miniview(Game, this);
			RootWidget.AddChild(Miniview);

			FtlJumpGui = new FtlJumpGui(Game, this);
			RootWidget.AddChild(FtlJumpGui);

			RootWidget.AddChild(new GalaxyMap.Gui.MapGui(Game, this));

			// Y 68 puts the tutorial below the menu bar, which runs from y 10 to 34.
			TutorialGui = new TutorialGui(Game, this) { Location = new Vector2(10, 68) };
			RootWidget.AddChild(TutorialGui);

			CodexHudGui = new CodexHudGui(Game, this);
			RootWidget.AddChild(CodexHudGui);

			PlayerResourcesDisplay = new PlayerResourcesDisplay(Game, this);
			RootWidget.AddChild(PlayerResourcesDisplay);
			IndicatorBlockers.Add(PlayerResourcesDisplay);

			// Added after the HUD parts, so windows shown here lie above them; only the paused
			// label is added later.
			FloatingWindows = new SimpleBox
			{
				AnchorRect = AnchorPresets.Fill,
				NineSlice = { Flags = Halfling.Gui.NineSliceFlags.None },
				InputBlockMode = InputBlockMode.ClickThrough,
			};
			RootWidget.AddChild(FloatingWindows);

			// Its visibility is set every Input from Sim.IsPaused.Confirmed rather than from a
			// pause event.
			_pausedLbl = new Label
			{
				TextProvider = Strings.KeyString("Hud/Paused"),
				AnchorRect = AnchorPresets.TopCenter,
				Y = 50,

				TextRenderer =
				{
					Font = WidgetRules.Instance.ShadowFont,
					FontSize = 32,
					HAlignment = HAlignment.Center,
					VAlignment = VAlignment.Top,
					OversizeMode = OversizeMode.None,
					Clip = false
				},
				Components = { WidgetFader.ShowWhenMapHidden(game, false, true, new Vector2(0, -50)) }
			};
			RootWidget.AddChild(_pausedLbl);

			// The window drag handler is hooked and unhooked only in these delayed activation
			// handlers.
			Game.ActivatingDelayed += OnGameActivatingDelayed;
			Game.DeactivatingDelayed += OnGameDeactivatingDelayed;

			StateSelectionManager.WidgetSelected += OnSelectionStateSelected;
			StateSelectionManager.WidgetDeselected += OnSelectionStateDeselected;
		}

		public void Dispose()
		{
			GlobalGui.Dispose();
			InterfaceAudioGroup.Dispose();
			TutorialGui.Dispose();
		}

		/// <summary>
		/// With the default false a temporarily disabled state reads as no state, so callers treat
		/// it like no tool; the Escape cascade passes true to reach it anyway.
		/// </summary>
		public ISelectionState GetSelectionState(bool evenWhenTempDisabled = false)
		{
			if (StateSelectionManager.SelectedCount > 0)
			{
				var state = GetSelectionState(StateSelectionManager[0]);
				if (evenWhenTempDisabled || !state.IsTempDisabled)
				{
					return state;
				}
			}
			return null;
		}

		/// <summary>
		/// Selects the widget the given state is registered under, which makes it the current
		/// selection state.
		/// </summary>
		public void ActivateSelectionState(ISelectionState state)
		{
			if (state == null)
			{
				throw new ArgumentNullException(nameof(state));
			}
			// First throws if the state was never registered; setting IsSelected raises
			// WidgetSelected, which calls the state's OnSelected.
			var widget = SelectionStates.First(kvp => kvp.Value == state).Key;
			((ISelectableWidget)widget).IsSelected = true;
		}

		public ISelectionState GetSelectionState(Widget widget)
		{
			if (widget == null)
			{
				throw new ArgumentNullException(nameof(widget));
			}
			// TryGetValue leaves state null for a widget that is not registered.
			SelectionStates.TryGetValue(widget, out var state);
			return state;
		}

		/// <summary>
		/// For each active blocker, the segment from the view center to the indicator is cut
		/// against the blocker's screen rect, and on a hit the indicator moves to the cut end
		/// nearest the center. Example: center (500, 400), indicator (20, 10) under the menu bar;
		/// the segment meets the bar, and the indicator lands on its edge facing the center. Each
		/// blocker starts from the location the previous one left, so several blockers can pull it
		/// further in.
		/// </summary>
		public void AdjustShipIndicatorLocation(ref Vector2 indicatorLoc, Vector2 viewCenter)
		{
			foreach (var blocker in IndicatorBlockers)
			{
				if (blocker.IsActive)
				{
					var line = new Segment(ref viewCenter, ref indicatorLoc);
					if (blocker.ScreenRect.FindIntersection(ref line) is Segment segment)
					{
						indicatorLoc = viewCenter.FindClosest(ref segment.Point1, ref segment.Point2);
					}
				}
			}
		}

		/// <summary>
		/// The scaled screen rect, adjusted by ShipGui, in pixels; UpdateShipIndicators takes the
		/// same adjusted rect but keeps it in UI units.
		/// </summary>
		public Rect GetScreenViewRect()
		{
			var viewRect = ScaledBoundsProvider.ScreenRect;
			ShipGui.AdjustViewingRect(ref viewRect);
			return TransformToPixels(viewRect);
		}

		/// <summary>
		/// A RotRect is returned so the visible area can be given in world space even when the
		/// viewport is rotated.
		/// </summary>
		public RotRect GetWorldViewRect(SceneViewport viewport)
		{
			var screenRect = GetScreenViewRect();
			return viewport.TransformScreenShapeToWorld<RotRect>(screenRect);
		}

		/// <summary>
		/// The label is placed once at the world point's screen position, in UI units, and does not
		/// follow the camera afterwards.
		/// </summary>
		public async void CreateFloatingText(string text, Vector2 worldPos, Color color, float duration, Vector2 offsetTween = default(Vector2), float scale = 1f)
		{
			var lbl = new Label()
			{
				Text = text,
				Location = TransformToUI(Sim.Viewport.TransformScreenPointFromWorld(worldPos)),
				TextRenderer =
				{
					Font = WidgetRules.Instance.ShadowFont,
					HAlignment = HAlignment.Center,
					VAlignment = VAlignment.Center,
					OversizeMode = OversizeMode.None,
					Clip = false,
					Color = color,
					FontStyle = FontStyle.Bold
				},
				RenderSettings = { ScaleFactor = new Vector2(scale, scale) }
			};
			RootWidget.AddChild(lbl);
			// Fading to transparent and drifting by offsetTween run together; the label is removed
			// only once both have finished.
			await Task.WhenAll(
				lbl.Animator.TweenColorTo(Color.TransparentWhite, duration, Mathx.EaseIn),
				lbl.Animator.TweenOffsetTo(offsetTween, duration, mask: Halfling.Gui.Animation.DimensionMask.X | Halfling.Gui.Animation.DimensionMask.Y));
			RootWidget.Children.Remove(lbl);
		}

		/// <summary>
		/// The area name fades in over a second, stays for 2 seconds of clock time, fades out over a
		/// second and is removed.
		/// Overlapping calls each add their own label.
		/// </summary>
		public async void ShowAreaName(string areaName)
		{
			var lbl = new Label
			{
				AnchorRect = AnchorPresets.TopCenter,
				Y = 100,
				Text = areaName,
				TextRenderer =
				{
					Font = WidgetRules.Instance.ShadowFont,
					FontSize = 48,
					HAlignment = HAlignment.Center,
					VAlignment = VAlignment.Top,
					OversizeMode = OversizeMode.None,
					Clip = false,
					Padding = new Borders(10, 0, 10, 0)
				},
				AutoSize = { AutoWidthMode = AutoSizeMode.Fill, AutoHeightMode = AutoSizeMode.Fill, Anchor = new Vector2(0.5f, 0) }
			};
			RootWidget.AddChild(lbl);
			await lbl.FadeIn(1);
			await App.Clock.UntilElapsed(2);
			await lbl.FadeOut(1);
			RootWidget.Children.Remove(lbl);
		}

		public async Task<bool> ValidateRepairDebt(int cost)
		{
			// The mode decides whether repair debt is allowed and may give a message explaining
			// why not.
			bool valid = await ValidateDebt(cost, "RepairBox/RepairDebtFmt", Sim.Mode.AllowRepairDebt(Game.LocalPlayerIndex, out var message));
			if (valid)
			{
				return true;
			}

			// Shown whenever the check fails and the mode supplied a message.
			if (message != null)
			{
				await OneButtonDialog.Show(message.ToString());
			}
			return false;
		}

		/// <summary>
		/// Rehiring killed crew is paid as a repair of the ship, so it follows the repair debt rule.
		/// </summary>
		public Task<bool> ValidateRehireDebt(int cost, Ship ship)
		{
			if (ship == null)
			{
				throw new ArgumentNullException(nameof(ship));
			}
			return ValidateRepairDebt(cost);
		}

		/// <summary>
		/// Asks only when the cost is over the spendable money and the money is not already
		/// negative. Example: money 100, cost 150 shows the dialog with both amounts when debt is
		/// allowed, and returns true only for Button1; without allowDebt it returns false. Money
		/// -20 or money 200 with cost 150 returns true without a dialog.
		/// </summary>
		public async Task<bool> ValidateDebt(int cost, string textFmtKey, bool allowDebt)
		{
			var money = Game.LocalPlayerSpendableMoney;
			if (cost > money && money >= 0)
			{
				if (allowDebt)
				{
					var confirmed = await TwoButtonDialog.Show(Strings.FormatText(textFmtKey, cost.ToMoneyString(), money.ToMoneyString()), Strings.GetText("Hud/DebtOkay")) == TwoButtonDialog.DialogResponse.Button1;
					return confirmed;
				}
				return false;
			}
			return true;
		}

		public override void Draw()
		{
			// Fix ship indicator spazzing out when we're drawing due to a paused state change
			UpdateShipIndicators();

			base.Draw();

			// ToolTips for game objects are pulled here, because the RenderTree in question doesn't have a widget associated with it
			_gameObjectToolTipSource.UpdateGameObject(GameObjectForToolTip, ViewportForGameObjectToolTip);
			// Cleared after each draw, so a tool-tip stays up only while some caller sets it again
			// before the next Draw.
			GameObjectForToolTip = null;
			ViewportForGameObjectToolTip = null;
		}

		/// <summary>
		/// Shows the tool-tip of a game object for this frame; the target is cleared after each draw.
		/// </summary>
		public void SetGameObjectForToolTip(IGameObjectToolTip gameObject, SceneViewport viewport = null)
		{
			GameObjectForToolTip = gameObject;
			ViewportForGameObjectToolTip = viewport;
		}

		/// <summary>
		/// Flashes a part that stops an action, as the build states do; a part already flashing is not
		/// flashed again until its flash ends.
		/// </summary>
		public async void FlashProhibitingPart(CommonBasePart part, bool flashProhibitedZone = false)
		{
			if (part == null)
			{
				throw new ArgumentNullException(nameof(part));
			}
			if (_flashingParts.Add(part))
			{
				await BlueprintRenderer.FlashInvalidPart(part, Rules.Build.ErrorFlashCount, Rules.Build.ErrorFlashInterval, flashProhibitedZone);
				_flashingParts.Remove(part);
			}
		}

		/// <summary>
		/// Only one error sound plays at a time; the field is cleared when it stops, so the next
		/// call can play again.
		/// </summary>
		public async void PlayErrorSound()
		{
			if (_errorSound != null)
			{
				return;
			}
			_errorSound = App.Audio.Play(Rules.ErrorSound, AudioGroups.Interface);
			await _errorSound.UntilStopped();
			_errorSound = null;
		}

		public void ShowMapNodeFlyOut(MapNode node)
		{
			if (node == null)
			{
				throw new ArgumentNullException(nameof(node));
			}
			// Asking again for the node already shown keeps the open flyout instead of rebuilding
			// it.
			if (_mapNodeFlyOut != null && _mapNodeFlyOut.Node == node)
			{
				return;
			}
			CloseMapNodeFlyOut();
			var mnw = new MapNodeFlyOut(node, Game);
			RootWidget.AddChild(mnw);
			// Removal waits one frame after drawing; the identity check keeps a newer flyout's
			// field from being cleared when an older one finishes closing.
			mnw.RenderingDeactivated += async (a, b) =>
			{
				await Game.UntilAfterDraw(1); // Wait one more frame before actually removing it
				RootWidget.Children.Remove(mnw);
				if (_mapNodeFlyOut == mnw)
				{
					_mapNodeFlyOut = null;
				}
			};
			_mapNodeFlyOut = mnw;
		}

		/// <summary>
		/// Only deactivates the flyout; the widget leaves the tree in the RenderingDeactivated
		/// handler set in ShowMapNodeFlyOut.
		/// </summary>
		public void CloseMapNodeFlyOut()
		{
			if (_mapNodeFlyOut != null)
			{
				_mapNodeFlyOut.SelfActive = false;
				_mapNodeFlyOut = null;
			}
		}

		/// <summary>
		/// Each flag selects which shown indicator of the ship counts: pixel, the plain icon shown on
		/// screen in place of a ship too small to see; unique, a custom icon on screen; completely
		/// out of view, the edge indicator of a ship off screen. A ship without a shown indicator
		/// always gives false.
		/// </summary>
		public bool HasIndicatorFor(Ship ship, bool pixel = true, bool unique = true, bool completelyOutOfView = true)
		{
			if (ship == null)
			{
				throw new ArgumentNullException(nameof(ship));
			}

			// A linear scan, since the dictionary is keyed by source and not by ship.
			var indicator = _indicators.Values.FirstOrDefault(i => i.Source is ShipIndicatorSource s && s.Ship == ship);
			if (indicator == null || !indicator.IsActive)
			{
				return false;
			}
			// Example: an on-screen ship with only a default icon gives false for pixel = false,
			// unique = true; off screen the result is completelyOutOfView whatever the icons.
			return indicator.IsOffScreen
				? completelyOutOfView
				: (pixel && indicator.Source.HasDefaultIcon) || (unique && indicator.Source.HasCustomIcon);
		}

		/// <summary>
		/// Whether the source's indicator is shown; with isFtlPoint, only an indicator that is (or is
		/// not) shown as an FTL jump point counts.
		/// </summary>
		public bool HasIndicatorFor(ObjectIndicatorSource source, bool? isFtlPoint = null)
		{
			if (source == null)
			{
				throw new ArgumentNullException(nameof(source));
			}

			if (!_indicators.TryGetValue(source, out var indicator) || !indicator.IsActive)
			{
				return false;
			}
			if (isFtlPoint != null)
			{
				// True only for a ship source while the current, non-disabled state is
				// LocalFtlJumpState and the ship is a valid destination; so isFtlPoint false also
				// matches every non-ship source.
				bool ftlPoint = source is ShipIndicatorSource s && GetSelectionState() is LocalFtlJumpState && s.IsValidFtlDestination();
				return ftlPoint == isFtlPoint.Value;
			}
			return true;
		}

		/// <summary>
		/// Null when no indicator is under the mouse or the topmost one is not for a ship.
		/// </summary>
		public Ship GetMouseOverIndicatorShip()
		{
			return (GetMouseOverIndicator()?.Source as ShipIndicatorSource)?.Ship;
		}

		/// <summary>
		/// Null when no indicator is under the mouse or the topmost one is not a POI doodad's.
		/// </summary>
		public POIDoodad GetMouseOverIndicatorPOIDoodad()
		{
			return (GetMouseOverIndicator()?.Source as POIDoodad.POIIndicatorSource)?.Doodad;
		}

		/// <summary>
		/// The topmost shown indicator under the mouse: children are walked from last to first.
		/// </summary>
		ObjectIndicator GetMouseOverIndicator()
		{
			for (int i = _indicatorsBox.Children.Count - 1; i >= 0; i--)
			{
				var indicator = _indicatorsBox.Children[i];
				if (indicator.IsActive && indicator.IsMouseOver)
				{
					return indicator;
				}
			}
			return null;
		}

		/// <summary>
		/// Keeps one indicator for each indicator source of the sim and places them for this frame,
		/// drawn in the sources' sort order. A source that newly asks to be pinged is pinged once,
		/// with auto-slow for enemies where the mode allows it.
		/// </summary>
		void UpdateShipIndicators()
		{
			var sources = ObjectIndicatorSource.GetAllInScene(Sim);
			using (var gone = TempList<ObjectIndicatorSource>.Alloc())
			{
				// Gone sources are gathered first, because the dictionary cannot be changed while
				// its keys are enumerated.
				foreach (var source in _indicators.Keys)
				{
					if (!sources.Contains(source))
					{
						gone.Add(source);
					}
				}
				foreach (var source in gone)
				{
					_indicatorsBox.Children.Remove(_indicators[source]);
					_indicators.Remove(source);
				}
			}
			// Sorting runs only when indicators were added; removals leave the rest in their
			// relative order.
			bool added = false;
			foreach (var source in sources)
			{
				if (!_indicators.ContainsKey(source))
				{
					var indicator = new ObjectIndicator(this, source) { ToolTipDisplay = ToolTipLabelRight };
					_indicators.Add(source, indicator);
					_indicatorsBox.AddChild(indicator);
					added = true;
				}
			}
			if (added)
			{
				using (var sorted = TempList<ObjectIndicator>.Alloc())
				{
					sorted.AddRange(_indicators.Values);
					sorted.Sort();
					// Each indicator is moved to its sorted index, so child order ends up matching
					// ObjectIndicator's sort order.
					for (int i = 0; i < sorted.Count; i++)
					{
						_indicatorsBox.Children.MoveChild(sorted[i], i);
					}
				}
			}

			// The same view rect as GetScreenViewRect, kept in UI units because the indicators are
			// laid out in UI space.
			var uiViewRect = ScaledBoundsProvider.ScreenRect;
			ShipGui.AdjustViewingRect(ref uiViewRect);
			foreach (var indicator in _indicators.Values)
			{
				bool isPingable = indicator.UpdateIndicator(Sim.Viewport, uiViewRect);
				// Pings only on the frame a source turns pingable; non-enemies always, enemies
				// only with Settings.PingNearbyEnemies. The flag is stored on the source and
				// written every frame.
				if (isPingable && !indicator.Source.WasPingable && (Settings.PingNearbyEnemies || !indicator.Source.IsEnemy))
				{
					indicator.ShowPing(true, indicator.Source.IsEnemy && Game.Mode.AllowAutoSlow());
				}
				indicator.Source.WasPingable = isPingable;
			}
		}

		public override void Input()
		{
			// Attempting to fix AdjustShipIndicatorLocation imprecision. This happened mostly due to the right click interaction handling being called after UI Input, but before Draw
			UpdateShipIndicators();

			// Tracks the confirmed pause state each frame, before the widgets take input.
			_pausedLbl.SelfActive = Sim.IsPaused.Confirmed;
			base.Input();
			if (!Inputs.WorldMouseInputEnabled)
			{
				Reacted = true;
			}
			else if ((Inputs.General.UIClick.WasPressed || !Inputs.General.UIClick.IsDown && !Inputs.General.UIClick.WasReleased) &&
				(Inputs.General.UIAltClick.WasPressed || !Inputs.General.UIAltClick.IsDown && !Inputs.General.UIAltClick.WasReleased) &&
				(Inputs.General.UIFocusClick.WasPressed || !Inputs.General.UIFocusClick.IsDown && !Inputs.General.UIFocusClick.WasReleased))
			{
				Reacted = base.Reacted;
			}
			HandleHotkeys();

			// The topmost hovered indicator's context is picked only while the command input is
			// neither held nor just released, so a command in progress keeps the context it began
			// with.
			if (!Inputs.Game.Command.IsDown && !Inputs.Game.Command.WasReleased)
			{
				UICommandContext = null;
				for (int i = _indicatorsBox.Children.Count - 1; i >= 0; i--)
				{
					var indicator = _indicatorsBox.Children[i];
					if (indicator.IsActive && indicator.IsMouseOver && indicator.Source.CommandContext is CommandContext context)
					{
						UICommandContext = context;
						break;
					}
				}
			}
			// Lets commands aimed at an indicator through even though they are not aimed at the
			// world.
			Inputs.NonWorldCommandEnabled = UICommandContext != null;
		}

		public void InputSelectionState()
		{
			// World mouse input is turned off only for the selection state's input and restored
			// afterwards, so the flag is unchanged for later input.
			var wasWorldMouse = Inputs.WorldMouseInputEnabled;
			if (Reacted)
			{
				Inputs.WorldMouseInputEnabled = false;
			}
			if (Inputs.Game.CancelTool.WasPressed)
			{
				// A state that could not reset is cleared only if it allows that on Escape; with
				// no state, TryReset yields null and nothing happens.
				if (GetSelectionState()?.TryReset() == false)
				{
					if (GetSelectionState()?.ClearOnEscape == true)
					{
						StateSelectionManager.ClearSelected();
					}
				}
			}
			GetSelectionState()?.Input();
			Inputs.WorldMouseInputEnabled = wasWorldMouse;
		}

		void HandleHotkeys()
		{
			// Escape runs as a cascade, stopping at the first step that applies: the network
			// manager, closing the map, resetting the state, dropping selected parts in direct
			// control, clearing a ClearOnEscape state, closing toolboxes, dropping selected parts,
			// and last opening the menu.
			if (Inputs.General.Cancel.WasPressed && !Game.NetManager.OnEscapePressed())
			{
				if (Game.ShowMap && !Game.IsMapInteractionBlocked)
				{
					GlobalGui.ToggleMapButton.ClickController.InvokeClicked();
				}
				else if (GetSelectionState()?.TryReset() != true)
				{
					var state = GetSelectionState(true);
					if (state is DirectControlState && Sim.PlayerInput.SelectedParts.Count > 0)
					{
						Sim.PlayerInput.SelectedParts.Clear();
					}
					else if (state?.ClearOnEscape == true)
					{
						StateSelectionManager.ClearSelected();
					}
					else if (!ShipGui.CloseOpenToolboxes())
					{
						if (Sim.PlayerInput.SelectedParts.Count > 0)
						{
							Sim.PlayerInput.SelectedParts.Clear();
						}
						else
						{
							OnMenuButtonClicked(null, null);
						}
					}
				}
			}
			// The save and load keys form one else-if chain, so at most one runs per frame, in
			// this order.
			if (Inputs.Game.Save.WasPressed && !Game.IsGameSavingBlocked && Game.Mode.AllowSaveGame)
			{
				Game.PromptToSave();
			}
			else if (Inputs.Game.QuickSave.WasPressed && !Game.IsGameSavingBlocked && Game.Mode.AllowSaveGame)
			{
				Game.QuickSave();
			}
			else if (Inputs.Game.Load.WasPressed && Game.NetManager.AllowLoadNewGame)
			{
				Game.PromptToLoad();
			}
			else if (Inputs.Game.QuickLoad.WasPressed && Game.NetManager.AllowLoadNewGame)
			{
				Game.QuickLoad();
			}

			if (Inputs.Game.ToggleUI.WasPressed)
			{
				RootWidget.SelfActive = !RootWidget.SelfActive;
			}
			// While the HUD is hidden, the pause and speed keys are handled here and passed to the
			// speed bar, provided it is still in the tree.
			if (!RootWidget.SelfActive && GameSpeedBar.Parent != null)
			{
				if (Inputs.Game.PauseToggle.WasPressed)
				{
					GameSpeedBar.TogglePaused();
				}
				if (Inputs.Game.IncreaseSpeed.WasPressed)
				{
					GameSpeedBar.IncreaseSpeed();
				}
				if (Inputs.Game.DecreaseSpeed.WasPressed)
				{
					GameSpeedBar.DecreaseSpeed();
				}
			}

			if (GameApp.IsDeveloperMode)
			{
				if (Inputs.Debug.Editpart.WasPressed)
				{
					// The debug keys act on the part or cell under the world mouse, on the ship
					// found under that point.
					var ship = Sim.Ships.FindUnderPoint(Sim.WorldMouseLoc, false);
					var part = ship?.Parts.GetPartUnderWorldPoint(Sim.WorldMouseLoc, Ships.Parts.PartRectType.Normal);
					if (part != null)
					{
						App.Dev.OpenEditorWindow(part);
					}
				}
				if (Inputs.Debug.DestroyPart.WasPressed)
				{
					var ship = Sim.Ships.FindUnderPoint(Sim.WorldMouseLoc, false);
					var part = ship?.Parts.GetPartUnderWorldPoint(Sim.WorldMouseLoc, Ships.Parts.PartRectType.Normal);
					if (part != null)
					{
						part.Health = 0;
					}
				}
				if (Inputs.Debug.ToggleFire.WasPressed)
				{
					var ship = Sim.Ships.FindUnderPoint(Sim.WorldMouseLoc, false);
					if (ship != null)
					{
						var cell = Ship.GetCellFromShipLoc(ship.TransformPointFromWorld(Sim.WorldMouseLoc));
						// The fire key toggles: a fire is added where one can be, otherwise an
						// existing fire there is removed.
						if (ship.Fires.CanAddFireAt(cell))
						{
							ship.Fires.AddFire(cell);
						}
						else if (ship.Fires.HasFireAt(cell))
						{
							ship.Fires.RemoveFire(cell);
						}
					}
				}
			}
		}

		async void OnMenuButtonClicked(object sender, EventArgs e)
		{
			// Runs only when the game is the top state, so a second press while the menu is up
			// does nothing; the HUD is hidden while the menu is shown and comes back once the
			// awaited push finishes.
			if (App.Director.PeekState() == Game)
			{
				RootWidget.SelfActive = false;
				await App.Director.PushState(new GameMenu(Game));
				RootWidget.SelfActive = true;
			}
		}

		/// <summary>
		/// Forwards selection changes to the registered state; a widget without a state is ignored.
		/// </summary>
		void OnSelectionStateSelected(object sender, WidgetEventArgs e)
		{
			GetSelectionState(e.Widget)?.OnSelected();
		}

		void OnSelectionStateDeselected(object sender, WidgetEventArgs e)
		{
			GetSelectionState(e.Widget)?.OnDeselected();
		}

		/// <summary>
		/// The cursor the widgets asked for in the last input pass, or null for the default. The GUI
		/// is not a state of the director itself, so the game shows this cursor as its own.
		/// </summary>
		public Halfling.Windows.Cursor Cursor => GetStateCursor();

		/// <summary>
		/// Called by the game when it becomes the top state again: interface sounds left playing
		/// (the money and fame tick-ups) carry on.
		/// </summary>
		public void OnActivated()
		{
			InterfaceAudioGroup.ResumeAll();
		}

		/// <summary>
		/// Called by the game when another state covers it: interface sounds pause until it is
		/// activated again.
		/// </summary>
		public void OnDeactivated()
		{
			InterfaceAudioGroup.PauseAll();
		}

		void OnGameActivatingDelayed(object sender, EventArgs e)
		{
			// The window drag handler is attached only while the game is active, so DragEnter is
			// raised only then.
			App.Window.DragEnter += OnDragEnter;
			ActivatedDelayed();
		}

		void OnGameDeactivatingDelayed(object sender, EventArgs e)
		{
			App.Window.DragEnter -= OnDragEnter;
			DeactivatedDelayed();
		}

		void OnDragEnter(object sender, DragEventArgs e)
		{
			DragEnter?.Invoke(this, e);
		}
	}
}
