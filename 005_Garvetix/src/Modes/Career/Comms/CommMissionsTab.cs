using System;
using System.Collections.Generic;
using System.Linq;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Gui;
using Garvetix.Localization;
using Garvetix.Modes.Career.Missions;
using Garvetix.Modes.Career.Missions.Objectives;
using Garvetix.Ships;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Network;
using Halfling.Serialization;

namespace Garvetix.Modes.Career.Comms
{
	/// <summary>
	/// The comm window's missions page: the missions the called ship offers the caller, to accept or
	/// decline, and the rewards it holds for the players' missions, to collect.
	/// </summary>
	internal class CommMissionsTab
	{
		private readonly MissionsPanel _offered;
		private readonly Button _acceptBtn;
		private readonly Button _declineBtn;
		private readonly Button _collectBtn;

		public GameRoot Game { get; }

		public Ship Caller { get; }

		public Ship Callee { get; }

		public CommMissionsTab(ScrollBox pageBox, GameRoot game, Ship caller, Ship callee)
		{
			if (pageBox == null)
				throw new ArgumentNullException(nameof(pageBox));
			Game = game ?? throw new ArgumentNullException(nameof(game));
			Caller = caller ?? throw new ArgumentNullException(nameof(caller));
			Callee = callee ?? throw new ArgumentNullException(nameof(callee));

			var buttonBox = new LayoutBox
			{
				Height = 52f,
				DockMode = DockMode.Bottom,
				NineSlice = { Flags = NineSliceFlags.None },
				DockedChildren =
				{
					BorderPadding = new Borders(10f),
					WidgetPadding = new Vector2(10f),
				},
			};
			pageBox.DockedChildren.Add(buttonBox);

			_acceptBtn = CreateButton("CommWindow/AcceptMission", DockMode.Right);
			_acceptBtn.Clicked += (_, _) =>
			{
				if (_offered.SelectedMission is { } mission)
					Game.NetManager.EnqueueInput(new MPAcceptMissionInput(Caller, Callee, mission));
			};
			_declineBtn = CreateButton("CommWindow/DeclineMission", DockMode.Right);
			_declineBtn.Clicked += (_, _) =>
			{
				if (_offered.SelectedMission is { } mission)
					Game.NetManager.EnqueueInput(new MPDeclineMissionInput(Caller, Callee, mission));
			};
			_collectBtn = CreateButton("CommWindow/CollectRewards", DockMode.Left);
			_collectBtn.Clicked += (_, _) =>
			{
				foreach (Mission mission in PendingRewards())
					Game.NetManager.EnqueueInput(new MPMissionPaymentInput(mission));
			};

			_offered = new MissionsPanel(Game, Callee.AI.GetProvidedMissions(Caller), Strings.KeyString("CommWindow/NoMissions"), false, false)
			{
				AnchorRect = AnchorPresets.Fill,
			};
			// The missions offered wherever they can be accepted (a system visit, say) are offered
			// here too.
			_offered.AddCustomMissions(((CareerGameModeManager)Game.Mode).GameGlobalAvailableMissions);
			pageBox.Children.Add(_offered);

			pageBox.BeforeFrameInput += OnUpdatingUIState;

			Button CreateButton(string textKey, DockMode dockMode)
			{
				var button = new Button
				{
					TextProvider = Strings.KeyString(textKey),
					DockMode = dockMode,
					AutoSize = { AutoWidthMode = AutoSizeMode.PaddingAddition, WidthPadding = 20f },
				};
				buttonBox.DockedChildren.Add(button);
				return button;
			}
		}

		/// <summary>
		/// A mission can be accepted when one is selected and its prerequisites are met here;
		/// rewards can be collected while the called ship holds any for the players.
		/// </summary>
		private void OnUpdatingUIState(object sender, EventArgs e)
		{
			Mission selected = _offered.SelectedMission;
			_acceptBtn.SelfInputActive = selected != null && selected.CanAccept(Game.Sim);
			_declineBtn.SelfInputActive = selected != null;
			_collectBtn.SelfActive = PendingRewards().Any();
		}

		/// <summary>
		/// The rewards the called ship holds for the players, and those held wherever they are
		/// reached (the current system, for a visit; anywhere).
		/// </summary>
		private IEnumerable<Mission> PendingRewards() =>
			(Callee.AI?.GetPendingMissionRewards(Caller) ?? Enumerable.Empty<Mission>())
				.Concat(((CareerSimModeManager)Game.Sim.Mode).SimGlobalPendingRewards)
				.Concat(((CareerGameModeManager)Game.Mode).GameGlobalPendingRewards)
				.ToList();

		/// <summary>
		/// The players take on a mission the ship offers (its own, or one offered anywhere): it leaves
		/// the offers and joins the players' missions, tracked. Ignored when the mission is no longer
		/// offered or can't be accepted in this simulation.
		/// </summary>
		[ReflectiveSerialization(Explicit = true)]
		[SerialDerivedType(TypeName = "AcceptMission")]
		public class MPAcceptMissionInput : MPInput
		{
			[Serialize]
			public Ship Caller { get; private set; }

			[Serialize]
			public Ship Provider { get; private set; }

			[Serialize]
			public ObjectID MissionID { get; private set; }

			private MPAcceptMissionInput() { }

			public MPAcceptMissionInput(Ship caller, Ship provider, Mission mission)
			{
				Caller = caller ?? throw new ArgumentNullException(nameof(caller));
				Provider = provider ?? throw new ArgumentNullException(nameof(provider));
				MissionID = (mission ?? throw new ArgumentNullException(nameof(mission))).MissionID;
			}

			public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
			{
				MissionList offered = Provider?.AI?.GetProvidedMissions(Caller);
				if (offered?[MissionID] == null)
					offered = ((CareerGameModeManager)game.Mode).GameGlobalAvailableMissions;
				Mission mission = offered?[MissionID];
				if (mission == null || !mission.CanAccept(game.Sim))
					return;
				offered.RemoveMission(mission);
				((CareerGameModeManager)game.Mode).Missions.AddMission(mission, track: true, newMissionAnim: true);
			}
		}

		/// <summary>
		/// The players turn down a mission the ship offers (its own, or one offered anywhere): it
		/// leaves the offers.
		/// </summary>
		[ReflectiveSerialization(Explicit = true)]
		[SerialDerivedType(TypeName = "DeclineMission")]
		public class MPDeclineMissionInput : MPInput
		{
			[Serialize]
			public Ship Caller { get; private set; }

			[Serialize]
			public Ship Provider { get; private set; }

			[Serialize]
			public ObjectID MissionID { get; private set; }

			private MPDeclineMissionInput() { }

			public MPDeclineMissionInput(Ship caller, Ship provider, Mission mission)
			{
				Caller = caller ?? throw new ArgumentNullException(nameof(caller));
				Provider = provider ?? throw new ArgumentNullException(nameof(provider));
				MissionID = (mission ?? throw new ArgumentNullException(nameof(mission))).MissionID;
			}

			public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
			{
				MissionList offered = Provider?.AI?.GetProvidedMissions(Caller);
				if (offered?[MissionID] == null)
					offered = ((CareerGameModeManager)game.Mode).GameGlobalAvailableMissions;
				if (offered?[MissionID] is { } mission)
					offered.RemoveMission(mission);
			}
		}

		/// <summary>
		/// The players collect the reward of one of their missions from the ship holding it: the
		/// mission's receive-rewards objectives are completed.
		/// </summary>
		[ReflectiveSerialization(Explicit = true)]
		[SerialDerivedType(TypeName = "MissionPayment")]
		public class MPMissionPaymentInput : MPInput
		{
			[Serialize]
			public ObjectID MissionID { get; private set; }

			private MPMissionPaymentInput() { }

			public MPMissionPaymentInput(Mission mission)
			{
				MissionID = (mission ?? throw new ArgumentNullException(nameof(mission))).MissionID;
			}

			public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
			{
				if (((CareerGameModeManager)game.Mode).Missions[MissionID] is { } mission)
					ReceiveRewardsObjective.MarkObjectivesCompleted(mission);
			}
		}
	}
}
