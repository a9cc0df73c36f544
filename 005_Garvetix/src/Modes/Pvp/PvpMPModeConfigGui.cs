/*
 * Builds the lobby settings panel for player-versus-player modes. It also answers the lobby's
 * questions about ship editing and viewing, teams, funds, ship legality and readiness from the
 * values that panel holds. The constructor creates controls only for the requested Features bits,
 * keeps each control's current value in a Wrapper field, and leaves that field null when its bit
 * is absent. The query methods read those fields directly, so a mode must request every feature
 * that its calls reach. Rulesets fill a drop list: official ones first, then the user's saved
 * ones. Choosing one applies it to the controls, and any later option change re-finds a matching
 * ruleset once, when the next frame starts.
 */
using static Halfling.App;
using System;
using System.Collections.Generic;
using System.Linq;
using Garvetix.Ships;
using Garvetix.Gui;
using Garvetix.Localization;
using Garvetix.Simulation;
using Halfling;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Graphics.Text;
using Halfling.Gui;
using Halfling.Gui.Components.DataBinding;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Dialogs;
using Halfling.Pooling;
using Rect = Halfling.Geometry.Rect;

namespace Garvetix.Modes.Pvp
{
	/// <summary>
	/// Abstract base for one PvP mode's lobby settings; a derived mode supplies its rules through
	/// GetPvpModeRules and picks its controls with the Features mask it passes to the constructor.
	/// </summary>
	internal abstract class PvpMPModeConfigGui : MPModeConfigGui
	{
		/// <summary>
		/// Prefix for every localization key this panel looks up, e.g. keyStringGroup + "/Funds".
		/// </summary>
		protected readonly string _keyStringGroup;
		/// <summary>
		/// Key into Settings.CustomRulesets under which this mode's custom rulesets are read and
		/// saved.
		/// </summary>
		protected readonly string _rulesetGroup;

		/// <summary>
		/// Bit mask of the settings a mode wants; the constructor tests each bit with (features
		/// &amp; bit) != 0.
		/// </summary>
		[Flags]
		protected enum Features : uint
		{
			Rulesets = 1u<<0,
			MaxPlayers = 1u<<1,
			Teams = 1u<<2,
			GameSpeed = 1u<<3,
			MaxShips = 1u<<4,
			Funds = 1u<<5,
			TimeLimit = 1u<<6,
			ShipAssignment = 1u<<7,
			FleetDistance = 1u<<8,
			Perimeter = 1u<<9,
			ShareTeamFunds = 1u<<10,
			InitToMax = 1u<<11,
			FogOfWar = 1u<<12,
			AllowIllegalShips = 1u<<13,
			FriendlyFire = 1u<<14,
			LockTeams = 1u<<15,
			AllowObservers = 1u<<16,
			MaxShipValue = 1u<<17,
			GameSpeedControl = 1u<<18,
			AsteroidDensity = 1u<<19,
			NebulasType = 1u<<20,
			// Lobby choices this base offers no control for: no init carries a loss mode, a seed
			// or a map type yet, so these bits only mark what a mode asks for.
			LossMode = 1u<<21,
			Seed = 1u<<22,
			Map = 1u<<23,

			/// <summary>
			/// These aliases share the bit of the member they name, so either name requests the
			/// same control.
			/// </summary>
			PlayerLimit = MaxPlayers,
			PerimeterDistance = Perimeter,
			// The general lobby settings the base class's own rules (player count, ship
			// assignment, teams, legality) and every mode's init read.
			Breaker = MaxPlayers | GameSpeed | GameSpeedControl | ShipAssignment | ShareTeamFunds | AllowIllegalShips | LockTeams | AllowObservers,

			/// <summary>
			/// Sets every bit, including bits no member names, so All gets every control whose
			/// other conditions also hold.
			/// </summary>
			All = uint.MaxValue
		}

		/// <summary>
		/// Who may edit a player's ships; read by CanAssignPlayerShips and CanPlayerAssignShips.
		/// </summary>
		protected enum ShipAssignMode
		{
			Self,
			Host,
			Team,
			All
		}

		/// <summary>
		/// Whose ships may be viewed beyond those the local user can already edit; read by
		/// CanSeePlayerShips.
		/// </summary>
		protected enum ShipPreviewMode
		{
			Off,
			Team,
			All
		}

		/// <summary>
		/// These ruleset fields stay null unless the Rulesets bit is set and the game is not a
		/// prototype.
		/// </summary>
		private readonly DropList _rulesetsDropList;
		private readonly DataBinder<SelectableButton, Ruleset> _rulesetsBinder;
		private readonly ListDataSource<Ruleset> _rulesets;
		private readonly MenuItem _deleteRulesetBtn;
		/// <summary>
		/// Each wrapper holds the current value of one control and stays null when its feature bit
		/// was not requested.
		/// </summary>
		protected readonly Wrapper<int> _maxPlayers;
		protected readonly Wrapper<Teams> _teams;
		protected readonly Wrapper<GameSpeed> _gameSpeed;
		protected readonly Wrapper<GameSpeedControl> _gameSpeedControl;
		protected readonly Wrapper<int> _maxShips;
		protected readonly Wrapper<int> _funds;
		protected readonly Wrapper<int> _maxShipValue;
		protected readonly Wrapper<ShipAssignMode> _shipAssignMode;
		protected readonly Wrapper<ShipPreviewMode> _shipPreviewMode;
		protected readonly Wrapper<TimeLimit> _timeLimit;
		protected readonly Wrapper<FleetDistance> _fleetDistance;
		protected readonly Wrapper<PerimeterDistance> _perimeterDistance;
		protected readonly Wrapper<bool> _shrinkingPerimeter;
		protected readonly Wrapper<bool> _initToMax;
		protected readonly Wrapper<bool> _fogOfWar;
		protected readonly Wrapper<bool> _allowObservers;
		protected readonly Wrapper<bool> _allowIllegalShips;
		protected readonly Wrapper<bool> _friendlyFire;
		protected readonly Wrapper<bool> _shareTeamFunds;
		protected readonly Wrapper<bool> _lockTeams;
		protected readonly Wrapper<AsteroidDensity> _asteroidDensity;
		protected readonly Wrapper<NebulasType> _nebulasType;

		//--------------------------------------------------------------------------------------------------

		public override int MaxPlayers
		{
			// Requires the MaxPlayers feature, since _maxPlayers is null without it.
			get { return _maxPlayers.Value; }
		}

		public override bool AllowAIPlayers
		{
			get { return true; }
		}

		/// <summary>
		/// Reached through Rules from this class's constructor too, so an override runs before the
		/// derived constructor body and must not depend on state that body sets.
		/// </summary>
		protected abstract PvpModeRules GetPvpModeRules();

		//--------------------------------------------------------------------------------------------------

		public PvpModeRules Rules
		{
			// Fetched from GetPvpModeRules on every access rather than cached.
			get { return GetPvpModeRules(); }
		}

		//--------------------------------------------------------------------------------------------------

		protected PvpMPModeConfigGui(IGameInfo gameInfo, string keyStringGroup, string rulesetGroup, Features features)
			: base(gameInfo)
		{
			_keyStringGroup = keyStringGroup;
			_rulesetGroup = rulesetGroup;

			// Non-host clients still build the list and binder so they can show the host's
			// selection, but their drop list takes no input and no selection handlers are
			// attached.
			if (!gameInfo.IsPrototype && ((features & Features.Rulesets) != 0))
			{
				var rulesetsBox = new SimpleBox
				{
					Height = 32.0f,
					ToolTips = { TextProvider = Strings.KeyString(keyStringGroup + "/RulesetTip") }
				};
				rulesetsBox.NineSlice.Flags = NineSliceFlags.None;
				AddInSortedOrder(this, rulesetsBox, 0);
				var rulesetLabel = new Label
				{
					TextProvider = Strings.KeyString(keyStringGroup + "/Ruleset"),
					PercentileRect = new Rect(0.0f, 0.0f, 50.0f, 100.0f),
				};
				rulesetsBox.AddChild(rulesetLabel);
				_rulesetsDropList = new DropList()
				{
					PercentileRect = new Rect(50.0f, 0.0f, 50.0f, 100.0f),
					Right = -37.0f,
					SelfInputActive = _gameInfo.IsHost
				};
				// The disabled state copies the normal state's text settings, then switches its
				// own renderer off.
				_rulesetsDropList.StateDisabledTextRenderer.CopySettingsFrom(_rulesetsDropList.StateNormalTextRenderer);
				_rulesetsDropList.StateDisabledTextRenderer.SelfActive = false;
				_rulesetsDropList.StateNormalTextRenderer.OversizeMode = OversizeMode.ScaleToOriginalSize;
				_rulesetsDropList.StateHighlightedTextRenderer.OversizeMode = OversizeMode.ScaleToOriginalSize;
				_rulesetsDropList.StatePressedTextRenderer.OversizeMode = OversizeMode.ScaleToOriginalSize;
				_rulesetsDropList.StateDisabledTextRenderer.OversizeMode = OversizeMode.ScaleToOriginalSize;
				rulesetsBox.AddChild(_rulesetsDropList);
				// Official rulesets go first, then this group's saved custom ones in stored order;
				// the save handler relies on that layout to compute an insert position.
				_rulesets = new ListDataSource<Ruleset>(true);
				if (Rules.OfficialRulesets != null && Rules.OfficialRulesets.Length > 0)
				{
					_rulesets.AddRange(Rules.OfficialRulesets);
				}
				if (Settings.CustomRulesets.TryGetValue(rulesetGroup, out List<CustomRuleset> customRulesets))
				{
					_rulesets.AddRange(customRulesets);
				}
				// An official ruleset shows a localized name through its key; any other entry is
				// cast to CustomRuleset and shows its stored name, so the list may hold only these
				// two kinds.
				_rulesetsBinder = _rulesetsDropList.ListBox.Children.BindToData(_rulesets, rs =>
				{
					var lb = new ListItem();
					if (rs is OfficialRuleset officialRuleset)
					{
						lb.TextProvider = officialRuleset.NameKey;
					}
					else
					{
						lb.Text = ((CustomRuleset) rs).Name;
					}
					return lb;
				}, null);
				// Only the host applies rulesets picked from this list.
				if (gameInfo.IsHost)
				{
					_rulesetsDropList.ListBox.SelectionManager.WidgetSelected += OnRulesetSelected;
					_rulesetsDropList.ListBox.SelectionManager.WidgetDeselected += OnRulesetDeselected;
				}
				var rulesetsMenu = new MenuCategory(WidgetRules.Instance.HamburgerButton)
				{
					PercentileRect = new Rect(100.0f, 0.0f, 0.0f, 100.0f),
					Left = -32.0f
				};
				rulesetsBox.AddChild(rulesetsMenu);
				rulesetsMenu.AddItem(Strings.KeyString(keyStringGroup + "/SaveCustomRuleset"), onClick: OnSaveRulesetClicked);
				_deleteRulesetBtn = rulesetsMenu.AddItem(Strings.KeyString(keyStringGroup + "/DeleteCustomRuleset"),
					onClick: OnDeleteRulesetClicked);
				// Delete starts inactive; OnRulesetSelected turns it on only while a custom
				// ruleset is selected.
				_deleteRulesetBtn.SelfActive = false;
			}

			if ((features & Features.MaxPlayers) != 0)
			{
				// Enumerable.Range(2, 7) yields 2 through 8 players, with 8 as the default; a
				// change raises both the player-count and ship-preview notifications.
				_maxPlayers = CreateSyncedDropList(
					Strings.KeyString(keyStringGroup + "/MaxPlayers"), Strings.KeyString(keyStringGroup + "/MaxPlayersTip"),
					Enumerable.Range(2, 7).ToList(), 8, i => new SimpleTextProvider(i.ToString()), "MaxPlayers",
					(sender, e) =>
					{
						InvokeMaxPlayersChanged(e);
						InvokeShipPreviewChanged();
					}, null, 100, false, true, null, null, false);
			}
			if ((features & Features.Teams) != 0)
			{
				// First throws when no entry is marked IsDefault, so the rules must mark one here,
				// and likewise for time limits, fleet distances, perimeter distances and any
				// asteroid or nebula lists.
				_teams = CreateSyncedDropList(
					Strings.KeyString(keyStringGroup + "/Teams"), Strings.KeyString(keyStringGroup + "/TeamsTip"),
					Rules.Teams, Rules.Teams.First(t => t.IsDefault), t => Strings.KeyStringFmt(t.NameFmtKey, t.TeamCount),
					"TeamCount", (sender, e) =>
					{
						InvokeTeamsChanged();
					}, null, 150, true, false, null, null, true);
			}
			if ((features & Features.GameSpeed) != 0)
			{
				// The default is the speed equal to 1.0; Array.Find returns the type's default
				// value when no entry matches.
				_gameSpeed = CreateSyncedDropList(
					Strings.KeyString(keyStringGroup + "/GameSpeed"), Strings.KeyString(keyStringGroup + "/GameSpeedTip"),
					GameApp.Rules.Simulation.GameSpeeds, Array.Find(GameApp.Rules.Simulation.GameSpeeds, gs => gs.Speed.Equals(1.0f)), gs => gs.LongNameKey, "GameSpeed",
					null, null, 200, true, false, null, null, true);
			}
			if ((features & Features.GameSpeedControl) != 0)
			{
				// Each option's label key is built from the enum member's name, e.g.
				// .../GameSpeedControls/HostOnly.
				_gameSpeedControl = CreateSyncedDropList(
					Strings.KeyString(keyStringGroup + "/GameSpeedControl"), Strings.KeyString(keyStringGroup + "/GameSpeedControlTip"),
					new[] { GameSpeedControl.Disabled, GameSpeedControl.HostOnly, GameSpeedControl.Everyone }, GameSpeedControl.Disabled,
					gsc => Strings.KeyString($"{keyStringGroup}/GameSpeedControls/{gsc}"), "GameSpeedControl",
					null, null, 201, true, false, null, null, true);
			}
			if ((features & Features.Funds) != 0)
			{
				// Funds range from 1 to 999999999, start at 1,000,000 and are shown as money
				// strings; a change raises the funds notification.
				_funds = CreateSyncedNumberBox(Strings.KeyString(keyStringGroup + "/Funds"), Strings.KeyString(keyStringGroup + "/FundsTip"),
					1, 999999999, 1000000, "TeamFunds", (a, b) => { InvokePlayerFundsChanged(); }, 400, true, false,
					value => value.ToXmlMoneyString(), null, true);
			}
			if ((features & Features.MaxShipValue) != 0)
			{
				// The condition lambda reads _maxShips only when it is called, after the
				// constructor has set it, so this needs the MaxShips feature too; a cap matters
				// only above one ship, as in GetShipValueRange.
				_maxShipValue = CreateSyncedNumberBox(Strings.KeyString(keyStringGroup + "/MaxShipValue"), Strings.KeyString(keyStringGroup + "/MaxShipValueTip"),
					1, 999999999, 1000000, "MaxShipValue", (a, b) => { InvokeShipValueRangeChanged(); }, 500, true, false,
					value => value.ToXmlMoneyString(), () => _maxShips.Value > 1, true);
			}
			if ((features & Features.MaxShips) != 0)
			{
				// Range(1, 5) yields 1 through 5 ships, default 1; a change also raises the
				// value-range notification because the range depends on whether more than one ship
				// is allowed.
				_maxShips = CreateSyncedDropList(
					Strings.KeyString(keyStringGroup + "/MaxShips"), Strings.KeyString(keyStringGroup + "/MaxShipsTip"),
					Enumerable.Range(1, 5).ToList(), 1, i => new SimpleTextProvider(i.ToString()), "MaxShips", (a, b) =>
					{
						InvokeMaxShipsChanged();
						InvokeShipValueRangeChanged();
					}, null, 300, true, false, null, null, true);
			}
			if ((features & Features.TimeLimit) != 0)
			{
				// Labels show minutes: a limit of 900 seconds is formatted with 15.
				_timeLimit = CreateSyncedDropList(
					Strings.KeyString(keyStringGroup + "/TimeLimit"), Strings.KeyString(keyStringGroup + "/TimeLimitTip"),
					Rules.TimeLimits, Rules.TimeLimits.First(t => t.IsDefault),
					t => Strings.KeyStringFmt(t.NameFmtKey, t.Seconds / 60.0f), "TimeLimit",
					null, null, 600, true, false, null, null, true);
			}
			if ((features & Features.ShipAssignment) != 0)
			{
				// This feature creates two controls, assignment and preview; CanSeePlayerShips
				// reads the preview value, so it needs this feature as well.
				_shipAssignMode = CreateSyncedDropList(
					Strings.KeyString(keyStringGroup + "/ShipAssignMode"), Strings.KeyString(keyStringGroup + "/ShipAssignModeTip"),
					new[] { ShipAssignMode.Self, ShipAssignMode.Host, ShipAssignMode.Team, ShipAssignMode.All },
					ShipAssignMode.Self, spm => Strings.KeyString(keyStringGroup + "/ShipAssignModes/" + spm), "ShipAssignMode", (a, b) =>
					{
						InvokeShipAssignabilityChanged();
					}, null, 700, false, false, null, null, true);
				_shipPreviewMode = CreateSyncedDropList(
					Strings.KeyString(keyStringGroup + "/ShipPreviewMode"), Strings.KeyString(keyStringGroup + "/ShipPreviewModeTip"),
					new[] { ShipPreviewMode.Off, ShipPreviewMode.Team, ShipPreviewMode.All },
					ShipPreviewMode.Off, spm => Strings.KeyString(keyStringGroup + "/ShipPreviewModes/" + spm), "ShipPreviewMode", (a, b) =>
					{
						InvokeShipPreviewChanged();
					}, null, 700, false, false, null, null, true);
			}
			if ((features & Features.FleetDistance) != 0)
			{
				_fleetDistance = CreateSyncedDropList(
					Strings.KeyString(keyStringGroup + "/FleetDistance"), Strings.KeyString(keyStringGroup + "/FleetDistanceTip"),
					Rules.FleetDistances, Rules.FleetDistances.First(fd => fd.IsDefault),
					fd => Strings.KeyStringFmt(fd.NameFmtKey, fd.Distance), "FleetDistance",
					null, null, 810, true, false, null, null, true);
			}
			if ((features & Features.Perimeter) != 0)
			{
				_perimeterDistance = CreateSyncedDropList(
					Strings.KeyString(keyStringGroup + "/PerimeterDistance"), Strings.KeyString(keyStringGroup + "/PerimeterDistanceTip"),
					Rules.PerimeterDistances, Rules.PerimeterDistances.First(pd => pd.IsDefault),
					pd => Strings.KeyStringFmt(pd.NameFmtKey, pd.Radius), "PerimeterDistance",
					null, null, 820, true, false, null, null, true);
				// Its condition lambda reads _timeLimit, so this needs the TimeLimit feature
				// whenever the lambda runs; it holds only for a limit above zero seconds.
				_shrinkingPerimeter = CreateSyncedToggleButton(Strings.KeyString(keyStringGroup + "/ShrinkingPerimeter"),
					Strings.KeyString(keyStringGroup + "/ShrinkingPerimeterTip"), true, "ShrinkingPerimeter", null, 880, true, false, null,
					() => _timeLimit.Value.Seconds > 0, true);
			}
			// The lists are optional in the rules: modes asking for All without them offer no such choice.
			if ((features & Features.AsteroidDensity) != 0 && Rules.AsteroidDensities != null)
			{
				_asteroidDensity = CreateSyncedDropList(
					Strings.KeyString(keyStringGroup + "/AsteroidDensity"), Strings.KeyString(keyStringGroup + "/AsteroidDensityTip"),
					Rules.AsteroidDensities, Rules.AsteroidDensities.First(ad => ad.IsDefault), ad => ad.NameKey, "AsteroidDensity",
					null, null, 830, true, false, null, null, true);
			}
			if ((features & Features.NebulasType) != 0 && Rules.NebulasTypes != null)
			{
				_nebulasType = CreateSyncedDropList(
					Strings.KeyString(keyStringGroup + "/NebulasType"), Strings.KeyString(keyStringGroup + "/NebulasTypeTip"),
					Rules.NebulasTypes, Rules.NebulasTypes.First(nt => nt.IsDefault), nt => nt.NameKey, "NebulasType",
					null, null, 840, true, false, null, null, true);
			}
			if ((features & Features.ShareTeamFunds) != 0)
			{
				// Sharing changes how GetPlayerRemainingFunds splits money, so toggling it raises
				// the funds notification.
				_shareTeamFunds = CreateSyncedToggleButton(Strings.KeyString(keyStringGroup + "/ShareFunds"),
					Strings.KeyString(keyStringGroup + "/ShareFundsTip"), false, "ShareFunds", (a, b) =>
					{
						InvokePlayerFundsChanged();
					}, 890, true, false, null, null, true);
			}
			if ((features & Features.InitToMax) != 0)
			{
				_initToMax = CreateSyncedToggleButton(Strings.KeyString(keyStringGroup + "/InitToMax"),
					Strings.KeyString(keyStringGroup + "/InitToMaxTip"), true, "InitToMax", null, 900, true, false, null, null, true);
			}
			if ((features & Features.FogOfWar) != 0)
			{
				_fogOfWar = CreateSyncedToggleButton(Strings.KeyString(keyStringGroup + "/FogOfWar"),
					Strings.KeyString(keyStringGroup + "/FogOfWarTip"), true, "FogOfWar", null, 1000, true, false, null, null, true);
			}
			if ((features & Features.AllowIllegalShips) != 0)
			{
				// Toggling this changes the outcome of IsShipLegal, so the legality notification
				// is raised.
				_allowIllegalShips = CreateSyncedToggleButton(Strings.KeyString(keyStringGroup + "/AllowIllegalShips"),
					Strings.KeyString(keyStringGroup + "/AllowIllegalShipsTip"), false, "AllowIllegalShips", (a, b) =>
					{
						InvokeShipLegalityChanged();
					}, 1100, true, false, null, null, true);
			}
			if ((features & Features.FriendlyFire) != 0)
			{
				_friendlyFire = CreateSyncedToggleButton(Strings.KeyString(keyStringGroup + "/FriendlyFire"),
					Strings.KeyString(keyStringGroup + "/FriendlyFireTip"), false, "FriendlyFire", null, 1150, true, false, null, null, true);
			}
			if ((features & Features.LockTeams) != 0)
			{
				// Locked teams still let the host move players; see CanPlayerJoinTeam.
				_lockTeams = CreateSyncedToggleButton(Strings.KeyString(keyStringGroup + "/LockTeams"),
					Strings.KeyString(keyStringGroup + "/LockTeamsTip"), false, "LockTeams", (a, b) =>
					{
						InvokeTeamJoinabilityChanged();
					}, 1190, false, false, null, null, false);
			}
			if ((features & Features.AllowObservers) != 0)
			{
				// This decides whether team -1 passes CanSeeTeam, so a change is announced as a
				// teams change.
				_allowObservers = CreateSyncedToggleButton(Strings.KeyString(keyStringGroup + "/AllowObservers"),
					Strings.KeyString(keyStringGroup + "/AllowObserversTip"), false, "AllowObservers", (a, b) =>
					{
						InvokeTeamsChanged();
					}, 1200, true, false, null, null, false);
			}
		}

		//--------------------------------------------------------------------------------------------------

		#region Ship stuffs

		public override int GetMaxShipsForPlayer(IPlayerInfo player)
		{
			// Every player gets the same limit; requires the MaxShips feature.
			return _maxShips.Value;
		}

		public override bool CanAssignPlayerShips(IPlayerInfo player)
		{
			// Answers from the local machine's point of view: may the local user edit this
			// player's ships.
			switch (_shipAssignMode.Value)
			{
				case ShipAssignMode.Self:
					// The local player edits its own ships, and the host also edits the AI
					// players' ships.
					return player.IsLocalPlayer || (_gameInfo.IsHost && player.IsAIPlayer);
				case ShipAssignMode.Host:
					return _gameInfo.IsHost;
				case ShipAssignMode.Team:
					// With a team count of 0 this falls back to the Self rule; with teams, anyone
					// on the local player's team may be edited, e.g. a local player on team 1
					// edits every team-1 player.
					return player.IsLocalPlayer || (_gameInfo.IsHost && player.IsAIPlayer && GetTeamCount() == 0) ||
						(_gameInfo.LocalPlayer != null && _gameInfo.LocalPlayer.Team == player.Team && GetTeamCount() > 0);
				case ShipAssignMode.All:
					return true;
				default:
					// Reached only if the wrapper holds a value outside the four enum members.
					throw new ArgumentOutOfRangeException();
			}
		}

		/// <summary>
		/// Same rules as CanAssignPlayerShips, but for any pair of players, using fromPlayer's host
		/// flag instead of the local machine's.
		/// </summary>
		public override bool CanPlayerAssignShips(IPlayerInfo fromPlayer, IPlayerInfo forPlayer)
		{
			switch (_shipAssignMode.Value)
			{
				case ShipAssignMode.Self:
					return fromPlayer == forPlayer || (fromPlayer.IsHostPlayer && forPlayer.IsAIPlayer);
				case ShipAssignMode.Host:
					return fromPlayer.IsHostPlayer;
				case ShipAssignMode.Team:
					return fromPlayer == forPlayer || (fromPlayer.IsHostPlayer && forPlayer.IsAIPlayer && GetTeamCount() == 0) ||
						(fromPlayer.Team == forPlayer.Team && GetTeamCount() > 0);
				case ShipAssignMode.All:
					return true;
				default:
					throw new ArgumentOutOfRangeException();
			}
		}

		public override bool CanSeePlayerShips(IPlayerInfo player)
		{
			// Visibility widens in steps: own ships, then any ships the local user may edit, then
			// whatever the preview mode allows.
			if (player.IsLocalPlayer)
			{
				return true;
			}
			if (CanAssignPlayerShips(player))
			{
				return true;
			}

			switch (_shipPreviewMode.Value)
			{
				case ShipPreviewMode.Off:
					return false;
				case ShipPreviewMode.Team:
					// Team preview needs teams; with a team count of 0 it adds nothing to the
					// earlier cases.
					return _gameInfo.LocalPlayer != null && _gameInfo.LocalPlayer.Team == player.Team && GetTeamCount() > 0;
				case ShipPreviewMode.All:
					return true;
				default:
					throw new ArgumentOutOfRangeException();
			}
		}

		#endregion

		//--------------------------------------------------------------------------------------------------

		#region Player stuffs

		public virtual int GetTeamCount()
		{
			// Zero means no teams: new players go to team 0 and GetTeamName shows a single players
			// heading.
			return _teams.Value.TeamCount;
		}

		public override int GetNewPlayerTeam()
		{
			// Picks the team with the fewest players; the strict < keeps the lowest index on ties,
			// e.g. counts 2, 1, 1 give team 1.
			int teamCount = GetTeamCount();
			if (teamCount > 0)
			{
				int leastTeam = -1;
				int leastTeamCount = int.MaxValue;

				for (int team = 0; team < teamCount; team++)
				{
					int count = _gameInfo.Players.Count(p => p.Team == team);
					if (count < leastTeamCount)
					{
						leastTeam = team;
						leastTeamCount = count;
					}
				}

				return leastTeam;
			}
			return 0;
		}

		public override bool CanSeeTeam(int team)
		{
			// Team 0 always passes, other indices must lie below the team count, and -1 is the
			// observer slot, which needs observers on; for -1 GetTeamCount is never reached.
			return team == 0 || (team >= 0 && team < GetTeamCount()) || (team == -1 && _allowObservers.Value);
		}

		public override bool IsCurrentTeamValid(IPlayerInfo player)
		{
			return CanSeeTeam(player.Team);
		}

		public override bool CanPlayerJoinTeam(IPlayerInfo player, int team, bool requestedByHost)
		{
			if (!CanSeeTeam(team))
			{
				return false;
			}
			// Observers can still be valid for human players, so this guard targets only AI.
			if (team == -1 && player.IsAIPlayer)
			{
				// AI players can't be observers
				return false;
			}
			// With teams locked, only host-requested moves pass.
			return !_lockTeams.Value || requestedByHost;
		}

		public override ITextProvider GetTeamName(int team)
		{
			// Shown numbers are one-based, so team 0 is labeled 1.
			return GetTeamCount() > 0 ? Strings.KeyStringFmt("GameSetupScreen/TeamFmt", team + 1) : Strings.KeyString("GameSetupScreen/Players");
		}

		public override int GetPlayerRemainingFunds(IPlayerInfo player)
		{
			// In team games the teammates are gathered, and the player is added if Players does
			// not yet list it there, so the divisor below is at least 1.
			if (GetTeamCount() > 0)
			{
				using (var teamTempList = TempList<IPlayerInfo>.Alloc())
				{
					teamTempList.AddRange(_gameInfo.Players.Where(p => p.Team == player.Team));
					if (!teamTempList.Contains(player))
					{
						teamTempList.Add(player);
					}
					if (_shareTeamFunds.Value)
					{
						// Shared funds form one pot, e.g. 1,000,000 minus teammates' 300,000 and
						// 400,000 leaves 300,000 for each of them.
						int remainingFunds = _funds.Value;
						foreach (IPlayerInfo p in teamTempList)
						{
							remainingFunds -= p.TotalShipValue;
						}
						return remainingFunds;
					}
					else
					{
						// Unshared funds are split with integer division, e.g. 1,000,000 over 3
						// players gives 333,333, and only this player's own ship value is then
						// subtracted.
						int remainingFunds = _funds.Value / teamTempList.Count;
						remainingFunds -= player.TotalShipValue;
						return remainingFunds;
					}
				}
			}

			// Without teams each player draws on the full funds.
			return _funds.Value - player.TotalShipValue;
		}

		public override Range<int> GetShipValueRange(IPlayerInfo player, int shipIndex)
		{
			// The per-ship cap applies only when more than one ship is allowed; otherwise the
			// upper bound is int.MaxValue and only the funds check in CanPlayerReady limits cost.
			return new Range<int>(0, _maxShips.Value > 1 ? _maxShipValue.Value : int.MaxValue);
		}

		public override bool IsShipLegal(IPlayerInfo player, int shipIndex, Ship ship)
		{
			Range<int> valueRange = GetShipValueRange(player, shipIndex);
			// The range check is skipped for single-ship games; the design check still runs unless
			// illegal ships are allowed.
			if (GetMaxShipsForPlayer(player) > 1)
			{
				if (ship.TotalBlueprintCost < valueRange.Min || ship.TotalBlueprintCost > valueRange.Max)
				{
					return false;
				}
			}
			return _allowIllegalShips.Value || Rules.IsShipDesignLegal(ship);
		}

		public override bool CanPlayerReady(IPlayerInfo player)
		{
			// Observers (team -1) need no ships and are always ready.
			if (player.Team == -1)
			{
				return true;
			}

			int shipCount = player.ShipCount;
			if (shipCount == 0)
			{
				return false;
			}
			// A negative result means the fleet costs more than this player's share.
			if (GetPlayerRemainingFunds(player) < 0)
			{
				return false;
			}
			// Each ship's cost must lie inside the value range for its index.
			for (int shipIndex = 0; shipIndex < shipCount; shipIndex++)
			{
				Range<int> valueRange = GetShipValueRange(player, shipIndex);
				int cost = player.GetShipCost(shipIndex);
				if (cost < valueRange.Min || cost > valueRange.Max)
				{
					return false;
				}
			}
			return true;
		}

		#endregion

		//--------------------------------------------------------------------------------------------------

		public override void GetModeSettingsForLobbyGameUpdate(List<ValueTuple<string, int>> modeSettings, out int? officialRuleset)
		{
			// The base fills the settings and a ruleset value first; this only replaces that value
			// with an index when an official ruleset is selected.
			base.GetModeSettingsForLobbyGameUpdate(modeSettings, out officialRuleset);
			if (_rulesetsDropList?.SelectedWidget != null)
			{
				Ruleset rs = _rulesetsBinder.GetDataForWidget(_rulesetsDropList.SelectedWidget);
				if (rs is OfficialRuleset officialRs)
				{
					// Our UI order of rulesets matches that of Rules.OfficialRulesets
					officialRuleset = Rules.OfficialRulesets.IndexOf(officialRs);
				}
			}
		}

		public override ITextProvider GetOfficialRulesetName(int index)
		{
			// An absent list or an index out of range gives null instead of throwing.
			return Rules.OfficialRulesets != null && index >= 0 && index < Rules.OfficialRulesets.Length ? Rules.OfficialRulesets[index].NameKey : null;
		}

		public override ITextProvider GetOfficialRulesetShortName(int index)
		{
			return Rules.OfficialRulesets != null && index >= 0 && index < Rules.OfficialRulesets.Length ? Rules.OfficialRulesets[index].ShortNameKey : null;
		}

		protected override Ruleset GetDefaultRuleset()
		{
			// Null when the rules have no official list or none is marked default.
			return Rules.OfficialRulesets?.FirstOrDefault(rs => rs.IsDefault);
		}

		protected virtual void OnRulesetSelected(object sender, WidgetEventArgs e)
		{
			// SetToRuleset applies the chosen ruleset's values; only custom rulesets may then be
			// deleted.
			Ruleset rs = _rulesetsBinder.GetDataForWidget(_rulesetsDropList.SelectedWidget);
			SetToRuleset(rs);
			_deleteRulesetBtn.SelfActive = rs is CustomRuleset;
		}

		private void OnRulesetDeselected(object sender, WidgetEventArgs e)
		{
			_deleteRulesetBtn.SelfActive = false;
		}

		/// <summary>
		/// True while OnUpdateRuleset is subscribed, so repeated option changes before the next
		/// frame add one handler, not several.
		/// </summary>
		private bool _onRulesetOptionChangedRegistered;
		protected override void OnRulesetOptionChanged()
		{
			// Without the rulesets feature there is no ruleset list to keep in step.
			if (_rulesetsDropList == null)
				return;
			// Many option changes within one frame thus lead to a single re-match once the next
			// frame starts, when all values are in place.
			if (!_onRulesetOptionChangedRegistered)
			{
				// Delay this to frame starting
				Director.FrameStarting += OnUpdateRuleset;
				_onRulesetOptionChangedRegistered = true;
			}
		}

		/// <summary>
		/// Finds which ruleset the current options match and selects it, or clears the selection
		/// and shows the custom-ruleset label, then unsubscribes so each request runs once.
		/// </summary>
		private void OnUpdateRuleset(object sender, EventArgs e)
		{
			// Prefer the currently selected ruleset if it still matches.
			Ruleset _GetMatchingRuleset()
			{
				// When two rulesets hold identical values, this keeps the user's pick selected
				// instead of jumping to the earlier one.
				if (_rulesetsDropList.SelectedWidget != null)
				{
					Ruleset currRs = _rulesetsBinder.GetDataForWidget(_rulesetsDropList.SelectedWidget);
					if (MatchesRuleset(currRs))
					{
						return currRs;
					}
				}
				// List order puts official rulesets first, so an official ruleset wins over an
				// identical custom one.
				foreach (Ruleset rs in _rulesets)
				{
					if (MatchesRuleset(rs))
					{
						return rs;
					}
				}
				return null;
			}
			Ruleset match = _GetMatchingRuleset();
			if (match != null)
			{
				_rulesetsDropList.SelectedWidget = _rulesetsBinder.GetWidgetForData(match);
			}
			else
			{
				_rulesetsDropList.SelectedWidget = null;
				_rulesetsDropList.TextProvider = Strings.KeyString(_keyStringGroup + "/CustomRuleset");
			}

			// Unsubscribing and clearing the flag together let the next option change schedule a
			// new pass.
			Director.FrameStarting -= OnUpdateRuleset;
			_onRulesetOptionChangedRegistered = false;
		}

		private async void OnSaveRulesetClicked(object sender, EventArgs e)
		{
			// The validator rejects an empty name; a null result saves nothing.
			string name = await TwoButtonTextEntryDialog.Show(Strings.GetText(_keyStringGroup + "/SaveCustomRulesetMsg"), validator: s => s.Length > 0);
			if (name != null)
			{
				var rs = new CustomRuleset(name);
				// SaveToRuleset fills the new ruleset from the current option values.
				SaveToRuleset(rs);
				// The group's list is created on its first save.
				if (!Settings.CustomRulesets.TryGetValue(_rulesetGroup, out List<CustomRuleset> customRulesets))
				{
					Settings.CustomRulesets.Add(_rulesetGroup, customRulesets = new List<CustomRuleset>());
				}
				customRulesets.Add(rs);
				// Names are ordered with the current culture's string comparison.
				customRulesets.Sort((cr1, cr2) => StringComparer.CurrentCulture.Compare(cr1.Name, cr2.Name));
				// The custom rulesets are alphabetically sorted
				int index = (Rules.OfficialRulesets?.Length ?? 0) + customRulesets.IndexOf(rs);
				// E.g. with 2 official rulesets and custom names sorted as Alpha, Beta, Gamma,
				// saving Beta gives index 2 + 1 = 3, so the bound list keeps the same order as the
				// settings.
				_rulesets.Insert(index, rs);
				_rulesetsDropList.SelectedWidget = _rulesetsBinder.GetWidgetForData(rs);
				// The re-match prefers the current selection, so the new entry stays selected when
				// its values match.
				OnRulesetOptionChanged();
			}
		}

		private async void OnDeleteRulesetClicked(object sender, EventArgs e)
		{
			// The delete item is activated only while a custom ruleset is selected, so the
			// selection is expected to be a CustomRuleset here.
			var rs = (CustomRuleset) _rulesetsBinder.GetDataForWidget(_rulesetsDropList.SelectedWidget);
			// The user-chosen name is escaped for XML before it goes into the formatted message.
			TwoButtonDialog.DialogResponse response = await TwoButtonDialog.Show(
				Strings.FormatText(_keyStringGroup + "/DeleteCustomRulesetConfirmFmt", rs.Name.EscapeForXml()));
			// Only Button1 deletes; any other response keeps the ruleset.
			if (response == TwoButtonDialog.DialogResponse.Button1)
			{
				// The ruleset leaves both the stored settings and the bound list, then the options
				// are re-matched since the selection may now be gone.
				Settings.CustomRulesets[_rulesetGroup].Remove(rs);
				_rulesets.Remove(rs);
				OnRulesetOptionChanged();
			}
		}
	}
}
