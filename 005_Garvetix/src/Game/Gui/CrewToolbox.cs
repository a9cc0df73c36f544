/*
 * Drives the crew window for the single ship the local player has selected. The window is docked
 * at the bottom of the screen and has two tabs: one to hire and fire crew, and one to edit crew
 * roles and mirror settings. Opening the window captures the selected ship in _ship, sets up the
 * camera and overlays, and restores them on close. While the window is open, OnUpdatingUIState
 * runs every frame and closes it as soon as the selection changes or the ship can no longer be
 * commanded. Each role edit made here is built as a RoleUpdateInfo, recorded in the ship's
 * RoleHistory, sent to the network as an MPUpdateRoleInput and marked as unsaved. Crew hiring and
 * firing goes through ShipUpdateInfo and MPUpdateShipInput instead. The nested RoleButton draws
 * one role, offers a per-role menu, and is the drag source for reordering roles.
 */
using Garvetix.Game.Multiplayer;
using Garvetix.Game.Multiplayer.MPInputs;
using Garvetix.Game.SelectionStates;
using Garvetix.Gui;
using Garvetix.Ships;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Ammo;
using Garvetix.Ships.Parts.Crew;
using Garvetix.Ships.Roles;
using Garvetix.Simulation;
using Garvetix.Simulation.Cameras;
using Halfling;
using Halfling.Gui;
using Halfling.Gui.Animation;
using Halfling.Gui.Components;
using Halfling.Gui.Components.Animation;
using Halfling.Gui.Components.DragAndDrop;
using Halfling.Gui.Components.Graphics;
using Halfling.Gui.Components.Hierarchy;
using Halfling.Gui.Components.Rects;
using Halfling.Gui.Components.Selection;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Components.ToolTips;
using Halfling.Gui.Components.Toggles;
using Halfling.Gui.Components.Triggers;
using Halfling.Gui.Layout;
using Halfling.Gui.Triggers;
using Halfling.Gui.Triggers.TweenTriggers;
using Halfling.Pooling;
using System;
using System.Collections.Generic;
using System.Linq;

using Time = Halfling.Timing.Time;

namespace Garvetix.Game.Gui
{
    internal class CrewToolbox : LayoutBox
    {
        /// <summary>
        /// Single-role clipboard. RoleButton's Copy item fills it with a clone, and its Paste items
        /// read it. It is static, so a role copied while one ship is open can be pasted into a role
        /// on another ship. The Paste submenu stays disabled while it is null.
        /// </summary>
        public static Role CopiedRole;
        /// <summary>
        /// Whole-role-set clipboard. OnCopyRolesClicked clears it and refills it with clones of
        /// every role on the ship. It is static and readonly, so it is shared by all toolboxes and
        /// is only ever cleared and refilled, never replaced. The Paste Roles menu is enabled only
        /// while it holds at least one role.
        /// </summary>
        public static readonly List<Role> CopiedRoles = new List<Role>();

        /// <summary>
        /// Template for both tab buttons. It is 32 high and sized to its text with 10 padding, but
        /// never narrower than 115.
        /// </summary>
        private static readonly ListItem TAB_BUTTON = new ListItem(WidgetRules.Instance.LeftTabButton)
        {
            Height = 32,
            AutoSize =
            {
                AutoWidthMode = AutoSizeMode.PreferMax,
                WidthPadding = 10,
                MinWidth = 115,
            },
        };

        /// <summary>
        /// Tab buttons. Their SelectionControllers drive the SelectionStateToggles that show each
        /// tab's container and the menu entries that belong to that tab. They are assigned inside
        /// CreateCrewTab and CreateBehaviorTab, so they are null until those calls have run.
        /// </summary>
        private ListItem _crewTabBtn;
        private ListItem _behaviorTabBtn;

        /// <summary>
        /// Undo and redo live in the window's title bar. The crew tab hides them every frame, and
        /// the behavior tab shows them and enables each one according to RoleHistory.
        /// </summary>
        private readonly Button _undoBtn;
        private readonly Button _redoBtn;

        /// <summary>
        /// Kept as fields only so that OnUpdatingUIState can enable them each frame from the
        /// clipboard and Settings.DefaultRoles.
        /// </summary>
        private readonly MenuSubCategory _pasteRoles;
        private readonly MenuSubCategory _loadDefaultRoles;

        /// <summary>
        /// One selection state per tab. When a tab's container activates, its state copies the
        /// selection from the other state, so switching tabs keeps what was selected.
        /// </summary>
        private SelectCrewState _selectCrewState;
        private CrewBehaviorState _crewBehaviorState;

        /// <summary>
        /// Crew-tab readouts and buttons. OnCrewTabUpdatingUIState rewrites their text, colour and
        /// enabled state every frame.
        /// </summary>
        private Label _curCrewLabel;
        private Label _maxCrewLabel;
        private Label _constructBedsLabel;
        private ImageButton _addOneBtn;
        private ImageButton _addMaxBtn;
        private ImageButton _removeOneBtn;

        private ScrollBox _rolesBox;
        /// <summary>
        /// Maps each Role object currently shown to its button. UpdateRoles keeps this map and the
        /// children of _rolesBox in step with _ship.Roles, adding, reordering and fading out
        /// buttons.
        /// </summary>
        private readonly Dictionary<Role, RoleButton> _roleButtons = new Dictionary<Role, RoleButton>();
        private ImageButton _clearPriorityTargetsBtn;
        private Button _addRoleBtn;

        /// <summary>
        /// Mirror-line adjusters. They are added to the GUI root rather than to the window, and are
        /// shown only on the behavior tab when mirroring is on for the matching axis.
        /// </summary>
        private CenterlineAdjuster _centerlineX;
        private CenterlineAdjuster _centerlineY;

        /// <summary>
        /// Camera and direct-control state saved in OnSelfActivated and restored in
        /// OnSelfDeactivated.
        /// </summary>
        private bool _wasInDirectControlMode;
        private Direction _prevCameraTargetRot;

        /// <summary>
        /// Ship the window is editing. It is set on open and cleared on close. Most handlers
        /// dereference it without a null check, relying on the window being open whenever they can
        /// run.
        /// </summary>
        private Ship _ship;

        /// <summary>
        /// Owning game, set once in the constructor. Sim and Rules are shorthand paths through it.
        /// </summary>
        public GameRoot Game { get; }
        public SimRoot Sim => Game.Sim;
        public CrewGuiRules Rules => Game.Rules.GameGui.Crew;
        /// <summary>
        /// The docked window. AdjustViewingRect uses its top edge.
        /// </summary>
        public Widget PrimaryWidget { get; }

        /// <summary>
        /// Builds the whole widget tree up front and starts inactive; the toolbox appears only when
        /// something sets SelfActive. Throws if game or gameGui is null, since both are needed
        /// during construction.
        /// </summary>
        public CrewToolbox(GameRoot game, GameGui gameGui)
        {
            if (game is null)
                throw new ArgumentNullException(nameof(game));

            if (gameGui is null)
                throw new ArgumentNullException(nameof(gameGui));

            Game = game;

            // The toolbox itself fills the screen but draws no frame and lets the mouse pass
            // through, so the world outside the docked window stays clickable.
            AnchorRect = AnchorPresets.Fill;
            NineSlice.Flags = NineSliceFlags.None;
            InputBlockMode = InputBlockMode.PassthroughMouse;
            SelfActive = false;

            {
                // Transparent full-screen holder. The window is docked inside it, at the bottom.
                var rootReadyContainer = new LayoutBox
                {
                    AnchorRect = AnchorPresets.Fill,
                    NineSlice =
                    {
                        Flags = NineSliceFlags.None,
                    },
                    InputBlockMode = InputBlockMode.PassthroughMouse,
                };

                AddChild(rootReadyContainer);

                // Show and hide animation, 0.1 s each way. While the weight is below one, the
                // toolbox is tinted toward transparent white and offset by up to (0, 50), so it
                // fades and slides as it appears or disappears.
                Triggers.Add(new WidgetSelfActiveTweenTrigger(addInfluencersCallback: (widget, weightFunc) =>
                {
                    widget.Animator.AddActiveInfluencer(new ColorInfluencer(Halfling.Graphics.Color.TransparentWhite, () => 1 - weightFunc(), true, ColorChannelMask.All));
                    widget.Animator.AddActiveInfluencer(new OffsetInfluencer(new Vector2(0, 50), () => 1 - weightFunc(), true, DimensionMask.X | DimensionMask.Y));
                })
                {
                    InTime = 0.1f,
                    OutTime = 0.1f,
                    DontAnimateAtFull = true,
                });

                // Plays the dialog open and close sounds whenever the toolbox becomes active or
                // inactive, whatever caused the change.
                Triggers.Add(new WidgetActivatedTrigger(w =>
                {
                    App.Audio.Play(WidgetRules.Instance.DialogOpenSoundEffect, AudioGroups.Interface);
                }));

                Triggers.Add(new WidgetDeactivatedTrigger(w =>
                {
                    App.Audio.Play(WidgetRules.Instance.DialogCloseSoundEffect, AudioGroups.Interface);
                }));

                // Tooltips from this subtree appear in the GUI's label above the cursor.
                ToolTipDisplay = gameGui.ToolTipLabelAbove;

                // Fixed 168-high window docked to the bottom. NINESLICE_DONT_BOTTOM leaves out the
                // frame's bottom edge, which sits on the screen edge.
                var window = new WindowBox(WidgetRules.Instance.FixedWindowBox)
                {
                    TitleTextProvider = Localization.Strings.KeyString("CrewBox/Title"),

                    Height = 168,

                    DockMode = DockMode.Bottom,

                    NineSlice =
                    {
                        Flags = (NineSliceFlags) WidgetRules.NINESLICE_DONT_BOTTOM,
                    },
                };

                {
                    // Turns off resizing, dragging, scrolling and raising. With AutoClose off, the
                    // window closes only through the close button, its hotkey, or the checks in
                    // OnUpdatingUIState.
                    window.ResizeController.SelfActive = false;
                    window.DragController.SelfActive = false;
                    window.ScrollBarController.ShowVertical = ScrollBarShowMode.NeverShow;
                    window.ScrollBarController.ShowHorizontal = ScrollBarShowMode.NeverShow;
                    window.HorizontalScrollBar.SelfActive = false;
                    window.VerticalScrollBar.SelfActive = false;
                    window.RaiseController.SelfActive = false;
                    window.AutoClose = false;
                    // The close button's hotkey is the same Crew OpenClose input, so that key also
                    // closes the window.
                    window.CloseButton.Clicked += OnCloseClicked;
                    window.CloseButton.Hotkey = Inputs.Crew.OpenClose;
                }

                rootReadyContainer.DockedChildren.Add(window);

                gameGui.IndicatorBlockers.Add(window);

                // Exposed so that other code can query the window's screen area.
                PrimaryWidget = window;

                var container = new LayoutBox
                {
                    AnchorRect = AnchorPresets.Fill,

                    NineSlice =
                    {
                        Flags = NineSliceFlags.None,
                    },
                };

                // Inner container. The tab list is docked on its left, and each tab's content is
                // docked or anchored to its right.
                window.AddChild(container);

                // Tabs

                var tabs = new ListBox
                {
                    DockMode = DockMode.Left,

                    AutoSize =
                    {
                        AutoWidthMode = AutoSizeMode.AllowTooBig,
                    },

                    NineSlice =
                    {
                        Flags = NineSliceFlags.None,
                    },

                    Children =
                    {
                        LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom,
                        BorderPadding = 10,
                        WidgetPadding = new Vector2(5, 5),
                        ClipChildren = false,
                    },

                    SelectionManager =
                    {
                        SelectionChangeOrder = SelectionChangeOrder.OldToNew,
                    },
                };

                // The tab list stacks its buttons top to bottom inside a 10-pixel border. OldToNew
                // sets the order in which selection changes are raised when switching tabs.
                container.DockedChildren.Add(tabs);

                // Order matters here. CreateCrewTab selects the crew tab first, so it opens by
                // default. Both tabs must exist before the hamburger menu below, because its items
                // read _crewTabBtn and _behaviorTabBtn.
                CreateCrewTab(game, gameGui, container, tabs);
                CreateBehaviorTab(game, gameGui, container, tabs);

                // Shows the localized Undo text, with a separate tooltip for when there is nothing
                // to undo. Mid-only nine-slice flags draw just the centre of the button frame.
                _undoBtn = new Button
                {
                    DockMode = DockMode.Left,
                    TextProvider = Localization.Strings.KeyString("CrewBox/Undo"),
                    ToolTips =
                    {
                        TextProvider = Localization.Strings.KeyString("CrewBox/UndoTip"),
                        InputDisabledTextProvider = Localization.Strings.KeyString("CrewBox/NothingToUndo"),
                    },
                    StateNormalNineSlice =
                    {
                        Flags = NineSliceFlags.MidX | NineSliceFlags.MidY,
                    },
                    StateHighlightedNineSlice =
                    {
                        Flags = NineSliceFlags.MidX | NineSliceFlags.MidY,
                    },
                    StatePressedNineSlice =
                    {
                        Flags = NineSliceFlags.MidX | NineSliceFlags.MidY,
                    },
                    StateDisabledNineSlice =
                    {
                        Flags = NineSliceFlags.MidX | NineSliceFlags.MidY,
                    },
                    AutoSize =
                    {
                        AutoWidthMode = AutoSizeMode.AllowTooBig,
                    },
                };

                // The mouse path only. The keyboard shortcut is polled in
                // OnBehaviorTabUpdatingUIState and calls the same handler.
                _undoBtn.Clicked += OnUndoClicked;

                window.TitleBox.DockedChildren.Add(_undoBtn);

                _redoBtn = new Button
                {
                    DockMode = DockMode.Left,
                    TextProvider = Localization.Strings.KeyString("CrewBox/Redo"),
                    ToolTips =
                    {
                        TextProvider = Localization.Strings.KeyString("CrewBox/RedoTip"),
                        InputDisabledTextProvider = Localization.Strings.KeyString("CrewBox/NothingToRedo"),
                    },
                    StateNormalNineSlice =
                    {
                        Flags = NineSliceFlags.MidX | NineSliceFlags.MidY,
                    },
                    StateHighlightedNineSlice =
                    {
                        Flags = NineSliceFlags.MidX | NineSliceFlags.MidY,
                    },
                    StatePressedNineSlice =
                    {
                        Flags = NineSliceFlags.MidX | NineSliceFlags.MidY,
                    },
                    StateDisabledNineSlice =
                    {
                        Flags = NineSliceFlags.MidX | NineSliceFlags.MidY,
                    },
                    AutoSize =
                    {
                        AutoWidthMode = AutoSizeMode.AllowTooBig,
                    },
                };

                // Mirrors the undo wiring, for redo.
                _redoBtn.Clicked += OnRedoClicked;

                window.TitleBox.DockedChildren.Add(_redoBtn);

                // Hamburger Menu

                var menu = new MenuCategory(WidgetRules.Instance.HamburgerMenu);

                // The hamburger menu sits in the title bar, next to undo and redo.
                window.TitleBox.DockedChildren.Add(menu);

                {
                    // Each menu item below gets a SelectionStateToggle bound to one tab button
                    // with selected: true. The item is shown only while that tab is selected, so
                    // save, role and default-role entries appear on the behavior tab, and the path
                    // and home toggles appear on the crew tab.
                    var saveItem = menu.AddItem(Localization.Strings.KeyString("CrewBox/SaveShip"), null, OnSaveClicked);
                    {
                        saveItem.ToolTips.TextProvider = Localization.Strings.KeyString("CrewBox/SaveShipTip");
                        saveItem.ComponentToggles[saveItem] = new SelectionStateToggle(_behaviorTabBtn.SelectionController, selected: true);
                    }

                    // Loads roles from a ship file chosen in the ship library, either appending
                    // them (Add) or replacing the current set (Replace).
                    var loadDefaultRoles = menu.AddSubCategory(Localization.Strings.KeyString("CrewBox/LoadRoles"), null);
                    {
                        loadDefaultRoles.ToolTips.TextProvider = Localization.Strings.KeyString("CrewBox/LoadRolesTip");
                        loadDefaultRoles.ComponentToggles[loadDefaultRoles] = new SelectionStateToggle(_behaviorTabBtn.SelectionController, selected: true);

                        loadDefaultRoles.AddItem(Localization.Strings.KeyString("CrewBox/PasteRolesAdd"), null, OnLoadAddClicked);
                        loadDefaultRoles.AddItem(Localization.Strings.KeyString("CrewBox/PasteRolesReplace"), null, OnLoadReplaceClicked);
                    }

                    // Separators are toggled with the behavior tab too, so the crew tab shows no
                    // stray lines.
                    var openCopyRolesSeparator = menu.AddSeparator();
                    {
                        openCopyRolesSeparator.ComponentToggles[openCopyRolesSeparator] = new SelectionStateToggle(_behaviorTabBtn.SelectionController, selected: true);
                    }

                    var copyRolesItem = menu.AddItem(Localization.Strings.KeyString("CrewBox/CopyRoles"), null, OnCopyRolesClicked);
                    {
                        copyRolesItem.ComponentToggles[copyRolesItem] = new SelectionStateToggle(_behaviorTabBtn.SelectionController, selected: true);
                    }

                    // Paste from the CopiedRoles clipboard. It is kept as a field so that it can
                    // be disabled while the clipboard is empty.
                    _pasteRoles = menu.AddSubCategory(Localization.Strings.KeyString("CrewBox/PasteRoles"), null);
                    {
                        _pasteRoles.ComponentToggles[_pasteRoles] = new SelectionStateToggle(_behaviorTabBtn.SelectionController, selected: true);

                        _pasteRoles.AddItem(Localization.Strings.KeyString("CrewBox/PasteRolesAdd"), null, OnPasteRolesAddClicked);
                        _pasteRoles.AddItem(Localization.Strings.KeyString("CrewBox/PasteRolesReplace"), null, OnPasteRolesReplaceClicked);
                    }

                    var copyMakeDefaultRolesSeparator = menu.AddSeparator();
                    {
                        copyMakeDefaultRolesSeparator.ComponentToggles[copyMakeDefaultRolesSeparator] = new SelectionStateToggle(_behaviorTabBtn.SelectionController, selected: true);
                    }

                    // Saves a clone of the current roles as the default set in Settings. Load
                    // Default Roles then applies it to any ship.
                    var copyMakeDefaultRolesItem = menu.AddItem(Localization.Strings.KeyString("CrewBox/SaveDefaultRoles"), null, OnSaveDefaultRolesClicked);
                    {
                        copyMakeDefaultRolesItem.ToolTips.TextProvider = Localization.Strings.KeyString("CrewBox/SaveDefaultRolesTip");
                        copyMakeDefaultRolesItem.ComponentToggles[copyMakeDefaultRolesItem] = new SelectionStateToggle(_behaviorTabBtn.SelectionController, selected: true);
                    }

                    // Enabled only while Settings.DefaultRoles is non-null and non-empty; see
                    // OnUpdatingUIState.
                    _loadDefaultRoles = menu.AddSubCategory(Localization.Strings.KeyString("CrewBox/LoadDefaultRoles"), null);
                    {
                        _loadDefaultRoles.ComponentToggles[_loadDefaultRoles] = new SelectionStateToggle(_behaviorTabBtn.SelectionController, selected: true);

                        _loadDefaultRoles.AddItem(Localization.Strings.KeyString("CrewBox/PasteRolesAdd"), null, OnLoadDefaultRolesAddClicked);
                        _loadDefaultRoles.AddItem(Localization.Strings.KeyString("CrewBox/PasteRolesReplace"), null, OnLoadDefaultRolesReplaceClicked);
                    }

                    // Check item that starts from Settings.ShowCrewPaths and writes the new state
                    // back on each change. The crew-homes toggle below works the same way.
                    var showPaths = menu.AddToggleItem(ToggleButton.Style.Check, Localization.Strings.KeyString("CrewBox/ShowCrewPaths"), Settings.ShowCrewPaths, sprite: null);
                    {
                        showPaths.ToolTips.TextProvider = Localization.Strings.KeyString("CrewBox/ShowCrewPathsTip");
                        showPaths.SelectionChanged += (a, b) => Settings.ShowCrewPaths = showPaths.IsSelected;
                        showPaths.ComponentToggles[showPaths] = new SelectionStateToggle(_crewTabBtn.SelectionController, selected: true);
                    }

                    var showHomes = menu.AddToggleItem(ToggleButton.Style.Check, Localization.Strings.KeyString("CrewBox/ShowCrewHomes"), Settings.ShowCrewHomes, sprite: null);
                    {
                        showHomes.ToolTips.TextProvider = Localization.Strings.KeyString("CrewBox/ShowCrewHomesTip");
                        showHomes.SelectionChanged += (a, b) => Settings.ShowCrewHomes = showHomes.IsSelected;
                        showHomes.ComponentToggles[showHomes] = new SelectionStateToggle(_crewTabBtn.SelectionController, selected: true);
                    }

                    menu.AddSeparator();
                }
            }

            // Opening and closing are handled entirely by these two events. OnSelfActivated
            // captures the ship and camera state, and OnSelfDeactivated restores them.
            SelfActivated += OnSelfActivated;
            SelfDeactivated += OnSelfDeactivated;

            // Registers the per-frame check that closes the window when the ship is no longer
            // valid. It runs before input handling, and only while the toolbox is active.
            this.BeforeInputWhileActive(OnUpdatingUIState);
        }

        /// <summary>
        /// Clips the caller's view rectangle so that it ends where the docked window begins. For
        /// example, if the window's top edge is at 900, viewRect.Bottom becomes 900 and nothing is
        /// treated as visible behind the window.
        /// </summary>
        public void AdjustViewingRect(ref Rect viewRect)
        {
            viewRect.Bottom = PrimaryWidget.ScreenRect.Top;
        }

        /// <summary>
        /// Builds the crew tab: the tab button, a 418-wide content area, crew count and capacity
        /// labels, and the add, add-max and remove buttons.
        /// </summary>
        private void CreateCrewTab(GameRoot game, GameGui gui, LayoutBox parent, ListBox tabs)
        {
            _crewTabBtn = new ListItem(TAB_BUTTON)
            {
                TextProvider = Localization.Strings.KeyString("CrewBox/CrewTab"),
            };

            tabs.AddChild(_crewTabBtn);
            // Starts selected, so the crew tab is the one shown when the window first opens.
            _crewTabBtn.IsSelected = true;

            var container = new LayoutBox
            {
                DockMode = DockMode.Left,
                Width = 418,
                NineSlice =
                {
                    Flags = NineSliceFlags.None,
                },
                DockedChildren =
                {
                    BorderPadding = 10,
                    WidgetPadding = new Vector2(5, 10),
                },
            };

            parent.DockedChildren.Add(container);

            // The content area is active only while its tab button is selected. Its Activated and
            // Deactivated events then switch the game's selection state.
            _crewTabBtn.ComponentToggles[container] = new SelectionStateToggle(_crewTabBtn.SelectionController, selected: true);

            // Invisible button that only serves as the key under which _selectCrewState is
            // registered with the GUI's state selection manager. It is never added to the widget
            // tree; the container events below select and deselect it.
            var selectionStateBtn = new SelectableButton(null);
            selectionStateBtn.SelectionController.SelectionManager = gui.StateSelectionManager;

            gui.SelectionStates.Add(selectionStateBtn, _selectCrewState = new SelectCrewState(game));

            // Copies the behavior tab's selection into the crew state before selecting it, so that
            // selected squads carry over when switching tabs.
            container.Activated += (a, b) =>
            {
                _selectCrewState.CopySelectionFrom(_crewBehaviorState);
                selectionStateBtn.IsSelected = true;
            };

            container.Deactivated += (a, b) =>
            {
                selectionStateBtn.IsSelected = false;
            };

            {
                // 140-wide, 2-high rule centred horizontally at 35% of the height. That is the
                // boundary between the current-count row (top 35%) and the capacity row below it.
                var separator = new MenuSeparator
                {
                    AnchorRect = new Rect(0.5f, 0.35f, 0, 0),
                    X = -70,
                    Y = -1,
                    Width = 140,
                    Height = 2,
                };

                container.AddChild(separator);
            }

            // Crew widgets

            var crewLabel = new Label
            {
                TextProvider = Localization.Strings.KeyString("CrewBox/Crew"),
                PercentileRect = new Rect(50, 0, 50, 35),
                TextRenderer =
                {
                    HAlignment = Halfling.Graphics.Text.HAlignment.Left,
                    VAlignment = Halfling.Graphics.Text.VAlignment.Bottom,
                    FontSize = 16,
                    Color = new Halfling.Graphics.Color(0.6f, 0.6f, 0.6f, 0.8f),
                    Padding = new Borders(0, 0, 0, 3),
                },
            };

            // The captions sit in the right half, beside the numbers in the left 45%. "Crew" is
            // bottom-aligned above the 35% line and "Beds" is top-aligned below it, so each
            // caption lines up with its number.
            container.AddChild(crewLabel);

            var bedsLabel = new Label
            {
                TextProvider = Localization.Strings.KeyString("CrewBox/Beds"),
                PercentileRect = new Rect(50, 35, 50, 35),
                TextRenderer =
                {
                    HAlignment = Halfling.Graphics.Text.HAlignment.Left,
                    VAlignment = Halfling.Graphics.Text.VAlignment.Top,
                    FontSize = 16,
                    Color = new Halfling.Graphics.Color(0.6f, 0.6f, 0.6f, 0.8f),
                    Padding = new Borders(0, 2, 0, 0),
                },
            };

            container.AddChild(bedsLabel);

            // Current crew count: large, right-aligned and bottom-aligned in the top-left cell,
            // shrinking to fit. Its colour is reassigned every frame from the crew-versus-capacity
            // comparison.
            _curCrewLabel = new Label
            {
                PercentileRect = new Rect(0, 0, 45, 35),
                TextRenderer =
                {
                    HAlignment = Halfling.Graphics.Text.HAlignment.Right,
                    VAlignment = Halfling.Graphics.Text.VAlignment.Bottom,
                    FontSize = 32,
                    OversizeMode = Halfling.Graphics.Text.OversizeMode.ShrinkToFit,
                },
                ToolTips =
                {
                    TextProvider = Localization.Strings.KeyString("CrewBox/NumCrewTip"),
                },
            };

            container.AddChild(_curCrewLabel);

            // Total capacity, shown smaller and grey just under the count. The pair reads as a
            // current-over-maximum fraction.
            _maxCrewLabel = new Label
            {
                PercentileRect = new Rect(0, 35, 45, 35),
                TextRenderer =
                {
                    HAlignment = Halfling.Graphics.Text.HAlignment.Right,
                    VAlignment = Halfling.Graphics.Text.VAlignment.Top,
                    FontSize = 24,
                    Color = new Halfling.Graphics.Color(0.6f, 0.6f, 0.6f, 0.8f),
                    OversizeMode = Halfling.Graphics.Text.OversizeMode.ShrinkToFit,
                },
                ToolTips =
                {
                    TextProvider = Localization.Strings.KeyString("CrewBox/MaxCrewTip"),
                },
            };

            container.AddChild(_maxCrewLabel);

            // Warning shown in the lower 40% of the area once the crew count reaches or exceeds
            // capacity.
            _constructBedsLabel = new Label
            {
                PercentileRect = new Rect(0, 60, 100, 40),
                TextRenderer =
                {
                    HAlignment = Halfling.Graphics.Text.HAlignment.Center,
                    VAlignment = Halfling.Graphics.Text.VAlignment.Middle,
                    FontSize = 14,
                    Color = WidgetRules.Instance.BadTextColor,
                    OversizeMode = Halfling.Graphics.Text.OversizeMode.Flexible,
                },
                TextProvider = Localization.Strings.KeyString("CrewBox/ConstructBeds"),
            };

            container.AddChild(_constructBedsLabel);

            // The three action buttons are 75 wide, docked to the right and show 48×48 icons.
            // Their captions use XML formatting because the per-frame code writes bold, grey and
            // size tags into them.
            _removeOneBtn = new ImageButton(Rules.RemoveCrewIcon)
            {
                Width = 75,
                DockMode = DockMode.Right,

                TextProvider = Localization.Strings.KeyString("CrewBox/RemoveOne"),
                ToolTips =
                {
                    TextProvider = Localization.Strings.KeyString("CrewBox/RemoveOneTip"),
                },

                StateNormalTextRenderer =
                {
                    XmlFormatting = true,
                    OversizeMode = Halfling.Graphics.Text.OversizeMode.None,
                },
                StateHighlightedTextRenderer =
                {
                    XmlFormatting = true,
                    OversizeMode = Halfling.Graphics.Text.OversizeMode.None,
                },
                StatePressedTextRenderer =
                {
                    XmlFormatting = true,
                    OversizeMode = Halfling.Graphics.Text.OversizeMode.None,
                },
                StateDisabledTextRenderer =
                {
                    XmlFormatting = true,
                    OversizeMode = Halfling.Graphics.Text.OversizeMode.None,
                },

                ImageRectController =
                {
                    InnerRectMode = InnerRectMode.FixedSizeCenterOfWidget,
                    InnerRectSize = new Vector2(48, 48),
                },
            };

            // Uses the normal tooltip text as the disabled tooltip for now. The per-frame update
            // replaces it with the can't-hire-in-combat text whenever construction is not legal.
            _removeOneBtn.ToolTips.InputDisabledText = _removeOneBtn.ToolTips.Text;

            _removeOneBtn.Clicked += OnRemoveOneClicked;

            container.DockedChildren.Add(_removeOneBtn);

            _addMaxBtn = new ImageButton(Rules.MaxCrewIcon)
            {
                Width = 75,
                DockMode = DockMode.Right,

                TextProvider = Localization.Strings.KeyString("CrewBox/AddMax"),
                ToolTips =
                {
                    TextProvider = Localization.Strings.KeyString("CrewBox/AddMaxTip"),
                },

                StateNormalTextRenderer =
                {
                    XmlFormatting = true,
                    OversizeMode = Halfling.Graphics.Text.OversizeMode.None,
                },
                StateHighlightedTextRenderer =
                {
                    XmlFormatting = true,
                    OversizeMode = Halfling.Graphics.Text.OversizeMode.None,
                },
                StatePressedTextRenderer =
                {
                    XmlFormatting = true,
                    OversizeMode = Halfling.Graphics.Text.OversizeMode.None,
                },
                StateDisabledTextRenderer =
                {
                    XmlFormatting = true,
                    OversizeMode = Halfling.Graphics.Text.OversizeMode.None,
                },

                ImageRectController =
                {
                    InnerRectMode = InnerRectMode.FixedSizeCenterOfWidget,
                    InnerRectSize = new Vector2(48, 48),
                },
            };

            _addMaxBtn.ToolTips.InputDisabledText = _addMaxBtn.ToolTips.Text;

            _addMaxBtn.Clicked += OnAddMaxClicked;

            container.DockedChildren.Add(_addMaxBtn);

            _addOneBtn = new ImageButton(Rules.AddCrewIcon)
            {
                Width = 75,
                DockMode = DockMode.Right,

                TextProvider = Localization.Strings.KeyString("CrewBox/AddOne"),
                ToolTips =
                {
                    TextProvider = Localization.Strings.KeyString("CrewBox/AddOneTip"),
                },

                StateNormalTextRenderer =
                {
                    XmlFormatting = true,
                    OversizeMode = Halfling.Graphics.Text.OversizeMode.None,
                },
                StateHighlightedTextRenderer =
                {
                    XmlFormatting = true,
                    OversizeMode = Halfling.Graphics.Text.OversizeMode.None,
                },
                StatePressedTextRenderer =
                {
                    XmlFormatting = true,
                    OversizeMode = Halfling.Graphics.Text.OversizeMode.None,
                },
                StateDisabledTextRenderer =
                {
                    XmlFormatting = true,
                    OversizeMode = Halfling.Graphics.Text.OversizeMode.None,
                },

                ImageRectController =
                {
                    InnerRectMode = InnerRectMode.FixedSizeCenterOfWidget,
                    InnerRectSize = new Vector2(48, 48),
                },
            };

            _addOneBtn.ToolTips.InputDisabledText = _addOneBtn.ToolTips.Text;

            _addOneBtn.Clicked += OnAddOneClicked;

            container.DockedChildren.Add(_addOneBtn);

            // Refreshes this tab's widgets once per frame, only while the crew content area is
            // active.
            container.BeforeInputWhileActive(OnCrewTabUpdatingUIState);
        }

        /// <summary>
        /// Builds the behavior tab: build-option buttons on the left, and on the right a scrolling
        /// grid of role buttons that accepts drag-and-drop reordering, plus the add-role tile and
        /// the two mirror-line adjusters.
        /// </summary>
        private void CreateBehaviorTab(GameRoot game, GameGui gui, LayoutBox parent, ListBox tabs)
        {
            _behaviorTabBtn = new ListItem(TAB_BUTTON)
            {
                TextProvider = Localization.Strings.KeyString("CrewBox/BehaviorTab"),
            };

            tabs.AddChild(_behaviorTabBtn);

            // Unlike the crew tab, this area is anchored to fill the parent rather than docked, so
            // it takes whatever space the tab list leaves.
            var container = new LayoutBox
            {
                AnchorRect = AnchorPresets.Fill,
                NineSlice =
                {
                    Flags = NineSliceFlags.None,
                },
            };

            parent.AddChild(container);

            _behaviorTabBtn.ComponentToggles[container] = new SelectionStateToggle(_behaviorTabBtn.SelectionController, selected: true);

            var selectionStateBtn = new SelectableButton(null);
            selectionStateBtn.SelectionController.SelectionManager = gui.StateSelectionManager;

            // Same pattern as the crew tab: a hidden selection button paired with
            // _crewBehaviorState and driven by the container's Activated and Deactivated events.
            gui.SelectionStates.Add(selectionStateBtn, _crewBehaviorState = new CrewBehaviorState(game));

            container.Activated += (a, b) =>
            {
                _crewBehaviorState.CopySelectionFrom(_selectCrewState);
                selectionStateBtn.IsSelected = true;
            };

            container.Deactivated += (a, b) =>
            {
                selectionStateBtn.IsSelected = false;
            };

            // Left column of build options, tiled right-to-bottom without reflow, with 10-pixel
            // borders and gaps.
            var buildOptionsBox = new LayoutBox
            {
                DockMode = DockMode.Left,
                AutoSize =
                {
                    AutoWidthMode = AutoSizeMode.AllowTooBig,
                },
                NineSlice =
                {
                    Flags = NineSliceFlags.None,
                },
                Children =
                {
                    LayoutAlgorithm = new LayoutTileAlgorithm(LayoutTileAlgorithm.LayoutDirection.RightToBottom, reflow: false, spaceDockedToPrevChild: 1),
                    BorderPadding = 10,
                    WidgetPadding = new Vector2(10, 10),
                },
            };

            container.DockedChildren.Add(buildOptionsBox);

            // The mirror toggle goes first, so the clear-targets button tiles after it.
            AddMirrorModeButton(buildOptionsBox);

            // 50×50 button, with a hotkey, that clears priority targets on every actionable part
            // in one undoable update.
            _clearPriorityTargetsBtn = new ImageButton(Rules.ClearPriorityTargetsIcon)
            {
                Size = new Vector2(50, 50),
                ToolTips =
                {
                    TextProvider = Localization.Strings.KeyString("CrewBox/ClearPriorityTargetsTip"),
                },
                Hotkey = Inputs.Crew.ClearPriorityTargets,
            };

            _clearPriorityTargetsBtn.ImageSprite.ScaleMode = SpriteScaleMode.Fit;

            // Swaps the icon shader as input is enabled and disabled, so the icon itself greys out
            // when there is nothing to clear.
            _clearPriorityTargetsBtn.SelfInputActivated += (a, b) => _clearPriorityTargetsBtn.ImageSprite.Shader = Rules.ClearPriorityTargetsIcon.Shader;
            _clearPriorityTargetsBtn.SelfInputDeactivated += (a, b) => _clearPriorityTargetsBtn.ImageSprite.Shader = Garvetix.Gui.WidgetRules.Instance.DisabledIconShader;

            _clearPriorityTargetsBtn.Clicked += OnClearPriorityTargetsClicked;

            buildOptionsBox.AddChild(_clearPriorityTargetsBtn);

            var separator = new MenuSeparator
            {
                DockMode = DockMode.Left,
                Width = 2,
            };

            container.DockedChildren.Add(separator);

            // Role grid. Buttons wrap left to right, top to bottom. One scroll step or page equals
            // a button height plus the 10 gap: 112 + 10 = 122. The wheel increment is negated, so
            // rolling moves the content the expected way.
            _rolesBox = new ScrollBox()
            {
                NineSlice =
                {
                    Flags = NineSliceFlags.None,
                },

                AnchorRect = AnchorPresets.Fill,
                Children =
                {
                    LayoutAlgorithm = LayoutAlgorithms.TileTopLeftHorizontalWrap,
                    BorderPadding = 10,
                    WidgetPadding = new Vector2(10, 10),
                },

                ScrollBarController =
                {
                    ShowHorizontal = ScrollBarShowMode.NeverShow,
                    ShowVertical = ScrollBarShowMode.NeedToShow,
                },

                VerticalScrollBar =
                {
                    IncrementAmount = RoleButton.SIZE.Y + 10,
                    PageSize = RoleButton.SIZE.Y + 10,
                },

                ScrollWheelController =
                {
                    IncrementAmount = -(RoleButton.SIZE.Y + 10),
                },

                Name = "ROLES BOX",
            };

            // drag and drop component
            var dad = new WidgetDragAndDropTarget(null)
            {
                DropCondition = (source, data) => source is RoleButton,
            };

            // Only drops whose source is a RoleButton are accepted. The dropped data is the Role
            // that the button registered with its drag source.
            dad.ReceivedDrop += OnRoleMoved;

            _rolesBox.Components.Add(dad);

            // render drag line

            var tmpDragLineRenderer = new WidgetDelegatedRenderer(OnRenderDragLine, _rolesBox);
            // The insertion line is drawn only while an accepted drag hovers over the box.
            _rolesBox.ComponentToggles[tmpDragLineRenderer] = new DragAndDropStateToggle(dad, DragAndDropState.DroppableMouseOver);

            _rolesBox.Components.Add(tmpDragLineRenderer);

            container.AddChild(_rolesBox);

            // Sized 96 × RoleButton.SIZE.Y, which matches a role button exactly, so it tiles in
            // the same grid.
            _addRoleBtn = new Button()
            {
                Size = new Vector2(96, RoleButton.SIZE.Y),

                TextProvider = Localization.Strings.KeyString("CrewBox/AddRole"),
                ToolTips =
                {
                    TextProvider = Localization.Strings.KeyString("CrewBox/AddRoleTip"),
                    InputDisabledTextProvider = Localization.Strings.KeyString("CrewBox/AddRoleDisabledTip"),
                },
            };

            // Extra renderer that draws a large "+" over the button's area. It copies the
            // normal-state text settings first, then overrides text, size and alignment.
            var plusRenderer = new WidgetTextRenderer(_addRoleBtn.StateNormalTextRenderer.RectProvider);

            plusRenderer.CopySettingsFrom(_addRoleBtn.StateNormalTextRenderer);

            plusRenderer.Text = "+";
            plusRenderer.FontSize = 48;

            plusRenderer.HAlignment = Halfling.Graphics.Text.HAlignment.Center;
            plusRenderer.VAlignment = Halfling.Graphics.Text.VAlignment.Middle;

            // Restyles every state's caption: small shadowed text, bottom-centred with 3 padding,
            // so the caption sits under the "+" like a role name under a role icon.
            foreach (var wtr in _addRoleBtn.Components.OfType<WidgetTextRenderer>())
            {
                wtr.Font = WidgetRules.Instance.ShadowFont;
                wtr.FontSize = 12;

                wtr.HAlignment = Halfling.Graphics.Text.HAlignment.Center;
                wtr.VAlignment = Halfling.Graphics.Text.VAlignment.Bottom;
                wtr.OversizeMode = Halfling.Graphics.Text.OversizeMode.Flexible;

                wtr.Padding = new Borders(3);
            }

            // add to components after styling the text renderers so it doesn't get modified
            _addRoleBtn.Components.Insert(_addRoleBtn.Components.IndexOf(_addRoleBtn.StateNormalTextRenderer), plusRenderer);

            _addRoleBtn.Clicked += OnAddRoleClicked;

            WidgetRules.AddWidgetLocationTweens(_addRoleBtn);

            // The add tile is the grid's only child before any role buttons exist. UpdateRoles
            // inserts role buttons at indices 0 to n-1, which keeps the add tile last;
            // GetRoleDragIndex and OnRoleMoved depend on that.
            _rolesBox.AddChild(_addRoleBtn);

            // mirror adjusters

            _centerlineX = new CenterlineAdjuster(gui, Rules.MirrorLine, CenterlineAdjuster.Centerline.BuildX, () => _ship)
            {
                PercentileRect = new Rect(0, 0, 100, 100),
                SelfActive = false,
            };

            gui.RootWidget.AddChild(_centerlineX);

            _centerlineY = new CenterlineAdjuster(gui, Rules.MirrorLine, CenterlineAdjuster.Centerline.BuildY, () => _ship)
            {
                PercentileRect = new Rect(0, 0, 100, 100),
                SelfActive = false,
            };

            gui.RootWidget.AddChild(_centerlineY);

            // Refreshes this tab every frame, only while its content area is active.
            container.BeforeInputWhileActive(OnBehaviorTabUpdatingUIState);
        }

        /// <summary>
        /// Builds the mirror toggle, plus an options menu for choosing the mirror axis and
        /// resetting the mirror lines. The container is 50 plus the width of one options-menu
        /// button, and the menu is docked on its left.
        /// </summary>
        private void AddMirrorModeButton(LayoutBox box)
        {
            var centerlineWidth = WidgetRules.Instance.ButtonOptionsMenu.Size.X; // although we are not going to show the menu, we still want the mirror button to be the size of one of the menu buttons

            var mirrorButtonContainer = new LayoutBox
            {
                NineSlice =
                {
                    Flags = NineSliceFlags.None,
                },
                Size = new Vector2(50 + centerlineWidth, 50),
            };

            box.AddChild(mirrorButtonContainer);

            // The icon starts from the saved setting. The click handler keeps the icon and
            // Settings.CrewMirrorEnabled in step afterwards.
            var mirrorSprite = Settings.CrewMirrorEnabled ? Rules.MirrorOnSprite : Rules.MirrorOffSprite;

            var mirrorBtn = new ImageButton(mirrorSprite)
            {
                AnchorRect = AnchorPresets.Fill,
                ImageSprite =
                {
                    ScaleMode = SpriteScaleMode.Fit,
                },
                ToolTips =
                {
                    TextProvider = Localization.Strings.KeyString("CrewBox/MirrorToggleTip"),
                },
                Hotkey = Inputs.Design.ToggleMirrorMode,
            };

            // Each state's frame is pushed out to the left by the menu button's width, both in
            // drawing and in the rect it provides. The toggle's frame therefore also covers the
            // docked menu button, and the two read as one control.
            mirrorBtn.StateNormalNineSlice.Bleed += new Borders(centerlineWidth, 0, 0, 0);
            mirrorBtn.StateNormalNineSlice.ProvidedRectPadding += new Borders(centerlineWidth, 0, 0, 0);
            mirrorBtn.StateHighlightedNineSlice.Bleed += new Borders(centerlineWidth, 0, 0, 0);
            mirrorBtn.StateHighlightedNineSlice.ProvidedRectPadding += new Borders(centerlineWidth, 0, 0, 0);
            mirrorBtn.StatePressedNineSlice.Bleed += new Borders(centerlineWidth, 0, 0, 0);
            mirrorBtn.StatePressedNineSlice.ProvidedRectPadding += new Borders(centerlineWidth, 0, 0, 0);
            mirrorBtn.StateDisabledNineSlice.Bleed += new Borders(centerlineWidth, 0, 0, 0);
            mirrorBtn.StateDisabledNineSlice.ProvidedRectPadding += new Borders(centerlineWidth, 0, 0, 0);

            mirrorButtonContainer.AddChild(mirrorBtn);

            // Flips the setting and swaps the sprite to match.
            mirrorBtn.Clicked += (a, b) =>
            {
                if (Settings.CrewMirrorEnabled)
                {
                    mirrorBtn.ImageSprite.CopySpriteFrom(Rules.MirrorOffSprite);
                    Settings.CrewMirrorEnabled = false;
                }
                else
                {
                    mirrorBtn.ImageSprite.CopySpriteFrom(Rules.MirrorOnSprite);
                    Settings.CrewMirrorEnabled = true;
                }
            };

            var menu = new MenuCategory(WidgetRules.Instance.ButtonOptionsMenu)
            {
                DockMode = DockMode.Left,
            };

            // Positions the pop-up menu relative to the whole container rather than only the small
            // menu button.
            menu.MenuBoxRectController.SourceRectProvider = mirrorButtonContainer;

            mirrorButtonContainer.DockedChildren.Add(menu);

            // Shared selection manager that makes the axis items mutually exclusive.
            var dad = new SelectionManager();

            var togglesByAxis = new Dictionary<MirrorAxis, MenuToggleItem>();

            // One radio item per MirrorAxis value, with localized text under MirrorAxis/<name>.
            // Selecting an item writes that axis to Settings.CrewMirrorAxis, and the item matching
            // the current setting starts selected.
            foreach (var axis in (MirrorAxis[]) Enum.GetValues(typeof(MirrorAxis)))
            {
                var item = menu.AddToggleItem(ToggleButton.Style.ExclusiveCheckRadio, Localization.Strings.KeyString($"MirrorAxis/{axis}"), selected: false, sprite: null);

                item.SelectionController.SelectionManager = dad;
                item.IsSelected = Settings.CrewMirrorAxis == axis;
                item.Selected += (a, b) => Settings.CrewMirrorAxis = axis;

                togglesByAxis.Add(axis, item);
            }

            menu.AddSeparator();

            var resetItem = menu.AddItem(Localization.Strings.KeyString("CrewBox/ResetMirrorLines"), null, null);

            resetItem.ToolTips.TextProvider = Localization.Strings.KeyString("CrewBox/ResetMirrorLinesTip");

            // Clears both saved centerlines on the open ship's metadata.
            resetItem.Clicked += (a, b) =>
            {
                _ship.Metadata.BuildCenterlineX = null;
                _ship.Metadata.BuildCenterlineY = null;
            };

            // Every frame while the menu is open, re-selects the item matching the stored axis, in
            // case the setting changed elsewhere. Reset is enabled only when at least one
            // centerline has a value.
            menu.MenuBox.BeforeInputWhileActive((a, b) =>
            {
                togglesByAxis[Settings.CrewMirrorAxis].IsSelected = true;

                resetItem.SelfInputActive = _ship.Metadata.BuildCenterlineX.HasValue || _ship.Metadata.BuildCenterlineY.HasValue;
            });
        }

        /// <summary>
        /// Closes the window in two cases. First, when the single selected ship (exterior selection
        /// allowed) differs from the captured ship, including when nothing is selected. Second,
        /// when the ship is not commandable by the local player, or it is commandable but cannot
        /// execute the local player's commands and construction is not legal. OnCloseClicked only
        /// deactivates the toolbox, and OnSelfDeactivated does the rest.
        /// </summary>
        private void OnUpdatingUIState(object sender, EventArgs e)
        {
            // check if we are specifically using the selection tool
            var targetedShip = Sim.PlayerInput.GetSingleSelectedShip(true);

            if (targetedShip != _ship)
            {
                OnCloseClicked(null, null);
                return;
            }

            // check if we can move crew in the first place
            //  - if we're the owner of the ship, we can
            //  - if we're an ally and the setting allows it, we can
            if (!_ship.Commands.IsCommandableByLocalPlayer || (!_ship.Commands.CanExecuteCommandsFromLocalPlayer && !_ship.IsConstructionLegal))
            {
                OnCloseClicked(null, null);
                return;
            }

            // Runs after the close checks, so it only runs while the window stays open.
            _pasteRoles.SelfInputActive = CopiedRoles.Count > 0;
            _loadDefaultRoles.SelfInputActive = Settings.DefaultRoles != null && Settings.DefaultRoles.Count > 0;
        }

        /// <summary>
        /// Crew-tab refresh. It drops invalid entries from the crew selection first, because the
        /// remove button's count and label depend on SelectedCrew.
        /// </summary>
        private void OnCrewTabUpdatingUIState(object sender, EventArgs e)
        {
            _selectCrewState.CullSelectedCrew();

            // Undo and redo apply only to roles, so they are hidden on this tab.
            _undoBtn.SelfActive = false;
            _redoBtn.SelfActive = false;

            _curCrewLabel.Text = _ship.Crew.Count.ToString();

            // Colour choice. Above capacity uses TooManyCrewTextColor. Otherwise, any remaining
            // capacity uses InsufficientCrewTextColor, and a full ship uses
            // SufficientCrewTextColor. With capacity 10: 12 crew shows as too many, 7 as
            // insufficient, and 10 as sufficient once no capacity remains.
            if (_ship.Crew.Count > _ship.Crew.TotalCrewCapacity)
            {
                _curCrewLabel.TextRenderer.Color = Rules.TooManyCrewTextColor;
            }
            else if (_ship.Crew.RemainingCrewCapacity > 0)
            {
                _curCrewLabel.TextRenderer.Color = Rules.InsufficientCrewTextColor;
            }
            else
            {
                _curCrewLabel.TextRenderer.Color = Rules.SufficientCrewTextColor;
            }

            _maxCrewLabel.Text = _ship.Crew.TotalCrewCapacity.ToString();

            // The beds warning appears once the count is at or above capacity.
            _constructBedsLabel.SelfActive = _ship.Crew.Count >= _ship.Crew.TotalCrewCapacity;

            var moneyRemaining = Game.LocalPlayerSpendableMoney;
            var isShipConstructable = _ship.IsConstructionLegal;

            // Add
            {
                // The add button hires 5 at a time while the FiveAtATime input is held, otherwise
                // 1. The count is clamped to remaining capacity but never below 1, so the label
                // still shows a price when full. For example, 3 beds left with five-at-a-time
                // gives 3; 0 left gives 1.
                var numCrewman = Inputs.Crew.FiveAtATime ? 5 : 1;

                numCrewman = Mathx.Max(1, Mathx.Min(numCrewman, _ship.Crew.RemainingCrewCapacity));

                var totalCost = GameApp.Rules.Crew.CostPerCrewman * numCrewman;

                // Enabled only when capacity remains, the displayed total is affordable and
                // construction is legal. The disabled tooltip explains combat, or otherwise falls
                // back to the normal tip.
                _addOneBtn.SelfInputActive = _ship.Crew.RemainingCrewCapacity > 0 && totalCost <= moneyRemaining && isShipConstructable;
                _addOneBtn.ToolTips.InputDisabledText = !isShipConstructable ? Localization.Strings.GetText("CrewBox/CantHireInCombat") : _addOneBtn.ToolTips.Text;

                _addOneBtn.ImageSprite.Shader = _addOneBtn.SelfInputActive ? null : WidgetRules.Instance.DisabledIconShader;

                // When full, the price is shown in plain grey money text. Otherwise it is
                // formatted with ToXmlCostString for this game.
                if (_ship.Crew.RemainingCrewCapacity <= 0)
                {
                    _addOneBtn.Text = $"<b>{Localization.Strings.FormatText("CrewBox/AddFmt", numCrewman)}</b>\n\n\n\n<gray><s14>{totalCost.ToMoneyString()}</s14></gray>";
                }
                else
                {
                    _addOneBtn.Text = $"<b>{Localization.Strings.FormatText("CrewBox/AddFmt", numCrewman)}</b>\n\n\n\n<s14>{totalCost.ToXmlCostString(Game)}</s14>";
                }
            }

            // Add Max
            {
                // Add Max preview. maxCanAfford is spendable money divided by the per-crewman
                // cost, floored at 0. If it covers all remaining capacity, or is 0, the preview
                // shows the remaining capacity (never negative); otherwise it shows the affordable
                // count. With 8 beds left: affording 10 shows 8, affording 3 shows 3, and
                // affording 0 shows 8 while the button stays disabled.
                var maxCanAfford = Mathx.Max(Game.LocalPlayerSpendableMoney / GameApp.Rules.Crew.CostPerCrewman, 0);
                var maxCrew = maxCanAfford >= _ship.Crew.RemainingCrewCapacity || maxCanAfford == 0 ? Mathx.Max(0, _ship.Crew.RemainingCrewCapacity) : maxCanAfford;
                var totalCost = GameApp.Rules.Crew.CostPerCrewman * maxCrew;

                _addMaxBtn.SelfInputActive = _ship.Crew.RemainingCrewCapacity > 0 && maxCanAfford > 0 && isShipConstructable;
                _addMaxBtn.ToolTips.InputDisabledText = !isShipConstructable ? Localization.Strings.GetText("CrewBox/CantHireInCombat") : _addMaxBtn.ToolTips.Text;

                // Pulses while usable, greyed out otherwise.
                _addMaxBtn.ImageSprite.Shader = _addMaxBtn.SelfInputActive ? WidgetRules.Instance.PulsingIconShader : WidgetRules.Instance.DisabledIconShader;

                // Three captions: "Full" when nothing can be added, the plain Add Max text when
                // every remaining bed will be filled, and "Add N" when money limits the count.
                if (maxCrew == 0)
                {
                    _addMaxBtn.Text = $"<b>{Localization.Strings.GetText("CrewBox/AddMax")}</b>\n\n\n\n<gray><s14>{Localization.Strings.GetText("CrewBox/Full")}</s14></gray>";
                }
                else if (maxCrew == _ship.Crew.RemainingCrewCapacity)
                {
                    _addMaxBtn.Text = $"<b>{Localization.Strings.GetText("CrewBox/AddMax")}</b>\n\n\n\n<s14>{totalCost.ToXmlCostString(Game)}</s14>";
                }
                else
                {
                    _addMaxBtn.Text = $"<b>{Localization.Strings.FormatText("CrewBox/AddFmt", maxCrew)}</b>\n\n\n\n<s14>{totalCost.ToXmlCostString(Game)}</s14>";
                }
            }

            // Remove
            {
                // The remove preview counts the selected crew if there are any. Otherwise it uses
                // 5 or 1 depending on FiveAtATime, clamped to between 1 and the crew count. This
                // matches what OnRemoveOneClicked fires.
                int numCrewman;

                if (_selectCrewState.SelectedCrew.Count > 0)
                {
                    numCrewman = _selectCrewState.SelectedCrew.Count;
                }
                else if (Inputs.Crew.FiveAtATime)
                {
                    numCrewman = 5;
                }
                else
                {
                    numCrewman = 1;
                }

                numCrewman = Mathx.Max(1, Mathx.Min(numCrewman, _ship.Crew.Count));

                var refund = GameApp.Rules.Crew.RefundPerCrewman * numCrewman;

                // Enabled only with at least one crewman aboard and legal construction.
                _removeOneBtn.SelfInputActive = _ship.Crew.Count > 0 && isShipConstructable;
                _removeOneBtn.ToolTips.InputDisabledText = !isShipConstructable ? Localization.Strings.GetText("CrewBox/CantHireInCombat") : _removeOneBtn.ToolTips.Text;

                _removeOneBtn.ImageSprite.Shader = _removeOneBtn.SelfInputActive ? null : WidgetRules.Instance.DisabledIconShader;

                if (_ship.Crew.Count > 0)
                {
                    // The refund is passed negated, as a negative cost, to the cost formatter.
                    // With no crew, the label falls back to a grey "+" money string.
                    _removeOneBtn.Text = $"<b>{Localization.Strings.FormatText("CrewBox/RemoveFmt", numCrewman)}</b>\n\n\n\n<s14>{(-refund).ToXmlCostString(Game)}</s14>";
                }
                else
                {
                    _removeOneBtn.Text = $"<b>{Localization.Strings.FormatText("CrewBox/RemoveFmt", numCrewman)}</b>\n\n\n\n<gray><s14>+{refund.ToMoneyString()}</s14></gray>";
                }
            }

            // Mirror lines belong to the behavior tab, so they stay hidden here.
            _centerlineX.SelfActive = false;
            _centerlineY.SelfActive = false;
        }

        /// <summary>
        /// Behavior-tab refresh. It culls the part selection first, because the clear button and
        /// the role highlights read ActionableParts and ActionableSquads.
        /// </summary>
        private void OnBehaviorTabUpdatingUIState(object sender, EventArgs e)
        {
            _crewBehaviorState.CullSelectedParts();

            // Undo

            _undoBtn.SelfActive = true;

            // Enabled only when the ship's role history has a step to undo. The keyboard shortcut
            // below is honoured only in the same state.
            _undoBtn.SelfInputActive = _ship.RoleHistory.HasUndo;

            // Keyboard undo is polled here, so it works only while the behavior tab is showing.
            if (_undoBtn.SelfInputActive && Inputs.Design.Undo.WasPressed)
            {
                OnUndoClicked(null, null);
            }

            // Redo

            _redoBtn.SelfActive = true;
            // Redo follows the same pattern as undo.
            _redoBtn.SelfInputActive = _ship.RoleHistory.HasRedo;

            if (_redoBtn.SelfInputActive && Inputs.Design.Redo.WasPressed)
            {
                OnRedoClicked(null, null);
            }

            // Clear

            _clearPriorityTargetsBtn.SelfInputActive = _crewBehaviorState.ActionableParts.Any(_IsPartClearable);

            // Roles

            _addRoleBtn.SelfInputActive = _ship.Roles.Count < 20;

            // Mirror

            _centerlineX.SelfActive = Settings.CrewMirrorEnabled && (Settings.CrewMirrorAxis & MirrorAxis.Vertical) != 0;
            // Each adjuster shows only while mirroring is on and the stored axis includes its
            // flag: Vertical for the X line, Horizontal for the Y line.
            _centerlineY.SelfActive = Settings.CrewMirrorEnabled && (Settings.CrewMirrorAxis & MirrorAxis.Horizontal) != 0;

            // Rebuilds the role grid every frame, so renames, colour changes, reordering and
            // selection show without any explicit notification.
            UpdateRoles();

            // A part counts as clearable if its crew source has a targeted-parts list, or its ammo
            // supplier has a target.
            bool _IsPartClearable(Part part)
            {
                var source = CrewSource.GetOnPart(part);

                return source?.TargetedParts != null || AmmoConsumer.DoesSupplierHaveTarget(part);
            }
        }

        /// <summary>
        /// Syncs _roleButtons and the grid with _ship.Roles. Buttons whose Role is no longer the
        /// ship's role for that ID, or every button when _ship is null, fade out. The others are
        /// updated or created and moved to their role's index.
        /// </summary>
        private void UpdateRoles()
        {
            using (var deadRoles = TempList<Role>.Alloc())
            {
                // add dead roles to a list so that modifying the dictionary won't be weird
                foreach (var roleBtn in _roleButtons.Keys)
                {
                    // The test is by object identity. A role with the same ID but a new object
                    // counts as dead here and gets a fresh button in the second pass.
                    if (_ship is null || _ship.Roles.GetRoleByID(roleBtn.ID) != roleBtn)
                    {
                        deadRoles.Add(roleBtn);
                    }
                }

                // dispose of those dead roles
                foreach (var dead in deadRoles)
                {
                    var rb = _roleButtons[dead];

                    // Removed from the map right away, but kept in the grid until its hide
                    // animation has finished rendering.
                    _roleButtons.Remove(dead);

                    // Subscribed before SelfActive is cleared, so the removal is in place when the
                    // fade completes.
                    rb.SelfRenderingDeactivated += (a, b) =>
                    {
                        _rolesBox.Children.Remove(rb);
                    };

                    rb.SelfActive = false;
                }

                // When the window closes, _ship is null, so this pass is skipped and the grid ends
                // up with only the add tile.
                if (_ship is not null)
                {
                    using (var squadRoles = TempHashSet<Role>.Alloc())
                    {
                        // add all of the roles of each squad to a list so we know which ones should be selected
                        foreach (var squad in _crewBehaviorState.ActionableSquads)
                        {
                            // Collects the roles of every actionable squad; those roles' buttons
                            // are drawn as selected.
                            squadRoles.Add(squad.Role);
                        }

                        // remember to order the role buttons to the order they appear
                        for (var i = 0; i < _ship.Roles.Count; i++)
                        {
                            var role = _ship.Roles[i];

                            var isSelected = squadRoles.Contains(role);

                            if (_roleButtons.TryGetValue(role, out var roleBtn))
                            {
                                roleBtn.Update(isSelected);
                                // Moves an existing button to index i, so the grid follows the
                                // ship's role order.
                                _rolesBox.Children.MoveChild(roleBtn, i);
                            }
                            else
                            {
                                roleBtn = new RoleButton(
                                    toolbox: this,
                                    role: role,
                                    isSelected: isSelected
                                );

                                // Inserted at index i rather than appended, which keeps the add
                                // tile after all role buttons.
                                _rolesBox.Children.Insert(i, roleBtn);

                                _roleButtons.Add(role, roleBtn);
                            }
                        }
                    }
                }
            }
        }

        // also used for opening the window
        private void OnSelfActivated(object sender, EventArgs e)
        {
            // Captures the ship to edit. From here on, OnUpdatingUIState compares the live
            // selection against it.
            _ship = Sim.PlayerInput.GetSingleSelectedShip(allowExteriorSelection: true);

            // Forces ship interiors visible while the window is open. Closing resets this to null.
            Game.Gui.ShipGui.OverrideShowShipInteriors = true;

            _wasInDirectControlMode = Game.Gui.ShipGui.ShipsCard.DirectControlEnabled;

            // If the camera already has a frame of rotation, the saved target is Direction.Zero;
            // otherwise it is the current target rotation. Closing restores it when auto-rotate is
            // on.
            _prevCameraTargetRot = Sim.Camera.ViewController.FrameOfRotation != null ? Direction.Zero : Sim.Camera.ViewController.FRTargetRotation;

            // Camera focusing is deferred to a one-time callback just before drawing.
            Root.AddOneTimePreDrawCallback(FocusCameraOnShip);

            Sim.Overlays.DimBackground = true;
            Sim.Overlays.ShowShipGrid = true;
        }

        private void OnSelfDeactivated(object sender, EventArgs e)
        {
            // Undoes what OnSelfActivated set up, in the same order.
            Game.Gui.ShipGui.OverrideShowShipInteriors = null;

            Game.Gui.ShipGui.ShipsCard.DirectControlEnabled = _wasInDirectControlMode;

            // Keeps the ship as the camera's frame of reference only if the camera is still
            // focused on it in breakable mode. Otherwise it drops the unbreakable frame set in
            // FocusCameraOnShip.
            Sim.Camera.ViewController.SetFrameOfReference(Sim.Camera.ViewController.IsFocusedOn(_ship, breakable: true) ? _ship : null);
            Sim.Camera.ViewController.SetFrameOfRotation(null);

            if (Settings.CrewAutoRotate)
            {
                Sim.Camera.ViewController.FRTargetRotation = _prevCameraTargetRot;
            }

            _centerlineX.SelfActive = false;
            _centerlineY.SelfActive = false;

            Sim.Overlays.DimBackground = false;
            Sim.Overlays.ShowShipGrid = false;

            // Clearing _ship before UpdateRoles makes every role button count as dead, so they all
            // fade out.
            _ship = null;
            UpdateRoles();
        }

        private void OnCloseClicked(object sender, EventArgs e)
        {
            SelfActive = false;
        }

        /// <summary>
        /// Applies the latest undo only if RoleHistory has one and it reports it can be applied.
        /// This protects the keyboard path as well as the button.
        /// </summary>
        private void OnUndoClicked(object sender, EventArgs e)
        {
            if (_ship.RoleHistory.HasUndo && _ship.RoleHistory.LatestUndo.CanApply())
            {
                DoHistoryStep(_ship.RoleHistory.LatestUndo, _ship.RoleHistory.PerformUndo);
            }
        }

        private void OnRedoClicked(object sender, EventArgs e)
        {
            if (_ship.RoleHistory.HasRedo && _ship.RoleHistory.LatestRedo.CanApply())
            {
                DoHistoryStep(_ship.RoleHistory.LatestRedo, _ship.RoleHistory.PerformRedo);
            }
        }

        /// <summary>
        /// Keeps rui retained while performStep runs, and releases that hold when the using block
        /// ends.
        /// </summary>
        private static void DoHistoryStep(RoleUpdateInfo rui, Action performStep)
        {
            using (rui.Retain())
            {
                performStep();
            }
        }

        /// <summary>
        /// Builds one update containing ClearTargets for every actionable part, so a single undo
        /// restores them all.
        /// </summary>
        private void OnClearPriorityTargetsClicked(object sender, EventArgs e)
        {
            using (var rui = RoleUpdateInfo.Alloc(_ship))
            {
                foreach (var part in _crewBehaviorState.ActionableParts)
                {
                    rui.ClearTargets(part);
                }

                // Every role edit in this class then takes the same three steps: record the update
                // in RoleHistory for undo, queue it as a multiplayer input, and flag the ship as
                // having unsaved changes.
                _ship.RoleHistory.RegisterUpdate(rui);

                Game.NetManager.EnqueueInput(new MPUpdateRoleInput(rui));

                _ship.Metadata.HasUnsavedChanges = true;
            }
        }

        private void OnSaveClicked(object sender, EventArgs e)
        {
            _ship.ShowSaveDialog(true);
        }

        /// <summary>
        /// Lets the player pick a ship file and appends its roles. A null filename means the dialog
        /// was cancelled. A failed load returns null and changes nothing. The loaded ship is
        /// disposed when the method ends.
        /// </summary>
        private async void OnLoadAddClicked(object sender, EventArgs e)
        {
            var filename = await ShipLibraryDialog.Show(ShipDialogMode.Load, location: null);

            if (filename != null)
            {
                using var newShip = Ship.TryLoad(filename, loadBlueprints: true, version: 0, allowUpgrades: true, forcePreserveEmptySpaces: false, forceHideStats: false);

                if (newShip is not null)
                {
                    using var rui = RoleUpdateInfo.Alloc(_ship);

                    rui.AddRoles(newShip.Roles, false);

                    _ship.RoleHistory.RegisterUpdate(rui);

                    Game.NetManager.EnqueueInput(new MPUpdateRoleInput(rui));

                    _ship.Metadata.HasUnsavedChanges = true;
                }
            }
        }

        /// <summary>
        /// Same as OnLoadAddClicked, but passes true to AddRoles, the Replace variant.
        /// </summary>
        private async void OnLoadReplaceClicked(object sender, EventArgs e)
        {
            var filename = await ShipLibraryDialog.Show(ShipDialogMode.Load, location: null);

            if (filename != null)
            {
                using var newShip = Ship.TryLoad(filename, loadBlueprints: true, version: 0, allowUpgrades: true, forcePreserveEmptySpaces: false, forceHideStats: false);

                if (newShip is not null)
                {
                    using var rui = RoleUpdateInfo.Alloc(_ship);

                    rui.AddRoles(newShip.Roles, true);

                    _ship.RoleHistory.RegisterUpdate(rui);

                    Game.NetManager.EnqueueInput(new MPUpdateRoleInput(rui));

                    _ship.Metadata.HasUnsavedChanges = true;
                }
            }
        }

        /// <summary>
        /// Replaces the clipboard with clones of every role. Later edits to the ship's own Role
        /// objects therefore do not alter the copied set.
        /// </summary>
        private void OnCopyRolesClicked(object sender, EventArgs e)
        {
            CopiedRoles.Clear();

            foreach (var role in _ship.Roles)
            {
                CopiedRoles.Add(role.Clone());
            }
        }

        /// <summary>
        /// Applies the clipboard as one undoable update, with false for Add. The Replace handler
        /// below passes true.
        /// </summary>
        private void OnPasteRolesAddClicked(object sender, EventArgs e)
        {
            using var rui = RoleUpdateInfo.Alloc(_ship);

            rui.AddRoles(CopiedRoles, false);

            _ship.RoleHistory.RegisterUpdate(rui);

            Game.NetManager.EnqueueInput(new MPUpdateRoleInput(rui));

            _ship.Metadata.HasUnsavedChanges = true;
        }

        private void OnPasteRolesReplaceClicked(object sender, EventArgs e)
        {
            using var rui = RoleUpdateInfo.Alloc(_ship);

            rui.AddRoles(CopiedRoles, true);

            _ship.RoleHistory.RegisterUpdate(rui);

            Game.NetManager.EnqueueInput(new MPUpdateRoleInput(rui));

            _ship.Metadata.HasUnsavedChanges = true;
        }

        /// <summary>
        /// Stores clones in a new list, so Settings does not hold the ship's live Role objects.
        /// </summary>
        private void OnSaveDefaultRolesClicked(object sender, EventArgs e)
        {
            Settings.DefaultRoles = new List<Role>(_ship.Roles.Select(r => r.Clone()));
        }

        /// <summary>
        /// Same as pasting, but the source is Settings.DefaultRoles. Its menu entry is enabled only
        /// when that list has entries.
        /// </summary>
        private void OnLoadDefaultRolesAddClicked(object sender, EventArgs e)
        {
            using var rui = RoleUpdateInfo.Alloc(_ship);

            rui.AddRoles(Settings.DefaultRoles, false);

            _ship.RoleHistory.RegisterUpdate(rui);

            Game.NetManager.EnqueueInput(new MPUpdateRoleInput(rui));

            _ship.Metadata.HasUnsavedChanges = true;
        }

        private void OnLoadDefaultRolesReplaceClicked(object sender, EventArgs e)
        {
            using var rui = RoleUpdateInfo.Alloc(_ship);

            rui.AddRoles(Settings.DefaultRoles, true);

            _ship.RoleHistory.RegisterUpdate(rui);

            Game.NetManager.EnqueueInput(new MPUpdateRoleInput(rui));

            _ship.Metadata.HasUnsavedChanges = true;
        }

        /// <summary>
        /// Re-reads the selected ship instead of using _ship. Unlike the preview, the count is
        /// clamped to remaining capacity without a floor of 1, so a full ship gives 0 and nothing
        /// is sent. Hiring also happens only if the total is affordable.
        /// </summary>
        private void OnAddOneClicked(object sender, EventArgs e)
        {
            var ship = Sim.PlayerInput.GetSingleSelectedShip(true);

            if (ship is null)
            {
                return;
            }

            var numCrewman = Inputs.Crew.FiveAtATime ? 5 : 1;

            numCrewman = Mathx.Min(numCrewman, ship.Crew.RemainingCrewCapacity);

            var totalCost = GameApp.Rules.Crew.CostPerCrewman * numCrewman;

            if (numCrewman > 0 && totalCost <= Game.LocalPlayerSpendableMoney)
            {
                AddCrew(ship, numCrewman);
            }
        }

        /// <summary>
        /// Hires as many as both money and beds allow. For example, if the division gives 3 and 8
        /// beds remain, 3 are hired. Nothing is sent when that is 0 or the total exceeds spendable
        /// money.
        /// </summary>
        private void OnAddMaxClicked(object sender, EventArgs e)
        {
            var ship = Sim.PlayerInput.GetSingleSelectedShip(true);

            if (ship is null)
            {
                return;
            }

            var maxCanAfford = Game.LocalPlayerSpendableMoney / GameApp.Rules.Crew.CostPerCrewman;
            var numCrewman = Mathx.Min(maxCanAfford, ship.Crew.RemainingCrewCapacity);

            var totalCost = GameApp.Rules.Crew.CostPerCrewman * numCrewman;

            if (numCrewman > 0 && totalCost <= Game.LocalPlayerSpendableMoney)
            {
                AddCrew(ship, numCrewman);
            }
        }

        private void OnRemoveOneClicked(object sender, EventArgs e)
        {
            var ship = Sim.PlayerInput.GetSingleSelectedShip(true);

            if (ship is null)
            {
                return;
            }

            // With crew selected, fires exactly those crewmen by SequenceID. Otherwise it sends a
            // negative hire count of 5 or 1, capped at the crew count. Crew changes do not go
            // through RoleHistory.
            if (_selectCrewState.SelectedCrew.Count > 0)
            {
                using var rui = ShipUpdateInfo.Alloc(ship);

                rui.CrewIDsToFire.AddRange(_selectCrewState.SelectedCrew.Select(c => c.SequenceID));

                Game.NetManager.EnqueueInput(new MPUpdateShipInput(rui, UpdateShipFlags.Build));
            }
            else
            {
                var numCrewman = Inputs.Crew.FiveAtATime ? 5 : 1;

                numCrewman = Mathx.Min(numCrewman, ship.Crew.Count);

                if (numCrewman > 0)
                {
                    AddCrew(ship, -numCrewman);
                }
            }
        }

        /// <summary>
        /// Adds a role with the localized default name and the rules' new-role colour as one
        /// undoable update. Once the network applies it, the callback opens that role's editor.
        /// </summary>
        private void OnAddRoleClicked(object sender, EventArgs e)
        {
            using var rui = RoleUpdateInfo.Alloc(_ship);

            rui.AddRole(Localization.Strings.GetText("Roles/NewRoleName"), GameApp.Rules.Roles.NewRoleColor, null);

            _ship.RoleHistory.RegisterUpdate(rui);

            var packet = new MPUpdateRoleInput(rui);

            // also immediately open the new role edit box
            packet.RolesUpdated += (s2, _) =>
            {
                // Ignores the callback if the window has closed or switched ships. Otherwise it
                // calls UpdateRoles first, so the new role's button exists in _roleButtons before
                // it is looked up by the added role's ID.
                var p = (MPUpdateRoleInput) s2;

                if (!IsActive || _ship != p.UpdateInfo.Ship)
                {
                    return;
                }

                UpdateRoles();

                var role = _ship.Roles.GetRoleByID(p.UpdateInfo.RolesToAdd[0].Role.ID);

                _roleButtons[role].OpenRoleEditor();
            };

            Game.NetManager.EnqueueInput(packet);

            _ship.Metadata.HasUnsavedChanges = true;
        }

        /// <summary>
        /// Positive count hires and negative count fires. Either way it goes out as a Build ship
        /// update.
        /// </summary>
        private void AddCrew(Ship ship, int count)
        {
            using var rui = ShipUpdateInfo.Alloc(ship);

            rui.CrewToHireOrFire = count;

            var packet = new MPUpdateShipInput(rui, UpdateShipFlags.Build);

            // also immediately select the ones we add
            packet.CrewmanAdded += c =>
            {
                // Each crewman the packet reports as added is placed in the crew selection, so
                // newly hired crew start selected.
                _selectCrewState.SelectedCrew.Add(c);
            };

            Game.NetManager.EnqueueInput(packet);
        }

        /// <summary>
        /// Draws the vertical insertion marker half a grid gap left of the target child. With 10
        /// padding that is 5 units left, spanning the child's height. When the target is the add
        /// tile, the marker appears after the last role.
        /// </summary>
        private void OnRenderDragLine(Halfling.Graphics.GraphicsManager gfx, Halfling.Geometry.IntRect pixelrect, Rect uiscreenrect, Halfling.Graphics.Color colorscale)
        {
            var dragIndex = GetRoleDragIndex();

            var widgetInto = _rolesBox.Children.ElementAt(dragIndex);

            var rect = widgetInto.ScreenRect;

            float lineX = rect.Left - _rolesBox.Children.WidgetPadding.X / 2;
            float lineTop = rect.Top;
            float lineBot = rect.Bottom;

            Rules.RoleDragLine.Draw(new Vector2(lineX, lineTop), new Vector2(lineX, lineBot), Halfling.Graphics.Color.White);
        }

        /// <summary>
        /// Converts the hovered slot into the role's new index. Example with roles A, B, C and the
        /// add tile at 3: dragging A onto C's right half gives slot 3, minus 1 (since 3 &gt; 0) is
        /// 2, giving B, C, A. Dragging C onto A's left half gives 0. Dragging B onto A's right half
        /// gives 1, the same index, so nothing is sent.
        /// </summary>
        private void OnRoleMoved(object sender, DragAndDropEventArgs e)
        {
            var role = (Role) e.Data;

            var origIndex = _ship.Roles.IndexOf(role);

            var dragIndex = GetRoleDragIndex();

            // subtract one to account for the indices not lining up after we compress the spaces
            if (dragIndex > origIndex)
            {
                // Slots are counted with the dragged role still in place. Removing it shifts every
                // later slot down by one.
                dragIndex--;
            }

            if (dragIndex != origIndex)
            {
                using var rui = RoleUpdateInfo.Alloc(_ship);

                rui.MoveRole(role, dragIndex);

                _ship.RoleHistory.RegisterUpdate(rui);

                Game.NetManager.EnqueueInput(new MPUpdateRoleInput(rui));

                _ship.Metadata.HasUnsavedChanges = true;
            }
        }

        /// <summary>
        /// Finds the child whose screen rect is nearest the mouse. The add tile is always a child,
        /// so one is found. Left of that child's centre returns its index; right of it returns the
        /// next index, capped at the last child (the add tile). A drop past the final role
        /// therefore yields the role count.
        /// </summary>
        private int GetRoleDragIndex()
        {
            var closestDistance = float.MaxValue;
            Widget closestWidget = null;

            var closestIndex = -1;

            for (var i = 0; i < _rolesBox.Children.Count; i++)
            {
                var widget = _rolesBox.Children[i];

                var distance = widget.ScreenRect.DistanceTo(Root.UIMouseLocation);
                if (distance < closestDistance)
                {
                    closestDistance = distance;
                    closestWidget = widget;
                    closestIndex = i;
                }
            }

            var rect = closestWidget.ScreenRect;

            if (Root.UIMouseLocation.X < rect.Center.X)
            {
                return closestIndex;
            }
            else
            {
                return Mathx.Min(closestIndex + 1, _rolesBox.Children.Count - 1);
            }
        }

        /// <summary>
        /// Runs once before drawing after opening. It zooms to fit the ship's diameter (twice its
        /// blueprint bounding radius). Only when ZoomInToFit returns false does it recentre, and
        /// only if the camera lies outside the ship's world bounding circle.
        /// </summary>
        private void FocusCameraOnShip(IGuiRoot root)
        {
            if (_ship is not null)
            {
                // adjust scale of camera to fit ship

                var longest = _ship.BlueprintParts.BoundingRadius * 2;

                if (!Sim.Camera.ViewController.ZoomInToFit(longest, false))
                {
                    // adjust position of camera to match ship
                    if (!_ship.WorldBoundingCircle.Contains(Sim.Camera.WorldLocation))
                    {
                        Sim.Camera.ViewController.FocusOn(_ship, force: false, forceSnap: false, deferSnap: true);
                    }
                }

                // Locks the camera to the ship with an unbreakable frame. With auto-rotate on, it
                // also follows the ship's rotation, aiming 90 degrees from its flight direction.
                Sim.Camera.ViewController.SetFrameOfReference(new UnbreakableFrameOfReference(_ship));
                Sim.Camera.ViewController.SetFrameOfRotation(Settings.CrewAutoRotate ? new UnbreakableFrameOfRotation(_ship) : null, deferSnap: Settings.CrewAutoRotate);

                if (Settings.CrewAutoRotate)
                {
                    Sim.Camera.ViewController.FRTargetRotation = _ship.FlightDirection + Angle.Ninety;
                }
            }
        }

        /// <summary>
        /// Tile for one role: an image button tinted with the role colour and captioned with its
        /// name, plus a hamburger menu. Clicking the tile assigns the role to every actionable
        /// squad. The tile is also a drag source that carries its Role for reordering.
        /// </summary>
        private class RoleButton : SimpleBox
        {
            /// <summary>
            /// Tile size. The scroll steps and the add-role tile are derived from it.
            /// </summary>
            public static readonly Vector2 SIZE = new Vector2(96, 112);

            public Role Role { get; }

            private readonly CrewToolbox _toolbox;
            private readonly ImageListItem _btn;
            private readonly Halfling.Gui.Image _dragWidget;
            private RoleEditWindow _editWindow;

            public RoleButton(CrewToolbox toolbox, Role role, bool isSelected)
            {
                if (role is null)
                    throw new ArgumentNullException(nameof(role));

                _toolbox = toolbox;

                Role = role;

                Size = SIZE;
                NineSlice.Flags = NineSliceFlags.None;
                ToolTips.TextProvider = Localization.Strings.KeyString("CrewBox/RoleTip");

                _btn = new ImageListItem(GameApp.Rules.Game.GameGui.Crew.RoleSprite)
                {
                    StateNormalNineSlice =
                    {
                        Flags = NineSliceFlags.All,
                    },
                    StateHighlightedNineSlice =
                    {
                        Flags = NineSliceFlags.All,
                    },
                    StatePressedNineSlice =
                    {
                        Flags = NineSliceFlags.All,
                    },
                    StateDisabledNineSlice =
                    {
                        Flags = NineSliceFlags.All,
                    },
                    SelectedNineSlice =
                    {
                        Flags = NineSliceFlags.All,
                    },

                    PercentileRect = new Rect(0, 0, 100, 100),

                    StateNormalTextRenderer =
                    {
                        Font = WidgetRules.Instance.ShadowFont,
                        FontSize = 12,
                        HAlignment = Halfling.Graphics.Text.HAlignment.Center,
                        VAlignment = Halfling.Graphics.Text.VAlignment.Bottom,
                        OversizeMode = Halfling.Graphics.Text.OversizeMode.Flexible,
                    },
                    StateHighlightedTextRenderer =
                    {
                        Font = WidgetRules.Instance.ShadowFont,
                        FontSize = 12,
                        HAlignment = Halfling.Graphics.Text.HAlignment.Center,
                        VAlignment = Halfling.Graphics.Text.VAlignment.Bottom,
                        OversizeMode = Halfling.Graphics.Text.OversizeMode.Flexible,
                    },
                    StatePressedTextRenderer =
                    {
                        Font = WidgetRules.Instance.ShadowFont,
                        FontSize = 12,
                        HAlignment = Halfling.Graphics.Text.HAlignment.Center,
                        VAlignment = Halfling.Graphics.Text.VAlignment.Bottom,
                        OversizeMode = Halfling.Graphics.Text.OversizeMode.Flexible,
                    },
                    StateDisabledTextRenderer =
                    {
                        Font = WidgetRules.Instance.ShadowFont,
                        FontSize = 12,
                        HAlignment = Halfling.Graphics.Text.HAlignment.Center,
                        VAlignment = Halfling.Graphics.Text.VAlignment.Bottom,
                        OversizeMode = Halfling.Graphics.Text.OversizeMode.Flexible,
                    },
                    SelectedTextRenderer =
                    {
                        Font = WidgetRules.Instance.ShadowFont,
                        FontSize = 12,
                        HAlignment = Halfling.Graphics.Text.HAlignment.Center,
                        VAlignment = Halfling.Graphics.Text.VAlignment.Bottom,
                        OversizeMode = Halfling.Graphics.Text.OversizeMode.Flexible,
                    },
                };

                _btn.ImageSprite.ScaleMode = SpriteScaleMode.ShrinkOnly;

                // Clicking never changes selection itself; the selected look comes only from
                // Update(isSelected).
                _btn.SelectionController.EnableSelect = false;
                _btn.SelectionController.EnableDeselect = false;

                _btn.Clicked += OnButtonClicked;

                AddChild(_btn);

                var menu = new MenuCategory(WidgetRules.Instance.HamburgerButton)
                {
                    Location = new Vector2(5, 5),
                };

                menu.MenuBoxRectController.SourceCorner = Corner.TopLeft;
                menu.MenuBoxRectController.TargetCorner = Corner.BottomRight;

                // Ties this box's tooltip component to the active state of its menu box.
                ComponentToggles[ToolTips] = new SelfActiveStateToggle(menu.MenuBox, invert: false);

                AddChild(menu);

                menu.AddItem(Localization.Strings.KeyString("CrewBox/EditRole"), null, OnEditRoleClicked);
                menu.AddItem(Localization.Strings.KeyString("CrewBox/Copy"), null, OnCopyRoleClicked);

                var paste = menu.AddSubCategory(Localization.Strings.KeyString("CrewBox/Paste"), null);

                paste.AddItem(Localization.Strings.KeyString("CrewBox/PasteRole"), null, OnPasteRoleClicked);
                paste.AddItem(Localization.Strings.KeyString("CrewBox/PasteInfo"), null, OnPasteInfoClicked);
                paste.AddItem(Localization.Strings.KeyString("CrewBox/PastePriorities"), null, OnPastePrioritiesClicked);
                var pasteInsertBefore = paste.AddItem(Localization.Strings.KeyString("CrewBox/PasteInsertBefore"), null, OnPasteInsertNewBeforeClicked);
                pasteInsertBefore.ToolTips.InputDisabledTextProvider = Localization.Strings.KeyString("CrewBox/AddRoleDisabledTip");
                var pasteInsertAfter = paste.AddItem(Localization.Strings.KeyString("CrewBox/PasteInsertAfter"), null, OnPasteInsertNewAfterClicked);
                pasteInsertAfter.ToolTips.InputDisabledTextProvider = Localization.Strings.KeyString("CrewBox/AddRoleDisabledTip");

                var duplicate = menu.AddItem(Localization.Strings.KeyString("CrewBox/Duplicate"), null, OnDuplicateRoleClicked);
                duplicate.ToolTips.InputDisabledTextProvider = Localization.Strings.KeyString("CrewBox/AddRoleDisabledTip");
                var delete = menu.AddItem(Localization.Strings.KeyString("CrewBox/DeleteRole"), null, OnDeleteRoleClicked);
                delete.ToolTips.InputDisabledTextProvider = Localization.Strings.KeyString("CrewBox/CantDeleteRoleTip");

                // Enables menu entries every frame while the menu is active. Paste needs a copied
                // role. Insert and duplicate stop at 20 roles, the same cap as the add tile.
                // Delete needs at least two roles, so a ship always keeps one.
                menu.BeforeInputWhileActive((a, b) =>
                {
                    paste.SelfInputActive = CopiedRole is not null;
                    pasteInsertBefore.SelfInputActive = _toolbox._ship.Roles.Count < 20;
                    pasteInsertAfter.SelfInputActive = _toolbox._ship.Roles.Count < 20;
                    duplicate.SelfInputActive = _toolbox._ship.Roles.Count < 20;
                    delete.SelfInputActive = _toolbox._ship.Roles.Count > 1;
                });

                // The dragged data is the Role itself, which OnRoleMoved casts back. The drag
                // image is built from the button's sprite and sized to that sprite's desired size.
                var dad = new WidgetDragAndDropSource(role)
                {
                    DragWidget = _dragWidget = new Halfling.Gui.Image(_btn.ImageSprite),
                };

                _dragWidget.Size = _dragWidget.Sprite.DesiredSize;

                Components.Add(dad);

                // The alt-click input (with its right-click cursor) opens the menu by giving it
                // focus.
                ConfigureAltClick(Inputs.General.UIAltClick, (a, b) => menu.FocusController.RequestFocus(), WidgetRules.Instance.RightClickCursor);

                // Closes this role's edit window when the tile deactivates, for example when
                // UpdateRoles fades it out.
                Deactivated += OnDeactivated;

                WidgetRules.AddWidgetLocationTweens(this);

                // Fades the tile from transparent and slides it from (0, 100) over 0.2 s.
                // UpdateRoles removes a dead tile only after this hide animation stops rendering.
                Triggers.Add(new WidgetSelfActiveTweenTrigger(addInfluencersCallback: (widget, weightFunc) =>
                {
                    widget.Animator.AddActiveInfluencer(new ColorInfluencer(Halfling.Graphics.Color.TransparentWhite, () => 1 - weightFunc(), true, ColorChannelMask.All));
                    widget.Animator.AddActiveInfluencer(new OffsetInfluencer(new Vector2(0, 100), () => 1 - weightFunc(), true, DimensionMask.X | DimensionMask.Y));
                })
                {
                    InTime = 0.2f,
                    OutTime = 0.2f,
                    DontAnimateAtFull = true,
                });

                Update(isSelected);
            }

            /// <summary>
            /// Called each frame by UpdateRoles. It refreshes the caption, tint and highlight.
            /// Pressing is allowed only when there are actionable squads, since a click assigns the
            /// role to them.
            /// </summary>
            public void Update(bool isSelected)
            {
                _btn.Text = Role.Name;
                _btn.ImageSprite.VertexColor = Role.Color.Displayed;
                _btn.IsSelected = isSelected;
                _btn.InputStateController.AllowPressed = _toolbox._crewBehaviorState.ActionableSquads.Any();

                _dragWidget.Sprite.VertexColor = Role.Color.Displayed;
            }

            /// <summary>
            /// Keeps at most one edit window per tile. A second request raises the open one. The
            /// reference is cleared once the window deactivates, and the window is taken off the
            /// root after its hide rendering ends.
            /// </summary>
            public void OpenRoleEditor()
            {
                if (_editWindow is null)
                {
                    var editWindow = new RoleEditWindow(_toolbox.Game, _toolbox._ship, Role);

                    _toolbox.Game.Gui.RootWidget.AddChild(editWindow);

                    editWindow.SelfDeactivated += (a, b) =>
                    {
                        _editWindow = null;
                    };

                    editWindow.SelfRenderingDeactivated += (a, b) =>
                    {
                        _toolbox.Game.Gui.RootWidget.Children.Remove(editWindow);
                    };

                    _editWindow = editWindow;
                }
                else
                {
                    _toolbox.Game.Gui.RootWidget.Children.RaiseToFront(_editWindow);
                }
            }

            /// <summary>
            /// Assigns this role to every actionable squad in one undoable update.
            /// </summary>
            private void OnButtonClicked(object sender, EventArgs e)
            {
                using var rui = RoleUpdateInfo.Alloc(_toolbox._ship);

                foreach (var source in _toolbox._crewBehaviorState.ActionableSquads)
                {
                    rui.SetCrewSourceRole(source, Role);
                }

                _toolbox._ship.RoleHistory.RegisterUpdate(rui);

                _toolbox.Game.NetManager.EnqueueInput(new MPUpdateRoleInput(rui));

                _toolbox._ship.Metadata.HasUnsavedChanges = true;
            }

            private void OnEditRoleClicked(object sender, EventArgs e)
            {
                OpenRoleEditor();
            }

            private void OnCopyRoleClicked(object sender, EventArgs e)
            {
                // Stores a clone, so later edits to this role do not change the clipboard.
                CopiedRole = Role.Clone();
            }

            /// <summary>
            /// Copies both the basic info and the priorities of the clipboard role into this role
            /// as one update. The next two handlers each copy only one of these.
            /// </summary>
            private void OnPasteRoleClicked(object sender, EventArgs e)
            {
                using var rui = RoleUpdateInfo.Alloc(_toolbox._ship);

                rui.CopyBasicInfo(CopiedRole, Role);
                rui.CopyPriorities(CopiedRole, Role);

                _toolbox._ship.RoleHistory.RegisterUpdate(rui);

                _toolbox.Game.NetManager.EnqueueInput(new MPUpdateRoleInput(rui));

                _toolbox._ship.Metadata.HasUnsavedChanges = true;
            }

            private void OnPasteInfoClicked(object sender, EventArgs e)
            {
                using var rui = RoleUpdateInfo.Alloc(_toolbox._ship);

                rui.CopyBasicInfo(CopiedRole, Role);

                _toolbox._ship.RoleHistory.RegisterUpdate(rui);

                _toolbox.Game.NetManager.EnqueueInput(new MPUpdateRoleInput(rui));

                _toolbox._ship.Metadata.HasUnsavedChanges = true;
            }

            private void OnPastePrioritiesClicked(object sender, EventArgs e)
            {
                using var rui = RoleUpdateInfo.Alloc(_toolbox._ship);

                rui.CopyPriorities(CopiedRole, Role);

                _toolbox._ship.RoleHistory.RegisterUpdate(rui);

                _toolbox.Game.NetManager.EnqueueInput(new MPUpdateRoleInput(rui));

                _toolbox._ship.Metadata.HasUnsavedChanges = true;
            }

            /// <summary>
            /// Inserts the clipboard role at this role's index, which puts it before this role. For
            /// roles A, B, C, using B's menu inserts at index 1.
            /// </summary>
            private void OnPasteInsertNewBeforeClicked(object sender, EventArgs e)
            {
                using var rui = RoleUpdateInfo.Alloc(_toolbox._ship);

                var origIndex = _toolbox._ship.Roles.IndexOf(Role);

                rui.AddRole(CopiedRole, origIndex);

                _toolbox._ship.RoleHistory.RegisterUpdate(rui);

                _toolbox.Game.NetManager.EnqueueInput(new MPUpdateRoleInput(rui));

                _toolbox._ship.Metadata.HasUnsavedChanges = true;
            }

            private void OnPasteInsertNewAfterClicked(object sender, EventArgs e)
            {
                using var rui = RoleUpdateInfo.Alloc(_toolbox._ship);

                // Inserting one index later puts the pasted role after this one. From B in A, B, C
                // that is index 2.
                var origIndex = _toolbox._ship.Roles.IndexOf(Role) + 1;

                rui.AddRole(CopiedRole, origIndex);

                _toolbox._ship.RoleHistory.RegisterUpdate(rui);

                _toolbox.Game.NetManager.EnqueueInput(new MPUpdateRoleInput(rui));

                _toolbox._ship.Metadata.HasUnsavedChanges = true;
            }

            private void OnDuplicateRoleClicked(object sender, EventArgs e)
            {
                using var rui = RoleUpdateInfo.Alloc(_toolbox._ship);

                // Adds this role again directly after itself, at its index plus one.
                var origIndex = _toolbox._ship.Roles.IndexOf(Role) + 1;

                rui.AddRole(Role, origIndex);

                _toolbox._ship.RoleHistory.RegisterUpdate(rui);

                _toolbox.Game.NetManager.EnqueueInput(new MPUpdateRoleInput(rui));

                _toolbox._ship.Metadata.HasUnsavedChanges = true;
            }

            private void OnDeleteRoleClicked(object sender, EventArgs e)
            {
                using var rui = RoleUpdateInfo.Alloc(_toolbox._ship);

                // Removes this role as one undoable update. The menu keeps this disabled when it
                // is the ship's only role.
                rui.RemoveRole(Role);

                _toolbox._ship.RoleHistory.RegisterUpdate(rui);

                _toolbox.Game.NetManager.EnqueueInput(new MPUpdateRoleInput(rui));

                _toolbox._ship.Metadata.HasUnsavedChanges = true;
            }

            private void OnDeactivated(object sender, EventArgs e)
            {
                if (_editWindow is not null)
                {
                    _editWindow.SelfActive = false;
                }
            }
        }
    }
}
