/*
 * Keeps an on-screen vertical list of missions in step with the mission manager, with one widget
 * per shown mission. Before each frame is drawn, the outer box ranks every mission by tracked
 * state, priority and two objective distances, and trims the list. It then removes widgets for
 * missions that dropped out and reorders or creates the rest. Each mission widget shows a title
 * row with a tracked icon, name and distance, plus one clickable label per objective display line,
 * refreshed from mission events while active. A widget leaves the dictionary at once on removal
 * but stays a child until its rendering stops.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garvetix.Game;
using Garvetix.Gui;
using Garvetix.Input;
using Garvetix.Localization;
using Garvetix.Modes.Career.Missions.Objectives;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Graphics.Text;
using Halfling.Gui;
using Halfling.Gui.Components.Animation;
using Halfling.Gui.Components.Input;
using Halfling.Gui.Components.Graphics;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Components.Toggles;
using Halfling.Gui.Animation;
using Halfling.Gui.Components;
using Halfling.Gui.Components.Triggers;
using Halfling.Gui.Dialogs;
using Halfling.Gui.Triggers.TweenTriggers;
using Halfling.Input;
using Halfling.Pooling;
using Halfling.Timing;

namespace Garvetix.Modes.Career.Missions
{
	internal class MissionsHud : LayoutBox
	{
		/// <summary>
		/// Maps each shown mission to its widget; the entry goes before the widget leaves the
		/// children, so a mission that returns during the fade-out gets a fresh widget.
		/// </summary>
		private readonly Dictionary<Mission, MissionWidget> _widgets = new Dictionary<Mission, MissionWidget>();


		public GameRoot Game { get; }
		public MissionManager Missions { get; }


		public MissionsHud(GameRoot game, MissionManager missions)
		{
			if (game == null)
				throw new ArgumentNullException(nameof(game));

			if (missions == null)
				throw new ArgumentNullException(nameof(missions));

			Game = game;
			Missions = missions;

			NineSlice.Flags = NineSliceFlags.None;

			AutoSize.AutoWidthMode = AutoSizeMode.Maximum;
			AutoSize.AutoHeightMode = AutoSizeMode.Maximum;

			Children.LayoutAlgorithm = LayoutAlgorithms.TileTopLeftVertical;
			Children.WidgetPadding = new Vector2(5.0f);

			InputBlockMode = InputBlockMode.None;

			// Ranking and content are recomputed every frame before drawing rather than on mission
			// events.
			BeforeFrameDraw += OnUpdateUIState;
			Triggers.Add(new WidgetSelfActiveTweenTrigger(AddHudTweenInfluencers) {
				InTime = 0.15f, OutTime = 0.15f,
				DontAnimateAtFull = true
			});
		}


		/// <summary>
		/// As the weight falls toward zero the widget fades to transparent and shifts 10 units
		/// left; with UI animations off, no influencers are added and showing or hiding is instant.
		/// </summary>
		private static void AddHudTweenInfluencers(Widget widget, InfluencerWeightFunc weightFunc)
		{
			if (!Settings.UIAnimations)
				return;

			widget.Animator.AddActiveInfluencer(new ColorInfluencer(Color.TransparentWhite, () => 1 - weightFunc(), true, ColorChannelMask.All));
			widget.Animator.AddActiveInfluencer(new OffsetInfluencer(new Vector2(-10.0f, 0.0f), () => 1 - weightFunc(), true, DimensionMask.All));
		}

		private void OnUpdateUIState(object sender, EventArgs e)
		{
			// The whole HUD hides while a full-screen toolbox is open, and that frame's ranking
			// work is skipped.
			SelfActive = !Game.Gui.ShipGui.HasOpenFullScreenToolbox;
			if (!SelfActive)
				return;

			using (var orderedMissions = TempList<(Mission mission, bool fire, float dist1, float dist2)>.Alloc()) {
				orderedMissions.AddRange(Missions.Select(m =>
					(m, m.PrioritizeOnHud(), m.GetDistanceToClosestObjective(), m.GetDistanceToClosestObjectiveMapNode())));
				// Tracked and prioritized entries go first by comparing m2 against m1; distances
				// then compare m1 against m2 so nearer comes first, and a positive infinite
				// distance sorts after every finite one.
				orderedMissions.Sort((m1, m2) => {
					var res = m2.mission.IsTracked.CompareTo(m1.mission.IsTracked); // Tracked missions first
					if (res != 0)
						return res;
					res = m2.fire.CompareTo(m1.fire); // Prioritized missions first
					if (res != 0)
						return res;
					res = m1.dist1.CompareTo(m2.dist1); // Closest objective first
					if (res != 0)
						return res;
					return m1.dist2.CompareTo(m2.dist2); // Closest objective map node first
				});

				// The limit never falls below the tracked count: with ShowNearbyMissionsCount 3
				// and 5 tracked missions, five rows remain.
				var displayMissionCount = Mathx.Max(Settings.ShowNearbyMissionsCount, Missions.TrackedMissions.Count);
				if (orderedMissions.Count > displayMissionCount)
					orderedMissions.RemoveRange(displayMissionCount, orderedMissions.Count - displayMissionCount);

				// First try to remove any Mission Widgets
				TempList<Mission> removedMissions = null;
				// Removals are gathered first and applied after the loop because TryRemoveMission
				// removes from _widgets, which must not change while its keys are enumerated.
				foreach (var w in _widgets.Keys) {
					bool stillValid = false;
					foreach (var m in orderedMissions) {
						if (w == m.mission) {
							stillValid = true;
							break;
						}
					}

					if (!stillValid) {
						removedMissions ??= TempList<Mission>.Alloc();
						removedMissions.Add(w);
					}
				}

				if (removedMissions != null) {
					foreach (var mission in removedMissions)
						TryRemoveMission(mission);
					removedMissions.Dispose();
				}

				// Index i is the rank after sorting, so existing widgets move to that child
				// position and new ones are inserted there.
				for (var i = 0; i < orderedMissions.Count; i++) {
					var mission = orderedMissions[i].mission;
					mission.RefreshObjectiveDisplayLines();

					if (_widgets.TryGetValue(mission, out var widget)) {
						Children.MoveChild(widget, i);
						widget.Distance = (orderedMissions[i].dist1, orderedMissions[i].dist2);
					} else {
						AddMission(mission, i, orderedMissions[i].dist1, orderedMissions[i].dist2);
					}
				}
			}
		}

		/// <summary>
		/// Dictionary.Add throws on a duplicate mission, which the caller rules out with
		/// TryGetValue before calling.
		/// </summary>
		private void AddMission(Mission mission, int index, float dist1, float dist2)
		{
			var missionWidget = new MissionWidget(Game, mission);

			missionWidget.Distance = (dist1, dist2);

			Children.Insert(index, missionWidget);
			Game.Gui.IndicatorBlockers.Add(missionWidget);
			_widgets.Add(mission, missionWidget);
		}

		/// <summary>
		/// The dictionary entry is dropped at once, the widget is hidden after one drawn frame, and
		/// it leaves the children and the indicator blockers only when RenderingDeactivated fires.
		/// </summary>
		private async void TryRemoveMission(Mission mission)
		{
			// A repeated call for the same mission finds no entry and returns, so the detach
			// handler is attached once per widget.
			if (!_widgets.Remove(mission, out var missionWidget))
				return;

			await Game.UntilAfterDraw(1);

			missionWidget.SelfActive = false;
			missionWidget.RenderingDeactivated += (a, b) => {
				Children.Remove(missionWidget);
				Game.Gui.IndicatorBlockers.Remove(missionWidget);
			};
		}


		/// <summary>
		/// One mission row: a title line followed by one label per objective display line, built in
		/// the constructor and kept current by handlers hooked up in OnWidgetActivated.
		/// </summary>
		private class MissionWidget : LayoutBox
		{
			private readonly GameRoot _game;
			private readonly Mission _mission;
			private readonly Image _trackedIcon;
			private readonly Label _distance;

			/// <summary>
			/// Write-only; a finite first value in metres is divided by 1000 (2500 passes 2.5 to
			/// DistanceFmt), otherwise a finite second value is divided by 1000 for DistanceLYFmt,
			/// and if both are infinite the label is emptied.
			/// </summary>
			public (float, float) Distance {
				set {
					if (!float.IsInfinity(value.Item1)) {
						_distance.Text = "  (" + Strings.FormatText("MissionLog/DistanceFmt", value.Item1 / 1000) + ")"; // Convert to km from m
					} else if (!float.IsInfinity(value.Item2)) {
						_distance.Text = "  (" + Strings.FormatText("MissionLog/DistanceLYFmt", value.Item2 / 1000) + ")";
					} else {
						_distance.Text = "";
					}
				}
			}

			/// <summary>
			/// Objective labels in display order, reused by index so that only a change in count
			/// adds or removes widgets.
			/// </summary>
			private readonly List<Label> _displayLines = new List<Label>();


			public MissionWidget(GameRoot game, Mission mission)
			{
				if (game == null)
					throw new ArgumentNullException(nameof(game));

				if (mission == null)
					throw new ArgumentNullException(nameof(mission));

				_game = game;
				_mission = mission;

				NineSlice.Flags = NineSliceFlags.None;

				AutoSize.AutoWidthMode = AutoSizeMode.Maximum;
				AutoSize.AutoHeightMode = AutoSizeMode.Maximum;

				Children.LayoutAlgorithm = LayoutAlgorithms.TileTopLeftVertical;

				InputBlockMode = InputBlockMode.None;

				var titleBox = new LayoutBox();
				titleBox.NineSlice.Flags = NineSliceFlags.None;
				titleBox.Height = 24.0f;
				titleBox.ToolTips.TextProvider = mission.Description;
				titleBox.AutoSize.AutoWidthMode = AutoSizeMode.Maximum;
				titleBox.Children.LayoutAlgorithm = LayoutAlgorithms.StretchLeftToRight;
				// An alternate click on the title opens the track and abandon context menu.
				titleBox.ConfigureAltClick(Inputs.General.UIAltClick, OnNameRightClicked, WidgetRules.Instance.RightClickCursor);
				AddChild(titleBox);

				_trackedIcon = new Image(GameApp.Rules.CareerMode.Gui.Missions.TrackedIcon);
				// Square icon: its width matches the 24-unit title height.
				_trackedIcon.Width = titleBox.Height;
				_trackedIcon.SelfActive = mission.IsTracked;
				titleBox.AddChild(_trackedIcon);

				// Create Name Label
				var nameLabel = new Label();
				nameLabel.TextProvider = mission.NameAndInfo;
				nameLabel.AutoSize.AutoWidthMode = AutoSizeMode.Maximum;
				nameLabel.TextRenderer.Font = WidgetRules.Instance.ShadowFont;
				nameLabel.TextRenderer.FontStyle = FontStyle.Bold;
				nameLabel.TextRenderer.HAlignment = HAlignment.Left;
				nameLabel.TextRenderer.VAlignment = VAlignment.Middle;
				nameLabel.TextRenderer.XmlFormatting = true;
				titleBox.AddChild(nameLabel);
				
				// Create Distance Label
				_distance = new Label();
				_distance.AutoSize.AutoWidthMode = AutoSizeMode.Maximum;
				_distance.TextRenderer.Font = WidgetRules.Instance.ShadowFont;
				_distance.TextRenderer.FontSize = 14;
				_distance.TextRenderer.HAlignment = HAlignment.Left;
				_distance.TextRenderer.VAlignment = VAlignment.Middle;
				_distance.TextRenderer.Color = Color.Gray;
				titleBox.AddChild(_distance);
				
				WidgetRules.AddWidgetLocationTweens(this, 0.2f);
				
				Triggers.Add(new WidgetSelfActiveTweenTrigger(AddHudTweenInfluencers) {
					InTime = 0.2f, OutTime = 0.2f,
					DontAnimateAtFull = true
				});

				// Subscriptions are made on activation, so each time the widget becomes active its
				// lines and icon are brought up to date.
				Activated += OnWidgetActivated;
				Deactivated += OnWidgetDeactivated;

			}

			/// <summary>
			/// Offers Track or Untrack according to the current state, plus Abandon; tracking
			/// changes go through the career mode's mission manager, while abandonment is queued as
			/// network input.
			/// </summary>
			private void OnNameRightClicked(object sender, EventArgs e)
			{
				var contextMenu = new ContextMenu();

				if (_mission.IsTracked) {
					var stopTrackingItem = contextMenu.AddItem(Strings.KeyString("MissionLog/Untrack"), null,
						(a, b) => ((CareerGameModeManager)_game.Mode).Missions.UntrackMission(_mission));
					stopTrackingItem.ToolTips.TextProvider = Strings.KeyString("MissionLog/UntrackTip");
				} else {
					var startTrackingItem = contextMenu.AddItem(Strings.KeyString("MissionLog/Track"), null,
						(a, b) => ((CareerGameModeManager)_game.Mode).Missions.TrackMission(_mission));
					startTrackingItem.ToolTips.TextProvider = Strings.KeyString("MissionLog/TrackTip");
				}

				var abandonItem = contextMenu.AddItem(Strings.KeyString("MissionLog/Abandon"), null, async (_, _) => {
					// Holding the suppress-confirmation input skips the dialog; otherwise only the
					// first button confirms, and any other response cancels.
					var forceAccept = (bool)Inputs.General.SuppressConfirmation;
					if (!forceAccept) {
						var response = await TwoButtonDialog.Show(Strings.GetText("MissionLog/ConfirmAbandon"));
						forceAccept = response == TwoButtonDialog.DialogResponse.FirstButton;
					}

					if (forceAccept)
						_game.NetManager.EnqueueInput(new MissionLogTab.MPAbandonMissionInput(_mission));
				});
				abandonItem.ToolTips.TextProvider = Strings.KeyString("MissionLog/AbandonTip");

				contextMenu.ShowNearCursor(Root);
			}

			private void OnWidgetActivated(object sender, EventArgs e)
			{
				_mission.ObjectiveDisplayLinesChanged += OnObjectiveDisplayLinesChanged;
				// Called once with nulls so the labels match the current lines immediately, not
				// just after the next change.
				OnObjectiveDisplayLinesChanged(null, null);

				_mission.Tracked += OnMissionTracked;
				_mission.Untracked += OnMissionUntracked;

				// Syncs the icon with the tracked state at activation.
				if (_mission.IsTracked) {
					OnMissionTracked(null, EventArgs.Empty);
				} else {
					OnMissionUntracked(null, EventArgs.Empty);
				}
			}

			private void OnWidgetDeactivated(object sender, EventArgs e)
			{
				_mission.ObjectiveDisplayLinesChanged -= OnObjectiveDisplayLinesChanged;
			}

			private void OnMissionTracked(object sender, EventArgs e)
			{
				_trackedIcon.SelfActive = true;
			}

			private void OnMissionUntracked(object sender, EventArgs e)
			{
				if (IsActive) // Only update state if the MissionWidget is not yet deactivated
					_trackedIcon.SelfActive = false;
			}

			/// <summary>
			/// Reconciles labels with the mission's current lines: the first min(old, new) are
			/// rewritten in place, missing ones are appended and surplus ones removed from the end.
			/// With 3 labels and 5 lines, 3 are rewritten and 2 added; with 5 labels and 2 lines, 2
			/// are rewritten and labels 4, 3 and 2 removed.
			/// </summary>
			private void OnObjectiveDisplayLinesChanged(object sender, EventArgs e)
			{
				// The temporary list is released when the method exits.
				using var displayLines = TempList<Objective.DisplayLine>.Alloc();
				_mission.GetObjectiveDisplayLines(displayLines);

				for (int i = 0; i < Mathx.Min(_displayLines.Count, displayLines.Count); i++) {
					Label lbl = _displayLines[i];
					Objective.DisplayLine line = displayLines[i];
					SetupLabel(lbl, line);
				}

				
				// Add more labels if necessary
				for (int i = _displayLines.Count; i < displayLines.Count; i++) {
					var lbl = new Label {
						Height = 24.0f,
						AutoSize = {
							AutoWidthMode = AutoSizeMode.Maximum
						},
						TextRenderer = {
							Font = WidgetRules.Instance.ShadowFont,
							FontSize = 14,
							HAlignment = HAlignment.Left,
							VAlignment = VAlignment.Middle,
							InternalLineAlignment = VAlignment.Middle,
							XmlFormatting = true,
							Padding = new Borders(5.0f, 0.0f, 5.0f, 0.0f)
						},
						InputBlockMode = InputBlockMode.Passive
					};
					AddChild(lbl);
					_displayLines.Add(lbl);
					Objective.DisplayLine line = displayLines[i];
					SetupLabel(lbl, line);


					// Highlight the line when hovered or pressed
					var inputStateController = new WidgetInputStateController();
					lbl.Components.Add(inputStateController);

					var hoverNineSlice = new WidgetNineSlice(lbl);
					hoverNineSlice.CopySettingsFrom(ListItem.Default.StateHighlightedNineSlice);
					// Each highlight nine-slice is enabled only in its input state, and inserting
					// at 0 and 1 puts both ahead of the label's other components.
					lbl.ComponentToggles[hoverNineSlice] = new InputStateToggle(inputStateController, InputState.MouseOver);
					lbl.Components.Insert(0, hoverNineSlice);

					var pressNineSlice = new WidgetNineSlice(lbl);
					pressNineSlice.CopySettingsFrom(ListItem.Default.StatePressedNineSlice);
					lbl.ComponentToggles[pressNineSlice] = new InputStateToggle(inputStateController, InputState.Pressed);
					lbl.Components.Insert(1, pressNineSlice);
					
					WidgetRules.AddWidgetLocationTweens(lbl, 0.2f);
					lbl.Triggers.Add(new WidgetSelfActiveTweenTrigger(AddHudTweenInfluencers) {
						InTime = 0.2f, OutTime = 0.2f,
						DontAnimateAtFull = true
					});
					
					// UserData is read at click time, so the click runs the OnFocused action from
					// the latest SetupLabel, not the one set at creation; a null action does
					// nothing.
					lbl.ConfigureAltClick(Inputs.General.UIEitherClick, (a, b) => ((Action<GameRoot>)lbl.UserData)?.Invoke(_game), _game.Sim.Rules.SimGui.FocusModeCursor);
					
				}
				
				// Remove excess labels
				for (int i = _displayLines.Count - 1; i >= displayLines.Count; i--) {
					Children.Remove(_displayLines[i]);
					_displayLines.RemoveAt(i);
				}
			}

			private void SetupLabel(Label lbl, Objective.DisplayLine line)
			{
				// Wraps the line text in a per-state format; any state other than the three listed
				// throws.
				lbl.TextProvider = line.State switch {
					CompletionState.InProgress => Strings.KeyStringFmt("Objectives/InProgressFmt", line.Text),
					CompletionState.Completed => Strings.KeyStringFmt("Objectives/CompletedFmt", line.Text),
					CompletionState.Failed => Strings.KeyStringFmt("Objectives/FailedFmt", line.Text),
					_ => throw new ArgumentOutOfRangeException(nameof(line.State), line.State, null)
				};
				// The label is hit by the pointer only inside its rect, while the objective is in
				// progress and CanFocus returns true; a null CanFocus makes it unclickable.
				lbl.CustomShapeFunc = (widget, loc) => widget.ScreenRect.Contains(loc) && line.State == CompletionState.InProgress && (line.CanFocus?.Invoke(_mission.Game) ?? false);
				// Stored for the click handler, which reads it when the label is clicked.
				lbl.UserData = line.OnFocused;
			}
		}
	}
}
