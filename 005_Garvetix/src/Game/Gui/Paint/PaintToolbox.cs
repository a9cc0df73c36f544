/*
 * Builds and runs the ship paint toolbox: a window docked at the bottom with a layer list (two
 * decal layers over one base paint layer), a shared colour picker, base texture and alpha pickers,
 * decal tool buttons, a brush popout and decal tabs for each ship class. Every paint edit takes
 * the same path: allocate a PaintUpdateInfo for _ship, fill it, register it with the ship's
 * PaintHistory, enqueue an MPUpdatePaintInput on the net manager and flag unsaved changes.
 * Activation captures the single selected ship in _ship and sets up the camera and overlays, and
 * deactivation restores them and clears _ship. While active, OnUpdatingUIState runs each input
 * tick and refreshes buttons, centerlines and context buttons. It then invokes the collected
 * _updatingUIState delegates, which show only the pickers for the current ship's rules.
 */
using Garvetix.Gui;
using Garvetix.Input;
using Garvetix.Ships;
using Garvetix.Ships.Paint;
using Garvetix.Simulation.Cameras;
using Garvetix.Localization;
using Garvetix.Game.Gui.Brushes;
using Halfling;
using Halfling.Gui;
using Halfling.Gui.Animation;
using Halfling.Gui.Components.ToolTips;
using Halfling.Gui.Components.Toggles;
using Halfling.Gui.Triggers.TweenTriggers;
using Halfling.Gui.Triggers;
using Halfling.Gui.Components.Hierarchy;
using Halfling.Gui.Components.Graphics;
using Halfling.Gui.Components.DragAndDrop;
using Halfling.Gui.Components;
using Halfling.Gui.Components.Animation;
using Halfling.Gui.Components.Children;
using Halfling.Gui.Components.Selection;
using Halfling.Gui.Components.Droppers;
using Halfling.Gui.Components.Focus;
using Halfling.Gui.Components.Menus;
using Halfling.Gui.Components.Input;
using Halfling.Gui.Components.Rects;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Layout;
using Halfling.Gui.Dialogs;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Graphics.Text;
using Halfling.Pooling;
using Halfling.Timing;
using System;
using System.Collections.Generic;
using System.Linq;
using Garvetix.Simulation;
using System.Diagnostics.CodeAnalysis;
using Garvetix.Game.Multiplayer.MPInputs;
using Halfling.Input;

namespace Garvetix.Game.Gui.Paint
{
	partial class PaintToolbox : LayoutBox, IPaintModeProvider, IShipToolbox
	{
		/// <summary>
		/// Game root that supplies the simulation, rules, GUI and net manager used by every handler
		/// here.
		/// </summary>
		public GameRoot Game { get; }

		public SimRoot Sim => Game.Sim;

		public PaintGuiRules Rules => Game.Rules.GameGui.Paint;

		/// <summary>
		/// The docked window built in the constructor. AdjustViewingRect reads its screen rect to
		/// keep the view above it.
		/// </summary>
		public Widget PrimaryWidget { get; }

		/// <summary>
		/// Set only from a brush item's Selected handler in the brush popout; the decal states get
		/// the toolbox itself and can read the current brush from it.
		/// </summary>
		public TileBrush Brush { get; private set; }


		/// <summary>
		/// Ship being painted. It is set on activation and nulled at the end of deactivation, so
		/// handlers that can fire while the box is closed or still building check it for null
		/// before use.
		/// </summary>
		private Ship? _ship;

		/// <summary>
		/// Keyed by ship class and decal id. The value pairs the decal's texture item with the
		/// group tab button it sits under, and SelectDecalType selects both. Dictionary.Add throws
		/// if one class lists the same decal id twice.
		/// </summary>
		private readonly Dictionary<(ShipRules shipRules, string id), (ImageListItem imageButton, ImageListItem layerItem)> _decalButtons = new();

		/// <summary>
		/// Layer rows, top to bottom: decal layer 1, decal layer 0, then the base paint row with
		/// layer -1. OnLayerMoved and GetLayerDragIndex depend on this order.
		/// </summary>
		private readonly ListBox<LayerItem> _layersBox;

		/// <summary>
		/// Tab list of decal groups for each ship class. OnUpdatingUIState uses it to map the
		/// part-group hotkeys onto tabs of the current ship's class.
		/// </summary>
		private readonly Dictionary<ShipRules, ListBox<Widget>> _groupButtonsBoxes = new();


		/// <summary>
		/// One adjuster per mirror axis. They are added to the GUI root rather than to this box, so
		/// they cover the whole screen, and OnUpdatingUIState shows each one only when mirroring is
		/// on, the decal tab is open and that axis flag is set.
		/// </summary>
		private readonly CenterlineAdjuster _centerlineX;
		private readonly CenterlineAdjuster _centerlineY;
		private readonly CenterlineAdjuster _centerlineNESW;
		private readonly CenterlineAdjuster _centerlineNWSE;

		/// <summary>
		/// Strip along the bottom of the toolbox holding the context buttons of the current decal
		/// state; OnUpdatingUIState reconciles its children every tick.
		/// </summary>
		private readonly LayoutBox _contextBox;

		/// <summary>
		/// Assigned in AddMenus, which the constructor calls before any input tick reads them.
		/// </summary>
		private ImageButton _undoBtn;
		private ImageButton _redoBtn;
		private MenuItem _clearAllBtn;

		/// <summary>
		/// Shared by the base paint layer and the decal layers. Each subscribes its own handlers,
		/// and each handler acts only when its own layer row is selected.
		/// </summary>
		private readonly ColorPicker _colorPicker;
		/// <summary>
		/// Assigned in AddBaseTextureAlphaPicker; the base texture pickers read it while drawing,
		/// so it must exist before they are built.
		/// </summary>
		private AlphaPicker _baseTextureAlphaPicker;

		/// <summary>
		/// Camera and direct-control state saved on activation and restored on deactivation.
		/// </summary>
		private bool _wasInDirectControlMode;
		private Direction _prevCameraTargetRot;
		private float _prevCameraTargetZoom;

		/// <summary>
		/// Multicast delegate with one visibility update per ship class for the base texture picker
		/// and the decal tabs, invoked at the end of OnUpdatingUIState.
		/// </summary>
		private System.Action? _updatingUIState;
        /// <summary>
        /// Follows the decal box's activation, which happens while any decal layer row is selected;
        /// gates the centerline adjusters.
        /// </summary>
        private bool _isDecalTabSelected;


		/// <summary>
		/// True while the mouse is over any current context button, so callers can tell clicks on
		/// those buttons apart from clicks in the world.
		/// </summary>
		public bool IsMouseOverContextButtons => _contextBox.Children.Any(w => w.IsMouseOver);


		/// <summary>
		/// Construction order matters. _layersBox and _colorPicker are created before the layer
		/// builders subscribe to them. AddDecalsLayers inserts its rows at index 0 before
		/// AddBasePaintLayer appends the paint row, so the paint row ends up last. The paint row is
		/// selected last, so it starts as the active layer.
		/// </summary>
		public PaintToolbox(GameRoot game, GameGui gameGui)
		{
			// Both arguments are required; gameGui is used only during construction and is not
			// stored.
			Game = game ?? throw new ArgumentNullException(nameof(game));
			if (gameGui == null)
				throw new ArgumentNullException(nameof(gameGui));

			AnchorRect = AnchorPresets.Fill;
			NineSlice.Flags = NineSliceFlags.None;
			InputBlockMode = InputBlockMode.None;

			// The toolbox starts closed. The tween trigger below fades it to transparent white and
			// offsets it by (0, 50) as its weight falls, and 1 - weight applies the full effect
			// when hidden and none when fully shown.
			SelfActive = false;
			Triggers.Add(new WidgetSelfActiveTweenTrigger((widget, weightFunc) =>
			{
				widget.Animator.AddActiveInfluencer(new ColorInfluencer(Color.TransparentWhite,
					() => 1 - weightFunc()));
				widget.Animator.AddActiveInfluencer(new OffsetInfluencer(new Vector2(0, 50),
					() => 1 - weightFunc()));
			})
			{
				InTime = 0.1f.Seconds(),
				OutTime = 0.1f.Seconds(),
				DontAnimateAtFull = true
			});
			// Open and close sounds play on every activation change, including the immediate close
			// when no single ship is selected.
			Triggers.Add(new WidgetActivatedTrigger(w => App.Audio.Play(
				WidgetRules.Instance.DialogOpenSoundEffect, AudioGroups.Interface)));
			Triggers.Add(new WidgetDeactivatedTrigger(w => App.Audio.Play(
				WidgetRules.Instance.DialogCloseSoundEffect, AudioGroups.Interface)));

			ToolTipDisplay = gameGui.ToolTipLabelAbove;

			// The ship getter uses _ship! because OnUpdatingUIState enables the adjusters only
			// after comparing _ship with the selection, and deactivation disables them before
			// clearing _ship.
			_centerlineX = new CenterlineAdjuster(gameGui, 
				Rules.MirrorLine, 
				CenterlineAdjuster.Centerline.PaintX, 
				() => _ship!)
			{
				PercentileRect = new Rect(0, 0, 100, 100),
				SelfActive = false
			};
			gameGui.RootWidget.AddChild(_centerlineX);
			_centerlineY = new CenterlineAdjuster(gameGui, 
				Rules.MirrorLine, 
				CenterlineAdjuster.Centerline.PaintY, 
				() => _ship!)
			{
				PercentileRect = new Rect(0, 0, 100, 100),
				SelfActive = false
			};
			gameGui.RootWidget.AddChild(_centerlineY);
			_centerlineNESW = new CenterlineAdjuster(gameGui, 
				Rules.MirrorLine, 
				CenterlineAdjuster.Centerline.PaintNESW, 
				() => _ship!)
			{
				PercentileRect = new Rect(0, 0, 100, 100),
				SelfActive = false
			};
			gameGui.RootWidget.AddChild(_centerlineNESW);
			_centerlineNWSE = new CenterlineAdjuster(gameGui, 
				Rules.MirrorLine, 
				CenterlineAdjuster.Centerline.PaintNWSE, 
				() => _ship!)
			{
				PercentileRect = new Rect(0, 0, 100, 100),
				SelfActive = false
			};
			gameGui.RootWidget.AddChild(_centerlineNWSE);

			// Fixed bottom-docked window 207 px high. Resize, drag and raise controllers are off
			// and AutoClose is false, so only the close button, its hotkey or OnUpdatingUIState
			// closes it. Child clipping is off and the negative clip padding lets content draw
			// past the inner edge.
			var windowBox = new WindowBox(WidgetRules.Instance.FixedWindowBox)
			{
				TitleTextProvider = Strings.KeyString("PaintBox/Title"),
				
				TitleLabel =
				{
					TextRenderer =
					{
						HAlignment = HAlignment.Left,
						Padding = new Borders(10.0f, 0, 0, 0)
					}
				},
				Height = 207,

				DockMode = DockMode.Bottom,
				NineSlice =
				{
					Flags = NineSliceFlags.Right | NineSliceFlags.Top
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
					ClipPadding = new Borders(0, -34, 0, 0)
				},
				DockedChildren =
				{
					ClipChildren = false
				},
				TitleBox =
				{
					DockedChildren =
					{
						BorderPadding = new Borders(2, 0, 2, 0)
					}
				},

				ScrollBarController =
				{
					ShowVertical = ScrollBarShowMode.Auto,
					ShowHorizontal = ScrollBarShowMode.Auto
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
				AutoClose = false
			};

			// The close button's hotkey is also the paint open/close input, so the same key that
			// opens the box closes it.
			windowBox.CloseButton.Clicked += OnCloseClicked;
			windowBox.CloseButton.Hotkey = Inputs.Design.PaintOpenClose;

			DockedChildren.Add(windowBox);
			// The window is registered as an indicator blocker, as each context button is later in
			// OnUpdatingUIState.
			gameGui.IndicatorBlockers.Add(windowBox);
			PrimaryWidget = windowBox;

			// Undo, redo and the menu go into the title bar and are created here, before any input
			// tick reads them.
			AddMenus(windowBox.TitleBox);

			// 60 px strip anchored across the bottom of the toolbox with Top -60. Buttons are
			// centred along its bottom with 10 px padding, and clipping and culling are off so
			// larger buttons still show.
			_contextBox = new LayoutBox
			{
				AnchorRect = AnchorPresets.BottomStretch,
				Top = -60,
				NineSlice =
				{
					Flags = NineSliceFlags.None
				},
				InputBlockMode = InputBlockMode.None,
				Children =
				{
					LayoutAlgorithm = LayoutAlgorithms.CenterBottom,
					BorderPadding = new Borders(0, 0, 0, 10),
					WidgetPadding = new Vector2(10),
					ClipChildren = false
				},
				DockedChildren =
				{
					ClipChildren = false,
					CullChildren = false
				}
			};
			AddChild(_contextBox);

			// Left column, 200 px wide, stacking the bold "Layers" label over the layer list.
			var blurBox = new LayoutBox
			{
				NineSlice =
				{
					Flags = NineSliceFlags.None
				},
				DockMode = DockMode.Left,
				Width = 200,
				Children =
				{
					BorderPadding = new Borders(10),
					WidgetPadding = new Vector2(3),
					LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom
				}
			};
			windowBox.DockedChildren.Add(blurBox);
			var layersLabel = new Label
			{
				AutoSize =
				{
					AutoHeightMode = AutoSizeMode.Exact
				},
				TextProvider = Strings.KeyString("PaintBox/Layers"),
				TextRenderer =
				{
					FontStyle = FontStyle.Bold
				}
			};
			blurBox.AddChild(layersLabel);

			_layersBox = new ListBox<LayerItem>(WidgetRules.Instance.MaskedListBox)
			{
				AutoSize =
				{
					AutoHeightMode = AutoSizeMode.Exact
				},
				SelectionManager =
				{
					SelectionChangeOrder = SelectionChangeOrder.NewToOldN
				}
			};
			// Accepts drops only from LayerItem widgets. Only decal rows carry a drag source, so
			// only they can be dropped, and OnLayerMoved handles the drop.
			var layersDropTarget = new WidgetDragAndDropTarget(null)
			{
				DropCondition = (Widget source, object _) => source is LayerItem
			};
			layersDropTarget.ReceivedDrop += OnLayerMoved;
			_layersBox.Components.Add(layersDropTarget);
			// The drag line renderer runs only while the drop target reports a drag in progress,
			// via the component toggle.
			var layersDragLineRenderer = new WidgetDelegatedRenderer(OnRenderDragLine, _layersBox);
			_layersBox.ComponentToggles[layersDragLineRenderer] = new DragAndDropStateToggle(
				layersDropTarget, DragAndDropState.Dragging);
			_layersBox.Components.Add(layersDragLineRenderer);
			blurBox.AddChild(_layersBox);
			
			// The width is the window's inner height less the title bar height, plus 20. It is
			// computed once here and does not follow later size changes.
			var colorPickerBackgroundBox = new SimpleBox
			{
				DockMode = DockMode.Left,
				Width = windowBox.NineSlice.InnerScreenRect.Height - windowBox.TitleBox.Height + 20,
				NineSlice =
				{
					Flags = NineSliceFlags.None
				},
				Children =
				{
					BorderPadding = new Borders(10)
				}
			};
			windowBox.DockedChildren.Add(colorPickerBackgroundBox);

			_colorPicker = new ColorPicker(Game, Color.White)
			{
				PercentileRect = new Rect(0, 0, 100, 100),
				NineSlice =
				{
					Flags = NineSliceFlags.None
				}
			};
			colorPickerBackgroundBox.AddChild(_colorPicker);

			// Decal layers before base paint: see the row-order rule on _layersBox.
			AddDecalsLayers(gameGui, windowBox);
			AddBasePaintLayer(windowBox);
			WidgetRules.AddBlur(windowBox);

			SelfActivated += OnSelfActivated;
			SelfDeactivated += OnSelfDeactivated;
			// OnUpdatingUIState is hooked to run before input handling on each tick while the
			// toolbox is active.
			this.BeforeInputWhileActive(OnUpdatingUIState);
		}

		/// <summary>
		/// Moves the bottom of the viewing rect up to the top of the window, so the area the window
		/// covers is left out of the usable view.
		/// </summary>
		public void AdjustViewingRect(ref Rect viewRect)
			=> viewRect.Bottom = PrimaryWidget.ScreenRect.Top;

		/// <summary>
		/// Selects a decal brush from outside this box. Null arguments throw, and an unknown
		/// (class, id) pair is ignored. The decal's group tab is selected along with the decal
		/// item.
		/// </summary>
		public void SelectDecalType(ShipRules shipRules, string id)
		{
			if (shipRules == null)
				throw new ArgumentNullException(nameof(shipRules));
			if (id == null)
				throw new ArgumentNullException(nameof(id));

			if (_decalButtons.TryGetValue((shipRules, id), out var layerItem))
			{
				layerItem.layerItem.IsSelected = true;
				layerItem.imageButton.IsSelected = true;
			}
		}

		/// <summary>
		/// Copies the prototype's aesthetics into intoShip as one registered, networked update and
		/// plays the paint sound. It does not compare ship classes, so callers such as
		/// OnLoadClicked do that first.
		/// </summary>
		public static void LoadPaintFromShip(Ship prototype, Ship intoShip)
		{
			// The update is disposed at the end of the method, after it has been registered and
			// wrapped in the network input.
			using var update = PaintUpdateInfo.Alloc(intoShip);
			update.CopyAestheticsFromShip(prototype);
			intoShip.PaintHistory.RegisterUpdate(update);
			intoShip.Game.NetManager.EnqueueInput(new MPUpdatePaintInput(update));
			intoShip.Metadata.HasUnsavedChanges = true;
			App.Audio.Play(intoShip.Game.Rules.GameGui.Paint.PaintSound, AudioGroups.Effects);
		}


		/// <summary>
		/// One row of the layer list. It wraps a ListItem and can add a visibility toggle and a
		/// drag source. Layer holds the decal layer index, or -1 for the base paint row.
		/// </summary>
		private class LayerItem : SimpleBox, ISelectableWidget
		{
			private readonly ListItem _item;
			private readonly ToggledImageButton? _visibleToggle;

			public int Layer { get; set; }

			/// <summary>
			/// Write-only; OnLayerMoved replaces the text when layers are renumbered.
			/// </summary>
			public ITextProvider TextProvider
			{
				set => _item.TextProvider = value;
			}

			public bool IsSelected
			{
				get => _item.IsSelected;
				set => _item.IsSelected = value;
			}

			/// <summary>
			/// Write-only, and has no effect on rows built without a visibility toggle.
			/// </summary>
			public bool IsLayerVisible
			{
				set
				{
					if (_visibleToggle != null)
						_visibleToggle.IsSelected = value;
				}
			}

			/// <summary>
			/// This is the ListItem's controller, which the constructor moves onto the row itself.
			/// </summary>
			public WidgetSelectionController SelectionController => _item.SelectionController;

			ISelectionManager ISelectableWidget.SelectionManager
			{
				set => _item.SelectionController.SelectionManager = value;
			}

			/// <summary>
			/// Forwards to the toggle's Selected event. On rows without a toggle, handlers are
			/// dropped and never called.
			/// </summary>
			public event EventHandler<EventArgs> LayerVisibilityOn
			{
				add
				{
					if (_visibleToggle != null)
						_visibleToggle.Selected += value;
				}
				remove
				{
					if (_visibleToggle != null)
						_visibleToggle.Selected -= value;
				}
			}

			/// <summary>
			/// Forwards to the toggle's Deselected event, and likewise drops handlers on rows
			/// without a toggle.
			/// </summary>
			public event EventHandler<EventArgs> LayerVisibilityOff
			{
				add
				{
					if (_visibleToggle != null)
						_visibleToggle.Deselected += value;
				}
				remove
				{
					if (_visibleToggle != null)
						_visibleToggle.Deselected -= value;
				}
			}


			public LayerItem(int layer, ITextProvider text, bool hasVisibilityToggle, bool allowDrag)
			{
				Layer = layer;

				// Fixed 32 px row height. All text states clip and squish down so long layer names
				// stay inside the row.
				Height = 32;
				NineSlice.Flags = NineSliceFlags.None;
				_item = new ListItem
				{
					TextProvider = text,

					PercentileRect = new Rect(0, 0, 100, 100),
					StateNormalTextRenderer =
					{
						Clip = true,
						OversizeMode = OversizeMode.SquishDown
					},
					StateHighlightedTextRenderer =
					{
						Clip = true,
						OversizeMode = OversizeMode.SquishDown
					},
					StatePressedTextRenderer =
					{
						Clip = true,
						OversizeMode = OversizeMode.SquishDown
					},
					StateDisabledTextRenderer =
					{
						Clip = true,
						OversizeMode = OversizeMode.SquishDown
					},
					SelectedTextRenderer =
					{
						Clip = true,
						OversizeMode = OversizeMode.SquishDown
					}
				};
				// The selection controller moves from the inner ListItem to the row, so the row's
				// own components such as SelectionStateToggle and the drag source act on the same
				// selection.
				_item.Components.Remove(_item.SelectionController);
				Components.Add(_item.SelectionController);
				AddChild(_item);

				// The toggle sits on the right edge: 0 width at 100 % with Left -32 gives a 32 px
				// square. It starts selected (visible), and EnableDeselect lets a click turn it
				// off.
				if (hasVisibilityToggle)
				{
					_visibleToggle = new ToggledImageButton(GameApp.Rules.Game.GameGui.Paint.LayerOnIcon)
					{
						PercentileRect = new Rect(100, 0, 0, 100),
						Left = -32,
						StateNormalNineSlice =
						{
							Flags = NineSliceFlags.None
						},
						StateDisabledNineSlice =
						{
							Flags = NineSliceFlags.None
						},
						StateNormalSelectedNineSlice =
						{
							Flags = NineSliceFlags.None
						},
						StateDisabledSelectedNineSlice =
						{
							Flags = NineSliceFlags.None
						},
						IsSelected = true,
						SelectionController =
						{
							EnableDeselect = true
						}
					};
					// Hover and press looks come from the default ListItem so the toggle matches
					// the row it sits in.
					_visibleToggle.StateHighlightedNineSlice.CopySettingsFrom(ListItem.Default.StateHighlightedNineSlice);
					_visibleToggle.StatePressedNineSlice.CopySettingsFrom(ListItem.Default.StatePressedNineSlice);
					_visibleToggle.StateHighlightedSelectedNineSlice.CopySettingsFrom(ListItem.Default.StateHighlightedNineSlice);
					_visibleToggle.StatePressedSelectedNineSlice.CopySettingsFrom(ListItem.Default.StatePressedNineSlice);
					_visibleToggle.ClickAudio.CopySettingsFrom(ListItem.Default.ClickAudio);
					AddChild(_visibleToggle);

					// The icon follows the toggle state: the "on" sprite when selected and the
					// "off" sprite when deselected.
					_visibleToggle.Selected += (_, _) => _visibleToggle.ImageSprite.CopySpriteFrom(
						GameApp.Rules.Game.GameGui.Paint.LayerOnIcon);
					_visibleToggle.Deselected += (_, _) => _visibleToggle.ImageSprite.CopySpriteFrom(
						GameApp.Rules.Game.GameGui.Paint.LayerOffIcon);
				}

				// The drag widget is a shadowed label with the layer's text, shown under the
				// cursor while dragging.
				if (allowDrag)
				{
					var dragWidget = new Label
					{
						TextProvider = text,
						TextRenderer =
						{
							Font = WidgetRules.Instance.ShadowFont,
							HAlignment = HAlignment.Left,
							VAlignment = VAlignment.Bottom,
							OversizeMode = OversizeMode.ShrinkToFit,
							Clip = false
						}
					};
					var dragAndDropSource = new WidgetDragAndDropSource(null)
					{
						DragWidget = dragWidget
					};

					Components.Add(dragAndDropSource);
				}
			}
		}


		/// <summary>
		/// Builds the base paint row (layer -1, no toggle, no drag) and the panel it reveals. The
		/// panel holds the alpha picker and one base texture picker per ship class, and it wires
		/// the shared colour picker to the roof base colour.
		/// </summary>
		[MemberNotNull(nameof(_baseTextureAlphaPicker))]
		private void AddBasePaintLayer(WindowBox parent)
		{
			var box = new LayoutBox
			{
				NineSlice =
				{
					Flags = NineSliceFlags.None
				},
				AnchorRect = AnchorPresets.Fill,
				InputBlockMode = InputBlockMode.None
			};

			var item = new LayerItem(-1, 
				Strings.KeyString("PaintBox/PaintLayer"), false, false);
			WidgetRules.AddWidgetLocationTweens(item, 0.1f);
			_layersBox.AddChild(item);

			parent.AddChild(box);
			// The panel is active only while the paint row is selected.
			item.ComponentToggles[box] = new SelectionStateToggle(item.SelectionController, true);

			// Seeds the drag's starting colour from the roof base colour, so the commit handler
			// can restore it.
			_colorPicker.ColorChangeStarted += (_, args) =>
			{
				if (item.IsSelected && _ship != null)
					args.InitColor = _ship.Metadata.RoofBaseColor;
			};
			// Live preview changes only RGB and keeps alpha, which belongs to the alpha picker.
			// For example, base (0.2, 0.3, 0.4, 0.6) with a new RGB of (1, 0, 0) becomes (1, 0, 0,
			// 0.6).
			_colorPicker.ColorChanged += (_, args) =>
			{
				if (item.IsSelected && _ship != null)
				{
					var color = _ship.Metadata.RoofBaseColor;
					color.RGB = args.NewColor.RGB;
					_ship.Metadata.RoofBaseColor = color;
				}
			};
			_colorPicker.ColorChangeCommitted += (_, args) =>
			{
				if (item.IsSelected && _ship != null)
				{
					// The live preview has already written the dragged colour into the metadata.
					// The colour from the start of the drag is restored first so the registered
					// update goes from the pre-drag state to the new colour, which keeps undo
					// correct.
					var color = _ship.Metadata.RoofBaseColor;
					color.RGB = args.InitColor.RGB;
					color.A = args.InitColor.A;
					_ship.Metadata.RoofBaseColor = color;

					// The final colour goes only into the update. The metadata then changes through
					// the update, which history and peers both see.
					color.RGB = args.NewColor.RGB;
					color.A = args.NewColor.A;
					// This update replaces the whole base colour, alpha included, with the
					// picker's final colour.
					using var update = PaintUpdateInfo.Alloc(_ship);
					update.SetRoofBaseColor(color);
					_ship.PaintHistory.RegisterUpdate(update);
					Game.NetManager.EnqueueInput(new MPUpdatePaintInput(update));
					_ship.Metadata.HasUnsavedChanges = true;
				}
			};
			// Each draw copies the ship's base colour and the class's saturation and value ranges
			// into the picker, so undo, redo or remote edits show up while the panel is open.
			box.BeforeDrawWhileActive(
				(a, b) =>
				{
					if (_ship != null)
					{
						_colorPicker.Color = _ship.Metadata.RoofBaseColor;
						_colorPicker.SaturationRange = _ship.Rules.Roofs.BaseColorSRange;
						_colorPicker.ValueRange = _ship.Rules.Roofs.BaseColorVRange;
					}
				});

			// The alpha picker is built before the texture pickers because their draw handlers
			// read _baseTextureAlphaPicker.Alpha.
			AddBaseTextureAlphaPicker(box);
			foreach (var shipRules in GameApp.Rules.Ships)
				AddBaseTexturePicker(shipRules, box);

			item.IsSelected = true;
		}


		/// <summary>
		/// Adds a texture picker for one ship class's roof textures. It is visible only when _ship
		/// has that class, applies a selection as a paint update and previews each texture in the
		/// current colours.
		/// </summary>
		private void AddBaseTexturePicker(ShipRules shipRules, LayoutBox box)
		{
			var baseTexture = new TexturePicker(shipRules.Roofs.RoofTextures.Values, null)
			{
				PercentileRect = new Rect(0, 0, 100, 100),
				Top = 34,
				NineSlice =
				{
					Flags = NineSliceFlags.None
				},
				DockedChildren =
				{
					ClipChildren = false
				},
				Children =
				{
					BorderPadding = new Borders(10, 10, 10, 0)
				}
			};
			box.AddChild(baseTexture);

			// A selection becomes an update only if HasModifications reports a change. Picking the
			// texture already on the ship leaves history, network and the unsaved flag untouched.
			baseTexture.SelectionManager.WidgetSelected += (_, _) =>
			{
				if (_ship != null)
				{
					using var update = PaintUpdateInfo.Alloc(_ship);

					var texture = baseTexture.Texture;
					update.SetRoofBaseTexture(texture);

					if (update.HasModifications)
					{
						_ship.PaintHistory.RegisterUpdate(update);
						Game.NetManager.EnqueueInput(new MPUpdatePaintInput(update));
						_ship.Metadata.HasUnsavedChanges = true;
						App.Audio.Play(Rules.PaintSound, AudioGroups.Effects);
					}
				}
			};

			// ReferenceEquals on the rules objects: with no ship, _ship?.Rules is null and every
			// texture picker hides.
			_updatingUIState += () => baseTexture.SelfActive = ReferenceEquals(shipRules, _ship?.Rules);
			// Each draw selects the ship's current texture and tints every tile. The background
			// takes the picker colour, and the image takes the same RGB with the alpha picker's
			// value, previewing the base colour under the texture at that opacity.
			baseTexture.BeforeDrawWhileActive((_, _) =>
			{
				if (_ship != null)
					baseTexture.Texture = _ship.Metadata.RoofBaseTexture;

				foreach (var textureItem in baseTexture.Children)
				{
					var color = _colorPicker.Color;
					textureItem.BackgroundSprite.VertexColor = color;

					color.A = _baseTextureAlphaPicker.Alpha;
					textureItem.ImageSprite.VertexColor = color;
				}
			});
		}


		/// <summary>
		/// Builds a 44 px column docked on the left of the base paint panel, with its frame offset
		/// 34 px down, holding an alpha picker for the base colour's alpha.
		/// </summary>
		[MemberNotNull(nameof(_baseTextureAlphaPicker))]
		private void AddBaseTextureAlphaPicker(LayoutBox box)
		{
			var textureAlphaBox = new SimpleBox();
			textureAlphaBox.CopySettingsFrom(WidgetRules.Instance.HollowWidget);
			textureAlphaBox.NineSlice.Flags = NineSliceFlags.Left;
			textureAlphaBox.NineSlice.RectProvider = new OffsetRectProvider(textureAlphaBox.NineSlice.RectProvider, 0, 34, 0, 0);
			textureAlphaBox.DockMode = DockMode.Left;
			textureAlphaBox.Width = 44;
			textureAlphaBox.Children.BorderPadding = new Borders(10);
			box.DockedChildren.Add(textureAlphaBox);

			_baseTextureAlphaPicker = new AlphaPicker(Game, 1)
			{
				PercentileRect = new Rect(0, 0, 100, 100),
				NineSlice =
				{
					Flags = NineSliceFlags.None
				}
			};
			textureAlphaBox.AddChild(_baseTextureAlphaPicker);

			// Seeds the starting alpha from the base colour and plays the paint sound when a drag
			// begins.
			_baseTextureAlphaPicker.AlphaChangeStarted += (_, args) =>
			{
				if (_ship != null)
				{
					args.InitAlpha = _ship.Metadata.RoofBaseColor.A;
					App.Audio.Play(Rules.PaintSound, AudioGroups.Effects);
				}
			};
			// Live preview changes only the alpha of the base colour.
			_baseTextureAlphaPicker.AlphaChanged += (_, args) =>
			{
				if (_ship != null)
				{
					var color = _ship.Metadata.RoofBaseColor;
					color.A = args.NewAlpha;
					_ship.Metadata.RoofBaseColor = color;
				}
			};
			// Like the colour commit, alpha returns to its pre-drag value before the update is
			// built. For example, a drag from 0.5 to 0.8 sets metadata back to 0.5, and the
			// registered update carries 0.8.
			_baseTextureAlphaPicker.AlphaChangeCommitted += (_, args) =>
			{
				if (_ship != null)
				{
					var color = _ship.Metadata.RoofBaseColor;
					color.A = args.InitAlpha;
					color.RGB = _ship.Metadata.RoofBaseColor.RGB;
					_ship.Metadata.RoofBaseColor = color;

					color.A = args.NewAlpha;
					using var update = PaintUpdateInfo.Alloc(_ship);
					update.SetRoofBaseColor(color);
					_ship.PaintHistory.RegisterUpdate(update);
					Game.NetManager.EnqueueInput(new MPUpdatePaintInput(update));
					_ship.Metadata.HasUnsavedChanges = true;
				}
			};
			// Each draw copies the stored alpha and the class's allowed alpha range into the
			// picker.
			_baseTextureAlphaPicker.BeforeDrawWhileActive((a, b) =>
			{
				if (_ship != null)
				{
					_baseTextureAlphaPicker.Alpha = _ship.Metadata.RoofBaseColor.A;
					_baseTextureAlphaPicker.AlphaRange = _ship.Rules.Roofs.BaseTextureARange;
				}
			});
		}


		/// <summary>
		/// Builds the two decal layer rows with their context menu and visibility handlers, the
		/// decal panel shown while either row is selected, the tool buttons and the decal tabs for
		/// each class. Brush is marked as set because AddBrushButton runs here.
		/// </summary>
		[MemberNotNull("Brush")]
		private void AddDecalsLayers(GameGui gameGui, WindowBox parent)
		{
			var decalBox = new LayoutBox
			{
				NineSlice =
				{
					Flags = NineSliceFlags.None
				},
				AnchorRect = AnchorPresets.Fill,
				InputBlockMode = InputBlockMode.None
			};
			parent.AddChild(decalBox);

			// Rows for the two decal layers, shared by the colour and draw handlers below and by
			// GetSelectedLayer.
			var layerItems = new HashSet<LayerItem>();
			// One item per decal layer of a ship (DecalLayer). That count must match the literal 2
			// used in OnLayerMoved.
			for (int i = 0; i < 2; i++)
			{
				var item = new LayerItem(i, Strings.KeyStringFmt("PaintBox/DecalsLayerFmt", i + 1), true, true);
				WidgetRules.AddWidgetLocationTweens(item, 0.1f);
				// Inserting each new layer at index 0 puts layer 1 on top and layer 0 directly
				// above the base paint item. OnLayerMoved depends on this order through its 2 -
				// index - 1 mapping.
				_layersBox.Children.Insert(0, item);
				layerItems.Add(item);

				// Alt-clicking a row opens a menu that clears only that layer's decals, as one
				// undoable, networked update.
				item.ConfigureAltClick(Inputs.General.UIAltClick, (_, _) =>
				{
					var menu = new ContextMenu();
					var clearBtn = menu.AddItem(Strings.KeyString("PaintBox/ClearLayer"), null, (s, e) =>
					{
						if (_ship != null)
						{
							using var update = PaintUpdateInfo.Alloc(_ship);
							update.ClearDecals((DecalLayer)item.Layer);
							_ship.PaintHistory.RegisterUpdate(update);
							Game.NetManager.EnqueueInput(new MPUpdatePaintInput(update));
							_ship.Metadata.HasUnsavedChanges = true;
							App.Audio.Play(Rules.PaintSound, AudioGroups.Effects);
						}
					});
					clearBtn.ToolTips.TextProvider = Strings.KeyString("PaintBox/ClearLayerTip");
					clearBtn.ToolTips.InputDisabledTextProvider = Strings.KeyString("PaintBox/NothingToClear");
					// Disabled when the layer is empty. With no ship the lifted comparison null >
					// 0 is false, so the item is also disabled.
					clearBtn.SelfInputActive = _ship?.DecalLayers[(DecalLayer)item.Layer].Count > 0;
					menu.ShowNearCursor(Root!);
				}, WidgetRules.Instance.RightClickCursor);

				// Visibility is stored as the alpha of the layer's decal colour: on sets alpha to
				// 1, and off, below, sets it to 0. Either way the change goes through history and
				// the network, and turning a layer back on gives alpha 1, not its earlier value.
				item.LayerVisibilityOn += (_, _) =>
				{
					if (_ship != null)
					{
						var color = _ship.Metadata.RoofDecalColors[(DecalLayer)item.Layer];
						color.A = 1;

						using var update = PaintUpdateInfo.Alloc(_ship);
						update.SetRoofDecalColor((DecalLayer)item.Layer, color);
						_ship.PaintHistory.RegisterUpdate(update);
						Game.NetManager.EnqueueInput(new MPUpdatePaintInput(update));
						_ship.Metadata.HasUnsavedChanges = true;
					}
				};
				item.LayerVisibilityOff += (_, _) =>
				{
					if (_ship != null)
					{
						var color = _ship.Metadata.RoofDecalColors[(DecalLayer)item.Layer];
						color.A = 0;

						using var update = PaintUpdateInfo.Alloc(_ship);
						update.SetRoofDecalColor((DecalLayer)item.Layer, color);
						_ship.PaintHistory.RegisterUpdate(update);
						Game.NetManager.EnqueueInput(new MPUpdatePaintInput(update));
						_ship.Metadata.HasUnsavedChanges = true;
					}
				};
			}

			// The decal panel is shown while either decal row is selected; OrToggle combines one
			// selection toggle per row.
			decalBox.ComponentToggles[decalBox] = new OrToggle(layerItems
				.Select(t => new SelectionStateToggle(t.SelectionController, true))
				.Cast<IToggle>()
				.ToArray());
			decalBox.Activated += (_, _) => _isDecalTabSelected = true;
			decalBox.Deactivated += (_, _) => _isDecalTabSelected = false;
			
			// The colour picker seeds from the first selected decal row; with no row selected
			// InitColor keeps its value.
			_colorPicker.ColorChangeStarted += (_, args) =>
			{
				foreach (var item in layerItems)
				{
					if (item.IsSelected && _ship != null)
					{
						args.InitColor = _ship.Metadata.RoofDecalColors[(DecalLayer)item.Layer];
						break;
					}
				}
			};
			// Unlike the base colour, the live decal preview writes the full colour, alpha
			// included.
			_colorPicker.ColorChanged += (_, args) =>
			{
				foreach (var item in layerItems)
				{
					if (item.IsSelected && _ship != null)
					{
						_ship.Metadata.RoofDecalColors[(DecalLayer)item.Layer] = args.NewColor;
						break;
					}
				}
			};
			_colorPicker.ColorChangeCommitted += (_, args) => OnDecalColorChangeCommitted(layerItems, args);
			// Each draw applies the class's decal saturation and value ranges and shows the
			// selected layer's colour.
			decalBox.BeforeDrawWhileActive((_, _) =>
			{
				if (_ship != null)
				{
					_colorPicker.SaturationRange = _ship.Rules.Roofs.DecalsSRange;
					_colorPicker.ValueRange = _ship.Rules.Roofs.DecalsVRange;
					foreach (var item in layerItems)
					{
						if (item.IsSelected)
							_colorPicker.Color = _ship.Metadata.RoofDecalColors[(DecalLayer)item.Layer];
					}
				}
			});
			// Each draw sets the toggle icons from the stored alpha, so a layer with alpha 0 shows
			// as hidden.
			_layersBox.BeforeDrawWhileActive((_, _) =>
			{
				if (_ship != null)
				{
					foreach (var item in layerItems)
						item.IsLayerVisible = _ship.Metadata.RoofDecalColors[(DecalLayer)item.Layer].A > 0;
				}
			});

			// Column of tool buttons on the left of the decal panel, with its frame offset 34 px
			// down like the alpha column.
			var toggleContainer = new LayoutBox();
			toggleContainer.CopySettingsFrom(WidgetRules.Instance.HollowWidget);
			toggleContainer.DockMode = DockMode.Left;
			toggleContainer.AutoSize.AutoWidthMode = AutoSizeMode.Exact;
			toggleContainer.NineSlice.Flags = NineSliceFlags.Left;
			toggleContainer.NineSlice.RectProvider = new OffsetRectProvider(toggleContainer.NineSlice.RectProvider, 0, 34, 0, 0);
			toggleContainer.Children.LayoutAlgorithm = new Halfling.Gui.Layout.LayoutTileAlgorithm(
				Halfling.Gui.Layout.LayoutTileAlgorithm.LayoutDirection.Vertical,
				false, 3);
			toggleContainer.Children.BorderPadding = new Borders(10);
			toggleContainer.Children.WidgetPadding = new Vector2(10);
			decalBox.DockedChildren.Add(toggleContainer);

			// The tools get GetSelectedLayer as a delegate, so they read the selected layer when
			// they act and not when they are built.
			AddRemoveDecalButton(gameGui, toggleContainer, GetSelectedLayer);
			AddSelectDecalsButton(gameGui, toggleContainer, GetSelectedLayer);
			AddGrabDecalButton(gameGui, toggleContainer, GetSelectedLayer);
			AddBrushButton(gameGui, toggleContainer);
			AddMirrorModeButton(toggleContainer);

			foreach (var shipRules in GameApp.Rules.Ships)
				AddDecalPicker(shipRules, gameGui, decalBox, GetSelectedLayer);

			// Returns the first selected decal row's layer. It throws when none is selected, for
			// example while the paint row is selected.
			DecalLayer GetSelectedLayer()
			{
				foreach (var layer in layerItems)
				{
					if (layer.IsSelected)
						return (DecalLayer)layer.Layer;
				}

				throw new Exception("No layer is selected!");
			}
		}


		/// <summary>
		/// Like the base colour's commit: the live preview already wrote the dragged colour, so the
		/// selected layer's colour from before the drag is restored first and the new one goes
		/// through a registered, sent update, which keeps undo and other players in step.
		/// </summary>
		private void OnDecalColorChangeCommitted(HashSet<LayerItem> layerItems, ColorEventArgs args)
		{
			if (_ship == null)
				return;
			// Only the first selected decal row receives the commit.
			foreach (var item in layerItems)
			{
				if (item.IsSelected)
				{
					_ship.Metadata.RoofDecalColors[(DecalLayer)item.Layer] = args.InitColor;

					using var update = PaintUpdateInfo.Alloc(_ship);
					update.SetRoofDecalColor((DecalLayer)item.Layer, args.NewColor);
					_ship.PaintHistory.RegisterUpdate(update);
					Game.NetManager.EnqueueInput(new MPUpdatePaintInput(update));
					_ship.Metadata.HasUnsavedChanges = true;
					break;
				}
			}
		}

		/// <summary>
		/// The grab tool button is registered in gameGui.SelectionStates with a GrabDecalState.
		/// That state gets the selected layer's colour, the layer getter, and a predicate that is
		/// true unless grab is the default decal tool.
		/// </summary>
		private void AddGrabDecalButton(GameGui gameGui, LayoutBox toolsBox, Func<DecalLayer> getLayer)
		{
			var grabBtn = new ImageListItem(Rules.GrabDecalSprite, WidgetRules.Instance.ToolButton)
			{
				ImageSprite =
				{
					ScaleMode = SpriteScaleMode.Fit
				},
				Size = new Vector2(50, 50),
				ToolTips =
				{
					TextProvider = Strings.KeyString("PaintBox/GrabTip")
				},
				Hotkey = Inputs.Design.GrabTool,

				SelectionController =
				{
					SelectionManager = gameGui.StateSelectionManager,
					DeselectWhenDeactivated = true
				}
			};
			toolsBox.AddChild(grabBtn);
			var grabState = new GrabDecalState(Game, this, ship => ship.Metadata.RoofDecalColors[getLayer()], getLayer, () => Settings.DefaultDecalTool != DefaultDecalTool.Grab);
			gameGui.SelectionStates.Add(grabBtn, grabState);

			// When grab is the default tool and no state button is selected, the grab button
			// reselects itself before input.
			grabBtn.BeforeInputWhileActive((_, _) =>
			{
				if (Settings.DefaultDecalTool == DefaultDecalTool.Grab && Game.Gui.StateSelectionManager.SelectedCount == 0)
					grabBtn.IsSelected = true;
			});
		}


		/// <summary>
		/// Opens only with exactly one selected ship; otherwise it closes itself at once. It saves
		/// the camera's target rotation (Direction.Zero when a frame of rotation is set) and target
		/// zoom, then stops any zoom in progress by setting the target zoom to the current zoom.
		/// </summary>
		private void OnSelfActivated(object? sender, EventArgs e)
		{
			_ship = Sim.PlayerInput.GetSingleSelectedShip();
			if (_ship == null)
			{
				SelfActive = false;
				return;
			}

			_prevCameraTargetRot = Sim.Camera.ViewController.FrameOfRotation != null ? Direction.Zero : Sim.Camera.ViewController.FRTargetRotation;
			_prevCameraTargetZoom = Sim.Camera.ViewController.FRTargetZoomScale;
			Sim.Camera.ViewController.FRTargetZoomScale = Sim.Camera.ViewController.FRZoomScale;
			// Camera framing waits for a pre-draw callback (priority int.MaxValue) and rechecks
			// _ship, since the box may close before then.
			Root!.AddOneTimePreDrawCallback((_) =>
			{
				if (_ship != null)
				{
					// A square the size of the bounding circle's diameter: a radius of 30 gives 60
					// x 60. If zooming cannot fit it and the camera is outside the circle, the
					// camera focuses on the ship instead.
					var size = _ship.GetWorldBoundingRadius() * 2;
					var fit = Sim.Camera.ViewController.ZoomInToFit(new Vector2(size, size));

					if (!fit && !_ship.WorldBoundingCircle.Contains(Sim.Camera.WorldLocation))
						Sim.Camera.ViewController.FocusOn(_ship);
					
					// The camera follows the ship. With auto-rotate on, it also turns with the
					// ship and targets flight direction plus 90 degrees.
					Sim.Camera.ViewController.SetFrameOfReference(new UnbreakableFrameOfReference(_ship));
					Sim.Camera.ViewController.SetFrameOfRotation(
						Settings.PaintAutoRotate ? new UnbreakableFrameOfRotation(_ship) : null,
						true,
						Settings.PaintAutoRotate);

					if (Settings.PaintAutoRotate)
						Sim.Camera.ViewController.FRTargetRotation = _ship.FlightDirection + Angle.Ninety;
				}
			}, int.MaxValue);

			// Ship interiors are forced off while painting, and the direct-control flag is saved
			// for deactivation to restore.
			Game.Gui.ShipGui.OverrideShowShipInteriors = false;
			_wasInDirectControlMode = Game.Gui.ShipGui.ShipsCard.DirectControlEnabled;

			// Clears any tool state carried over from before the toolbox opened.
			Game.Gui.StateSelectionManager.ClearSelected();

			Sim.Overlays.DimBackground = true;
			Sim.Overlays.ShowShipGrid = true;
		}

		/// <summary>
		/// Undoes the activation changes. The camera keeps the ship as frame of reference only if
		/// it is still focused on it, and the frame of rotation is always cleared. Rotation is
		/// restored only with auto-rotate on, and zoom only when RestoreZoomOnToolboxExit is set.
		/// _ship is cleared last because the steps above still read it.
		/// </summary>
		private void OnSelfDeactivated(object? sender, EventArgs e)
		{
			Game.Gui.ShipGui.OverrideShowShipInteriors = null;
			Game.Gui.ShipGui.ShipsCard.DirectControlEnabled = _wasInDirectControlMode;
			Sim.Camera.ViewController.SetFrameOfReference(_ship != null && Sim.Camera.ViewController.IsFocusedOn(_ship, false)
				? _ship
				: null);
			Sim.Camera.ViewController.SetFrameOfRotation(null, true);

			if (Settings.PaintAutoRotate)
				Sim.Camera.ViewController.FRTargetRotation = _prevCameraTargetRot;

			if (Settings.RestoreZoomOnToolboxExit)
			{
				Sim.Camera.ViewController.FRTargetZoomScale = _prevCameraTargetZoom;
				Sim.Camera.ViewController.TempSuppressZoomAtCursor = true;
			}

			Sim.Overlays.DimBackground = false;
			Sim.Overlays.ShowShipGrid = false;

			_centerlineX.SelfActive = false;
			_centerlineY.SelfActive = false;
			_centerlineNESW.SelfActive = false;
			_centerlineNWSE.SelfActive = false;

			_ship = null;
		}

		Widget.WidgetRenderSettings IShipToolbox.RenderSettings => RenderSettings;

		private void OnUpdatingUIState(object? sender, EventArgs e)
		{
			// Closes when the selection no longer matches _ship and returns at once; the rest of
			// the method dereferences _ship.
			if (Sim.PlayerInput.GetSingleSelectedShip() != _ship)
			{
				OnCloseClicked(null, null);
				return;
			}

			// Undo and redo buttons follow the history, and their hotkeys act only while the
			// matching button is enabled.
			_undoBtn.SelfInputActive = _ship.PaintHistory.HasUndo;
			if (_undoBtn.SelfInputActive && Inputs.Design.Undo.WasPressed)
				OnUndoClicked(null, null);

			_redoBtn.SelfInputActive = _ship.PaintHistory.HasRedo;
			if (_redoBtn.SelfInputActive && Inputs.Design.Redo.WasPressed)
				OnRedoClicked(null, null);

			// Clear-all is enabled while any decal layer holds decals.
			_clearAllBtn.SelfInputActive = _ship.DecalLayers.Values.Any(dm => dm.Count > 0);

			// Each adjuster requires mirroring on, the decal panel open, and its own bit set in
			// the mirror axis flags.
			_centerlineX.SelfActive = _ship.Metadata.PaintMirrorEnabled && _isDecalTabSelected
				&& (_ship.Metadata.PaintMirrorAxis & MirrorAxis.Vertical) != 0;
			_centerlineY.SelfActive = _ship.Metadata.PaintMirrorEnabled && _isDecalTabSelected
				&& (_ship.Metadata.PaintMirrorAxis & MirrorAxis.Horizontal) != 0;
			_centerlineNESW.SelfActive = _ship.Metadata.PaintMirrorEnabled && _isDecalTabSelected
				&& (_ship.Metadata.PaintMirrorAxis & MirrorAxis.DiagonalNESW) != 0;
			_centerlineNWSE.SelfActive = _ship.Metadata.PaintMirrorEnabled && _isDecalTabSelected
				&& (_ship.Metadata.PaintMirrorAxis & MirrorAxis.DiagonalNWSE) != 0;

			// Reconciles the context strip with the buttons the current decal state wants, in
			// order. Matching children are kept, other children are removed and unregistered (i--
			// keeps the loop on the shifted slot), and the remaining wanted buttons are appended.
			// For example, shown [A, B, C] and wanted [A, C, D] keeps A and C, removes B and
			// appends D.
			using var contextButtons = TempList<Widget>.Alloc();
			if (Game.Gui.GetSelectionState() is BaseDecalState decalState)
				decalState.GetContextButtons(contextButtons);
			var buttons = contextButtons.GetEnumerator();
			Widget? nextButton = buttons.MoveNext() ? buttons.Current : null;
			for (int i = 0; i < _contextBox.Children.Count; i++)
			{
				var child = _contextBox.Children[i];
				if (child == nextButton)
				{
					nextButton = buttons.MoveNext() ? buttons.Current : null;
				}
				else
				{
					Game.Gui.IndicatorBlockers.Remove(child);
					_contextBox.Children.RemoveAt(i);
					i--;
				}
			}
			while (nextButton != null)
			{
				_contextBox.AddChild(nextButton);
				Game.Gui.IndicatorBlockers.Add(nextButton);
				nextButton = buttons.MoveNext() ? buttons.Current : null;
			}

			// The j-th part-group hotkey selects the j-th tab of the current class, bounded by
			// both the hotkey count and the tab count.
			if (_groupButtonsBoxes.TryGetValue(_ship.Rules, out var groupBox))
			{
				for (int j = 0; j < Inputs.Parts.SelectPartGroup.Length && j < groupBox.Children.Count; j++)
				{
					if (Inputs.Parts.SelectPartGroup[j].WasPressed && groupBox.Children[j] is ISelectableWidget tab)
						tab.IsSelected = true;
				}
			}

			_updatingUIState?.Invoke();
		}

		private void OnCloseClicked(object? sender, EventArgs? e)
		{
			SelfActive = false;
		}


		/// <summary>
		/// Builds the title-bar controls: undo, redo, and a menu with clear-all, ship save/load,
		/// paint scheme save/load and default scheme save/load.
		/// </summary>
		[MemberNotNull("_undoBtn")]
		[MemberNotNull("_redoBtn")]
		[MemberNotNull("_clearAllBtn")]
		private void AddMenus(LayoutBox box)
		{
			_undoBtn = new ImageButton(WidgetRules.Instance.UndoButton)
			{
				DockMode = DockMode.Left,
			};
			_undoBtn.Clicked += OnUndoClicked;
			// Disabled buttons swap to the disabled-icon shader, and enabling them removes it.
			_undoBtn.InputActivated += (a, b) => _undoBtn.ImageSprite.Shader = null;
			_undoBtn.InputDeactivated += (a, b) => _undoBtn.ImageSprite.Shader = WidgetRules.Instance.DisabledIconShader;
			box.DockedChildren.Add(_undoBtn);

			_redoBtn = new ImageButton(WidgetRules.Instance.RedoButton)
			{
				DockMode = DockMode.Left,
			};
			_redoBtn.Clicked += OnRedoClicked;
			_redoBtn.InputActivated += (a, b) => _redoBtn.ImageSprite.Shader = null;
			_redoBtn.InputDeactivated += (a, b) => _redoBtn.ImageSprite.Shader = WidgetRules.Instance.DisabledIconShader;
			box.DockedChildren.Add(_redoBtn);

			var menu = new MenuCategory(WidgetRules.Instance.HamburgerMenuUp)
			{
				DockMode = DockMode.Left
			};
			box.DockedChildren.Add(menu);

			_clearAllBtn = menu.AddItem(Strings.KeyString("PaintBox/ClearAll"));
			_clearAllBtn.ToolTips.TextProvider = Strings.KeyString("PaintBox/ClearAllTip");
			_clearAllBtn.ToolTips.InputDisabledTextProvider = Strings.KeyString("PaintBox/NothingToClear");
			_clearAllBtn.Clicked += OnClearAllClicked;
			
			menu.AddSeparator();

			var saveBtn = menu.AddItem(Strings.KeyString("Hud/SaveShip"));
			saveBtn.ToolTips.TextProvider = Strings.KeyString("Hud/SaveShipTip");
			saveBtn.Clicked += OnSaveClicked;
			var loadBtn = menu.AddItem(Strings.KeyString("PaintBox/LoadPaint"));
			loadBtn.ToolTips.TextProvider = Strings.KeyString("PaintBox/LoadPaintTip");
			loadBtn.Clicked += OnLoadClicked;

			menu.AddSeparator();

			var saveSchemeBtn = menu.AddItem(Strings.KeyString("PaintBox/SavePaintScheme"));
			saveSchemeBtn.ToolTips.TextProvider = Strings.KeyString("PaintBox/SavePaintSchemeTip");
			saveSchemeBtn.Clicked += OnSaveSchemeClicked;
			var loadSchemeBtn = menu.AddItem(Strings.KeyString("PaintBox/LoadPaintScheme"));
			loadSchemeBtn.ToolTips.TextProvider = Strings.KeyString("PaintBox/LoadPaintSchemeTip");
			loadSchemeBtn.Clicked += OnLoadSchemeClicked;

			menu.AddSeparator();

			var saveDefaultSchemeBtn = menu.AddItem(Strings.KeyString("PaintBox/SaveDefaultPaintScheme"));
			saveDefaultSchemeBtn.ToolTips.TextProvider = Strings.KeyString("PaintBox/SaveDefaultPaintSchemeTip");
			saveDefaultSchemeBtn.Clicked += OnSaveDefaultSchemeClicked;
			var loadDefaultSchemeBtn = menu.AddItem(Strings.KeyString("PaintBox/LoadDefaultPaintScheme"));
			loadDefaultSchemeBtn.ToolTips.TextProvider = Strings.KeyString("PaintBox/LoadDefaultPaintSchemeTip");
			loadDefaultSchemeBtn.Clicked += OnLoadDefaultSchemeClicked;
			// Loading the default scheme is enabled only while a default scheme is saved.
			loadDefaultSchemeBtn.BeforeInputWhileActive((_, _) => loadDefaultSchemeBtn.SelfInputActive = Settings.DefaultPaintScheme != null);
		}

		/// <summary>
		/// async void handler. After the dialog returns, _ship?.Sim == Sim is false when the box
		/// has closed (null ship), so nothing is loaded then.
		/// </summary>
		private async void OnLoadClicked(object? sender, EventArgs e)
		{
			var shipPath = await ShipLibraryDialog.Show(ShipDialogMode.Load);
			if (shipPath != null && (_ship?.Sim == Sim)) // if ship exists, change didn't occur externally
			{
				// The loaded ship is only a paint source and is disposed at the end of the block.
				// A different ship class shows an incompatibility dialog instead.
				using var shipToLoad = Ship.TryLoad(shipPath, true);
				if (shipToLoad != null)
				{
					if (shipToLoad.Rules != _ship?.Rules)
						OneButtonDialog.Show(Strings.GetText("Misc/ShipClassIncompatible"), null);
					else
						LoadPaintFromShip(shipToLoad, _ship);
				}
			}
		}

		private void OnSaveClicked(object? sender, EventArgs e)
		{
			_ship?.ShowSaveDialog(true);
		}

		/// <summary>
		/// Adds the current scheme to the saved list unless an equal one is already there, and
		/// confirms only when something was added.
		/// </summary>
		private void OnSaveSchemeClicked(object? sender, EventArgs e)
		{
			if (_ship == null)
				return;

			var scheme = _ship.Metadata.GetPaintScheme();
			if (!Settings.PaintSchemes.Contains(scheme))
			{
				Settings.PaintSchemes.Add(scheme);
				OneButtonDialog.Show(Strings.GetText("PaintBox/PaintSchemeSaved"), null);
			}
		}

		private async void OnLoadSchemeClicked(object? sender, EventArgs e)
		{
			// The ship may change while the dialog is open, so the check repeats after it returns.
			if (_ship == null || _ship?.Sim != Sim)
				return;

			// The ship is captured so the update is dropped if the box closed or moved to another
			// ship while the dialog was open.
			var ship = _ship;
			var scheme = await PaintSchemeDialog.Show(_ship.Rules);
			if (scheme != null && _ship != null && _ship == ship && _ship.Sim == Sim)
			{
				using var update = PaintUpdateInfo.Alloc(_ship);
				update.LoadPaintScheme(scheme.Value);
				_ship.PaintHistory.RegisterUpdate(update);
				Game.NetManager.EnqueueInput(new MPUpdatePaintInput(update));
				_ship.Metadata.HasUnsavedChanges = true;
				App.Audio.Play(Rules.PaintSound, AudioGroups.Effects);
			}
		}

		private void OnSaveDefaultSchemeClicked(object? sender, EventArgs e)
		{
			if (_ship == null)
				return;

			// Overwrites the saved default scheme with the current ship's scheme without
			// confirmation.
			Settings.DefaultPaintScheme = _ship.Metadata.GetPaintScheme();
		}

		private void OnLoadDefaultSchemeClicked(object? sender, EventArgs e)
		{
			if (_ship == null)
				return;

			var scheme = Settings.DefaultPaintScheme;
			if (scheme != null)
			{
				using var update = PaintUpdateInfo.Alloc(_ship);
				update.LoadPaintScheme(scheme.Value);
				_ship.PaintHistory.RegisterUpdate(update);
				Game.NetManager.EnqueueInput(new MPUpdatePaintInput(update));
				_ship.Metadata.HasUnsavedChanges = true;
				App.Audio.Play(Rules.PaintSound, AudioGroups.Effects);
			}
		}

		/// <summary>
		/// Removes decals from every layer as one update, so a single undo restores them all.
		/// </summary>
		private void OnClearAllClicked(object? sender, EventArgs? e)
		{
			if (_ship != null)
			{
				using var update = PaintUpdateInfo.Alloc(_ship);
				update.ClearAllDecals();
				_ship.PaintHistory.RegisterUpdate(update);
				Game.NetManager.EnqueueInput(new MPUpdatePaintInput(update));
				_ship.Metadata.HasUnsavedChanges = true;
				App.Audio.Play(Rules.PaintSound, AudioGroups.Effects);
			}
		}

		/// <summary>
		/// Acts only when an undo exists and its entry reports CanApply. The method goes through
		/// PaintHistory and enqueues no network input itself; redo below does the same.
		/// </summary>
		private void OnUndoClicked(object? sender, EventArgs? e)
		{
			if (_ship != null && _ship.PaintHistory.HasUndo && _ship.PaintHistory.LatestUndo.CanApply())
			{
				_ship.PaintHistory.PerformUndo();
				App.Audio.Play(Rules.PaintSound, AudioGroups.Effects);
			}
		}

		private void OnRedoClicked(object? sender, EventArgs? e)
		{
			if (_ship != null && _ship.PaintHistory.HasRedo && _ship.PaintHistory.LatestRedo.CanApply())
			{
				_ship.PaintHistory.PerformRedo();
				App.Audio.Play(Rules.PaintSound, AudioGroups.Effects);
			}
		}


		/// <summary>
		/// Selection tool button with deselect allowed. Each input tick it selects itself as the
		/// default tool when no state button is selected, handles select-all, and switches the
		/// state to paste mode on the paste key, selecting itself only if the switch succeeds.
		/// </summary>
		private void AddSelectDecalsButton(
			GameGui gameGui, 
			LayoutBox toolsBox, 
			Func<DecalLayer> getLayer)
		{
			var selectBtn = new ImageListItem(Rules.SelectDecalsSprite, WidgetRules.Instance.ToolButton)
			{
				ImageSprite =
				{
					ScaleMode = SpriteScaleMode.Fit
				},
				Size = new Vector2(50, 50),
				ToolTips =
				{
					TextProvider = Strings.KeyString("PaintBox/SelectTip")
				},
				Hotkey = Inputs.Design.SelectionTool,

				SelectionController =
				{
					SelectionManager = gameGui.StateSelectionManager,
					DeselectWhenDeactivated = true,
					EnableDeselect = true
				}
			};
			toolsBox.AddChild(selectBtn);
			var selectionState = new SelectDecalsState(Game, this, getLayer, () => Settings.DefaultDecalTool != DefaultDecalTool.Select,
				ship => ship.Metadata.RoofDecalColors[getLayer()]);
			gameGui.SelectionStates.Add(selectBtn, selectionState);

			selectBtn.BeforeInputWhileActive((_, _)
				=>
				{
					if (Settings.DefaultDecalTool == DefaultDecalTool.Select && Game.Gui.StateSelectionManager.SelectedCount == 0)
						selectBtn.IsSelected = true;

					// SelectAll is tested as a plain condition, not through WasPressed, unlike the
					// paste input below.
					if (Inputs.Design.SelectAll)
					{
						selectBtn.IsSelected = true;
						selectionState.SelectAll();
					}

					if (Inputs.Design.Paste.WasPressed)
					{
						if (selectionState.SwitchToPasteMode(default))
							selectBtn.IsSelected = true;
					}
				});
		}


		/// <summary>
		/// Erase tool button, paired in the GUI's selection states with a RemoveDecalState for the
		/// selected layer.
		/// </summary>
		private void AddRemoveDecalButton(GameGui gameGui, LayoutBox toolsBox, Func<DecalLayer> getLayer)
		{
			var removeBtn = new ImageListItem(Rules.RemoveDecalSprite, WidgetRules.Instance.ToolButton)
			{
				ImageSprite =
				{
					ScaleMode = SpriteScaleMode.Fit
				},
				Size = new Vector2(50, 50),
				ToolTips =
				{
					TextProvider = Strings.KeyString("PaintBox/RemoveTip")
				},
				Hotkey = Inputs.Design.EraseTool,

				SelectionController =
				{
					SelectionManager = gameGui.StateSelectionManager,
					DeselectWhenDeactivated = true
				}
			};
			toolsBox.AddChild(removeBtn);
			var removeState = new RemoveDecalState(Game, this, getLayer);
			gameGui.SelectionStates.Add(removeBtn, removeState);
		}


		/// <summary>
		/// Mirror on/off toggle. On activation it takes its state from the ship's metadata, and
		/// selecting or deselecting writes PaintMirrorEnabled and swaps the icon.
		/// </summary>
		private void AddMirrorModeButton(LayoutBox toolsBox)
		{
			var mirrorBtn = new ToggledImageButton(Rules.MirrorOffSprite, WidgetRules.Instance.SwitchButton)
			{
				Size = new Vector2(50, 50),
				ToolTips =
				{
					TextProvider = Strings.KeyString("PaintBox/MirrorToggleTip")
				},
				Hotkey = Inputs.Design.ToggleMirrorMode,

				SelectionController =
				{
					EnableSelect = true,
					EnableDeselect = true
				}
			};
			toolsBox.AddChild(mirrorBtn);

			mirrorBtn.Activated += (s, a) => mirrorBtn.IsSelected = _ship?.Metadata.PaintMirrorEnabled ?? false;
			mirrorBtn.Selected += (s, a) =>
			{
				if (_ship != null)
				{
					_ship.Metadata.PaintMirrorEnabled = true;
				}
				mirrorBtn.ImageSprite.CopySpriteFrom(Rules.MirrorOnSprite);
			};
			mirrorBtn.Deselected += (s, a) =>
			{
				if (_ship != null)
				{
					_ship.Metadata.PaintMirrorEnabled = false;
				}
				mirrorBtn.ImageSprite.CopySpriteFrom(Rules.MirrorOffSprite);
			};

			// Alt-click menu: one radio item per MirrorAxis value, made exclusive by a shared
			// SelectionManager and preset to the ship's current axis. A reset item clears all four
			// centerline overrides and is enabled only while at least one is set.
			mirrorBtn.ConfigureAltClick(Inputs.General.UIAltClick, (_, _) =>
			{
				var menu = new ContextMenu();

				var selectionManager = new SelectionManager();
				foreach (MirrorAxis axis in Enum.GetValues<MirrorAxis>())
				{
					var axisItem = menu.AddToggleItem(ToggleButton.Style.Radio,
						Strings.KeyString($"MirrorAxis/{axis}"));
					axisItem.SelectionController.SelectionManager = selectionManager;
					axisItem.IsSelected = _ship?.Metadata.PaintMirrorAxis == axis;
					axisItem.Selected += (o, _) =>
					{
						if (_ship != null)
						{
							_ship.Metadata.PaintMirrorAxis = axis;
						}
					};
				}

				menu.AddSeparator();

				var resetItem = menu.AddItem(Strings.KeyString("PaintBox/ResetMirrorLines"));
				resetItem.ToolTips.TextProvider = Strings.KeyString("PaintBox/ResetMirrorLinesTip");
				resetItem.SelfInputActive = _ship != null
					&& (_ship.Metadata.PaintCenterlineX.HasValue
					|| _ship.Metadata.PaintCenterlineY.HasValue
					|| _ship.Metadata.PaintCenterlineNESW.HasValue
					|| _ship.Metadata.PaintCenterlineNWSE.HasValue);
				resetItem.Clicked += (s, e) =>
				{
					if (_ship != null)
					{
						_ship.Metadata.PaintCenterlineX = null;
						_ship.Metadata.PaintCenterlineY = null;
						_ship.Metadata.PaintCenterlineNESW = null;
						_ship.Metadata.PaintCenterlineNWSE = null;
					}
				};

				menu.ShowNear(Root!, mirrorBtn.ScreenRect);
			}, WidgetRules.Instance.RightClickCursor);
		}


		/// <summary>
		/// Builds the brush button and its popout. Brush rows come from the GUI rules, one row per
		/// group with separators between them. All items share one SelectionManager, so exactly one
		/// brush is selected across rows. The button is enabled only while the current state is a
		/// BaseDecalState whose IsBrushCompatible is true.
		/// </summary>
		[MemberNotNull("Brush")]
		private void AddBrushButton(GameGui gameGui, LayoutBox toolsBox)
		{
			var brushBtn = new ImageButton(WidgetRules.Instance.FlatPopoutButton)
			{
				Size = new Vector2(50, 50),
				ToolTips =
				{
					TextProvider = Strings.KeyString("PaintBox/BrushTip"),
					InputDisabledTextProvider = Strings.KeyString("PaintBox/BrushDisabledTip")
				},

				StateNormalTextRenderer =
				{
					FontSize = 12,
					Font = WidgetRules.Instance.ShadowFont,
					HAlignment = HAlignment.Right,
					VAlignment = VAlignment.Bottom,
					Padding = new Borders(3)
				},
				StateHighlightedTextRenderer =
				{
					FontSize = 12,
					Font = WidgetRules.Instance.ShadowFont,
					HAlignment = HAlignment.Right,
					VAlignment = VAlignment.Bottom,
					Padding = new Borders(3)
				},
				StatePressedTextRenderer =
				{
					FontSize = 12,
					Font = WidgetRules.Instance.ShadowFont,
					HAlignment = HAlignment.Right,
					VAlignment = VAlignment.Bottom,
					Padding = new Borders(3)
				},
				StateDisabledTextRenderer =
				{
					FontSize = 12,
					Font = WidgetRules.Instance.ShadowFont,
					HAlignment = HAlignment.Right,
					VAlignment = VAlignment.Bottom,
					Padding = new Borders(3)
				}
			};
			toolsBox.AddChild(brushBtn);

			brushBtn.SelfInputActivated += (a, b) => brushBtn.ImageSprite.Shader = null;
			brushBtn.SelfInputDeactivated += (a, b) => brushBtn.ImageSprite.Shader = Garvetix.Gui.WidgetRules.Instance.DisabledIconShader;

			var parent = new LayoutBox
			{
				AutoSize = { AutoWidthMode = AutoSizeMode.Exact, AutoHeightMode = AutoSizeMode.Exact },
				Children = { LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom },
				RenderSettings = { TransformAnchor = new Vector2(0, 1) }
			};
			WidgetRules.AddBlur(parent);
			// The popout scales from zero and fades in over 0.1 s; the transform anchor (0, 1)
			// sets the corner it scales from.
			parent.Triggers.Add(new WidgetSelfActiveTweenTrigger((widget, weightFunc) =>
			{
				widget.Animator.AddActiveInfluencer(new ColorInfluencer(Color.TransparentWhite,
					() => 1 - weightFunc()));
				widget.Animator.AddActiveInfluencer(new ScaleInfluencer(new Vector2(0, 0),
					() => 1 - weightFunc()));
			})
			{
				InTime = 0.1f.Seconds(),
				OutTime = 0.1f.Seconds(),
				DontAnimateAtFull = true
			});
			var iconConnector = new Image(WidgetRules.Instance.PopoutConnector);
			parent.Components.Add(new WidgetSingleChild<Image>(parent, iconConnector));
			// Keeps the popout placed relative to the brush button, pairing the given corners with
			// a 10 px vertical offset.
			var brushBoxDroppers = new WidgetRelativeRectController(brushBtn)
			{
				RestrictAutoSizeBounds = true,
				SourceCorner = Corner.TopLeft,
				TargetCorner = Corner.BottomLeft,
				PositionOffset = new Vector2(0, -10)
			};
			parent.Components.Add(brushBoxDroppers);
			// The button toggles the popout. A click outside closes it, and a click inside does
			// not, so picking a brush closes it through RelinquishFocus instead.
			var brushBoxFocusController = new WidgetMenuFocusController(
				new FocusedWidgetManager(),
				parent.Children)
			{
				ToggleTrigger = brushBtn,
				EnableClickInsideToFocus = false,
				EnableClickOutsideToDefocus = true,
				EnableClickInsideToDefocus = false,
				EnableChainedWidgetChecking = true
			};
			brushBtn.Components.Add(brushBoxFocusController);
			var brushBtnDropTarget = new WidgetDropTargetController(brushBoxFocusController) { DropTarget = parent };
			brushBtn.Components.Add(brushBtnDropTarget);

			var selectionManager = new SelectionManager();
			for (int i = 0; i < gameGui.Rules.Brushes.Length; i++)
			{
				if (i > 0)
					parent.AddChild(new MenuSeparator());

				var row = new LayoutBox
				{
					NineSlice =
					{
						Flags = NineSliceFlags.None
					},
					AutoSize = { AutoWidthMode = AutoSizeMode.Exact, AutoHeightMode = AutoSizeMode.Exact },
					Children =
					{
						LayoutAlgorithm = new Halfling.Gui.Layout.LayoutTileAlgorithm(
							Halfling.Gui.Layout.LayoutTileAlgorithm.LayoutDirection.Horizontal,
							false, 5),
						BorderPadding = new Borders(10),
						WidgetPadding = new Vector2(10, 10)
					}
				};
				parent.AddChild(row);

				foreach (BrushRules brush in gameGui.Rules.Brushes[i])
				{
					var bwb = brush;

					var item = new ImageListItem(bwb.Icon, WidgetRules.Instance.ToolButton)
					{
						StateNormalNineSlice = { Flags = NineSliceFlags.All },
						StateHighlightedNineSlice = { Flags = NineSliceFlags.All },
						StatePressedNineSlice = { Flags = NineSliceFlags.All },
						StateDisabledNineSlice = { Flags = NineSliceFlags.All },
						SelectedNineSlice = { Flags = NineSliceFlags.All },

						StateNormalTextRenderer =
						{
							FontSize = 12,
							Font = WidgetRules.Instance.ShadowFont,
							HAlignment = HAlignment.Right,
							VAlignment = VAlignment.Bottom,
						},
						StateHighlightedTextRenderer =
						{
							FontSize = 12,
							Font = WidgetRules.Instance.ShadowFont,
							HAlignment = HAlignment.Right,
							VAlignment = VAlignment.Bottom,
						},
						StatePressedTextRenderer =
						{
							FontSize = 12,
							Font = WidgetRules.Instance.ShadowFont,
							HAlignment = HAlignment.Right,
							VAlignment = VAlignment.Bottom,
						},
						StateDisabledTextRenderer =
						{
							FontSize = 12,
							Font = WidgetRules.Instance.ShadowFont,
							HAlignment = HAlignment.Right,
							VAlignment = VAlignment.Bottom,
						},
						SelectedTextRenderer =
						{
							FontSize = 12,
							Font = WidgetRules.Instance.ShadowFont,
							HAlignment = HAlignment.Right,
							VAlignment = VAlignment.Bottom,
						},

						Size = new Vector2(50, 50),
						SelectionController =
						{
							SelectionManager = selectionManager
						}
					};
					if (bwb.IconNameKey != null)
						item.TextProvider = bwb.IconNameKey;
					item.ToolTips.TextProvider = bwb.GetTooltipText();
					row.AddChild(item);

					// Selecting a brush sets Brush, copies its icon and label onto the button,
					// keeps the disabled shader if the button is disabled, and closes the popout.
					item.Selected += (_, _) =>
					{
						Brush = bwb.Brush;
						if (bwb.IconNameKey != null)
							brushBtn.TextProvider = bwb.IconNameKey;
						brushBtn.ImageSprite.CopySpriteFrom(bwb.Icon);
						brushBtn.ImageSprite.Shader = brushBtn.IsInputActive ? null : Garvetix.Gui.WidgetRules.Instance.DisabledIconShader;
						brushBoxFocusController.RelinquishFocus();
					};
					// Clicking the brush that is already selected raises no Selected event, so
					// this closes the popout in that case.
					item.Clicked += (_, _) =>
					{
						if (item.IsSelected)
							brushBoxFocusController.RelinquishFocus();
					};
					// Each brush's hotkey is checked on the brush button before input and selects
					// that brush.
					brushBtn.BeforeInputWhileActive((_, _) =>
					{
						if (Inputs.GetBrushHotkey(bwb).WasPressed)
							item.IsSelected = true;
					});

					// Only the first brush of the first row starts selected: right after the first
					// item is added, row.Children.Count is 1, and i == 0 limits this to the first
					// row.
					item.IsSelected = i == 0 && row.Children.Count == 1;
				}
			}

			brushBtn.BeforeInputWhileActive((_, _) => brushBtn.SelfInputActive = Game.Gui.GetSelectionState() is BaseDecalState state && state.IsBrushCompatible);
		}


		/// <summary>
		/// Adds decal tabs for one ship class, or nothing when the class has no decal groups.
		/// Groups without an entry in RoofDecalsByGroup get no tab. Each decal item is paired with
		/// a DecalBrushState that paints on the selected layer in that layer's colour.
		/// </summary>
		private void AddDecalPicker(ShipRules shipRules, GameGui gameGui, LayoutBox box, Func<DecalLayer> getLayer)
		{
			if (shipRules.Roofs.RoofDecalGroups == null)
				return;

			var tabBox = new TabBox<ScrollBox<TexturePicker.TextureItem>>
			{
				NineSlice =
				{
					Flags = NineSliceFlags.None
				},
				PercentileRect = new Rect(0, 0, 100, 100),
				DockedChildren =
				{
					BorderPadding = new Borders(10, 10, 10, 0)
				},
				InputBlockMode = InputBlockMode.None,
				TabsListBox =
				{
					InputBlockMode = InputBlockMode.None
				}
			};
			box.AddChild(tabBox);
			// Dictionary.Add throws if the same ShipRules is passed twice.
			_groupButtonsBoxes.Add(shipRules, tabBox.TabsListBox);

			foreach (var group in shipRules.Roofs.RoofDecalGroups)
			{
				if (shipRules.Roofs.RoofDecalsByGroup.TryGetValue(group, out var decals))
				{
					var item = new ImageListItem(group.Icon, null)
					{
						Size = new Vector2(50, 50),
						AutoSize = { AutoWidthMode = AutoSizeMode.Disable },
						ToolTips =
						{
							TextProvider = new ReloadableFuncString(() => group.NameKey.ToString().EscapeForXml()),
						},
						ImageRectController =
						{
							InnerRectMode = InnerRectMode.Inside
						},
						ImageSprite =
						{
							ScaleMode = SpriteScaleMode.Fit
						},
					};
					item.CopySettingsFrom(WidgetRules.Instance.TabButton);

					var decalsBox = new ScrollBox<TexturePicker.TextureItem>
					{
						PercentileRect = new Rect(0, 0, 100, 100),
						Children =
						{
							LayoutAlgorithm = LayoutAlgorithms.TileTopLeftHorizontalWrap,
							WidgetPadding = new Vector2(4)
						},
						NineSlice =
						{
							Flags = NineSliceFlags.None
						},
						ScrollBarController =
						{
							ShowHorizontal = ScrollBarShowMode.Auto,
							ShowVertical = ScrollBarShowMode.Always,
						},
						HorizontalScrollBar =
						{
							SelfActive = false
						},
						VerticalScrollBar =
						{
							SelfActive = false
						}
					};
					foreach (var id in decals)
					{
						// Each decal comes from a shared atlas. Its UV rect is shrunk by half a
						// texel on each side, for example 0.5 / 1024 in a 1024-texel-wide atlas,
						// so the preview does not sample neighbouring entries.
						var decalInfo = shipRules.Roofs.RoofDecals[id];
						var sharedTexture = shipRules.Roofs.AtlasTextures[decalInfo.SubLayerIndex];
						var decalItem = new TexturePicker.TextureItem(sharedTexture)
						{
							ImageSprite =
							{
								UVRect = decalInfo.UVRect.Inflate(-0.5f / sharedTexture.Size.X, -0.5f / sharedTexture.Size.Y),
								DesiredSize = decalInfo.Rot0Size,
								ScaleMode = SpriteScaleMode.Fit
							},
							Size = new Vector2(52, 52),
							ToolTips =
							{
								Text = id.EscapeForXml()
							},
							ClickController =
							{
								ClickMode = ClickMode.OnUp,
								HotkeyMode = ClickMode.OnUp
							},
							SelectionController =
							{
								SelectionManager = gameGui.StateSelectionManager,
								DeselectWhenDeactivated = true,
								EnableDeselect = true
							}
						};
						
						decalsBox.Children.Add(decalItem);
						_decalButtons.Add((shipRules, id), (decalItem, item));

						var decalBrushState = new DecalBrushState(Game, shipRules, id, this,
							ship => ship.Metadata.RoofDecalColors[getLayer()],
							getLayer);
						gameGui.SelectionStates.Add(decalItem, decalBrushState);
					}
					// While the list draws, the class's atlas textures are switched to pixelated
					// sampling, and the draw hook after the tab box restores the mode from
					// DecalsAtlasParams. Decal images take the picker colour and backgrounds the
					// roof base RGB.
					decalsBox.BeforeDrawWhileActive((_, _) =>
					{
						for (int i = 0; i < shipRules.Roofs.AtlasTextures.Length; i++)
							shipRules.Roofs.AtlasTextures[i].SampleMode = TextureSampleMode.Pixelated;
						foreach (var child in decalsBox.Children)
						{
							child.ImageSprite.VertexColor = _colorPicker.Color;
							if (_ship != null)
								child.BackgroundSprite.VertexColor = _ship.Metadata.RoofBaseColor.RGB;
						}
					});
					tabBox.AfterDrawWhileActive((_, _)
						=>
					{
						for (int i = 0; i < shipRules.Roofs.AtlasTextures.Length; i++)
							shipRules.Roofs.AtlasTextures[i].SampleMode = shipRules.Roofs.DecalsAtlasParams.GetSampleMode();
					});

					tabBox.AddTab(item, decalsBox);
				}
			}

			// Shows the tabs only for the current ship's class, as the base texture picker does.
			_updatingUIState += () => tabBox.SelfActive = ReferenceEquals(shipRules, _ship?.Rules);
		}


		/// <summary>
		/// Draws a horizontal line across the target row, half the list's widget padding above its
		/// top edge.
		/// </summary>
		private void OnRenderDragLine(GraphicsManager gfx, IntRect pixelRect, Rect uiScreenRect, Color colorScale)
		{
			var index = GetLayerDragIndex();
			Widget child = _layersBox.Children[index];
			Rect bounds = child.ScreenRect;

			var left = bounds.Left;
			var right = bounds.Right;
			var y = bounds.Top - _layersBox.Children.WidgetPadding.Y / 2;

			Rules.LayerDragLine.Draw(new Vector2(left, y), new Vector2(right, y));
		}


		/// <summary>
		/// Turns a drop into a layer move. The index is lowered when moving down because removing
		/// the item shifts later rows up. For example, dropping row 0 onto the paint row (index 2)
		/// gives newIndex 1, moving layer 1 to layer 0. The paint row can never be passed, because
		/// GetLayerDragIndex caps at the last index.
		/// </summary>
		private void OnLayerMoved(object? sender, DragAndDropEventArgs e)
		{
			if (_ship == null)
				return;

			var item = (LayerItem) e.SourceWidget;
			var oldIndex = _layersBox.Children.IndexOf(item);
			var newIndex = GetLayerDragIndex();
			if (newIndex > oldIndex)
				newIndex--;
			if (newIndex != oldIndex)
			{
				// The list shows the highest layer first and holds two decal items over the
				// paint item, so index 0 is layer 1 and index 1 is layer 0. For example, oldIndex
				// 0 gives oldLayer 2 - 0 - 1 = 1.
				var oldLayer = 2 - oldIndex - 1;
				var newLayer = 2 - newIndex - 1;

				using var update = PaintUpdateInfo.Alloc(_ship);
				update.MoveLayer(oldLayer, newLayer);
				_ship.PaintHistory.RegisterUpdate(update);
				
				var mpInput = new MPUpdatePaintInput(update);
				// The list rows move and are renumbered only when the network input reports
				// PaintUpdated, so the rows change once the move is applied.
				mpInput.PaintUpdated += (s, e) =>
				{
					_layersBox.Children.MoveChild(item, newIndex);
					// Only the first two children are renumbered because they are the decal
					// layers; the base paint item stays last with layer -1.
					for (int i = 0; i < 2; i++)
					{
						var layerNum = 2 - i - 1;
						LayerItem layer = _layersBox.Children[i];
						layer.Layer = layerNum;
						layer.TextProvider = Strings.KeyStringFmt("PaintBox/DecalsLayerFmt", layerNum + 1);
					}
				};
				Game.NetManager.EnqueueInput(mpInput);
				_ship.Metadata.HasUnsavedChanges = true;
				App.Audio.Play(Rules.PaintSound, AudioGroups.Effects);
			}
		}


		/// <summary>
		/// Finds the row nearest the mouse. Above its centre it returns that row's index, otherwise
		/// the next one, capped at the last index; with three rows and the mouse below the last
		/// row's centre this gives min(3, 2) = 2. The paint row is in the list from construction
		/// on, so a nearest row always exists.
		/// </summary>
		private int GetLayerDragIndex()
		{
			float minDist = float.MaxValue;
			Widget? closestWidget = null;
			int closestWidgetIndex = -1;
			for (int i = 0; i < _layersBox.Children.Count; i++)
			{
				Widget child = _layersBox.Children[i];
				var dist = child.ScreenRect.DistanceTo(Root.UIMouseLocation);
				if (dist < minDist)
				{
					minDist = dist;
					closestWidget = child;
					closestWidgetIndex = i;
				}
			}

			var closestRect = closestWidget!.ScreenRect;
			if (Root.UIMouseLocation.Y < closestRect.Center.Y)
				return closestWidgetIndex;
			return Mathx.Min(closestWidgetIndex + 1, _layersBox.Children.Count - 1);
		}
	}
}
