/*
 * Builds the mission log page: a MissionsPanel listing the career missions, extra grouping and
 * sorting by tracked state, a pair of toggle buttons on each row, an alt-click context menu, and a
 * bottom bar that acts on the selected mission. Track and untrack call the MissionManager
 * directly, and tracking is capped by the rules. Abandoning is sent as an MPAbandonMissionInput
 * through the network manager and only takes effect when that input executes. Row and bar buttons
 * keep in step with each mission's Tracked and Untracked events.
 */
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Gui;
using Garvetix.Input;
using Garvetix.Localization;
using Halfling.Events;
using Halfling.Gui;
using Halfling.Gui.Components.Rects;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Dialogs;
using Halfling.Input;
using Halfling.Network;
using Halfling.Serialization;
using System;
using System.Diagnostics.CodeAnalysis;

namespace Garvetix.Modes.Career.Missions
{
    internal class MissionLogTab
    {
        /// <summary>
        /// Plain objects used only as group keys; since they have no value equality, each one
        /// stands for its group by identity.
        /// </summary>
        private static readonly object TRACKED_KEY = new();
        private static readonly object UNTRACKED_KEY = new();

        public MissionsGuiRules Rules => GameMode.Rules.Gui.Missions;
        public GameRoot Game { get; }
        public CareerGameModeManager GameMode => (CareerGameModeManager)Game.Mode;

        private readonly MissionsPanel _missionsPanel;
        private readonly SimpleBox _missionButtonsBox;
        private readonly ImageButton _trackBtn;
        private readonly ImageButton _untrackBtn;

        public MissionManager Missions => GameMode.Missions;

        public MissionLogTab(ScrollBox pageBox, GameRoot game)
        {
            ArgumentNullException.ThrowIfNull(pageBox);
            ArgumentNullException.ThrowIfNull(game);

            Game = game;

            pageBox.ScrollBarController.ShowVertical = ScrollBarShowMode.SelfAndContents;
            pageBox.ScrollBarController.ShowHorizontal = ScrollBarShowMode.SelfAndContents;

            _missionsPanel = new(game, Missions,
                Strings.KeyString("MissionLog/NoMissions"), true, true)
            {
                AnchorRect = AnchorPresets.Fill
            };
            // Adds tracked/untracked grouping and tracked-first ordering as extra choices in the
            // panel.
            _missionsPanel.AddCustomCategorizer(Strings.KeyString("MissionLog/CategorizeByTracked"),
                CategorizeByTracked);
            _missionsPanel.AddCustomSort(Strings.KeyString("MissionLog/SortByTracked"), SortByTracked);
            _missionsPanel.MissionItemCreated += OnMissionItemCreated;
            _missionsPanel.MissionSelected += OnMissionSelected;
            _missionsPanel.MissionDeselected += OnMissionDeselected;
            pageBox.AddChild(_missionsPanel);
            // Rows the panel created before MissionItemCreated was subscribed get the same per-row
            // setup here, so every row gets its buttons and menu.
            foreach (MissionsPanel.MissionItem item in _missionsPanel)
                OnMissionItemCreated(_missionsPanel, item);

            // Hidden until a mission is selected, and docked along the panel's bottom edge.
            _missionButtonsBox = new()
            {
                SelfActive = false,
                DockMode = DockMode.Bottom,
                Height = 60f,
                NineSlice =
                {
                    Flags = NineSliceFlags.None
                },
                Children =
                {
                    BorderPadding = new(10f)
                }
            };
            _missionsPanel.DockedChildren.Add(_missionButtonsBox);

            // The track and untrack buttons share the left half of the bar, and only one of them
            // is active at a time. The -5 right inset here and the abandon button's 5 left inset
            // leave a gap between the two halves.
            _trackBtn = new(Rules.UntrackedIcon)
            {
                SelfActive = false,
                TextProvider = Strings.KeyString("MissionLog/Track"),
                ToolTips =
                {
                    TextProvider = Strings.KeyString("MissionLog/TrackTip")
                },
                PercentileRect = new(0f, 0f, 50f, 100f),
                Right = -5f,
                ImageRectController =
                {
                    InnerRectMode = InnerRectMode.EnforceSizeAlways,
                    InnerRectSize = new(40f, 40f)
                },
                ImageSprite =
                {
                    ScaleMode = SpriteScaleMode.FitIntoRect
                }
            };
            // Each state's text renderer is placed using that same state's nine-slice rect.
            _trackBtn.StateNormalTextRenderer.RectProvider = _trackBtn.StateNormalNineSlice;
            _trackBtn.StateHighlightedTextRenderer.RectProvider = _trackBtn.StateHighlightedNineSlice;
            _trackBtn.StatePressedTextRenderer.RectProvider = _trackBtn.StatePressedNineSlice;
            _trackBtn.StateDisabledTextRenderer.RectProvider = _trackBtn.StateDisabledNineSlice;
            _trackBtn.Clicked += OnTrackClicked;
            _missionButtonsBox.AddChild(_trackBtn);
            _untrackBtn = new(Rules.TrackedIcon);
            _untrackBtn.CopySettingsFrom(WidgetRules.Instance.GoodButton);
            _untrackBtn.SelfActive = false;
            _untrackBtn.TextProvider = Strings.KeyString("MissionLog/Untrack");
            _untrackBtn.ToolTips.TextProvider = Strings.KeyString("MissionLog/UntrackTip");
            _untrackBtn.PercentileRect = new(0f, 0f, 50f, 100f);
            _untrackBtn.Right = -5f;
            _untrackBtn.ImageRectController.InnerRectMode = InnerRectMode.EnforceSizeAlways;
            _untrackBtn.ImageRectController.InnerRectSize = new(40f, 40f);
            _untrackBtn.ImageSprite.ScaleMode = SpriteScaleMode.FitIntoRect;
            _untrackBtn.StateNormalTextRenderer.RectProvider = _untrackBtn.StateNormalNineSlice;
            _untrackBtn.StateHighlightedTextRenderer.RectProvider = _untrackBtn.StateHighlightedNineSlice;
            _untrackBtn.StatePressedTextRenderer.RectProvider = _untrackBtn.StatePressedNineSlice;
            _untrackBtn.StateDisabledTextRenderer.RectProvider = _untrackBtn.StateDisabledNineSlice;
            _untrackBtn.Clicked += OnUntrackClicked;
            _missionButtonsBox.AddChild(_untrackBtn);

            // Abandon fills the right half and is active whenever the bar is shown.
            Button abandonBtn = new(WidgetRules.Instance.BadButton)
            {
                TextProvider = Strings.KeyString("MissionLog/Abandon"),
                ToolTips =
                {
                    TextProvider = Strings.KeyString("MissionLog/AbandonTip")
                },
                PercentileRect = new(50f, 0f, 50f, 100f),
                Left = 5f
            };
            abandonBtn.Clicked += OnAbandonClicked;
            _missionButtonsBox.AddChild(abandonBtn);
        }

        [SuppressMessage("Style", "IDE0060:Remove unused parameter", Justification = "Needed for delegate")]
        private void OnMissionItemCreated(object sender, MissionsPanel.MissionItem item)
        {
            Mission m = item.Mission;

            #region Track/untrack buttons

            // Two buttons sit on the same square at the row's left edge, as wide as the row is
            // high. SelfActive picks which one shows, based on the mission's tracked state when
            // the row is created.
            ImageButton trackBtn = new(GameApp.Rules.CareerMode.Gui.Missions.UntrackedIcon)
            {
                SelfActive = !m.IsTracked,
                AnchorRect = AnchorPresets.LeftStretch,
                Right = item.Height,
                ToolTips =
                {
                    TextProvider = Strings.KeyString("MissionLog/TrackTip")
                }
            };
            trackBtn.StateNormalNineSlice.Flags = NineSliceFlags.None;
            trackBtn.StateHighlightedNineSlice.CopySettingsFrom(ListItem.Default.StateHighlightedNineSlice);
            trackBtn.StatePressedNineSlice.CopySettingsFrom(ListItem.Default.StatePressedNineSlice);
            trackBtn.StateDisabledNineSlice.Flags = NineSliceFlags.None;
            item.AddChild(trackBtn);
            // The closure captures this row's mission, so the button acts on it whatever is
            // selected.
            trackBtn.Clicked += delegate
            {
                TryTrackMission(m);
            };

            ImageButton untrackBtn = new(GameApp.Rules.CareerMode.Gui.Missions.TrackedIcon)
            {
                SelfActive = m.IsTracked,
                AnchorRect = AnchorPresets.LeftStretch,
                Right = item.Height,
                ToolTips =
                {
                    TextProvider = Strings.KeyString("MissionLog/UntrackTip")
                }
            };
            untrackBtn.StateNormalNineSlice.Flags = NineSliceFlags.None;
            untrackBtn.StateHighlightedNineSlice.CopySettingsFrom(ListItem.Default.StateHighlightedNineSlice);
            untrackBtn.StatePressedNineSlice.CopySettingsFrom(ListItem.Default.StatePressedNineSlice);
            untrackBtn.StateDisabledNineSlice.Flags = NineSliceFlags.None;
            item.AddChild(untrackBtn);
            untrackBtn.Clicked += delegate
            {
                // Untracking has no limit check, unlike TryTrackMission.
                Missions.UntrackMission(m);
            };

            // Shared by both events: re-reads IsTracked to swap the two buttons, then reorganizes
            // the panel, because the tracked grouping and sort depend on that state.
            void OnTrackableChanged(object? s, EventArgs e)
            {
                trackBtn.SelfActive = m.IsTracked == false;
                untrackBtn.SelfActive = m.IsTracked;

                _missionsPanel.RefreshOrganization();
            }

            // Subscribed by event name through WeakEventHandler, rather than with += as the
            // selection handlers are.
            WeakEventHandler.Subscribe<Mission, EventArgs>(m, "Tracked", OnTrackableChanged, false);
            WeakEventHandler.Subscribe<Mission, EventArgs>(m, "Untracked", OnTrackableChanged, false);

            #endregion
            #region Descriptive alt-click context menu

            // The menu is built anew on each alt-click, so it offers Track or Untrack according to
            // the mission's state at that moment.
            item.ConfigureAltClick(Inputs.General.UIAltClick,
                delegate
                {
                    ContextMenu contextMenu = new();
                    if (m.IsTracked)
                    {
                        contextMenu.AddItem(Strings.KeyString("MissionLog/Untrack"),
                            onClick: delegate { Missions.UntrackMission(m); }).ToolTips.TextProvider =
                            Strings.KeyString("MissionLog/UntrackTip");
                    }
                    else
                    {
                        contextMenu.AddItem(Strings.KeyString("MissionLog/Track"),
                            onClick: delegate { TryTrackMission(m); }).ToolTips.TextProvider =
                            Strings.KeyString("MissionLog/TrackTip");
                    }
                    contextMenu.AddItem(Strings.KeyString("MissionLog/Abandon"), onClick: delegate { ConfirmAbandonMission(m); }).ToolTips
                        .TextProvider = Strings.KeyString("MissionLog/AbandonTip");

                    // Selecting the row also shows the bottom bar for this mission.
                    item.IsSelected = true;
                    contextMenu.ShowNearCursor(Game.Gui);
                }, WidgetRules.Instance.RightClickCursor);

            #endregion
        }
        /// <summary>
        /// Pairs with OnMissionDeselected: the handlers added here must be removed there, or the
        /// mission keeps calling back into this tab after the selection moves on.
        /// </summary>
        private void OnMissionSelected(object sender, Mission m)
        {
            _missionButtonsBox.SelfActive = true;
            _trackBtn.SelfActive = Missions.IsTracked(m) == false;
            _untrackBtn.SelfActive = _trackBtn.SelfActive == false;

            m.Tracked += OnSelectedMissionTrackedChanged;
            m.Untracked += OnSelectedMissionTrackedChanged;
        }
        private void OnMissionDeselected(object sender, Mission m)
        {
            // Hiding the bar also hides the track, untrack and abandon buttons inside it.
            _missionButtonsBox.SelfActive = false;

            m.Tracked -= OnSelectedMissionTrackedChanged;
            m.Untracked -= OnSelectedMissionTrackedChanged;
        }

        [SuppressMessage("Style", "IDE0060", Justification = "Needed for delegate type compatability")]
        private void OnTrackClicked(object sender, EventArgs e)
        {
            // Assumes a mission is selected; the bar holding this button is only active between
            // MissionSelected and MissionDeselected.
            TryTrackMission(_missionsPanel.SelectedMission!);
        }
        [SuppressMessage("Style", "IDE0060", Justification = "Needed for delegate type compatability")]
        private void OnUntrackClicked(object sender, EventArgs e)
        {
            Missions.UntrackMission(_missionsPanel.SelectedMission!);
        }
        [SuppressMessage("Style", "IDE0060", Justification = "Needed for delegate type compatability")]
        private void OnAbandonClicked(object sender, EventArgs e)
        {
            ConfirmAbandonMission(_missionsPanel.SelectedMission!);
        }
        [SuppressMessage("Style", "IDE0060", Justification = "Needed for delegate type compatability")]
        private void OnSelectedMissionTrackedChanged(object? sender, EventArgs e)
        {
            Mission m = (Mission)sender!;
            _trackBtn.SelfActive = Missions.IsTracked(m) == false;
            _untrackBtn.SelfActive = _trackBtn.SelfActive == false;
        }

        /// <summary>
        /// Example: with MaxTrackedMissions at 3 and 2 missions tracked, the mission is tracked;
        /// with 3 already tracked, a dialog reports the limit instead.
        /// </summary>
        private void TryTrackMission(Mission m)
        {
            if (Missions.TrackedMissions.Count < Rules.MaxTrackedMissions)
            {
                Missions.TrackMission(m);
            }
            else
            {
                OneButtonDialog.Show(
                    Strings.FormatText("MissionLog/MaxTrackedReachedFmt", Rules.MaxTrackedMissions), null);
            }
        }
        /// <summary>
        /// As an async void method, callers return before the dialog is answered.
        /// </summary>
        private async void ConfirmAbandonMission(Mission m)
        {
            // Holding the confirmation-suppress input skips the dialog. The variable then serves
            // as the go-ahead flag: true when suppressed or when the player answered Yes.
            bool suppressed = Inputs.General.SuppressConfirmation;

            if (suppressed == false)
            {
                TwoButtonDialog.DialogResponse respnose = await TwoButtonDialog.Show(
                    Strings.GetText("MissionLog/ConfirmAbandon"), null);
                suppressed = respnose == TwoButtonDialog.DialogResponse.Yes;
            }

            if (suppressed)
            {
                // The mission is not removed here; removal happens when the queued input executes.
                Game.NetManager.EnqueueInput(new MPAbandonMissionInput(m));
            }
        }

        /// <summary>
        /// The tracked group gets sort 0 and the untracked group 1, so tracked missions are listed
        /// first.
        /// </summary>
        private static void CategorizeByTracked(Mission m, out object key, out ITextProvider name, out float sort)
        {
            if (m.IsTracked)
            {
                key = TRACKED_KEY;
                name = Strings.KeyString("MissionLog/Tracked");
                sort = 0f;
            }
            else
            {
                key = UNTRACKED_KEY;
                name = Strings.KeyString("MissionLog/Untracked");
                sort = 1f;
            }
        }
        /// <summary>
        /// Tracked missions come first, then missions by list position, highest first. Example: if
        /// only m1 is tracked, false.CompareTo(true) = -1 puts m1 first; if both are untracked at
        /// indexes 2 and 5, 5.CompareTo(2) = 1 puts the mission at index 5 first.
        /// </summary>
        private int SortByTracked(Mission m1, Mission m2)
        {
            int tCmp = m2.IsTracked.CompareTo(m1.IsTracked);

            if (tCmp != 0)
                return tCmp;

            int i1 = Missions.IndexOf(m1);
            int i2 = Missions.IndexOf(m2);

            // Back to front: more recently added missions come first.
            return i2.CompareTo(i1);
        }

        /// <summary>
        /// Carries only the mission's ID and is serialized under the type name "AbandonMission", so
        /// it can go through the network manager's input queue.
        /// </summary>
        [ReflectiveSerialization(Explicit = true)]
        [SerialDerivedType(TypeName = "AbandonMission")]
        public class MPAbandonMissionInput : MPInput
        {
            [Serialize]
            public ObjectID MissionID { get; private set; }

            public MPAbandonMissionInput(Mission m)
            {
                if (m is null)
                    throw new ArgumentNullException(nameof(m));

                MissionID = m.MissionID;
            }

            /// <summary>
            /// Does nothing if no mission has the ID, for example when it was already removed
            /// before this input ran. playerIndex, playerID and force are not used.
            /// </summary>
            public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
            {
                MissionManager missions = ((CareerGameModeManager)game.Mode).Missions;

                Mission? m = missions[MissionID];

                if (m is not null)
                    missions.RemoveMission(m);
            }
        }
    }
}
