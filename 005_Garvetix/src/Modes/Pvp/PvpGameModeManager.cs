/*
 * Runs the shared layer of a player-versus-player match on top of GameModeManager. It derives
 * player and team lists from the init data, builds the match GUI, tracks forfeits and defeats, and
 * ends the battle with a result banner and a countdown back to setup. Both constructors call
 * InitPlayersAndTeams, so Players, Teams and each PlayerState.Team exist before any other member
 * runs. Update drives the clock label, forfeit button, scoreboard and countdown every frame from
 * IsBattleEnded and _battleEndTime, which EndBattle sets. Subclasses supply rules and a key string
 * group, and widen defeat through the virtual IsPlayerDefeated, which every team check and count
 * reuses.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Garvetix.GalaxyMap;
using Garvetix.Game;
using Garvetix.Game.Gui;
using Garvetix.Game.Multiplayer;
using Garvetix.Game.Multiplayer.MPInputs;
using Garvetix.Gui;
using Garvetix.Gui.Multiplayer;
using Garvetix.Localization;
using Halfling;
using Halfling.Application;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Graphics.Text;
using Halfling.Gui;
using Halfling.Gui.Animation;
using Halfling.Gui.Dialogs;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Network;
using Halfling.Pooling;
using Halfling.Random;
using Garvetix.Ships;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Components.ToolTips;
using Halfling.Input;
using Halfling.Timing;
using Garvetix.Input;

namespace Garvetix.Modes.Pvp {
    /// <summary>
    /// Also acts as the scoreboard's data provider, mapping its MessengerID queries back to player
    /// indices.
    /// </summary>
    [ReflectiveSerialization(Explicit = true)]
    abstract class PvpGameModeManager: GameModeManager, Scoreboard.IScoreboardDataProvider {
        /// <summary>
        /// Seconds from the battle's end until the countdown reaches zero and Update hands off to
        /// the setup screen, measured in network time.
        /// </summary>
        const float NEXT_GAME_SECONDS = 11;


        protected abstract PvpModeRules GetPvpModeRules();
        protected abstract string GetKeyStringGroup();

        /// <summary>
        /// Calls GetPvpModeRules on every access instead of caching the result.
        /// </summary>
        public PvpModeRules Rules => GetPvpModeRules();
        public new PvpInit Init => (PvpInit)base.Init;
        public new PvpSimModeManager SimMode => (PvpSimModeManager)Sim.Mode;
        public override bool AllowSaveGame => false;


        public ReadOnlyCollection<int> Players { get; private set; }
        public ReadOnlyCollection<int> Teams { get; private set; }
        public bool IsBattleEnded { get; private set; }

        /// <summary>
        /// Forfeits are the one piece of match state here marked for serialization; Players and
        /// Teams are instead rebuilt from Init by the reader constructor.
        /// </summary>
        [Serialize(ReadContentOnly = true)]
        readonly HashSet<int> _forfeitedPlayers = new HashSet<int>();

        protected LayoutBox _timeBox;
        Label _timeRemainingLbl;
        Label _victoryDefeatLbl;
        Label _nextGameCountdownLbl;
        Button _forfeitBtn;
        protected LayoutBox _scoreboardBox;
        Scoreboard _scoreboard;

        /// <summary>
        /// Network time at which EndBattle ran; only meaningful once IsBattleEnded is true.
        /// </summary>
        Time _battleEndTime;


        /// <summary>
        /// Bits read by CreateModeSpecificGui(GuiFeatures): the first five add mode widgets, and
        /// the Disable bits unparent standard game GUI widgets.
        /// </summary>
        [Flags]
        protected enum GuiFeatures: uint {
            TimeRemaining       = 1 << 0,
            VictoryDefeat       = 1 << 1,
            NextGameCountdown   = 1 << 2,
            Forfeit             = 1 << 3,
            Scoreboard          = 1 << 4,

            DisableMoney        = 1 << 5,
            DisableFuel         = 1 << 6,
            DisableMap          = 1 << 7,
            DisableSpeed        = 1 << 8,
            DisableBuild        = 1 << 9,
            DisablePaint        = 1 << 10,
            DisableRepair       = 1 << 11,
            DisableShipEdit     = 1 << 12,
            DisableShipScreenshot = 1 << 13,

            // Standard game GUI elements a mode keeps (set) or leaves out (clear). The game GUI
            // builds none of them apart from the mode yet, so they take nothing away here.
            DefaultShipRuleset  = 1 << 14,
            CommunicationLog    = 1 << 15,
            GameSpeed           = 1 << 16,
            Ping                = 1 << 17,
            Chat                = 1 << 18,
            EndGameButton       = 1 << 19,
            Intel               = 1 << 20,
            ShipsetButton       = 1 << 21,
            ShipPresetButton    = 1 << 22,

            /// <summary>
            /// Sets every bit, including all Disable bits, so passing All both adds every mode
            /// widget and strips the money, fuel, map, build, paint, repair, ship edit and
            /// screenshot controls.
            /// </summary>
            All = uint.MaxValue,
        }

        protected PvpGameModeManager(GameRoot game, PvpInit init): base(game, init)
        {
            if (init == null) throw new ArgumentNullException(nameof(init));
            // Runs the virtual GetTeamIndex before a derived class's constructor body has run, so
            // overrides must not depend on fields that body sets.
            InitPlayersAndTeams();
        }
        [GenericConstructor]
        protected PvpGameModeManager(GenericSerialReader reader): base(reader)
        {
            // Players and Teams are not serialized, so a reloaded manager derives them from Init
            // again, the same way as a fresh one.
            InitPlayersAndTeams();
        }
        public override MapRoot InitGalaxyMap(out MapNode initNode)
        {
            MapRoot galaxyMap = new MapRoot(Game);
            // The generator's only randomness is a FastRand seeded with Init.RandSeed; the start
            // node is the one nearest the map origin.
            Rules.MapGenerator.Generate(galaxyMap, new FastRand(Init.RandSeed));

            initNode = galaxyMap.Nodes.GetNodeClosestTo(Vector2.Zero);
            return galaxyMap;
        }

        public override void Update()
        {
            base.Update();

            if (_timeRemainingLbl != null)
            {
                // A null TimeRemaining means the mode has no clock, which is shown as "--".
                if (SimMode.TimeRemaining is { } timeRemaining)
                {
                    // Dividing by the confirmed clock scale turns simulated time into wall time at
                    // the current speed; for example, 120 simulated seconds at clock scale 2
                    // display as 01:00.
                    TimeSpan t = (TimeSpan)(timeRemaining / Sim.ClockScale.Confirmed);
                    _timeRemainingLbl.Text = $"{(int)t.Minutes:00}:{(int)t.Seconds:00}";
                }
                else
                {
                    _timeRemainingLbl.Text = "--";
                }
            }

            if (_forfeitBtn != null)
            {
                // Hidden after the battle, for observers (team -1), and for players who already
                // forfeited or are defeated.
                _forfeitBtn.SelfActive = !IsBattleEnded && (Game.LocalPlayerState.Team != -1) && CanForfeit(Game.LocalPlayerIndex);
            }

            if (_scoreboard != null)
            {
                // Visible while the scoreboard input is held or a subclass forces it, and
                // refreshed only while visible.
                _scoreboard.SelfActive = Inputs.Multiplayer.ShowScoreboard.Value || ForceScoreboardDisplay();
                if (_scoreboard.SelfActive)
                    _scoreboard.Update();
            }

            if (IsBattleEnded && _nextGameCountdownLbl != null)
            {
                // Elapsed network time since EndBattle is subtracted from 11, truncated, then
                // clamped at zero; 3.4 seconds after the end, 11 - 3.4 = 7.6 shows as 7.
                Time timeLeft = Mathx.Max((int)(NEXT_GAME_SECONDS - (Game.NetManager.NetworkTime - _battleEndTime)), 0);
                _nextGameCountdownLbl.Text = Strings.FormatText($"{GetKeyStringGroup()}/NextGameCountdownFmt", (int)Mathx.Ceiling((float)timeLeft));
                // The hand-off happens only where Game.NetManager is an MPHostManager; elsewhere
                // the cast yields null and nothing is called.
                if (timeLeft <= 0)
                    (Game.NetManager as MPHostManager)?.ReturnToGameSetupScreen();
            }
        }

        public override Color GetShipIndicatorColor(Ship ship)
        {
            switch (Settings.MPBlipColorMode)
            {
                case MPBlipColorMode.RandomPerPlayer:
                    return GetPlayerColor(ship.Metadata.PlayerIndex);
                case MPBlipColorMode.RandomPerTeam:
                    return GetTeamColor(ship.Metadata.Team);
                case MPBlipColorMode.FriendAndFoe:
                    // An observer has no side to call friend, so friend-and-foe mode falls back to
                    // team colors for them.
                    if (Game.LocalPlayerState.Team == -1)
                        return GetTeamColor(ship.Metadata.Team);
                    return base.GetShipIndicatorColor(ship);
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// A team borrows the color scheme of its first member in Players order; -1 means no
        /// participating player is on that team.
        /// </summary>
        public int GetTeamColorSchemeIndex(int team)
        {
            foreach (int playerIndex in Players)
                if (Game.GetPlayerState(playerIndex).Team == team)
                    return GetPlayerColorSchemeIndex(playerIndex);
            return -1;
        }
        public virtual Color GetPlayerColor(int playerIndex)
        {
            Color color = Game.Rules.PlayerColorSchemes[GetPlayerColorSchemeIndex(playerIndex)].RoofBaseColor;
            // Keeps the hue and saturation of the scheme's roof color but forces the HSV value to
            // 1, so every player color is shown at full brightness.
            color.ToHSV(out float hue, out float saturation, out float value);
            color = Color.FromHSV(hue, saturation, 1);

            return color;
        }
        public virtual Color GetTeamColor(int team)
        {
            // Applies the same brightening as GetPlayerColor, to the scheme of the team's first
            // member.
            Color color = Game.Rules.PlayerColorSchemes[GetTeamColorSchemeIndex(team)].RoofBaseColor;
            color.ToHSV(out float hue, out float saturation, out float value);
            color = Color.FromHSV(hue, saturation, 1);

            return color;
        }
        public Color GetTeamUIColor(int team)
        {
            // Teams without participating players, including the observer team -1, get the neutral
            // color, which also keeps GetTeamColor from being asked for a team that has no scheme.
            if (!Teams.Contains(team))
                return Settings.GetCurrentNeutralColor();

            return Settings.MPBlipColorMode switch
            {
                MPBlipColorMode.RandomPerPlayer => GetTeamColor(team),
                MPBlipColorMode.RandomPerTeam   => GetTeamColor(team),
                MPBlipColorMode.FriendAndFoe when (Game.LocalPlayerState.Team == -1) => GetTeamColor(team),
                MPBlipColorMode.FriendAndFoe => (team == Game.LocalPlayerState.Team) ? Settings.GetCurrentPlayerColor() : Settings.GetCurrentEnemyColor(),
                _ => throw new ArgumentOutOfRangeException()
            };
        }
        /// <summary>
        /// Observers keep -1. With Init.Teams &gt; 0 the configured team is used; otherwise each
        /// player is a team alone and the player index becomes the team, so players 0, 2 and 3 form
        /// teams 0, 2 and 3.
        /// </summary>
        public virtual int GetTeamIndex(int playerIndex)
        {
            if (Init.Players[playerIndex].Team == -1)
                return -1;
            if (Init.Teams > 0)
                return Init.Players[playerIndex].Team;
            else
                return playerIndex;
        }
        public ITextProvider GetTeamName(int team)
        {
            // A team of one is named after its player; larger teams get a numbered name shown
            // one-based, so team 0 reads as team 1.
            if (Game.PlayerStates.Count(ps => ps.Team == team) == 1)
            {
                //There's only one player on the team
                foreach (int player in Players)
                    if (Game.GetPlayerState(player).Team == team)
                        return new SimpleTextProvider(GetPlayerName(player));
                // Reached only if Game.PlayerStates has exactly one member on this team but
                // Players has none, meaning the two lists disagree.
                throw new Exception("Internal error.");
            }
            else
            {
                return Strings.KeyStringFmt($"{GetKeyStringGroup()}/TeamFmt", team + 1);
            }
        }
        /// <summary>
        /// Lazily yields the states of participating players on the team, in Players order;
        /// observers never appear, since they are not in Players.
        /// </summary>
        public IEnumerable<PlayerState> GetPlayersOnTeam(int team)
        {
            foreach (int playerIndex in Players)
            {
                PlayerState info = Game.GetPlayerState(playerIndex);
                if (info.Team == team)
                    yield return info;
            }
        }


        /// <summary>
        /// Null means no winner, which EndBattle(List) shows as a tie.
        /// </summary>
        public void EndBattle(int? winningTeam)
        {
            // The pooled list is disposed once the async overload returns to this caller, at its
            // first incomplete await; that overload reads winningTeams only before that await, and
            // the order must be kept.
            using (TempList<int> winningTeams = TempList<int>.Alloc())
            {
                if (winningTeam.HasValue)
                    winningTeams.Add(winningTeam.Value);
                EndBattle(winningTeams);
            }
        }

        public async void EndBattle(List<int> winningTeams)
        {
            if (winningTeams == null) throw new ArgumentNullException(nameof(winningTeams));

            // Marks the end first, so Update starts the next-game countdown and hides the forfeit
            // button, and AllowSpeedControl rejects any further pause and speed inputs.
            IsBattleEnded = true;
            _battleEndTime = Game.NetManager.NetworkTime;

            Sim.Ships.InvalidateAllSightCircles();

            App.Audio.Play(Rules.GameEndSound);

            if (_victoryDefeatLbl != null)
            {
                // Exactly one winning team gets a winner banner; zero or several winners are shown
                // as a tie.
                if (winningTeams.Count == 1)
                {
                    _victoryDefeatLbl.Text = Strings.FormatText($"{GetKeyStringGroup()}/WinnerFmt", GetTeamName(winningTeams[0]).Text);

                    // Observers see the winner text in its default color, while participants see
                    // good or bad coloring depending on whether their team won.
                    if (Game.LocalPlayerState.Team != -1)
                    {
                        if (winningTeams.Contains(Game.LocalPlayerState.Team))
                            _victoryDefeatLbl.TextRenderer.Color = WidgetRules.Instance.GoodTextColor;
                        else
                            _victoryDefeatLbl.TextRenderer.Color = WidgetRules.Instance.BadTextColor;
                    }
                }
                else
                {
                    _victoryDefeatLbl.Text = Strings.GetText($"{GetKeyStringGroup()}/TieGame");
                }
            }

            Sim.IsPaused = new MPValue<bool>(true);

            if (_victoryDefeatLbl != null)
            {
                _victoryDefeatLbl.SelfActive = true;
                // The banner fades in from transparent over 0.25 seconds while shrinking from
                // three times its size over 0.5 seconds; the countdown label appears only after
                // both tweens finish.
                await Task.WhenAll(
                    _victoryDefeatLbl.Animator.TweenColorFrom(Color.TransparentWhite, 0.25f, Mathx.EaseIn, false, ColorChannelMask.RGBA),
                    _victoryDefeatLbl.Animator.TweenScaleFrom(new Vector2(3, 3), 0.5f, Mathx.EaseIn, false, DimensionMask.Size));
            }

            if (_nextGameCountdownLbl != null)
            {
                _nextGameCountdownLbl.SelfActive = true;
                _nextGameCountdownLbl.Animator.TweenColorFrom(Color.TransparentWhite, 1.0f, Mathx.EaseInOut, false, ColorChannelMask.RGBA);
            }

            // Update also keeps the button hidden from now on, because IsBattleEnded is set.
            if (_forfeitBtn != null)
                _forfeitBtn.SelfActive = false;
        }
        /// <summary>
        /// The results dialog receives the live scoreboard widget; disposeMatchResults is always
        /// null, and null is returned when no scoreboard was built.
        /// </summary>
        public override IAppState GetMatchResultsScreen(out Action disposeMatchResults)
        {
            disposeMatchResults = null;
            // MatchResultsDialog takes ownership of scoreboard if it's present, so we don't display the native one.
            if (_scoreboard != null)
            {
                MatchResultsDialog res = new MatchResultsDialog();
                _scoreboard.Unparent();
                // Forced visible and refreshed here, because Update shows it only while the
                // scoreboard input is held.
                _scoreboard.SelfActive = true;
                _scoreboard.Update();
                res.Box.AddChild(_scoreboard);
                // Clearing the field stops Update from toggling or refreshing a widget the dialog
                // now holds.
                _scoreboard = null;
                return res;
            }
            return null;
        }

        /// <summary>
        /// Adding a player twice has no effect, since the set ignores duplicates.
        /// </summary>
        public virtual void OnPlayerForfeited(int playerIndex)
        {
            _forfeitedPlayers.Add(playerIndex);
        }

        /// <summary>
        /// Unless a subclass widens IsPlayerDefeated, a player can forfeit exactly once.
        /// </summary>
        public bool CanForfeit(int playerIndex) =>
            !_forfeitedPlayers.Contains(playerIndex) && !IsPlayerDefeated(playerIndex);
        public bool HasPlayerForfeited(int playerIndex) =>
            _forfeitedPlayers.Contains(playerIndex);


        /// <summary>
        /// Returns true only when every participant on the team has forfeited; a team with no
        /// participants also counts as forfeited.
        /// </summary>
        public virtual bool HasTeamForfeited(int team)
        {
            foreach (int player in Players)
            {
                int playerTeam = Game.GetPlayerState(player).Team;
                if (playerTeam == team && !HasPlayerForfeited(player))
                    return false;
            }
            return true;
        }
        /// <summary>
        /// Subclasses override this to add their own loss conditions; every team check and count
        /// below goes through it.
        /// </summary>
        public virtual bool IsPlayerDefeated(int playerIndex) =>
            HasPlayerForfeited(playerIndex);
        /// <summary>
        /// Follows the same rule as HasTeamForfeited, but through IsPlayerDefeated; an empty team
        /// counts as defeated.
        /// </summary>
        public virtual bool IsTeamDefeated(int team)
        {
            foreach (int playerIndex in Players)
            {
                int playerTeam = Game.GetPlayerState(playerIndex).Team;
                if (playerTeam == team && !IsPlayerDefeated(playerIndex))
                    return false;
            }
            return true;
        }
        public int CountUndefeatedPlayers()
        {
            int count = 0;
            foreach (int player in Players)
                if (!IsPlayerDefeated(player))
                    count++;
            return count;
        }
        /// <summary>
        /// Teams holds only teams that had a participant, so an empty team never enters this count.
        /// </summary>
        public int CountUndefeatedTeams()
        {
            int count = 0;
            foreach (int team in Teams)
                if (!IsTeamDefeated(team))
                    count++;
            return count;
        }
        /// <summary>
        /// With undefeated true, only players not yet defeated are counted; observers are never
        /// counted, because they are not in Players.
        /// </summary>
        public int CountPlayersOnTeam(int team, bool undefeated = false)
        {
            return Players.Count(index => Game.GetPlayerState(index).Team == team && (!undefeated || !IsPlayerDefeated(index)));
        }

        public override bool AllowMPInput(MPInput mpInput, int sourcePlayer)
        {
            if (mpInput == null) throw new ArgumentNullException(nameof(mpInput));
            // Pause and clock-scale inputs are decided solely by AllowSpeedControl, bypassing the
            // base rule; every other input passes if the base allows it, and forfeit inputs always
            // pass.
            if (mpInput is MPSetPausedInput || mpInput is MPSetClockScaleInput)
            {
                return AllowSpeedControl(sourcePlayer);
            }
            else
            {
                return base.AllowMPInput(mpInput, sourcePlayer) || mpInput is MPForfeitInput;
            }
        }

        public override void OnPlayerLeft(int playerIndex, MessengerID playerID)
        {
            base.OnPlayerLeft(playerIndex, playerID);
            // Leaving mid-match counts as a forfeit for participants; an observer leaving changes
            // nothing here.
            int team = Game.GetPlayerState(playerIndex).Team;
            if (team != -1)
            {
                OnPlayerForfeited(playerIndex);
            }
        }

        /// <summary>
        /// Every ship is legal unless a subclass overrides this.
        /// </summary>
        public virtual bool IsShipLegal(int playerIndex, int shipIndex, Ship ship) =>
            true;

        Garvetix.Game.Multiplayer.NetManager Scoreboard.IScoreboardDataProvider.NetManager => Game.NetManager;
        /// <summary>
        /// The scoreboard works with MessengerIDs, so each query is mapped back to a player index
        /// first.
        /// </summary>
        bool Scoreboard.IScoreboardDataProvider.IsPlayerDefeated(MessengerID playerID) =>
            IsPlayerDefeated(GetPlayerIndex(playerID));

        void InitPlayersAndTeams()
        {
            Game.LocalPlayerIndex = Init.LocalPlayerIndex;

            using(TempHashSet<int> teamSet = TempHashSet<int>.Alloc())
            {
                List<int> players = new List<int>();
                for (int i = 0; i < Init.Players.Count; i++)
                {
                    // Writes each player's team into the game's PlayerState, which the
                    // GetPlayerState lookups across this class rely on; observers (-1) are left
                    // out of Players and Teams.
                    int team = GetTeamIndex(i);
                    Game.GetPlayerState(i).Team = team;

                    if (team != -1)
                    {
                        players.Add(i);
                        teamSet.Add(team);
                    }
                }
                Players = players.AsReadOnly();

                // The hash set removes duplicate teams and sorting gives ascending order; with
                // three players, no configured teams and player 1 observing, Players is [0, 2] and
                // Teams is [0, 2].
                List<int> teams = new List<int>(teamSet);
                teams.Sort();
                Teams = teams.AsReadOnly();
            }
        }
        /// <summary>
        /// Subclasses return true to keep the scoreboard visible without the input.
        /// </summary>
        protected virtual bool ForceScoreboardDisplay() => false;


        protected override void CreateModeSpecificGui()
        {
            // Passes All, which also sets every Disable bit.
            CreateModeSpecificGui(GuiFeatures.All);
        }
        protected void CreateModeSpecificGui(GuiFeatures features)
        {
            // The base GUI is created first, so the standard widgets that the Disable bits
            // unparent already exist.
            base.CreateModeSpecificGui();

            if ((features & GuiFeatures.TimeRemaining) != 0)
            {
                _timeBox = new LayoutBox
                {
                    AnchorRect = AnchorPresets.TopCenter,
                    Y = 10,
                    AutoSize = { AutoWidthMode = AutoSizeMode.Auto, AutoHeightMode = AutoSizeMode.Auto, Anchor = new Vector2(0.5f, 0) },
                    ToolTipDisplay = Game.Gui.ToolTipLabelBelow,
                    Children = { LayoutAlgorithm = LayoutAlgorithms.TileTopLeftHorizontal },
                };
                Game.Gui.RootWidget.AddChild(_timeBox);
                Game.Gui.IndicatorBlockers.Add(_timeBox);

                _timeRemainingLbl = new Label
                {
                    Size = new Vector2(76, 36),
                    TextRenderer = { FontSize = 24 },
                    ToolTips = { TextProvider = Strings.KeyString($"{GetKeyStringGroup()}/TimeRemainingTip") },
                };
                _timeBox.AddChild(_timeRemainingLbl);
            }

            if ((features & GuiFeatures.VictoryDefeat) != 0)
            { 
                // Covers the full screen through a 0 to 100 percentile rect and stays hidden until
                // EndBattle shows it.
                _victoryDefeatLbl = new Label
                {
                    TextRenderer =
                    {
                        FontSize = 48,
                        Font = WidgetRules.Instance.ShadowFont,
                    },
                    PercentileRect = new Rect(0, 0, 100, 100),
                    SelfActive = false,
                };
                Game.Gui.RootWidget.AddChild(_victoryDefeatLbl);
            }

            if ((features & GuiFeatures.NextGameCountdown) != 0)
            {
                // Anchored at the center and offset 30 down, it stays hidden until EndBattle fades
                // it in, and Update fills in its text.
                _nextGameCountdownLbl = new Label
                {
                    SelfActive = false,
                    AnchorRect = AnchorPresets.Center,
                    Rect = new Rect(0, 30, 0, 0),
                    TextRenderer =
                    {
                        HAlignment = HAlignment.Center,
                        VAlignment = VAlignment.Bottom,
                        OversizeMode = OversizeMode.None,
                        Font = WidgetRules.Instance.ShadowFont,
                    },
                };
                Game.Gui.RootWidget.AddChild(_nextGameCountdownLbl);
            }

            if ((features & GuiFeatures.Forfeit) != 0)
            {
                _forfeitBtn = new Button
                {
                    TextProvider = Strings.KeyString($"{GetKeyStringGroup()}/Forfeit"),
                    AutoSize = { AutoWidthMode = AutoSizeMode.Auto, WidthPadding = 20},
                };
                // A click only asks for confirmation; the forfeit itself travels as a networked
                // input.
                _forfeitBtn.Clicked += OnForfeitClicked;
                Game.Gui.MenuBar.AddChild(_forfeitBtn);
            }

            if ((features & GuiFeatures.Scoreboard) != 0)
            {
                _scoreboardBox = new LayoutBox
                {
                    NineSlice = { Flags = NineSliceFlags.CenterW },
                    AnchorRect = AnchorPresets.Center,
                    AutoSize = { AutoWidthMode = AutoSizeMode.Auto, AutoHeightMode = AutoSizeMode.Auto, Anchor = new Vector2(0.5f, 0.5f) },
                    InputBlockMode = InputBlockMode.ButtonsAndReleases,
                };
                Game.Gui.RootWidget.AddChild(_scoreboardBox);
                {
                    Scoreboard.ScoreboardConfig sbInfo = new Scoreboard.ScoreboardConfig();

                    GetScoreboardColumns(sbInfo.Columns);
                    // Team rows appear only when the init data defines teams; without them, player
                    // rows use the larger 16-point font and 32-pixel height, otherwise 14 and 28.
                    sbInfo.ShowTeams = (Init.Teams > 0);
                    sbInfo.KeyStringGroup = GetKeyStringGroup();
                    sbInfo.HeaderFontSize = 16;
                    sbInfo.TeamFontSize = 16;
                    sbInfo.PlayerFontSize = (sbInfo.ShowTeams ? 14 : 16);
                    sbInfo.HeaderHeight = 32;
                    sbInfo.TeamHeight = 32;
                    sbInfo.PlayerHeight = (sbInfo.ShowTeams ? 28 : 32);
                    sbInfo.LocalPlayerIsHost = Game.NetManager.IsHost;
                    // Observers are included as rows too, flagged by IsObserver when their team is
                    // -1.
                    for (int i = 0; i < Init.Players.Count; i++)
                    {
                        if (Init.Teams != -1)
                        {
                            MPPlayerInit player = Init.Players[i];

                            Scoreboard.PlayerInfo pInfo = new Scoreboard.PlayerInfo();

                            pInfo.Name = GetPlayerName(i);
                            pInfo.PlayerID = player.PlayerID;
                            pInfo.MachineID = player.MachineID;
                            pInfo.Color = GetPlayerScoreboardColor(player.PlayerID);
                            pInfo.Team = player.Team;
                            pInfo.IsLocalPlayer = (player.PlayerID == Game.NetManager.LocalPlayerID);
                            pInfo.IsHost = player.IsHost;
                            pInfo.IsHuman = player.IsHuman;
                            pInfo.IsAIPlayer = player.IsAIPlayer;
                            pInfo.IsObserver = (player.Team == -1);

                            sbInfo.Players.Add(pInfo);
                        }
                    }

                    // Starts hidden; Update toggles it each frame.
                    _scoreboard = new Scoreboard(this, sbInfo)
                    {
                        SelfActive = false,
                        NineSlice = { Flags = NineSliceFlags.Bottom },
                        DockedChildren = { BorderPadding = new Borders(10, 0, 10, 0) },
                        InputBlockMode = InputBlockMode.ButtonsAndDropsCapturing,
                    };
                    _scoreboardBox.AddChild(_scoreboard);
                }
            }

            if ((features & GuiFeatures.DisableMoney) != 0)
            {
                Game.Gui.PlayerMoneyLabel.Unparent();
            }
            if ((features & GuiFeatures.DisableFuel) != 0)
            {
                Game.Gui.PlayerFuelLabel.Unparent();
            }

            if ((features & GuiFeatures.DisableMap) != 0)
            {
                Game.Gui.GlobalGui.ToggleMapButton.Unparent();
            }

            // The speed bar is removed only if the local player may not change speed, so with
            // host-only control the host keeps it.
            if ((features & GuiFeatures.DisableSpeed) != 0 && !AllowSpeedControl(Init.LocalPlayerIndex))
            {
                Game.Gui.GameSpeedBar.Unparent();
            }

            if ((features & GuiFeatures.DisableBuild) != 0)
            {
                Game.Gui.ShipGui.BuildButton.Unparent();
            }
            if ((features & GuiFeatures.DisablePaint) != 0)
            {
                Game.Gui.ShipGui.PaintButton.Unparent();
            }
            if ((features & GuiFeatures.DisableRepair) != 0)
            {
                Game.Gui.ShipGui.RepairButton.Unparent();
            }
            if ((features & GuiFeatures.DisableShipEdit) != 0)
            {
                Game.Gui.ShipGui.ShipsCard.EditInfoButton.Unparent();
            }
            if ((features & GuiFeatures.DisableShipScreenshot) != 0)
            {
                Game.Gui.ShipGui.ShipsCard.ScreenshotMenu.Unparent();
            }

            // Once both the money and fuel labels are gone, the miniview is moved up to Y 10.
            if ((features & GuiFeatures.DisableMoney) != 0 && (features & GuiFeatures.DisableFuel) != 0)
            {
                Game.Gui.Miniview.Y = 10;
            }
        }
        /// <summary>
        /// Hooks for subclasses to add columns; empty by default, so they add none.
        /// </summary>
        protected virtual void GetScoreboardColumns(List<Scoreboard.ColumnInfo> columns) { }
        protected virtual void GetPlayerboardColumns(List<Scoreboard.ColumnInfo> columns) { }

        protected override Scoreboard.IScoreboardDataProvider GetPlayerboardDataProvider() => this;
        /// <summary>
        /// Starts from the base config and adds team display, this mode's key string group and the
        /// subclass columns.
        /// </summary>
        protected override Scoreboard.ScoreboardConfig GetPlayerboardConfig()
        {
            Scoreboard.ScoreboardConfig info = base.GetPlayerboardConfig();
            info.ShowTeams = (Init.Teams > 0);
            info.KeyStringGroup = GetKeyStringGroup();
            GetPlayerboardColumns(info.Columns);
            return info;
        }


        /// <summary>
        /// Async void, so the confirmation dialog can be awaited from the click event; any answer
        /// other than OK does nothing.
        /// </summary>
        protected virtual async void OnForfeitClicked(object sender, EventArgs e)
        {
            TwoButtonDialog.DialogResponse response = await TwoButtonDialog.Show(Strings.GetText($"{GetKeyStringGroup()}/ForfeitConfirm"));
            if (response == TwoButtonDialog.DialogResponse.OK)
            {
                // The forfeit is sent as a networked input rather than applied locally;
                // AllowMPInput always admits MPForfeitInput.
                Game.NetManager.EnqueueInput(new MPForfeitInput());
            }
        }

        bool AllowSpeedControl(int sourcePlayer)
        {
            // No one can pause or change speed once the battle has ended, whatever the setting.
            if (IsBattleEnded)
                return false;
            // With HostOnly, the check reads IsHost from the sender's init entry.
            return Init.GameSpeedControl switch
            {
                GameSpeedControl.Disabled => false,
                GameSpeedControl.HostOnly => Init.Players[sourcePlayer].IsHost,
                GameSpeedControl.Everyone => true,
                _ => throw new ArgumentOutOfRangeException(),
            };
        }
        protected int GetPlayerIndex(MessengerID playerID)
        {
            // Prefers the net manager's live player table; otherwise it falls back to the position
            // of the ID in the init player list.
            if (((BaseMPManager)Game.NetManager).TryGetPlayer(playerID, out MPPlayer player))
                return player.PlayerIndex;
            else
                return Init.Players.FindIndex(p => p.PlayerID == playerID);
        }
    }
}
