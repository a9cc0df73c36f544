/*
 * Builds a career mission log with four parts: a top strip holding a categorize drop list, a sort
 * drop list and an optional local-only toggle; a resizable list on the left made of category
 * groups, each holding one row per mission; and an info panel that shows the selected mission.
 * Missions arrive through the MissionAdded and MissionRemoved events of the main list and of any
 * custom lists. Each one passes the local-only and acceptance filters, goes into a category chosen
 * by the current categorizer or by a custom list's fixed category, and is placed in order by the
 * current comparer. _missionItems maps each shown mission to its row, and the selection manager
 * drives the info panel. Activating the panel, switching the simulation or a change in fame
 * rebuilds the grouping and the order.
 */
using Garvetix.Data;
using Garvetix.Factions;
using Garvetix.GalaxyMap;
using Garvetix.Game;
using Garvetix.Game.Gui;
using Garvetix.Input;
using Halfling;
using Halfling.Collections;
using Halfling.Events;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Graphics.Text;
using Halfling.Gui;
using Halfling.Gui.Animation;
using Halfling.Gui.Components;
using Halfling.Gui.Components.Animation;
using Halfling.Gui.Components.Children;
using Halfling.Gui.Components.Graphics;
using Halfling.Gui.Components.Input;
using Halfling.Gui.Components.Rects;
using Halfling.Gui.Components.Selection;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Components.Toggles;
using Halfling.Gui.Triggers.TweenTriggers;
using Halfling.Pooling;
using Halfling.Timing;
using Garvetix.Gui;
using Garvetix.Localization;
using Garvetix.Modes.Career.Missions.Objectives;
using Garvetix.Modes.Career.Missions.Rewards;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Garvetix.Modes.Career.Missions;

partial class MissionsPanel : LayoutBox, IEnumerable<MissionsPanel.MissionItem>
{
    /// <summary>
    /// Also read for the career mode manager (through a cast), for the simulation passed to
    /// acceptance checks, and for the SwitchedSimulation event.
    /// </summary>
    private readonly GameRoot _game;
    /// <summary>
    /// The main mission source. It is assigned only after both drop lists have selected their first
    /// entry, so the Selected handlers find it null during construction and skip regrouping.
    /// </summary>
    private readonly MissionList _missions;
    private readonly bool _indentNoneCategory;
    /// <summary>
    /// One row per shown mission, keyed by the Mission object. Dictionary.Add throws on a duplicate
    /// key, so a mission may be shown through only one list at a time.
    /// </summary>
    private readonly Dictionary<Mission, MissionItem> _missionItems = [];
    /// <summary>
    /// Extra lists registered through AddCustomMissions, each with a fixed category key, name, sort
    /// value and colour. When the stored Name is null, that list's missions are grouped by the
    /// current categorizer like the main list's.
    /// </summary>
    private readonly Dictionary<MissionList, (object Key, ITextProvider? Name, float Sort, Color? Color)> _customMissionLists = [];
    private readonly DropList _categoryMode, _sortMode;
    /// <summary>
    /// Null unless the constructor was asked for the toggle. Every filter reads it as
    /// `_localOnly?.IsSelected ?? false`, so having no toggle means no filtering.
    /// </summary>
    private readonly ToggleButton? _localOnly;
    private readonly WindowBox<CategoryItem> _missionListBox;
    private readonly SelectionManager _missionsSelectionManager;
    private readonly Label _noMissionsLbl;
    private readonly MissionInfoPanel _missionInfo;
    /// <summary>
    /// Both delegates are assigned only by the Selected handlers of the drop-list entries. The
    /// constructor selects the first entry of each list so that both hold a delegate before any
    /// mission is added.
    /// </summary>
    private Categorizer _categorizer;
    private Comparison<Mission> _comparer;
    /// <summary>
    /// The fame value seen at the last refresh. OnBeforeDraw compares it with the live value to
    /// detect a change.
    /// </summary>
    private int _playerFame;

    /// <summary>
    /// MinSelected is 0, so the selection can be empty. In that case FirstOrDefault returns null
    /// and so does this property.
    /// </summary>
    public MissionItem? SelectedMissionItem
    {
        get =>
            (MissionItem?)_missionsSelectionManager.FirstOrDefault();
    }

    public Mission? SelectedMission
    {
        get { return SelectedMissionItem?.Mission; }
    }

    /// <summary>
    /// These are public delegate fields, not events. They are invoked with this panel as the sender
    /// and the affected mission as the argument.
    /// </summary>
    public EventHandler<Mission> MissionSelected;
    public EventHandler<Mission> MissionDeselected;
    public EventHandler<MissionItem> MissionItemCreated;

    public MissionsPanel(
        GameRoot game,
        MissionList missions,
        ITextProvider noMissionsText,
        bool indentNoneCategory,
        bool localOnlyToggle)
    {
        // All three arguments are required. A null value throws before any widget is built.
        if (game == null)
        {
            throw new ArgumentNullException(nameof(game));
        }

        if (missions == null)
        {
            throw new ArgumentNullException(nameof(missions));
        }
        
        if (noMissionsText == null)
        {
            throw new ArgumentNullException(nameof(noMissionsText));
        }

        _game = game;
        _indentNoneCategory = indentNoneCategory;
        // game.Mode must be a CareerGameModeManager, otherwise the cast throws
        // InvalidCastException. The value read here seeds the fame-change check.
        _playerFame = ((CareerGameModeManager)game.Mode).PlayerFame;

        NineSlice.Flags = 0;

        // A strip 38 units high docked at the top, with 5 units of inner padding. The two drop
        // lists and the toggle split its width by percentage (0–33, 33–66 and 66–100).
        var buttonBox = new SimpleBox
        {
            NineSlice =
            {
                Flags=NineSliceFlags.Bottom|NineSliceFlags.Right,
            },
            Height = 38f,
            DockMode = DockMode.Top,
            Children =
            {
                BorderPadding = new Borders(5f),
            },
        };

        DockedChildren.Add(buttonBox);

        // Categorizer list

        _categoryMode = new DropList
        {
            PercentileRect = new Rect(0, 0, 33, 100),
            Right = -5,
            ToolTips =
            {
                TextProvider = Strings.KeyString("MissionLog/CategorizeTip"),
            },
        };

        // All four button-state renderers parse XML formatting, which matches the formatting
        // enabled on each entry in AddCategorizer.
        _categoryMode.StateNormalTextRenderer.XmlFormatting = true;
        _categoryMode.StateHighlightedTextRenderer.XmlFormatting = true;
        _categoryMode.StatePressedTextRenderer.XmlFormatting = true;
        _categoryMode.StateDisabledTextRenderer.XmlFormatting = true;
        buttonBox.AddChild(_categoryMode);

        // Registration order sets the entry order. AddCustomCategorizer later inserts before the
        // last entry, so the none categorizer stays at the bottom.
        AddCategorizer(Strings.KeyString("MissionLog/CategorizeByMissionType"), CategorizeByMissionType);
        AddCategorizer(Strings.KeyString("MissionLog/CategorizeByFaction"), CategorizeByFaction);
        AddCategorizer(Strings.KeyString("MissionLog/CategorizeByLocation"), CategorizeByLocation);
        AddCategorizer(Strings.KeyString("MissionLog/CategorizeByNone"), CategorizeByNone);

        // Selecting the first entry (mission type) runs its Selected handler, which stores
        // _categorizer. _missions is still null at this point, so RecategorizeMissions is not
        // called.
        _categoryMode.ListBox.Children[0].IsSelected = true;

        // Sort list

        _sortMode = new DropList
        {
            PercentileRect = new Rect(33, 0, 33, 100),
            Right = -5,
            ToolTips =
            {
                TextProvider = Strings.KeyString("MissionLog/SortTip"),
            },
        };

        // XML formatting is enabled on every state renderer here too, the same as for the category
        // drop list.
        _sortMode.StateNormalTextRenderer.XmlFormatting = true;
        _sortMode.StateHighlightedTextRenderer.XmlFormatting = true;
        _sortMode.StatePressedTextRenderer.XmlFormatting = true;
        _sortMode.StateDisabledTextRenderer.XmlFormatting = true;
        buttonBox.AddChild(_sortMode);

        // AddCustomSort appends after these entries, so custom comparers always appear at the end.
        AddSort(Strings.KeyString("MissionLog/SortByNewest"), SortByNewest);
        AddSort(Strings.KeyString("MissionLog/SortByOldest"), SortByOldest);
        AddSort(Strings.KeyString("MissionLog/SortByTier"), SortByTier);
        AddSort(Strings.KeyString("MissionLog/SortByFaction"), SortByFaction);
        AddSort(Strings.KeyString("MissionLog/SortByDistance"), SortByClosest);
        AddSort(Strings.KeyString("MissionLog/SortByTimeRemaining"), SortByTimeRemaining);
        AddSort(Strings.KeyString("MissionLog/SortByMissionType"), SortByMissionType);
        AddSort(Strings.KeyString("MissionLog/SortByRewardMoney"), SortByRewardMoney);
        AddSort(Strings.KeyString("MissionLog/SortByRewardFame"), SortByRewardFame);
        AddSort(Strings.KeyString("MissionLog/SortByRewardReputation"), SortByRewardReputation);
        AddSort(Strings.KeyString("MissionLog/SortByName"), SortByName);

        // This stores SortByNewest as _comparer through the entry's Selected handler.
        // OnMissionAdded reads it when the initial missions are replayed further down.
        _sortMode.ListBox.Children[0].IsSelected = true;

        // Local toggle

        if (localOnlyToggle)
        {
            _localOnly = new ToggleButton
            {
                PercentileRect = new Rect(66, 0, 34, 100),
                TextProvider = Strings.KeyString("MissionLog/LocalOnly"),
                ToolTips =
                {
                    TextProvider = Strings.KeyString("MissionLog/LocalOnlyTip"),
                },
            };

            // Turning the toggle on or off rewalks every list. Non-local rows are removed when it
            // is on, and missions that were filtered out are added back when it is off.
            _localOnly.SelectionChanged += (_, _) => RecategorizeMissions();

            buttonBox.AddChild(_localOnly);
        }

        // Assigned only after both drop lists are filled and selected, so their construction-time
        // Selected handlers skip the regrouping and resorting calls.
        _missions = missions;

        // Mission list and info

        _missionListBox = new WindowBox<CategoryItem>();
        // Copies the shared list-box style, then docks the list on the left at 328 units wide. The
        // user can resize its width between 200 and 500.
        _missionListBox.CopySettingsFrom( WidgetRules.Instance.ListBox );
        _missionListBox.DockMode = DockMode.Left;
        _missionListBox.Width = 328;
        _missionListBox.ResizeController.InnerRectProvider = new PaddedRectProvider(
            _missionListBox.ResizeController.InnerRectProvider,
            new Borders(0, 0, 5, 0));
        _missionListBox.ResizeController.MinSize = new Vector2(200, 0);
        _missionListBox.ResizeController.MaxSize = new Vector2(500, float.MaxValue);
        _missionListBox.NineSlice.Flags = NineSliceFlags.Bottom | NineSliceFlags.Left;
        // The title bar and the raise-on-click behaviour are both switched off for this embedded
        // list.
        _missionListBox.TitleBox.SelfActive = false;
        _missionListBox.RaiseController.SelfActive = false;

        DockedChildren.Add(_missionListBox);

        // A minimum of zero lets the user clear the selection. The selection and deselection
        // callbacks push the chosen mission to the info panel and to the public delegates.
        _missionsSelectionManager = new();
        _missionsSelectionManager.MinSelected = 0;
        _missionsSelectionManager.WidgetSelected += OnMissionSelected;
        _missionsSelectionManager.WidgetDeselected += OnMissionDeselected;

        // Shown inside the list box while no row exists. OnMissionAdded hides it, and
        // OnMissionRemoved shows it again when _missionItems becomes empty.
        _noMissionsLbl = new Label
        {
            AnchorRect = AnchorPresets.Fill,
            TextProvider = noMissionsText,
        };

        _missionListBox.Components.Add(new WidgetSingleChild<Label>(
            _missionListBox.Children.RectProvider, _noMissionsLbl));

        // Starts with no mission, so every section is hidden. A null argument makes the panel copy
        // ScrollBox.Default settings.
        _missionInfo = new MissionInfoPanel(null)
        {
            AnchorRect = AnchorPresets.Fill,
            NineSlice =
            {
                Flags = 0,
            },
        };

        Children.Add(_missionInfo);

        // Bindings

        WeakEventHandler.Subscribe<MissionList, Mission>(_missions, nameof(_missions.MissionAdded), OnMissionAdded, false);
        // Both handlers are attached by event name. They are attached before the replay below, so
        // no mission is missed between the two steps.
        WeakEventHandler.Subscribe<MissionList, Mission>(_missions, nameof(_missions.MissionRemoved), OnMissionRemoved, false);

        // Missions already in the list are fed through OnMissionAdded, so they pass the same
        // local-only and acceptance filters and the same category and order logic as later
        // arrivals.
        foreach (var m in missions)
        {
            OnMissionAdded(missions, m);
        }

        // A simulation switch, activating the panel, and the fame check before each draw are the
        // three automatic triggers for RefreshOrganization.
        WeakEventHandler.Subscribe<GameRoot, EventArgs>(game, nameof(game.SwitchedSimulation), OnSwitchedSimulation, false);
        Activated += OnActivated;
        this.BeforeDrawWhileActive(OnBeforeDraw);
    }

    /// <summary>
    /// Adds another mission source. If key is omitted, the list object itself becomes the category
    /// key, so each such list gets its own group. A null categoryName lets the current categorizer
    /// group that list's missions. The default sort of float.MinValue places its group before every
    /// category with a larger sort value.
    /// </summary>
    public void AddCustomMissions(
        MissionList missions,
        object? key = null,
        ITextProvider? categoryName = null,
        float sort = float.MinValue,
        Color? color = null)
    {
        if (missions == null)
        {
            throw new ArgumentNullException(nameof(missions));
        }

        // This entry must exist before the replay below, because OnMissionAdded looks it up to
        // choose a fixed category. Adding the same list twice throws, since Dictionary.Add rejects
        // duplicate keys.
        _customMissionLists.Add(missions, (key ?? missions, categoryName, sort, color));

        // nameof on _missions only supplies the event names. The subscriptions attach to the
        // custom list passed in.
        WeakEventHandler.Subscribe<MissionList, Mission>(missions, nameof(_missions.MissionAdded), OnMissionAdded, false);
        WeakEventHandler.Subscribe<MissionList, Mission>(missions, nameof(_missions.MissionRemoved), OnMissionRemoved, false);

        foreach (var m in missions)
        {
            OnMissionAdded(missions, m);
        }
    }

    /// <summary>
    /// Inserts at Count - 1, which is just before the last entry. With the four built-in entries,
    /// the first custom categorizer goes to index 3 and a second goes to index 4, so the none entry
    /// stays last each time.
    /// </summary>
    public void AddCustomCategorizer(
        ITextProvider name,
        Categorizer categorizer)
    {
        AddCategorizer(name, categorizer, _categoryMode.ListBox.Children.Count - 1);
    }

    /// <summary>
    /// Appends to the end of the sort drop list. The comparer takes effect only when its entry is
    /// selected.
    /// </summary>
    public void AddCustomSort(
        ITextProvider name,
        Comparison<Mission> comparer)
    {
        AddSort(name, comparer);
    }

    /// <summary>
    /// Order matters: regrouping can add or remove rows, so resorting then reorders every category
    /// with the current comparer. The info panel is refreshed explicitly because its Mission setter
    /// does nothing when the same mission is assigned again.
    /// </summary>
    public void RefreshOrganization()
    {
        RecategorizeMissions();
        ResortMissions();
        _missionInfo.Refresh();
    }

    /// <summary>
    /// Selects the row after m. If m is the last row of its category, the first row of the next
    /// category is selected instead, because IndexOf(curItem) in the next category returns -1, so
    /// index 0 is picked. Nothing happens for the last category or an empty next one. m must
    /// currently be shown, otherwise the dictionary lookup throws KeyNotFoundException.
    /// </summary>
    public void SelectNextMission(Mission m)
    {
        if (m == null)
        {
            throw new ArgumentNullException(nameof(m));
        }

        var curItem = _missionItems[m];

        if (!curItem.Category.SelectNextMission(curItem))
        {
            var index = _missionListBox.Children.IndexOf(curItem.Category) + 1;

            if (index < _missionListBox.Children.Count)
            {
                _missionListBox.Children[index].SelectNextMission(curItem);
            }
        }
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    /// <summary>
    /// Yields rows in display order: categories in list order, then the rows inside each one. Rows
    /// still fading out after removal are yielded too, because they stay children until their fade
    /// ends.
    /// </summary>
    public IEnumerator<MissionItem> GetEnumerator()
    {
        foreach (var cat in _missionListBox.Children)
        {
            foreach (var mission in cat)
            {
                yield return mission;
            }
        }
    }

    /// <summary>
    /// Stores the current fame after refreshing, so the check in OnBeforeDraw does not trigger a
    /// second refresh straight away.
    /// </summary>
    private void OnActivated(object? sender, EventArgs e)
    {
        RefreshOrganization();
        _playerFame = ((CareerGameModeManager)_game.Mode).PlayerFame;
    }

    /// <summary>
    /// Runs before each draw while the panel is active. Any change in player fame since the last
    /// stored value triggers a full RefreshOrganization.
    /// </summary>
    private void OnBeforeDraw(object? sender, EventArgs e)
    {
        var fame = ((CareerGameModeManager)_game.Mode).PlayerFame;
        if (fame != _playerFame)
        {
            RefreshOrganization();
            _playerFame = fame;
        }
    }

    /// <summary>
    /// Missions whose keys are the same reference share a category, since keys are compared with
    /// object ==. A null name gives a group with no header toggle. Groups are ordered by ascending
    /// sort.
    /// </summary>
    internal delegate void Categorizer(
        Mission m,
        out object key,
        out ITextProvider? name,
        out float sort);

    /// <summary>
    /// A null index appends the entry; otherwise it is inserted at that position in the drop list.
    /// </summary>
    private void AddCategorizer(
        ITextProvider name,
        Categorizer categorizer,
        int? index = null)
    {
        var li = new ListItem
        {
            TextProvider = name,
        };

        li.StateNormalTextRenderer.XmlFormatting = true;
        li.StateHighlightedTextRenderer.XmlFormatting = true;
        li.StatePressedTextRenderer.XmlFormatting = true;
        li.StateDisabledTextRenderer.XmlFormatting = true;
        li.SelectedTextRenderer.XmlFormatting = true;

        // The handler captures its own categorizer. The _missions null check skips regrouping
        // while the constructor makes the initial selection.
        li.Selected += (_, _) =>
        {
            _categorizer = categorizer;
            if (_missions != null)
            {
                RecategorizeMissions();
            }
        };

        if (index != null)
        {
            _categoryMode.ListBox.Children.Insert(index.Value, li);
        }
        else
        {
            _categoryMode.AddChild(li);
        }
    }

    /// <summary>
    /// Built the same way as AddCategorizer, but always appended. Selecting the entry stores the
    /// comparer and resorts every category.
    /// </summary>
    private void AddSort(
        ITextProvider name,
        Comparison<Mission> comparer)
    {
        var li = new ListItem
        {
            TextProvider = name,
        };

        li.StateNormalTextRenderer.XmlFormatting = true;
        li.StateHighlightedTextRenderer.XmlFormatting = true;
        li.StatePressedTextRenderer.XmlFormatting = true;
        li.StateDisabledTextRenderer.XmlFormatting = true;
        li.SelectedTextRenderer.XmlFormatting = true;

        li.Selected += (_, _) =>
        {
            _comparer = comparer;
            if (_missions != null)
            {
                ResortMissions();
            }
        };
        _sortMode.AddChild(li);
    }

    /// <summary>
    /// Filters come first: a non-local mission is skipped while local-only is on, and a mission
    /// that cannot be accepted is skipped. sender must be the MissionList that raised the event (or
    /// that was passed directly), because it selects the custom category.
    /// </summary>
    private void OnMissionAdded(object? sender, Mission m)
    {
        if ((_localOnly?.IsSelected ?? false) && !m.IsLocal)
        {
            return;
        }

        if (!CanAcceptMission(m))
        {
            return;
        }

        var list = (MissionList)sender!;

        CategoryItem category;

        // A custom list with a name places its missions in its fixed category with the stored
        // colour. Every other mission goes to the category the current categorizer picks, without
        // a colour.
        if (_customMissionLists.TryGetValue(list, out var custom) && custom.Name != null)
        {
            category = GetCategoryItem(custom.Key, custom.Name, custom.Sort, custom.Color);
        }
        else
        {
            category = GetCategoryItem(m);
        }

        // Rows are indented unless they sit in the none category and indentNoneCategory is false.
        // For example, with "none" grouping and the flag false, rows are flush left; under "by
        // faction" they are indented. The row text takes the category's colour, if it has one.
        var item = new MissionItem(m, category, category.Key != NONE_KEY || _indentNoneCategory, category.TextColor);
        ((ISelectableWidget)item).SelectionManager = _missionsSelectionManager;

        // The row is placed in comparer order inside its category, after any rows that compare
        // equal.
        category.AddMissionItem(item, _comparer);
        _missionItems.Add(m, item);
        MissionItemCreated?.Invoke(this, item);
        _noMissionsLbl.SelfActive = false;
    }

    /// <summary>
    /// Missions that the career mode already holds in its own Missions list always pass. Any other
    /// mission must report that it can be accepted in the current simulation.
    /// </summary>
    private bool CanAcceptMission(Mission m)
    {
        var mode = (CareerGameModeManager)_game.Mode;

        return mode.Missions.Contains(m) || m.CanAccept(_game.Sim);
    }

    /// <summary>
    /// Removing a mission that is not shown does nothing, so repeated calls are harmless.
    /// Deselecting first makes the info panel and MissionDeselected see the removal before the row
    /// is detached from the manager.
    /// </summary>
    private void OnMissionRemoved(object? sender, Mission m)
    {
        if (!_missionItems.TryGetValue(m, out var item))
        {
            return;
        }

        _missionsSelectionManager.DeselectWidget(item);
        ((ISelectableWidget)item).SelectionManager = null;

        // A row fades out only when it is visible and its category still has other visible rows.
        // The last row goes at once, so its category fades out as a whole instead. MissionCount
        // still includes this row, which is why the test is greater than 1.
        if (item.IsActive && item.Category.MissionCount > 1)
        {
            // RemoveIt runs when the fade-out has finished rendering, and only then is the row
            // detached.
            item.RenderingDeactivated += RemoveIt;
            item.SelfActive = false;
        }
        else
        {
            RemoveIt(this, EventArgs.Empty);
        }

        // The map entry is removed straight away, even while the row is still fading. If the
        // mission is added again during the fade, it gets a new row.
        _missionItems.Remove(m);

        if (_missionInfo.Mission == m)
        {
            _missionInfo.Mission = null;
        }

        // Shows the placeholder label again once no mission is left.
        _noMissionsLbl.SelfActive = _missionItems.Count == 0;

        // Detaches the row. If its category then has no visible rows, the category is removed,
        // after its own fade-out if it is active or immediately if not. Rows that are mid-fade are
        // not counted, because MissionCount counts only visible rows.
        void RemoveIt(object? sender, EventArgs e)
        {
            item.Category.RemoveMissionItem(item);
            if (item.Category.MissionCount == 0)
            {
                if (item.Category.IsActive)
                {
                    item.Category.RenderingDeactivated += (_, _) =>
                    {
                        _missionListBox.Children.Remove(item.Category);
                    };
                    item.Category.SelfActive = false;
                }
                else
                {
                    _missionListBox.Children.Remove(item.Category);
                }
            }
        }
    }

    /// <summary>
    /// The info panel follows the selection, and subscribers get the selected mission.
    /// </summary>
    private void OnMissionSelected(object? sender, WidgetEventArgs e)
    {
        var m = ((MissionItem)e.Widget).Mission;
        _missionInfo.Mission = m;
        MissionSelected?.Invoke(this, m);
    }

    /// <summary>
    /// Any deselection clears the info panel and passes the deselected mission to
    /// MissionDeselected.
    /// </summary>
    private void OnMissionDeselected(object? sender, WidgetEventArgs e)
    {
        var m = ((MissionItem)e.Widget).Mission;
        _missionInfo.Mission = null;
        MissionDeselected?.Invoke(this, m);
    }

    private void OnSwitchedSimulation(object? sender, EventArgs e)
    {
        RefreshOrganization();
    }

    /// <summary>
    /// Looks for a visible category whose key is the same reference. Categories that are fading out
    /// are skipped, so a new one is created beside them. A match has its name, sort and colour
    /// overwritten with the given values. Its CategoryName setter throws if a non-null name is
    /// given to a category created without one, so each key must always come either with a name or
    /// without.
    /// </summary>
    private CategoryItem GetCategoryItem(
        object key,
        ITextProvider? name,
        float sort,
        Color? color)
    {
        foreach (var cat in _missionListBox.Children)
        {
            if (cat.SelfActive && cat.Key == key)
            {
                cat.CategoryName = name;
                cat.SortValue = sort;
                cat.TextColor = color;
                return cat;
            }
        }

        // A new category is inserted before the first one with a larger sort value, which puts it
        // after any with equal sort. For example, with sorts [0, 2, 5], a new sort of 2 goes to
        // index 2, between 2 and 5.
        var category = new CategoryItem(key, name, sort, color);
        _missionListBox.Children.Insert(_GetInsertIndex(), category);
        return category;

        int _GetInsertIndex()
        {
            for (var i = 0; i < _missionListBox.Children.Count; i++)
            {
                if (sort < _missionListBox.Children[i].SortValue)
                {
                    return i;
                }
            }

            return _missionListBox.Children.Count;
        }
    }

    /// <summary>
    /// The categorizer path never supplies a colour, so these categories use the expander's default
    /// text colours.
    /// </summary>
    private CategoryItem GetCategoryItem(Mission m)
    {
        _categorizer(m, out var key, out var name, out var sort);
        return GetCategoryItem(key, name, sort, null);
    }

    /// <summary>
    /// The selected mission is recorded first, because removing and re-adding rows can drop the
    /// selection or replace the row that held it.
    /// </summary>
    private void RecategorizeMissions()
    {
        var selected = _missionsSelectionManager.SelectedCount > 0
            ? ((MissionItem)_missionsSelectionManager[0]).Mission
            : null;

        foreach (var m in _missions)
        {
            _Recategorize(m, _missions);
        }

        foreach (var list in _customMissionLists.Keys)
        {
            foreach (var m in list)
            {
                _Recategorize(m, list);
            }
        }

        // Categories are resorted because _Recategorize may have changed sort values; for example,
        // location sorts move as the player travels.
        _missionListBox.Children.Sort((c1, c2) => c1.SortValue.CompareTo(c2.SortValue));

        // The selection is restored on whichever row now shows that mission. If the mission is no
        // longer shown, nothing is selected.
        if (selected != null && _missionItems.TryGetValue(selected, out var selectedItem))
        {
            selectedItem.IsSelected = true;
        }

        // A shown mission that now fails a filter is removed. If its key changed, it is removed
        // and added again, which gives it a new row in another category. Otherwise only its
        // category's name and sort are updated. A mission that is not shown is offered to
        // OnMissionAdded, which checks acceptance again.
        void _Recategorize(Mission m, MissionList list)
        {
            if (_missionItems.TryGetValue(m, out var item))
            {
                if (((_localOnly?.IsSelected ?? false) && !m.IsLocal) || !CanAcceptMission(m))
                {
                    OnMissionRemoved(list, m);
                    return;
                }

                object key;
                ITextProvider? name;
                float sort;

                if (_customMissionLists.TryGetValue(list, out var custom) && custom.Name != null)
                {
                    key = custom.Key;
                    name = custom.Name;
                    sort = custom.Sort;
                }
                else
                {
                    _categorizer(m, out key, out name, out sort);
                }

                // Compared by reference, like every category key.
                if (key != item.Category.Key)
                {
                    OnMissionRemoved(list, m);
                    OnMissionAdded(list, m);
                    return;
                }

                item.Category.CategoryName = name;
                item.Category.SortValue = sort;
            }
            else if (!(_localOnly?.IsSelected ?? false) || m.IsLocal)
            {
                OnMissionAdded(list, m);
            }
        }
    }

    /// <summary>
    /// Resorts the rows inside each category with the current comparer. The order of the categories
    /// themselves is not touched here.
    /// </summary>
    private void ResortMissions()
    {
        foreach (var cat in _missionListBox.Children)
        {
            cat.SortMissions(_comparer);
        }
    }
    
    /// <summary>
    /// One list row: a box holding a right-aligned distance and time label plus a full-size
    /// ListItem that shows the mission name. The list item's selection controller is moved onto
    /// this box.
    /// </summary>
    public class MissionItem : SimpleBox, ISelectableWidget
    {
        private readonly ListItem _item;
        private readonly Label _timeDist;

        /// <summary>
        /// Write-only. It forwards to the inner list item, which changes the selection through that
        /// item's controller.
        /// </summary>
        public bool IsSelected
        {
            set { _item.IsSelected = value; }
        }

        public Mission Mission { get; }
        public CategoryItem Category { get; }

        /// <summary>
        /// Subscriptions are forwarded to the inner list item's DoubleClicked event.
        /// </summary>
        public event EventHandler<EventArgs> DoubleClicked
        {
            add { _item.DoubleClicked += value; }
            remove { _item.DoubleClicked -= value; }
        }

        ISelectionManager? ISelectableWidget.SelectionManager
        {
            set { _item.SelectionController.SelectionManager = value; }
        }

        /// <summary>
        /// Both mission and category are required. textColor may be null, in which case each text
        /// state falls back to the ListItem default colour.
        /// </summary>
        public MissionItem(
            Mission mission,
            CategoryItem category,
            bool indent,
            Color? textColor)
        {
            if (mission == null)
            {
                throw new ArgumentNullException(nameof(mission));
            }

            if (category == null)
            {
                throw new ArgumentNullException(nameof(category));
            }

            Mission = mission;
            Category = category;

            // Rows take the default list item height, and the indent below uses the same height.
            Height = ListItem.Default.Height;
            NineSlice.Flags = NineSliceFlags.None;

            // Gray 12-point shadow text on the right edge, with its width sized from the text and
            // anchored to the right. RefreshDistance fills it in or hides it.
            _timeDist = new Label
            {
                AnchorRect = AnchorPresets.RightStretch,
                AutoSize =
                {
                    AutoWidthMode = AutoSizeMode.ParentOnly,
                    Anchor = new Vector2(1, 0),
                },
                TextRenderer =
                {
                    Color = Color.Gray,
                    Font = WidgetRules.Instance.ShadowFont,
                    FontSize = 12,
                    HAlignment = HAlignment.Right,
                    Clip = true,
                    OversizeMode = OversizeMode.None,
                    Padding = new Borders(5, 1, 5, 0),
                },
            };

            AddChild(_timeDist);

            // Covers the whole row, so the name text sits under the distance label unless its rect
            // is narrowed as done below.
            _item = new ListItem
            {
                PercentileRect = new Rect(0, 0, 100, 100)
            };

            _item.TextProvider = mission.NameAndInfo;

            _item.StateNormalNineSlice.Flags = NineSliceFlags.None;
            _item.StateDisabledNineSlice.Flags = NineSliceFlags.None;

            _item.StateNormalTextRenderer.Clip = true;
            _item.StateNormalTextRenderer.OversizeMode = OversizeMode.ShrinkToFit;
            _item.StateNormalTextRenderer.XmlFormatting = true;
            // Normal, highlighted, pressed and selected states take the category colour. The
            // disabled state keeps its default colour.
            _item.StateNormalTextRenderer.Color = textColor ?? ListItem.Default.StateNormalTextRenderer.Color;

            _item.StateHighlightedTextRenderer.Clip = true;
            _item.StateHighlightedTextRenderer.OversizeMode = OversizeMode.ShrinkToFit;
            _item.StateHighlightedTextRenderer.XmlFormatting = true;
            _item.StateHighlightedTextRenderer.Color = textColor ?? ListItem.Default.StateHighlightedTextRenderer.Color;

            _item.StatePressedTextRenderer.Clip = true;
            _item.StatePressedTextRenderer.OversizeMode = OversizeMode.ShrinkToFit;
            _item.StatePressedTextRenderer.XmlFormatting = true;
            _item.StatePressedTextRenderer.Color = textColor ?? ListItem.Default.StatePressedTextRenderer.Color;

            _item.StateDisabledTextRenderer.Clip = true;
            _item.StateDisabledTextRenderer.OversizeMode = OversizeMode.ShrinkToFit;
            _item.StateDisabledTextRenderer.XmlFormatting = true;

            _item.SelectedTextRenderer.Clip = true;
            _item.SelectedTextRenderer.OversizeMode = OversizeMode.ShrinkToFit;
            _item.SelectedTextRenderer.XmlFormatting = true;
            _item.SelectedTextRenderer.Color = textColor ?? ListItem.Default.SelectedTextRenderer.Color;

            // The controller moves to the row box, but it stays reachable through
            // _item.SelectionController, which the ISelectableWidget setter uses.
            _item.Components.Remove(_item.SelectionController);
            Components.Add(_item.SelectionController);

            AddChild(_item);

            // A mission that is already complete is styled at once. Otherwise the styling waits
            // for the Completed event.
            if (mission.Completion == CompletionState.Completed)
            {
                OnCompleted(null, EventArgs.Empty);
            }
            else
            {
                WeakEventHandler.Subscribe<Mission, EventArgs>(mission, nameof(mission.Completed), OnCompleted, false);
            }

            // Narrows the name text so it stops where the distance label begins. For example, with
            // a 300-wide item and an 80-wide visible label, the text rect ends 80 units earlier.
            // When the label is hidden, the full rect is used.
            var textRectProvider = new SimpleRectProvider(_item.ScreenRect, _item);

            void OnRectChanged(object? sender, EventArgs e)
            {
                var rect = _item.ScreenRect;
                if (_timeDist.SelfActive)
                {
                    rect.Right -= _timeDist.ScreenRect.Width;
                }
                textRectProvider.ScreenRect = rect;
            }

            // The text rect is recomputed whenever the label's size changes, the label shows or
            // hides, or the item's rect changes.
            _timeDist.ScreenRectSizeChanged += OnRectChanged;
            _timeDist.SelfActivated += OnRectChanged;
            _timeDist.SelfDeactivated += OnRectChanged;
            _item.ScreenRectChanged += OnRectChanged;

            _item.StateNormalTextRenderer.RectProvider = textRectProvider;
            _item.StateHighlightedTextRenderer.RectProvider = textRectProvider;
            _item.StatePressedTextRenderer.RectProvider = textRectProvider;
            _item.StateDisabledTextRenderer.RectProvider = textRectProvider;
            _item.SelectedTextRenderer.RectProvider = textRectProvider;

            // Indents the name by one row height in every text state, so rows sit visibly inside
            // their category header.
            if (indent)
            {
                _item.StateNormalTextRenderer.Padding = new Borders(Height, 0, 0, 0);
                _item.StateHighlightedTextRenderer.Padding = new Borders(Height, 0, 0, 0);
                _item.StatePressedTextRenderer.Padding = new Borders(Height, 0, 0, 0);
                _item.StateDisabledTextRenderer.Padding = new Borders(Height, 0, 0, 0);
                _item.SelectedTextRenderer.Padding = new Borders(Height, 0, 0, 0);
            }

            // Position changes animate over 0.2 seconds.
            WidgetRules.AddWidgetLocationTweens(this, 0.2f);

            // When the row is shown or hidden, it fades from transparent and slides in from 10
            // units to the left over 0.2 seconds. It stays static at full weight. Nothing animates
            // while UI animations are switched off.
            Triggers.Add(new WidgetSelfActiveTweenTrigger(
                (widget, weightFunc) =>
                {
                    if (!Settings.UIAnimations)
                    {
                        return;
                    }

                    widget.Animator.AddActiveInfluencer(new ColorInfluencer(
                        Color.TransparentWhite,
                        weightFunc: () => 1 - weightFunc())
                    );
                    widget.Animator.AddActiveInfluencer(new OffsetInfluencer(
                        new Vector2(-10, 0),
                        weightFunc: () => 1 - weightFunc())
                    );
                })
            {
                InTime = 0.2f,
                OutTime = 0.2f,
                DontAnimateAtFull = true,
            });

            // Completed missions turn gray and italic in every state. The disabled state only
            // turns italic.
            void OnCompleted(object? sender, EventArgs eventArgs)
            {
                _item.StateNormalTextRenderer.Color = Color.Gray;
                _item.StateNormalTextRenderer.FontStyle |= FontStyle.Italic;
                _item.StateHighlightedTextRenderer.Color = Color.Gray;
                _item.StateHighlightedTextRenderer.FontStyle |= FontStyle.Italic;
                _item.StatePressedTextRenderer.Color = Color.Gray;
                _item.StatePressedTextRenderer.FontStyle |= FontStyle.Italic;
                _item.StateDisabledTextRenderer.FontStyle |= FontStyle.Italic;
                _item.SelectedTextRenderer.Color = Color.Gray;
                _item.SelectedTextRenderer.FontStyle |= FontStyle.Italic;
            }

            // Distance shenanigans

            RefreshDistance();

            // Distance and time are recomputed before input handling on each active update, so the
            // label follows movement and the countdown.
            this.BeforeInputWhileActive((_, _) => RefreshDistance());
        }

        /// <summary>
        /// Builds text of the form "distance | time", with either part left out. Appending to a
        /// null string yields just the formatted part. With no distance and no time limit, the
        /// label is hidden.
        /// </summary>
        private void RefreshDistance()
        {
            string? text = null;

            var distance = Mission.GetDistanceToClosestObjective();
            if (!float.IsInfinity(distance))
            {
                // The in-system distance is divided by 1000 before formatting.
                text += Strings.FormatText(
                    "MissionLog/DistanceFmt",
                    distance / 1000f);
            }
            else
            {
                // Falls back to the distance to the nearest objective map node, with its own
                // format, when no in-system objective distance is finite.
                distance = Mission.GetDistanceToClosestObjectiveMapNode();
                if (!float.IsInfinity(distance))
                {
                    text += Strings.FormatText(
                        "MissionLog/DistanceLYFmt",
                        distance);
                }
            }

            // A null time remaining means there is no limit, so no time part is added.
            if (Mission.GetTimeRemaining() is { } remaining)
            {
                if (text != null)
                {
                    text += " | ";
                }

                // Fractional seconds round up. For example, 65.3 seconds becomes 66 seconds, which
                // shows as minutes 1 and seconds 6.
                var time = TimeSpan.FromSeconds((double)remaining);

                if (time.Milliseconds > 0)
                {
                    time += TimeSpan.FromSeconds(1);
                }

                var min = time.Minutes;
                var sec = time.Seconds;

                text += Strings.FormatText(
                    "MissionLog/TimeRemainingFmt",
                    min,
                    sec);
            }

            // The label is shown only when there is text, which also resizes the name area through
            // OnRectChanged.
            if (text != null)
            {
                _timeDist.SelfActive = true;
                _timeDist.Text = text;
            }
            else
            {
                _timeDist.SelfActive = false;
            }
        }
    }

    /// <summary>
    /// A group of rows with an optional expander header docked at the top. The rows sit in an inner
    /// box stacked top to bottom, and collapsing the header hides that box.
    /// </summary>
    public class CategoryItem : LayoutBox<
        LayoutBox<MissionItem, Widget>,
        Widget>, IEnumerable<MissionItem>
    {
        private readonly LayoutBox<MissionItem, Widget> _missions;
        private readonly ToggleButton? _toggle;
        /// <summary>
        /// Backing store for TextColor, kept even when there is no toggle to apply it to.
        /// </summary>
        private Color? p_textColor;

        public object Key { get; }

        /// <summary>
        /// Null when the category was created without a name. In that case, setting a non-null name
        /// throws; setting null is allowed.
        /// </summary>
        public ITextProvider? CategoryName
        {
            get { return _toggle?.TextProvider; }
            set
            {
                if (_toggle != null)
                {
                    _toggle.TextProvider = value;
                }
                else
                {
                    if (value != null)
                    {
                        throw new InvalidOperationException(
                            "Cannot set a CategoryItem's name when it was not originally given one.");
                    }
                }
            }
        }

        public float SortValue { get; set; }

        /// <summary>
        /// Applies the colour, or the expander's defaults when null, to the normal, highlighted and
        /// pressed states of the header.
        /// </summary>
        public Color? TextColor
        {
            get
            {
                return p_textColor;
            }
            set
            {
                p_textColor = value;
                if (_toggle != null)
                {
                    _toggle.StateNormalTextRenderer.Color = value ?? ToggleButton.DefaultExpander.StateNormalTextRenderer.Color;
                    _toggle.StateHighlightedTextRenderer.Color = value ?? ToggleButton.DefaultExpander.StateHighlightedTextRenderer.Color;
                    _toggle.StatePressedTextRenderer.Color = value ?? ToggleButton.DefaultExpander.StatePressedTextRenderer.Color;
                }
            }
        }

        /// <summary>
        /// Counts only visible rows, so rows that are fading out after removal are left out.
        /// </summary>
        public int MissionCount
        {
            get =>
                _missions.Children.Count(w => w.SelfActive);
        }

        /// <summary>
        /// The key is required and identifies the group by reference.
        /// </summary>
        public CategoryItem(
            object key,
            ITextProvider? name,
            float sortValue,
            Color? textColor)
        {
            if (key == null)
            {
                throw new ArgumentNullException(nameof(key));
            }

            Key = key;
            SortValue = sortValue;

            NineSlice.Flags = NineSliceFlags.None;
            AutoSize.AutoHeightMode = AutoSizeMode.ParentOnly;

            _missions = new LayoutBox<MissionItem, Widget>
            {
                NineSlice =
                {
                    Flags = NineSliceFlags.None,
                },
                AnchorRect = AnchorPresets.TopStretch,
                AutoSize =
                {
                    AutoHeightMode = AutoSizeMode.ParentOnly,
                },
            };

            // Rows stack from top to bottom, filling the width.
            _missions.Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;
            AddChild(_missions);

            if (name is not null)
            {
                // The header starts selected, which means expanded. Its selection state switches
                // the rows box on and off.
                _toggle = new ToggleButton(ToggleButton.Style.Expander)
                {
                    TextProvider = name,
                    DockMode = DockMode.Top,
                    IsSelected = true,
                };

                _toggle.StateNormalTextRenderer.XmlFormatting = true;
                _toggle.StateHighlightedTextRenderer.XmlFormatting = true;
                _toggle.StatePressedTextRenderer.XmlFormatting = true;
                _toggle.StateDisabledTextRenderer.XmlFormatting = true;

                DockedChildren.Add(_toggle);

                ComponentToggles[_missions] = new SelectionStateToggle(
                    _toggle.SelectionController, true);

                // Collapsing the group deselects its rows, which clears the info panel through the
                // selection manager.
                _toggle.Deselected += (_, _) =>
                {
                    foreach (var m in _missions.Children)
                    {
                        m.IsSelected = false;
                    }
                };
            }

            // Set after the toggle exists, so the colour reaches the header.
            TextColor = textColor;

            // With the transform anchor at (0, 0), the vertical scale below collapses toward that
            // corner.
            _missions.RenderSettings.TransformAnchor = new Vector2(0, 0);

            // The rows box fades and scales its height to zero when collapsed, and back when
            // expanded. StartAtFull means a new group does not animate open.
            _missions.Triggers.Add(new WidgetSelfActiveTweenTrigger(
                (widget, weightFunc) =>
                {
                    if (!Settings.UIAnimations)
                    {
                        return;
                    }

                    widget.Animator.AddActiveInfluencer(new ColorInfluencer(
                        Color.TransparentWhite,
                        weightFunc: () => 1 - weightFunc())
                    );
                    widget.Animator.AddActiveInfluencer(new ScaleInfluencer(
                        new Vector2(1, 0),
                        weightFunc: () => 1 - weightFunc())
                    );
                })
            {
                InTime = 0.2f,
                OutTime = 0.2f,
                DontAnimateAtFull = true,
                StartAtFull = true,
            });

            WidgetRules.AddWidgetLocationTweens(this, 0.2f);

            // The whole category fades and slides in from the left when shown or hidden, using the
            // same animation as rows.
            Triggers.Add(new WidgetSelfActiveTweenTrigger(
                (widget, weightFunc) =>
                {
                    if (!Settings.UIAnimations)
                    {
                        return;
                    }

                    widget.Animator.AddActiveInfluencer(new ColorInfluencer(
                        Color.TransparentWhite,
                        weightFunc: () => 1 - weightFunc())
                    );
                    widget.Animator.AddActiveInfluencer(new OffsetInfluencer(
                        new Vector2(-10, 0),
                        weightFunc: () => 1 - weightFunc())
                    );
                })
            {
                InTime = 0.2f,
                OutTime = 0.2f,
                DontAnimateAtFull = true,
            });
        }

        /// <summary>
        /// Scans backward from the end and inserts after the last row that does not compare
        /// greater. For example, with keys [1, 3, 5] and a new 3, index 3 checks 5 (greater), then
        /// index 2 checks 3 (equal) and stops, giving [1, 3, new 3, 5]. An empty category inserts
        /// at 0.
        /// </summary>
        public void AddMissionItem(
            MissionItem item,
            Comparison<Mission> comparer)
        {
            var index = _missions.Children.Count;

            for (; index > 0; index--)
            {
                if (comparer(_missions.Children[index - 1].Mission, item.Mission) <= 0)
                {
                    break;
                }
            }

            _missions.Children.Insert(index, item);
        }

        public void RemoveMissionItem(MissionItem item)
        {
            _missions.Children.Remove(item);
        }

        /// <summary>
        /// An item from another category gives IndexOf -1, so the first row is selected. Returns
        /// false when there is no following row.
        /// </summary>
        public bool SelectNextMission(MissionItem item)
        {
            var nextIndex = _missions.Children.IndexOf(item) + 1;

            if (nextIndex < _missions.Children.Count)
            {
                _missions.Children[nextIndex].IsSelected = true;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Reorders all rows, including any still fading out.
        /// </summary>
        public void SortMissions(Comparison<Mission> comparer)
        {
            _missions.Children.Sort((m1, m2) => comparer(m1.Mission, m2.Mission));
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        /// <summary>
        /// Enumerates the children directly, in display order.
        /// </summary>
        public IEnumerator<MissionItem> GetEnumerator()
        {
            return _missions.Children.GetEnumerator();
        }
    }

    #region Categorizers

    /// <summary>
    /// Private sentinel keys. They are compared only by reference, so no categorizer result can
    /// collide with them.
    /// </summary>
    private static readonly object
        NONE_KEY = new object(),
        UNKNOWN_KEY = new object(),
        FACTION_NONE_KEY = new object();

    /// <summary>
    /// The mission type's category object is both the key and the source of the name and sort
    /// value.
    /// </summary>
    private static void CategorizeByMissionType(
        Mission m,
        out object key,
        out ITextProvider name,
        out float sort)
    {
        var category = m.Metatype.Category;

        key = category;
        name = category.NameKey;
        sort = category.Sort;
    }

    /// <summary>
    /// Factions are ordered by their position in the rules' faction list. Missions without a
    /// faction share one group, placed after all factions.
    /// </summary>
    private static void CategorizeByFaction(
        Mission m,
        out object key,
        out ITextProvider name,
        out float sort)
    {
        if (m.Faction is { } id)
        {
            var fr = GameApp.Rules.GetFactionRules(id);
            key = fr;
            name = fr.NameKey;
            sort = GameApp.Rules.Factions.IndexOf(fr);
        }
        else
        {
            key = FACTION_NONE_KEY;
            name = Strings.KeyString("Factions/None");
            sort = int.MaxValue;
        }
    }

    /// <summary>
    /// Groups by the nearest objective star system, with the group sort taken from the value
    /// GetClosestObjectiveMapNode reports. The current system uses the local format; other systems
    /// include the distance from FindDistanceTo. Names are XML-escaped because the drop and header
    /// text parse markup. Missions with no objective system go into one group sorted last.
    /// </summary>
    private static void CategorizeByLocation(
        Mission m,
        out object key,
        out ITextProvider? name,
        out float sort)
    {
        var node = m.GetClosestObjectiveMapNode(out sort);
        if (node != null)
        {
            key = node;
            
            if (node == m.Game.CurrentMapNode)
            {
                name = Strings.KeyStringFmt(
                    "MissionLog/StarSystemLocalFmt",
                    StringTools.EscapeForXml(node.Name));
            }
            else
            {
                name = Strings.KeyStringFmt(
                    "MissionLog/StarSystemRemoteFmt",
                    StringTools.EscapeForXml(node.Name),
                    m.Game.Map.Nodes.FindDistanceTo(node, true));
            }
        }
        else
        {
            key = UNKNOWN_KEY;
            name = Strings.KeyString("MissionLog/StarSystemNone");
            sort = float.PositiveInfinity;
        }
    }

    /// <summary>
    /// Puts every mission into a single group with no name, and therefore no header. Rows in it are
    /// indented only if the constructor flag asks for it.
    /// </summary>
    private static void CategorizeByNone(
        Mission m,
        out object key,
        out ITextProvider? name,
        out float sort)
    {
        key = NONE_KEY;
        name = null;
        sort = 0;
    }

    #endregion

    #region Comparers

    /// <summary>
    /// Compares display names with the current culture's rules.
    /// </summary>
    private static int SortByName(
        Mission m1,
        Mission m2)
    {
        return string.Compare(
            m1.Name.ToString(),
            m2.Name.ToString(),
            StringComparison.CurrentCulture);
    }

    /// <summary>
    /// Missions with a higher CreationTick come first. Ties fall back to tier order.
    /// </summary>
    private static int SortByNewest(
        Mission m1,
        Mission m2)
    {
        var result = m2.CreationTick.CompareTo(m1.CreationTick);

        if (result != 0)
        {
            return result;
        }

        return SortByTier(m1, m2);
    }

    /// <summary>
    /// Ascending CreationTick. Ties use tier order with the arguments swapped, so the tie-break
    /// runs the other way to SortByNewest.
    /// </summary>
    private static int SortByOldest(
        Mission m1,
        Mission m2)
    {
        var result = m1.CreationTick.CompareTo(m2.CreationTick);

        if (result != 0)
        {
            return result;
        }

        return SortByTier(m2, m1);
    }

    /// <summary>
    /// Compares the maximum tier first, then the minimum, both ascending. For example, 1–3 against
    /// 2–3 ties on the maximum, and 1 &lt; 2 puts the first mission ahead. Full ties fall through
    /// to SortByClosest. Missions with a tier range come before missions without one, and two
    /// missions without a range compare equal.
    /// </summary>
    private static int SortByTier(
        Mission m1,
        Mission m2)
    {
        if (m1.GetTierRange(m1.Game.Sim) is { } t1)
        {
            if (m2.GetTierRange(m2.Game.Sim) is { } t2)
            {
                var result = t1.Max.CompareTo(t2.Max);

                if (result != 0)
                {
                    return result;
                }

                result = t1.Min.CompareTo(t2.Min);

                if (result != 0)
                {
                    return result;
                }

                return SortByClosest(m1, m2);
            }

            return -1;
        }

        if (m2.GetTierRange(m2.Game.Sim) is { })
        {
            return 1;
        }

        return 0;
    }

    /// <summary>
    /// Orders by the position of the mission's faction ID in the rules' faction list. Missions with
    /// no faction use int.MaxValue and so come last.
    /// </summary>
    private static int SortByFaction(
        Mission m1,
        Mission m2)
    {
        int _GetFactionSort(Mission m)
        {
            if (m.Faction is { } faction)
            {
                return GameApp.Rules.Factions.FindIndex(fr => fr.ID == faction);
            }

            return int.MaxValue;
        }

        return _GetFactionSort(m1).CompareTo(_GetFactionSort(m2));
    }

    /// <summary>
    /// Compares star-map distance first, then in-system distance. Two infinite distances compare
    /// equal.
    /// </summary>
    private static int SortByClosest(
        Mission m1,
        Mission m2)
    {
        var d1 = m1.GetDistanceToClosestObjectiveMapNode();
        var d2 = m2.GetDistanceToClosestObjectiveMapNode();

        var result = d1.CompareTo(d2);

        if (result != 0)
        {
            return result;
        }

        d1 = m1.GetDistanceToClosestObjective();
        d2 = m2.GetDistanceToClosestObjective();

        return d1.CompareTo(d2);
    }

    /// <summary>
    /// Missions with no time limit use Time.MaxValue, so they sort after every timed mission.
    /// </summary>
    private static int SortByTimeRemaining(
        Mission m1,
        Mission m2)
    {
        var t1 = m1.GetTimeRemaining() ?? Time.MaxValue;
        var t2 = m2.GetTimeRemaining() ?? Time.MaxValue;

        return t1.CompareTo(t2);
    }

    /// <summary>
    /// Ascending by the mission type category's sort value, the same value CategorizeByMissionType
    /// uses to order groups.
    /// </summary>
    private static int SortByMissionType(
        Mission m1,
        Mission m2)
    {
        return m1.Metatype.Category.Sort.CompareTo(m2.Metatype.Category.Sort);
    }

    /// <summary>
    /// Larger money rewards come first, using each mission's reward sort value.
    /// </summary>
    private static int SortByRewardMoney(
        Mission m1,
        Mission m2)
    {
        var m1Reward = m1.GetRewardSortValue(Reward.SortValueType.Money);
        var m2Reward = m2.GetRewardSortValue(Reward.SortValueType.Money);
        
        return m2Reward.CompareTo(m1Reward); // Descending
    }
    
    /// <summary>
    /// Larger fame rewards come first.
    /// </summary>
    private static int SortByRewardFame(
        Mission m1,
        Mission m2)
    {
        var m1Reward = m1.GetRewardSortValue(Reward.SortValueType.Fame);
        var m2Reward = m2.GetRewardSortValue(Reward.SortValueType.Fame);
        
        return m2Reward.CompareTo(m1Reward); // Descending
    }
    
    /// <summary>
    /// Larger reputation rewards come first.
    /// </summary>
    private static int SortByRewardReputation(
        Mission m1,
        Mission m2)
    {
        var m1Reward = m1.GetRewardSortValue(Reward.SortValueType.Reputation);
        var m2Reward = m2.GetRewardSortValue(Reward.SortValueType.Reputation);

        return m2Reward.CompareTo(m1Reward); // Descending
    }

    #endregion

    private partial class MissionInfoPanel : ScrollBox
    {
        /// <summary>
        /// Each section is created hidden. Refresh and RefreshLocation show or hide each one to
        /// match the current mission.
        /// </summary>
        private readonly Image _factionIcon;
        private readonly Label _name, _desc;
        private readonly LayoutBox<Label, Widget> _enemyFactionWarnings;
        private readonly Label _tier, _objectivesHeader;
        private readonly LayoutBox<Label, Widget> _objectiveDisplayLines;
        private readonly Label _rewardsHeader;
        private readonly LayoutBox<Label, Widget> _rewardDisplayLines;
        private readonly Label _locationHeader, _location, _distance;

        /// <summary>
        /// Backing field for Mission. Through the setter it also decides which mission the
        /// objective-lines handler is attached to.
        /// </summary>
        private Mission? p_mission;

        /// <summary>
        /// Lays out, top to bottom: the faction icon beside the mission name, the description, the
        /// enemy-faction warnings, the tier, the objectives, the rewards and the location. Every
        /// part starts hidden; <see cref="Refresh"/> shows the parts the mission has.
        /// </summary>
        public MissionInfoPanel(ScrollBox? copySettingsFrom)
            : base(copySettingsFrom ?? Default)
        {
            // Sections stack from top to bottom with 10 units of border and 6 units between
            // widgets.
            Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;
            Children.BorderPadding = new Borders(10, 10, 10, 10);
            Children.WidgetPadding = new(6, 6);

            // Hidden, top-aligned, word-wrapping labels that parse XML formatting. header switches
            // them to bold.
            Label CreateLabel(bool header = false) => new Label
            {
                SelfActive = false,
                AutoSize = { AutoHeightMode = AutoSizeMode.ParentOnly },
                TextRenderer =
                {
                    HAlignment = HAlignment.Left,
                    VAlignment = VAlignment.Top,
                    InternalLineAlignment = VAlignment.Top,
                    XmlFormatting = true,
                    OversizeMode = OversizeMode.Word,
                    FontStyle = header ? FontStyle.Bold : FontStyle.Regular,
                },
            };

            // Hidden containers whose height follows their stacked label rows, with 2 units of gap
            // between rows.
            LayoutBox<Label, Widget> CreateLineBox() => new LayoutBox<Label, Widget>
            {
                SelfActive = false,
                AutoSize = { AutoHeightMode = AutoSizeMode.VerticalLayout },
                Children =
                {
                    LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom,
                    WidgetPadding = new(2, 2),
                },
            };

            // Title row: the faction icon on the left, the name filling the rest.
            _factionIcon = new Image
            {
                SelfActive = false,
                Size = new Vector2(64, 64),
            };
            _name = CreateLabel();
            // The name is vertically centred, so it lines up with the icon when the icon's minimum
            // height is applied in Refresh.
            _name.TextRenderer.FontSize = 20;
            _name.TextRenderer.VAlignment = VAlignment.Center;
            var titleRow = new LayoutBox
            {
                AutoSize = { AutoHeightMode = AutoSizeMode.VerticalLayout },
                Children = { LayoutAlgorithm = LayoutAlgorithms.StretchLeftToRight, WidgetPadding = new(6, 0) },
            };
            titleRow.AddChild(_factionIcon);
            titleRow.AddChild(_name);
            AddChild(titleRow);

            _desc = CreateLabel();
            AddChild(_desc);

            _enemyFactionWarnings = CreateLineBox();
            AddChild(_enemyFactionWarnings);

            _tier = CreateLabel();
            AddChild(_tier);

            _objectivesHeader = CreateLabel(header: true);
            _objectivesHeader.TextProvider = Strings.KeyString("MissionLog/Objectives");
            AddChild(_objectivesHeader);
            _objectiveDisplayLines = CreateLineBox();
            AddChild(_objectiveDisplayLines);

            _rewardsHeader = CreateLabel(header: true);
            _rewardsHeader.TextProvider = Strings.KeyString("MissionLog/Rewards");
            AddChild(_rewardsHeader);
            _rewardDisplayLines = CreateLineBox();
            AddChild(_rewardDisplayLines);

            _locationHeader = CreateLabel(header: true);
            _locationHeader.TextProvider = Strings.KeyString("MissionLog/Location");
            AddChild(_locationHeader);
            _location = CreateLabel();
            // Location and distance labels become clickable. Each stores in UserData the action
            // that AddFocusClick calls on click.
            AddFocusClick(_location);
            _location.UserData = (Action<GameRoot>)OnLocationFocusClicked;
            AddChild(_location);
            _distance = CreateLabel();
            AddFocusClick(_distance);
            _distance.UserData = (Action<GameRoot>)OnDistanceFocusClicked;
            AddChild(_distance);
        }

        /// <summary>
        /// Assigning the same reference does nothing. Otherwise, the handler is detached from the
        /// old mission, the panel is refreshed for the new one, and the handler is attached to it.
        /// </summary>
        public Mission? Mission
        {
            get { return p_mission; }
            set
            {
                if (!ReferenceEquals(value, p_mission))
                {
                    if (p_mission != null)
                    {
                        p_mission.ObjectiveDisplayLinesChanged -= OnObjectiveDisplayLinesChanged;
                    }

                    p_mission = value;
                    Refresh();

                    if (p_mission != null)
                    {
                        p_mission.ObjectiveDisplayLinesChanged += OnObjectiveDisplayLinesChanged;
                    }
                }
            }
        }

        public void Refresh()
        {
            if (Mission != null)
            {
                // Asks the mission to refresh its objective lines before they are read further
                // down.
                Mission.RefreshObjectiveDisplayLines();

                if (Mission.Faction is {} id)
                {
                    var faction = GameApp.Rules.GetFactionRules(id);
                    _factionIcon.Sprite.CopySpriteFrom(faction.Icon);
                    _factionIcon.ToolTips.TextProvider = faction.NameKey;
                    _factionIcon.SelfActive = true;
                    // With the 64-unit icon, the name is at least 44 units tall.
                    _name.AutoSize.MinHeight = _factionIcon.Width - 20;
                }
                else
                {
                    _factionIcon.SelfActive = false;
                    _name.AutoSize.MinHeight = 0;
                }

                _name.TextProvider = Mission.Name;
                _name.SelfActive = true;

                _desc.TextProvider = Mission.Description;
                _desc.SelfActive = _desc.TextProvider != null;

                // A pooled temporary list, returned when the using scope ends.
                using var potentialEnemies =
                    TempList<ID<FactionRules>>.Alloc();
                
                Mission.GetEnemyFactions(Mission.Game.Sim, potentialEnemies);

                // Warning labels are rebuilt from scratch on every refresh, one bold label per
                // potential enemy faction.
                _enemyFactionWarnings.Children.Clear();

                if (potentialEnemies.Count > 0)
                {
                    _enemyFactionWarnings.SelfActive = true;

                    foreach (var factionId in potentialEnemies)
                    {
                        var faction = GameApp.Rules.GetFactionRules(factionId);

                        var lbl = new Label
                        {
                            AutoSize =
                            {
                                AutoHeightMode = AutoSizeMode.ParentOnly,
                            },
                            TextProvider = Strings.KeyStringFmt(
                                "MissionLog/EnemyFactionWarningFmt",
                                faction.NameKey),
                            TextRenderer =
                            {
                                HAlignment = HAlignment.Left,
                                OversizeMode = OversizeMode.Word,
                                Color = WidgetRules.Instance.BadTextColor,
                                FontStyle = FontStyle.Bold,
                            },
                        };

                        _enemyFactionWarnings.AddChild(lbl);
                    }
                }
                else
                {
                    _enemyFactionWarnings.SelfActive = false;
                }

                // The tier line appears only when the mission reports a tier range for the current
                // simulation.
                if (Mission.GetTierRange(Mission.Game.Sim) is { } tierRange)
                {
                    _tier.SelfActive = true;
                    _tier.TextProvider = Strings.KeyStringFmt("MissionLog/TierFmt", tierRange.ToXmlTierString());
                    _tier.SelfActive = true;
                }
                else
                {
                    _tier.SelfActive = false;
                    _tier.TextProvider = null;
                }

                // Calling the objective-lines handler directly reuses its code to build the
                // objective labels.
                OnObjectiveDisplayLinesChanged(Mission, EventArgs.Empty);

                // Reward labels are also rebuilt each time. Each line gets its tooltip, shown
                // through the game GUI's left tooltip display.
                _rewardDisplayLines.Children.Clear();

                using var rewardDisplayLines =
                    TempList<(ITextProvider text, ITextProvider tip)>.Alloc();

                Mission.GetRewardDisplayLines(rewardDisplayLines);

                foreach (var (text, tip) in rewardDisplayLines)
                {
                    var lbl = new Label
                    {
                        AutoSize =
                        {
                            AutoHeightMode = AutoSizeMode.ParentOnly
                        },
                        TextProvider = text,
                        ToolTips =
                        {
                            TextProvider = tip,
                        },
                        ToolTipDisplay = Mission.Game.Gui.ToolTipLabelLeft,
                        TextRenderer =
                        {
                            HAlignment = HAlignment.Left,
                            VAlignment = VAlignment.Top,
                            InternalLineAlignment = VAlignment.Top,
                            XmlFormatting = true,
                            OversizeMode = OversizeMode.Word,
                            Padding = new Borders(6, 0, 0, 0),
                        },
                    };

                    _rewardDisplayLines.AddChild(lbl);
                }

                // The rewards header is shown exactly when at least one reward line exists.
                _rewardDisplayLines.SelfActive =
                    rewardDisplayLines.Count > 0;
                _rewardsHeader.SelfActive =
                    _rewardDisplayLines.SelfActive;

                RefreshLocation();
            }
            else
            {
                // With no mission, every section is hidden and the labels are emptied.
                _name.SelfActive = false;
                _name.TextProvider = null;

                _desc.SelfActive = false;
                _desc.TextProvider = null;

                _enemyFactionWarnings.Children.Clear();
                _enemyFactionWarnings.SelfActive = false;

                _tier.SelfActive = false;

                _objectivesHeader.SelfActive = false;
                _objectiveDisplayLines.Children.Clear();
                _objectiveDisplayLines.SelfActive = false;

                _rewardsHeader.SelfActive = false;
                _rewardDisplayLines.Children.Clear();
                _rewardDisplayLines.SelfActive = false;

                _locationHeader.SelfActive = false;
                _location.SelfActive = false;
                _distance.SelfActive = false;
            }
        }

        /// <summary>
        /// Requires a non-null Mission. It shows the nearest objective system and, when finite, the
        /// in-system distance to the nearest objective; with no system, all three location widgets
        /// are hidden.
        /// </summary>
        private void RefreshLocation()
        {
            var node = Mission!.GetClosestObjectiveMapNode(out _);

            if (node != null)
            {
                _locationHeader.SelfActive = true;
                _location.SelfActive = true;

                // The current system uses the local icon format, and any other system adds its
                // distance through FindDistanceTo.
                if (node == (Mission!.Game as GameRoot)!.CurrentMapNode)
                {
                    _location.TextProvider = Strings.KeyStringFmt(
                        "MissionLog/StarSystemLocalIconFmt",
                        StringTools.EscapeForXml(node.Name));
                }
                else
                {
                    _location.TextProvider = Strings.KeyStringFmt(
                        "MissionLog/StarSystemRemoteIconFmt",
                        StringTools.EscapeForXml(node.Name),
                        Mission.Game.Map.Nodes.FindDistanceTo(node, true));
                }

                // Divided by 1000 before formatting, the same scaling as in the row label.
                var distance = Mission.GetDistanceToClosestObjective();
                if (!float.IsInfinity(distance))
                {
                    _distance.SelfActive = true;
                    _distance.Text = Strings.FormatText(
                        "MissionLog/DistanceIconFmt",
                        distance / 1000f);
                }
                else
                {
                    _distance.SelfActive = false;
                }
            }
            else
            {
                _locationHeader.SelfActive = false;
                _location.SelfActive = false;
                _distance.SelfActive = false;
            }
        }

        /// <summary>
        /// Labels are reused instead of rebuilt. For example, with 3 labels and 5 lines, the first
        /// loop updates 3 and the second creates 2. With 5 labels and 2 lines, 2 are updated and
        /// indices 4 down to 2 are removed.
        /// </summary>
        private void OnObjectiveDisplayLinesChanged(object? sender, EventArgs e)
        {
            using var lines =
                TempList<Objective.DisplayLine>.Alloc();

            Mission!.GetObjectiveDisplayLines(lines);

            // Update existing labels and create new ones
            for (var i = 0; i < Math.Min(_objectiveDisplayLines.Children.Count, lines.Count); i++)
            {
                SetupLabel(_objectiveDisplayLines.Children[i], lines[i]);
            }

            for (var i = _objectiveDisplayLines.Children.Count; i < lines.Count; i++)
            {
                var line = lines[i];
                var lbl = new Label
                {
                    AutoSize =
                    {
                        AutoHeightMode = AutoSizeMode.ParentOnly
                    },
                    TextRenderer =
                    {
                        HAlignment = HAlignment.Left,
                        VAlignment = VAlignment.Top,
                        InternalLineAlignment = VAlignment.Top,
                        XmlFormatting = true,
                        OversizeMode = OversizeMode.Word,
                        Padding = new Borders(5, 0, 5, 0),
                    },
                };

                // New objective labels become clickable. SetupLabel stores the line's focus action
                // in UserData.
                AddFocusClick(lbl);
                _objectiveDisplayLines.AddChild(lbl);
                SetupLabel(lbl, line);
            }

            // Remove extra labels
            for (var i = _objectiveDisplayLines.Children.Count - 1; i >= lines.Count; i--)
            {
                // Removes from the end, so the remaining indices stay valid.
                _objectiveDisplayLines.Children.RemoveAt(i);
            }

            // The objectives header is shown exactly when at least one line exists.
            _objectiveDisplayLines.SelfActive = _objectiveDisplayLines.Children.Count > 0;
            _objectivesHeader.SelfActive = _objectiveDisplayLines.SelfActive;
        }

        /// <summary>
        /// Adds hover and pressed backgrounds, copied from the list item styles and switched on by
        /// the label's input state, at the front of the label's components. Any click calls the
        /// Action&lt;GameRoot&gt; in UserData with the mission's game and shows the focus cursor. A
        /// null UserData makes the click do nothing.
        /// </summary>
        private void AddFocusClick(Label lbl)
        {
            var iic = new WidgetInputStateController();

            lbl.Components.Add(iic);

            var highlightStyle = new WidgetNineSlice(lbl);
            highlightStyle.CopySettingsFrom(
                ListItem.Default.StateHighlightedNineSlice);

            lbl.ComponentToggles[highlightStyle] = new InputStateToggle(
                iic,
                InputState.Hovered);

            lbl.Components.Insert(0, highlightStyle);

            var pressedStyle = new WidgetNineSlice(lbl);
            pressedStyle.CopySettingsFrom(
                ListItem.Default.StatePressedNineSlice);

            lbl.ComponentToggles[pressedStyle] = new InputStateToggle(
                iic,
                InputState.Pressed);

            lbl.Components.Insert(1, pressedStyle);

            lbl.ConfigureAltClick(
                Inputs.General.UIAnyClick,
                (_, _) =>
                {
                    ((Action<GameRoot>?)lbl.UserData)?.Invoke(Mission!.Game);
                },
                GameApp.Rules.Simulation.SimGui.FocusModeCursor,
                false);
        }

        /// <summary>
        /// The text is wrapped in a format chosen by the line's state; any other state throws
        /// ArgumentOutOfRangeException. The hit shape makes the label respond only while the line
        /// is in progress and its CanFocus callback returns true.
        /// </summary>
        private void SetupLabel(Label lbl, Objective.DisplayLine line)
        {
            lbl.TextProvider = line.State switch
            {
                CompletionState.InProgress => Strings.KeyStringFmt("Objectives/InProgressFmt", line.Text),
                CompletionState.Completed => Strings.KeyStringFmt("Objectives/CompletedFmt", line.Text),
                CompletionState.Failed => Strings.KeyStringFmt("Objectives/FailedFmt", line.Text),
                _ => throw new ArgumentOutOfRangeException("State", line.State, null)
            };

            lbl.CustomShapeFunc = (widget, loc) =>
                widget.ScreenRect.Contains(loc) &&
                    line.State == CompletionState.InProgress &&
                    (line.CanFocus?.Invoke(Mission!.Game) ?? false);
            // Read by the click handler from AddFocusClick.
            lbl.UserData = line.OnFocused;
        }

        /// <summary>
        /// Repeats the per-mission refreshes for objective lines and location whenever it runs
        /// while a mission is shown.
        /// </summary>
        private void OnBeforeDraw(object? sender, EventArgs e)
        {
            if (Mission != null)
            {
                Mission.RefreshObjectiveDisplayLines();
                RefreshLocation();
            }
        }

        /// <summary>
        /// Opens the map, awaits input ticks until the map is fully displayed (display factor 1),
        /// and then centres the view on the nearest objective system. Nothing happens when the
        /// mission has no such system.
        /// </summary>
        private async void OnLocationFocusClicked(GameRoot game)
        {
            var node = Mission!.GetClosestObjectiveMapNode(out var _);

            if (node != null)
            {
                game.ShowMap = true;

                while (game.MapDisplayFactor < 1)
                {
                    await game.UntilInput();
                }

                game.Map.ViewController.FocusOn(node);
            }
        }

        /// <summary>
        /// Builds the display lines of the nearest objective and runs the focus action of the first
        /// line that is in progress and can be focused. If there is no objective or no such line,
        /// nothing happens.
        /// </summary>
        private void OnDistanceFocusClicked(GameRoot game)
        {
            var obj = Mission!.GetClosestObjective(out _);

            if (obj != null)
            {
                using var lines =
                    TempList<Objective.DisplayLine>.Alloc();

                obj.GetDisplayLines(lines, game, Mission!.Completion);

                foreach (var line in lines)
                {
                    if (line.State == CompletionState.InProgress)
                    {
                        if (line.CanFocus?.Invoke(game) ?? false)
                        {
                            line.OnFocused(game);
                            return;
                        }
                    }
                }
            }
        }
    }
}
