/*
 * Builds a dialog for editing one crew role of a ship. It has an Info tab with the name,
 * assignment priority, auto-fill toggle and color, and a Priorities tab with a row of job-priority
 * buttons for each priority entry of each part, grouped by editor group. Apart from the live color
 * preview, edits are not written into the Role here: each is packed into a RoleUpdateInfo,
 * registered with the ship's role history, enqueued to the network manager as an
 * MPUpdateRoleInput, and marks the ship as having unsaved changes. While the window is active,
 * handlers registered with BeforeInputWhileActive read the Role back into the controls, so changes
 * made elsewhere show up. Window positions are kept per role ID in a static dictionary that all
 * instances share.
 */
using System.Diagnostics.CodeAnalysis;
using Garvetix.Data;
using Garvetix.Game.Multiplayer.MPInputs;
using Garvetix.Gui;
using Garvetix.Input;
using Garvetix.Ships;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Crew;
using Garvetix.Ships.Roles;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics.Text;
using Halfling.Gui;
using Halfling.Gui.Components;
using Halfling.Gui.Components.Toggles;
using Garvetix.Localization;

namespace Garvetix.Game.Gui.Crew;

internal partial class RoleEditWindow : WindowBox
{
    public Ship Ship { get; }

    public Role Role { get; }

    public GameRoot Game { get; }

    /// <summary>
    /// Throws ArgumentNullException for any null argument before assigning, so the handlers below
    /// can use Game, Ship and Role without null checks.
    /// </summary>
    public RoleEditWindow(GameRoot game, Ship ship, Role role)
    {
        if (game == null)
        {
            throw new ArgumentNullException(nameof(game));
        }

        if (ship == null)
        {
            throw new ArgumentNullException(nameof(ship));
        }

        if (role == null)
        {
            throw new ArgumentNullException(nameof(role));
        }
        
        Game = game;
        Ship = ship;
        Role = role;
        
        // Sets the title once for the first layout; OnUpdateState sets it again on each pass, so a
        // rename shows up.
        TitleText = Strings.FormatText("RoleEditor/TitleFmt", role.Name);

        // The window starts at 550 by 500 and bounds itself to the GUI root until OnParented
        // switches it to the parent's rect provider.
        Size = new(550f, 500f);
        BoundsProvider = game.Gui.RootWidget;
        // The minimum size equals the starting size, so the user can enlarge the window but not
        // shrink it below 550 by 500.
        ResizeController.MinSize = Size;

        TabBox tabBox = new TabBox
        {
            AnchorRect = AnchorPresets.Fill
        };
        
        // The tab box draws no frame of its own. Its tab list borrows the hollow widget's
        // nine-slice but draws only the left edge.
        tabBox.NineSlice.Flags = NineSliceFlags.None;
        tabBox.Children.BorderPadding = Borders.Zero;
        tabBox.TabsListBox.NineSlice.CopySettingsFrom(WidgetRules.Instance.HollowWidget.NineSlice);
        tabBox.TabsListBox.NineSlice.Flags = NineSliceFlags.Left;
        tabBox.TabsListBox.Children.BorderPadding = 10;

        AddChild(tabBox);
        
        // Both tabs must be built here because CreateInfoTab assigns the fields that OnUpdateState
        // reads on every pass.
        CreateInfoTab(tabBox);
        CreatePrioritiesTab(tabBox);
        
        // Hamburger menu docked at the left of the title bar, holding the copy, paste and revert
        // actions.
        var titleMenu = new MenuCategory(WidgetRules.Instance.HamburgerMenuDown)
        {
            DockMode = DockMode.Left
        };
        
        TitleBox.DockedChildren.Add(titleMenu);
        titleMenu.AddItem(Strings.KeyString("CrewBox/Copy"), null, OnCopyRoleClicked);

        // The paste submenu is kept in a field so OnUpdateState can enable it only while a copied
        // role exists.
        _paste = titleMenu.AddSubCategory(Strings.KeyString("CrewBox/Paste"), null);
        _paste.AddItem(Strings.KeyString("CrewBox/PasteRole"), null, OnPasteRoleClicked);
        _paste.AddItem(Strings.KeyString("CrewBox/PasteInfo"), null, OnPasteInfoClicked);
        _paste.AddItem(Strings.KeyString("CrewBox/PastePriorities"), null, OnPastePrioritiesClicked);

        titleMenu.AddItem(Strings.KeyString("RoleEditor/RevertPriorities"), null, OnRevertToDefaultsClicked);
        
        // These handlers restore the saved position when the window is attached and record it when
        // it is detached.
        Parented += OnParented;
        Unparenting += OnUnparenting;
        
        // Registers OnUpdateState to run before input while the window is active, keeping the
        // controls in step with the Role.
        this.BeforeInputWhileActive(OnUpdateState);
        
        // Adds the standard dialog tweens and background blur to this window.
        WidgetRules.AddDialogTweens(this);
        WidgetRules.AddBlur(this);
    }

    public override string ToString()
    {
        return "RoleEditWindow: " + Role.Name;
    }

    /// <summary>
    /// MemberNotNull tells the nullability analysis that these five fields are assigned here, which
    /// lets the constructor finish without warnings for them.
    /// </summary>
    [MemberNotNull(nameof(_name), nameof(_assignmentPriority), nameof(_autoFill), nameof(_color), nameof(_colorSprite))]
    private void CreateInfoTab(TabBox tabBox)
    {
        // Vertical stack with 10-pixel padding; only the vertical scroll bar can appear, and only
        // when the content overflows.
        var scroll = tabBox.AddTab(Strings.KeyString("RoleEditor/Info"));
        scroll.Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;
        scroll.Children.BorderPadding = 10;
        scroll.Children.WidgetPadding = new Vector2(10f);
        scroll.ScrollBarController.ShowHorizontal = ScrollBarShowMode.Never;
        scroll.ScrollBarController.ShowVertical = ScrollBarShowMode.Auto;
        
        // Names are capped at 25 characters. BlockOtherInputWhileFocused keeps keystrokes from
        // reaching other inputs while the user types.
        _name = new TextEditField(TextEditField.Style.Box)
        {
            Text = Role.Name,
            BlockOtherInputWhileFocused = true,
            MaxTextLength = 25
        };
        // The name is committed only when the field loses focus. ConfigureEnterDefocus makes Enter
        // end editing, which also goes through OnNameDefocused.
        _name.FocusController.Defocused += OnNameDefocused;
        scroll.AddChild(_name.WrapInLabeledBox(Strings.KeyString("RoleEditor/Name"), 40f, 26f));
        _name.ConfigureEnterDefocus();

        // Row of ten buttons for the role's assignment priority. It holds a reference to this
        // window so it can read Role and Ship.
        _assignmentPriority = new AssignmentPriorityWidget(this);
        scroll.AddChild(_assignmentPriority.WrapInLabeledBox(Strings.KeyString("RoleEditor/AssignmentPriority"), 40f, 28f));

        // Select and deselect are disabled, so clicking does not flip the check mark itself. The
        // shown state comes only from Role.AutoFillFromLower through the handler below.
        _autoFill = new ToggleButton(ToggleButton.Style.Check)
        {
            TextProvider = Strings.KeyString("RoleEditor/AutoFillFromLower"),
            ToolTips = { TextProvider = Strings.KeyString("RoleEditor/AutoFillFromLowerTip") },
            IsSelected = Role.AutoFillFromLower,
            SelectionController = { EnableSelect = false, EnableDeselect = false }
        };
        scroll.AddChild(_autoFill);
        
        _autoFill.Clicked += (_, _) =>
        {
            using var update = RoleUpdateInfo.Alloc(Ship);
            // The requested value is the negation of what is shown. For example, a checked box
            // sends false, and the box turns unchecked once the role itself changes.
            update.SetAutoFillFromLower(Role, !_autoFill.IsSelected);

            Ship.RoleHistory.RegisterUpdate(update);
            Game.NetManager.EnqueueInput(new MPUpdateRoleInput(update));
            Ship.Metadata.HasUnsavedChanges = true;
        };
        
        // Copies the role's flag into the toggle on every active input pass. It also picks up
        // changes that arrive over the network.
        _autoFill.BeforeInputWhileActive((_, _) =>
        {
            _autoFill.IsSelected = Role.AutoFillFromLower;
        });
        
        // The picker starts from the displayed role color. Saturation and value are limited to the
        // ranges the role rules define.
        _color = new ColorPicker(Game, Role.Color.Displayed)
        {
            NineSlice = { Flags = NineSliceFlags.None },
            SaturationRange = GameApp.Rules.Roles.RoleColorSRange,
            ValueRange = GameApp.Rules.Roles.RoleColorVRange
        };
        // ColorChanged drives the live preview without recording anything. ColorChangeCommitted
        // records one update when the user finishes choosing.
        _color.ColorChanged += OnColorChanged;
        _color.ColorChangeCommitted += OnColorChangeCommitted;
        var colorContainer = _color.WrapInLabeledBox(Strings.KeyString("RoleEditor/Color"), 40f, 175f);
        scroll.AddChild(colorContainer);

        // Role sprite inside the color box with a percentile rect of 40 by 100, tinted with the
        // displayed role color. OnUpdateState keeps the tint current.
        _colorSprite = new Image(GameApp.Rules.Game.GameGui.Crew.RoleSprite)
        {
            PercentileRect = new Rect(0f, 0f, 40f, 100f),
            Sprite =
            {
                VertexColor = Role.Color.Displayed,
                ScaleMode = SpriteScaleMode.Normal
            }
        };
        colorContainer.AddChild(_colorSprite);
    }

    /// <summary>
    /// Collects the distinct editor groups of parts that have priority entries and creates one
    /// tab-style button and one hidden scroll box per group. A group's part rows are built only the
    /// first time its box is activated. If there are no groups, the whole Priorities tab is hidden.
    /// </summary>
    private void CreatePrioritiesTab(TabBox tabBox)
    {
        var box = tabBox.AddTab(Strings.KeyString("RoleEditor/Priorities"), out var prioritiesTab);
        box.ScrollBarController.ShowHorizontal = ScrollBarShowMode.Never;
        box.ScrollBarController.ShowVertical = ScrollBarShowMode.Never;
        box.DockedChildren.ClipChildren = false;

        // The group button strip is styled like the tab list and docked above the part boxes, with
        // no bottom padding.
        var groupButtonsBox = new ListBox(WidgetRules.Instance.TabBox.TabsListBox)
        {
            DockMode = DockMode.Top,
            Children =
            {
                BorderPadding = new Borders(10f, 10f, 10f, 0f)
            }
        };
        box.DockedChildren.Add(groupButtonsBox);
        
        // A list with a Contains check drops duplicates but keeps first-seen order, so the buttons
        // follow the order of Ship.Rules.Parts. Parts with no priority entries or a null
        // EditorGroups are skipped.
        var allGroupIDs = new List<ID<EditorGroupRules>>();
        foreach (var part in Ship.Rules.Parts)
        {
            if (part.PriorityInfos.Count != 0 && part.EditorGroups != null)
            {
                foreach (var groupID in part.EditorGroups)
                {
                    if (!allGroupIDs.Contains(groupID))
                    {
                        allGroupIDs.Add(groupID);
                    }
                }
            }
        }
        
        foreach (var groupID in allGroupIDs)
        {
            var groupRules = GameApp.Rules.Game.GameGui.Build.EditorGroups[groupID];
            var groupBtn = new ImageListItem(groupRules.Icon);
            groupBtn.CopySettingsFrom(WidgetRules.Instance.TabButton);
            groupBtn.Size = new IntVector2(50, 50);
            groupBtn.AutoSize.AutoWidthMode = AutoSizeMode.Never;
            // The tooltip is produced by a function, so it is evaluated when needed rather than
            // fixed here. The group name is escaped for XML before display.
            groupBtn.ToolTips.TextProvider = new ReloadableFuncString(() => StringTools.EscapeForXml(groupRules.NameKey.ToString()));
            groupBtn.ImageRectController.InnerRectMode = Halfling.Gui.Components.Rects.InnerRectMode.InnerAll;
            groupBtn.ImageSprite.ScaleMode = SpriteScaleMode.LogScale;
            groupButtonsBox.AddChild(groupBtn);

            // Each group's box starts inactive and always shows a vertical scroll bar; SelfActive
            // on the bar keeps it active even while the box is hidden.
            var partsBox = new ScrollBox
            {
                AnchorRect = AnchorPresets.Fill,
                NineSlice = { Flags = NineSliceFlags.None },
                Children =
                {
                    LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom,
                    WidgetPadding = new Vector2(10f),
                    BorderPadding = 10
                },
                SelfActive = false,
                ScrollBarController =
                {
                    ShowVertical = ScrollBarShowMode.Always,
                    ShowHorizontal = ScrollBarShowMode.Never
                },
                VerticalScrollBar =
                {
                    SelfActive = true
                }
            };
            box.AddChild(partsBox);

            // Binds the box's active state to the button's selection. Selecting a group button
            // shows that group's parts, and deselecting hides them.
            groupBtn.ComponentToggles[partsBox] = new SelectionStateToggle(groupBtn.SelectionController, true);
            // Builds the part rows lazily on the first activation. Once the box has children,
            // later activations return early, so rows are never added twice.
            partsBox.Activated += delegate
            {
                if (partsBox.Children.Count > 0) return;

                foreach (var part in Ship.Rules.Parts)
                {
                    // Uses the same filter as the group scan above, restricted to parts that list
                    // this group; a part in several groups gets a row in each of them.
                    if (part.PriorityInfos.Count > 0 && part.EditorGroups != null && part.EditorGroups.Contains(groupID))
                    {
                        AddPartWidget(part, partsBox, groupID);
                    }
                }
                // Resets this frame's elapsed time on the app clock after the possibly large batch
                // of widgets has been built.
                App.Clock.ResetThisFrameElapsedTime();
            };
        }

        if (allGroupIDs.Count > 0)
        {
            // Selecting the first button activates its box through the toggle, which triggers the
            // lazy build for that group.
            groupButtonsBox.Children[0].IsSelected = true;
        }
        else
        {
            // With no groups there is nothing to edit, so the Priorities tab itself is
            // deactivated.
            prioritiesTab.SelfActive = false;
        }
    }

    /// <summary>
    /// Adds one block per part: a header with the part icon, a bold name label, then one
    /// JobPriorityWidget per priority entry. The jobs-specific icon and name key are used when set,
    /// and the editor icon and name key otherwise. groupID is passed on so the context menu can
    /// offer group-wide actions.
    /// </summary>
    private void AddPartWidget(PartRules part, ScrollBox groupBox, ID<EditorGroupRules>? groupID)
    {
        // The block sizes its height to its content but is never shorter than 48 pixels.
        var addBox = new LayoutBox
        {
            NineSlice =
            {
                Flags = NineSliceFlags.None
            },
            AutoSize =
            {
                AutoHeightMode = AutoSizeMode.OffCanvas,
                MinHeight = 48f
            },
            Children =
            {
                LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom,
                BorderPadding = new Borders(10f, 0f, 0f, 0f)
            }
        };
        groupBox.AddChild(addBox);

        var header = new SimpleBox
        {
            NineSlice =
            {
                Flags = NineSliceFlags.None
            },
            DockMode = DockMode.None,
            AutoSize =
            {
                AutoWidthMode = AutoSizeMode.OffCanvas
            },
            Children =
            {
                BorderPadding = Borders.Zero
            }
        };
        addBox.DockedChildren.Add(header);

        var partIcon = new Image(part.JobsIcon ?? part.EditorIcon)
        {
            Size = new Vector2(50f),
            Sprite =
            {
                ScaleMode = SpriteScaleMode.LogScaleClip
            }
        };
        header.AddChild(partIcon);

        var nameLabel = new Label
        {
            Height = 28f,
            TextProvider = part.JobsNameKey ?? part.NameKey,
            TextRenderer =
            {
                HAlignment = HAlignment.Left,
                FontStyle = Halfling.Graphics.Text.FontStyle.Bold
            }
        };
        addBox.AddChild(nameLabel);
        
        foreach (var info in part.PriorityInfos)
        {
            addBox.AddChild(new JobPriorityWidget(this, info, groupID));
        }
    }

    /// <summary>
    /// One row of eleven buttons, for priorities 10 down to 0, plus the entry's name. Clicking a
    /// button sets this role's priority for the entry's key. Alt-click opens a menu of revert and
    /// bulk-set actions. The selected button follows the role on every active input pass.
    /// </summary>
    private class JobPriorityWidget : LayoutBox
    {
        public JobPriorityWidget(RoleEditWindow window, PriorityInfo info, ID<EditorGroupRules>? groupID)
        {
            _window = window ?? throw new ArgumentNullException(nameof(window));
            _info = info ?? throw new ArgumentNullException(nameof(info));

            NineSlice.Flags = NineSliceFlags.None;
            Height = 28f;

            // Buttons are created from 10 down to 0 and docked left in that order. Each is stored
            // at the index equal to its priority value.
            for (var i = 10; i >= 0; i--)
            {
                // A C# for-loop variable is shared across iterations, so each handler below
                // captures this local copy instead. Without it, every button would see the loop's
                // final value.
                var priority = i;

                var li = new ListItem(WidgetRules.Instance.ToolButton)
                {
                    Size = new Vector2(28f),
                    DockMode = DockMode.Left,
                    SelectionController =
                    {
                        EnableSelect = false,
                        EnableDeselect = false
                    },
                    StateNormalNineSlice = { Flags = NineSliceFlags.None },
                    StateNormalTextRenderer = { HAlignment = HAlignment.Center },
                    StateHighlightedTextRenderer = { HAlignment = HAlignment.Center },
                    StatePressedTextRenderer = { HAlignment = HAlignment.Center },
                    StateDisabledTextRenderer = { HAlignment = HAlignment.Center },
                    SelectedTextRenderer = { HAlignment = HAlignment.Center }
                };

                // Non-zero priorities show their number, colored by HSVA interpolation from the
                // bad to the good text color at i / 10. For example, 10 uses the good color, 5 the
                // midpoint and 1 a tenth of the way. Priority 0 means disabled and shows a sprite
                // instead of a number.
                if (priority != 0)
                {
                    li.Text = priority.ToString();
                    li.ToolTips.TextProvider = Strings.KeyString("RoleEditor/PriorityTip");
                    var color = Halfling.Graphics.Color.LerpHSVA(WidgetRules.Instance.BadTextColor,
                        WidgetRules.Instance.GoodTextColor, i / 10f);
                    li.StateNormalTextRenderer.Color = color;
                    li.StateHighlightedTextRenderer.Color = color;
                    li.StatePressedTextRenderer.Color = color;
                    li.SelectedTextRenderer.Color = color;
                }
                else
                {
                    li.ToolTips.TextProvider = Strings.KeyString("RoleEditor/PriorityDisabledTip");
                    var sprite = new Halfling.Gui.Components.Graphics.WidgetSingleSprite(li, GameApp.Rules.Game.GameGui.Crew.PriorityDisableSprite);
                    // The disable sprite uses its own shader while the button accepts input and
                    // the grayscale icon shader otherwise.
                    li.SelfInputActivated += (_, _) =>
                    {
                        sprite.Shader = GameApp.Rules.Game.GameGui.Crew.PriorityDisableSprite.Shader;
                    };
                    li.SelfInputDeactivated += (_, _) =>
                    {
                        sprite.Shader = WidgetRules.Instance.GrayscaleIconShader;
                    };
                    li.Components.Add(sprite);
                }
                
                DockedChildren.Add(li);
                _priorityBtns[i] = li;

                // Records the clicked priority for this entry's key as one update.
                li.Clicked += (_, _) =>
                {
                    using var update = RoleUpdateInfo.Alloc(_window.Ship);
                    update.SetPriority(_window.Role, _info.Key, priority);
                    
                    _window.Ship.RoleHistory.RegisterUpdate(update);
                    _window.Game.NetManager.EnqueueInput(new MPUpdateRoleInput(update));
                    _window.Ship.Metadata.HasUnsavedChanges = true;
                };
                // Alt-click builds a fresh context menu every time and shows the right-click
                // cursor over the button.
                li.ConfigureAltClick(Inputs.General.UIAltClick, (_, _) =>
                {
                    var menu = new ContextMenu();
                    // Weak subscription by event name: when the button is deactivated, the open
                    // menu gives up focus.
                    Halfling.Events.WeakEventHandler.Subscribe<ListItem, EventArgs>(li, "Deactivated", (_, _) =>
                    {
                        menu.FocusController.RelinquishFocus();
                    }, false);

                    // The revert value comes from the ship rules' DefaultPriorities for this key.
                    // It appears in the menu label and is also the value applied.
                    var defaultPriority = _window.Ship.Rules.DefaultPriorities[_info.Key];
                    menu.AddItem(Strings.KeyStringFmt("RoleEditor/RevertPriorityFmt", defaultPriority), null,
                        (_, _) =>
                        {
                            using var update = RoleUpdateInfo.Alloc(_window.Ship);
                            update.SetPriority(_window.Role, _info.Key, defaultPriority);
                            
                            _window.Ship.RoleHistory.RegisterUpdate(update);
                            _window.Game.NetManager.EnqueueInput(new MPUpdateRoleInput(update));
                            _window.Ship.Metadata.HasUnsavedChanges = true;
                        });
                    menu.AddSeparator();

                    // Set all priorities to this value, regardless of group or part type.
                    menu.AddItem(Strings.KeyStringFmt("RoleEditor/SetAllPrioritiesFmt", priority), null, (_, _) =>
                    {
                        using var update = RoleUpdateInfo.Alloc(_window.Ship);
                        
                        // Covers every key in the ship rules' default priority table, whatever its
                        // part or group, all in one update.
                        foreach (var key in _window.Ship.Rules.DefaultPriorities.Keys)
                        {
                            update.SetPriority(_window.Role, key, priority);
                        }

                        _window.Ship.RoleHistory.RegisterUpdate(update);
                        _window.Game.NetManager.EnqueueInput(new MPUpdateRoleInput(update));
                        _window.Ship.Metadata.HasUnsavedChanges = true;
                    });

                    // Group-scoped items are offered only when the row was created with a group
                    // ID.
                    if (groupID.HasValue)
                    {
                        var groupKey = GameApp.Rules.Game.GameGui.Build.EditorGroups[groupID.Value].NameKey.ToString();
                        
                        // Set all priorities in this group to this value.
                        menu.AddItem(Strings.KeyStringFmt("RoleEditor/SetAllPrioritiesInGroupFmt", groupKey, priority), null, (_, _) =>
                        {
                            using var update = RoleUpdateInfo.Alloc(_window.Ship);
                            bool IsPartInSameGroup(PartRules part) => part.EditorGroups != null && part.EditorGroups.Contains(groupID.Value); 
                            
                            // Every priority entry of every part in the group is set to the chosen
                            // value, in a single update.
                            foreach (var part in _window.Ship.Rules.Parts)
                            {
                                if (IsPartInSameGroup(part))
                                {
                                    foreach (var info in part.PriorityInfos)
                                    {
                                        update.SetPriority(_window.Role, info.Key, priority);
                                    }
                                }
                            }

                            _window.Ship.RoleHistory.RegisterUpdate(update);
                            _window.Game.NetManager.EnqueueInput(new MPUpdateRoleInput(update));
                            _window.Ship.Metadata.HasUnsavedChanges = true;
                        });
                    }

                    // Set all similarly named priorities (i.e. power priorities) to this priority, regardless of group.
                    menu.AddItem(Strings.KeyStringFmt("RoleEditor/SetAllTypePrioritiesOfTypeFmt", info.Name, priority), null, (_, _) =>
                    {
                        using var update = RoleUpdateInfo.Alloc(_window.Ship);
                            foreach (var part in _window.Ship.Rules.Parts)
                            {
                                foreach (var info in part.PriorityInfos)
                                {
                                    // Entries match when their names render to equal strings, not
                                    // by key. For example, two parts with an entry named the same
                                    // way are both updated.
                                    if (info.Name.ToString() == _info.Name.ToString()) {
                                        update.SetPriority(_window.Role, info.Key, priority);
                                    }
                                }
                            }
                        _window.Ship.RoleHistory.RegisterUpdate(update);
                        _window.Game.NetManager.EnqueueInput(new MPUpdateRoleInput(update));
                        _window.Ship.Metadata.HasUnsavedChanges = true;
                    });

                    // Like the item above, but limited to parts in this row's editor group.
                    if (groupID.HasValue)
                    {
                        var groupKey = GameApp.Rules.Game.GameGui.Build.EditorGroups[groupID.Value].NameKey.ToString();
                        
                        // Sets all similarly named priorities (i.e. power priorities) in this group to this priority.
                        menu.AddItem(Strings.KeyStringFmt("RoleEditor/SetAllTypePrioritiesOfTypeInGroupFmt", 
                            _info.Name, groupKey, priority), 
                            null, (_, _) =>
                            {
                                using var update = RoleUpdateInfo.Alloc(_window.Ship);
                                bool IsPartInSameGroup(PartRules part) => part.EditorGroups != null && part.EditorGroups.Contains(groupID.Value); 

                                foreach (var part in _window.Ship.Rules.Parts)
                                {
                                    if (IsPartInSameGroup(part))
                                    {
                                        foreach (var info in part.PriorityInfos)
                                        {
                                            if (info.Name.ToString() == _info.Name.ToString()) {
                                                update.SetPriority(_window.Role, info.Key, priority);
                                            }
                                        }
                                    }
                                }

                                _window.Ship.RoleHistory.RegisterUpdate(update);
                                _window.Game.NetManager.EnqueueInput(new MPUpdateRoleInput(update));
                                _window.Ship.Metadata.HasUnsavedChanges = true;
                            });
                    }
                    
                    // The menu opens near the cursor on this widget's root.
                    menu.ShowNearCursor(Root);
                }, WidgetRules.Instance.RightClickCursor);
            }

            // The entry name fills the space left after the docked buttons. It is left-padded by
            // 10 and clipped when it is too long.
            var nameWidget = new Label
            {
                AnchorRect = AnchorPresets.Fill,
                TextProvider = info.Name,
                TextRenderer =
                {
                    FontSize = 14,
                    HAlignment = HAlignment.Left,
                    OversizeMode = OversizeMode.HideOverflow,
                    Padding = new Borders(10f, 0f, 0f, 0f),
                    Clip = true
                }
            };
            AddChild(nameWidget);

            // Animates location changes over 0.1 seconds.
            WidgetRules.AddWidgetLocationTweens(this, 0.1f);
            
            this.BeforeInputWhileActive(OnUpdatePriorityState);
        }
        
        /// <summary>
        /// Indexed by priority value, 0 to 10, matching the creation loop.
        /// </summary>
        private readonly ListItem[] _priorityBtns = new ListItem[11];

        private readonly RoleEditWindow _window;
        private readonly PriorityInfo _info;

        /// <summary>
        /// Uses the role's stored priority for this key, or the entry's DefaultPriority when the
        /// role has none. It then selects only the button at that index, so for priority 7 only
        /// _priorityBtns[7] is selected and a value outside 0 to 10 selects none. Each button is
        /// also made input-active on every pass.
        /// </summary>
        private void OnUpdatePriorityState(object? sender, EventArgs e)
        {
            if (!_window.Role.Priorities.TryGetValue(_info.Key, out var priority))
            {
                priority = _info.DefaultPriority;
            }

            for (var i = 0; i < _priorityBtns.Length; i++)
            {
                var btn = _priorityBtns[i];
                btn.SelfInputActive = true;
                btn.IsSelected = priority == i;
            }
        }
    }

    /// <summary>
    /// Row of ten buttons for the role's assignment priority, values 1 to 10. Buttons are colored
    /// from bad to good like the job priorities, and the selection follows Role.AssignmentPriority.
    /// </summary>
    private class AssignmentPriorityWidget : LayoutBox
    {
        public AssignmentPriorityWidget(RoleEditWindow window)
        {
            _window = window ?? throw new ArgumentNullException(nameof(window));

            NineSlice.Flags = NineSliceFlags.None;
            Height = 28f;
            
            for (int i = 1; i <= 10; i++)
            {
                var priority = i;
                
                var li = new ListItem(WidgetRules.Instance.ToolButton)
                {
                    Size = new Vector2(28f),
                    DockMode = DockMode.Left,
                    SelectionController =
                    {
                        EnableSelect = false,
                        EnableDeselect = false
                    },
                    StateNormalNineSlice = { Flags = NineSliceFlags.None },
                    StateNormalTextRenderer = { HAlignment = HAlignment.Center },
                    StateHighlightedTextRenderer = { HAlignment = HAlignment.Center },
                    StatePressedTextRenderer = { HAlignment = HAlignment.Center },
                    StateDisabledTextRenderer = { HAlignment = HAlignment.Center },
                    SelectedTextRenderer = { HAlignment = HAlignment.Center },
                    Text = priority.ToString(),
                    ToolTips =
                    {
                        TextProvider = Strings.KeyString("RoleEditor/AssignmentPriorityTip")
                    }
                };

                var color = Halfling.Graphics.Color.LerpHSVA(WidgetRules.Instance.BadTextColor,
                    WidgetRules.Instance.GoodTextColor, i / 10f);
                li.StateNormalTextRenderer.Color = color;
                li.StateHighlightedTextRenderer.Color = color;
                li.StatePressedTextRenderer.Color = color;
                li.SelectedTextRenderer.Color = color;

                DockedChildren.Add(li);
                // Values start at 1 but the array starts at 0, so priority i is stored at i - 1.
                _priorityBtns[i - 1] = li;

                // The captured local priority, not the loop variable, is the value sent in the
                // update.
                li.Clicked += (_, _) =>
                {
                    using var update = RoleUpdateInfo.Alloc(_window.Ship);
                    update.SetAssignmentPriority(_window.Role, priority);
                    
                    _window.Ship.RoleHistory.RegisterUpdate(update);
                    _window.Game.NetManager.EnqueueInput(new MPUpdateRoleInput(update));
                    _window.Ship.Metadata.HasUnsavedChanges = true;
                };
            }
            
            this.BeforeInputWhileActive(OnUpdatePriorityState);
        }

        private readonly ListItem[] _priorityBtns = new ListItem[10];

        private readonly RoleEditWindow _window;

        /// <summary>
        /// Selects the button whose index plus one equals the role's assignment priority. For
        /// example, priority 3 selects index 2, and a value outside 1 to 10 selects none.
        /// </summary>
        private void OnUpdatePriorityState(object? sender, EventArgs e)
        {
            var priority = _window.Role.AssignmentPriority;
            
            for (var i = 0; i < _priorityBtns.Length; i++)
            {
                var btn = _priorityBtns[i];
                btn.SelfInputActive = true;
                btn.IsSelected = priority == i + 1;
            }
        }
    }
    
    /// <summary>
    /// Assigned in CreateInfoTab. The analyzer warning about undisposed fields is suppressed for
    /// these widget fields.
    /// </summary>
    [SuppressMessage("Compiler", "CA2213:Disposable fields should be disposed")]
    private Halfling.Gui.TextEditField _name;
    
    [SuppressMessage("Compiler", "CA2213:Disposable fields should be disposed")]
    private AssignmentPriorityWidget _assignmentPriority;
    
    [SuppressMessage("Compiler", "CA2213:Disposable fields should be disposed")]
    private ToggleButton _autoFill;
    
    [SuppressMessage("Compiler", "CA2213:Disposable fields should be disposed")]
    private ColorPicker _color;
    
    /// <summary>
    /// Tinted role sprite in the color box; its vertex color is reset from the role on each pass.
    /// </summary>
    private Halfling.Gui.Image _colorSprite;
    
    /// <summary>
    /// Enabled only while CrewToolbox.CopiedRole is set.
    /// </summary>
    private readonly MenuSubCategory _paste;

    /// <summary>
    /// Static, so every RoleEditWindow shares it. Keyed by role ID, so reopening the editor for a
    /// role restores its last rectangle. No shown code removes entries.
    /// </summary>
    private static readonly Dictionary<int, Rect> s_windowLocations = new Dictionary<int, Rect>();

    /// <summary>
    /// Reads the Role back into the controls on each active input pass. The name field is left
    /// alone while it has focus, so text being typed is not overwritten. The paste submenu is
    /// enabled only when a role has been copied.
    /// </summary>
    private void OnUpdateState(object? sender, EventArgs e)
    {
        TitleText = Strings.FormatText("RoleEditor/TitleFmt", Role.Name);

        if (!_name.FocusController.IsFocused)
        {
            _name.Text = Role.Name;
        }
        // Overwrites the picker every pass. During a drag, OnColorChanged has already set
        // Role.Color.Displayed to the new color, so the two agree.
        _color.Color = Role.Color.Displayed;
        _colorSprite.Sprite.VertexColor = Role.Color.Displayed;
        _paste.SelfInputActive = CrewToolbox.CopiedRole != null;
    }

    /// <summary>
    /// Sends a rename only if the text differs and the ship still resolves this role's ID to this
    /// same Role instance. Otherwise the typed name is dropped and the next pass shows the role's
    /// current name.
    /// </summary>
    private void OnNameDefocused(object? sender, EventArgs e)
    {
        if (_name.Text != Role.Name && Ship.Roles.GetRoleByID(Role.ID) == Role)
        {
            using var update = RoleUpdateInfo.Alloc(Ship);
            update.SetRoleName(Role, _name.Text);

            Ship.RoleHistory.RegisterUpdate(update);
            Game.NetManager.EnqueueInput(new MPUpdateRoleInput(update));
            Ship.Metadata.HasUnsavedChanges = true;
        }
    }
    
    /// <summary>
    /// Live preview: replaces Role.Color with the new displayed color and keeps the confirmed one.
    /// It then refreshes crew graphics and crew sources using this role. No update or network input
    /// is made until the change is committed.
    /// </summary>
    private void OnColorChanged(object? sender, ColorEventArgs e)
    {
        Role.Color = new(e.NewColor, Role.Color.Confirmed);
        Ship.Crew.RefreshCrewGraphicsWithRole(Role);
        CrewSource.RefreshSourceColorsWithRole(Ship, Role);
    }

    /// <summary>
    /// Records the final color as an update and plays the role color change sound.
    /// </summary>
    private void OnColorChangeCommitted(object? sender, ColorEventArgs e)
    {
        using var update = RoleUpdateInfo.Alloc(Ship);
        update.SetRoleColor(Role, e.NewColor);

        Ship.RoleHistory.RegisterUpdate(update);
        Game.NetManager.EnqueueInput(new MPUpdateRoleInput(update));
        Ship.Metadata.HasUnsavedChanges = true;
        
        App.Audio.Play(GameApp.Rules.Game.GameGui.Crew.ChangeRoleColorSound, AudioGroups.Effects);
    }

    /// <summary>
    /// Stores a Role.Clone() in the shared CrewToolbox slot that the paste items read and
    /// OnUpdateState checks.
    /// </summary>
    private void OnCopyRoleClicked(object? sender, EventArgs e)
    {
        CrewToolbox.CopiedRole = Role.Clone();
    }
    
    /// <summary>
    /// Copies both basic info and priorities in one update, so the history gets a single
    /// registration. Does nothing when no role has been copied.
    /// </summary>
    private void OnPasteRoleClicked(object? sender, EventArgs e)
    {
        if (CrewToolbox.CopiedRole != null)
        {
            using var update = RoleUpdateInfo.Alloc(Ship);
            update.CopyBasicInfo(CrewToolbox.CopiedRole, Role);
            update.CopyPriorities(CrewToolbox.CopiedRole, Role);
                
            Ship.RoleHistory.RegisterUpdate(update);
            Game.NetManager.EnqueueInput(new MPUpdateRoleInput(update));
            Ship.Metadata.HasUnsavedChanges = true;
        }
    }
    
    /// <summary>
    /// Pastes only the basic info from the copied role. Does nothing when no role has been copied.
    /// </summary>
    private void OnPasteInfoClicked(object? sender, EventArgs e)
    {
        if (CrewToolbox.CopiedRole != null)
        {
            using var update = RoleUpdateInfo.Alloc(Ship);
            update.CopyBasicInfo(CrewToolbox.CopiedRole, Role);
                
            Ship.RoleHistory.RegisterUpdate(update);
            Game.NetManager.EnqueueInput(new MPUpdateRoleInput(update));
            Ship.Metadata.HasUnsavedChanges = true;
        }
    }

    /// <summary>
    /// Pastes only the priorities from the copied role. Does nothing when no role has been copied.
    /// </summary>
    private void OnPastePrioritiesClicked(object? sender, EventArgs e)
    {
        if (CrewToolbox.CopiedRole != null)
        {
            using var update = RoleUpdateInfo.Alloc(Ship);
            update.CopyPriorities(CrewToolbox.CopiedRole, Role);
                
            Ship.RoleHistory.RegisterUpdate(update);
            Game.NetManager.EnqueueInput(new MPUpdateRoleInput(update));
            Ship.Metadata.HasUnsavedChanges = true;
        }
    }

    /// <summary>
    /// Needs no copied role; it reverts this role's priorities to their defaults in one update.
    /// </summary>
    private void OnRevertToDefaultsClicked(object? sender, EventArgs e)
    {
        using var update = RoleUpdateInfo.Alloc(Ship);
        update.RevertPrioritiesToDefault(Role);
                
        Ship.RoleHistory.RegisterUpdate(update);
        Game.NetManager.EnqueueInput(new MPUpdateRoleInput(update));
        Ship.Metadata.HasUnsavedChanges = true;
    }

    /// <summary>
    /// Saves where the window was, keyed by role ID, and detaches it from the root bounds before it
    /// leaves the tree.
    /// </summary>
    /// <summary>
    /// The window is kept within its parent's rect, and reopens where the window for the same role
    /// was last closed.
    /// </summary>
    private void OnParented(object? sender, Halfling.Gui.Components.Hierarchy.ParentEventArgs e)
    {
        // The window is now bounded by the parent's rectangle, replacing the GUI root set in the
        // constructor. A saved rectangle is applied only if one exists for this role ID, so a
        // first open keeps the default placement.
        BoundsProvider = e.Parent.RectProvider;
        if (s_windowLocations.TryGetValue(Role.ID, out var rect))
            ScreenRect = rect;
    }

    private void OnUnparenting(object? sender, Halfling.Gui.Components.Hierarchy.ParentEventArgs e)
    {
        s_windowLocations[Role.ID] = ScreenRect;
        BoundsProvider = null;
    }
}
