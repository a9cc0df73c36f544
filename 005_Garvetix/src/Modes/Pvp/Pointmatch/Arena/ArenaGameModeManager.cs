/*
 * Runs the client side of an Arena match on top of the pointmatch mode manager. It supplies the
 * arena sim mode, the arena rules and the "ArenaMode" string group to the base class. It refuses
 * self-destruct inputs and adds a manual respawn input. CreateModeSpecificGui builds the widgets
 * that Update refreshes each frame from the sim mode, so until it runs those fields stay null and
 * Update leaves them alone. A respawn click passes a confirmation, then queues an
 * MPManualRespawnInput, and the sim only changes when that input executes.
 */
using Garvetix.Game;
using Garvetix.Game.Gui;
using Garvetix.Gui;
using Garvetix.Game.Multiplayer;
using Garvetix.Game.Multiplayer.MPInputs;
using Garvetix.GalaxyMap;
using Garvetix.Simulation;
using Garvetix.Ships;
using Halfling;
using Halfling.Audio;
using Halfling.Geometry;
using Halfling.Graphics.Text;
using Halfling.Gui;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Gui.Dialogs;
using Halfling.Network;
using System.Threading.Tasks;
using Garvetix.Ships.AI;
using Garvetix.Localization;
using Font = Halfling.Graphics.Text.Font;
using Color = Halfling.Graphics.Color;
using Garvetix.Input;
using DecimalAttribute = Halfling.Serialization.DecimalAttribute;
using StringsCfg = Garvetix.Localization.Strings;
using JetBrains.Annotations;

namespace Garvetix.Modes.Pvp.Pointmatch.Arena
{
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "ArenaMode")]
    class ArenaGameModeManager : PointmatchGameModeManager
    {
        /// <summary>
        /// Read from the global GameApp.Rules rather than from Init, so every Arena manager sees
        /// the same values.
        /// </summary>
        public ArenaModeRules Rules => GameApp.Rules.ArenaMode;

        /// <summary>
        /// Only valid because CreateSimMode installs an ArenaSimModeManager; any other Sim.Mode
        /// makes this cast throw InvalidCastException.
        /// </summary>
        public new ArenaSimModeManager SimMode => (ArenaSimModeManager)Sim.Mode;
        /// <summary>
        /// ArenaInit.CreateGame passes itself to the constructor, which is what makes this cast
        /// hold.
        /// </summary>
        public new ArenaInit Init => (ArenaInit)base.Init;


        public ArenaGameModeManager(GameRoot game, ArenaInit init)
            : base(game, init)
        {
        }

        /// <summary>
        /// Deserialization path: the state is read by the base classes from the reader.
        /// </summary>
        [GenericConstructor]
        protected ArenaGameModeManager(GenericSerialReader reader)
            : base(reader)
        {
        }


        /// <summary>
        /// The map node is ignored; every Arena sim mode is built from the sim alone.
        /// </summary>
        public override SimModeManager CreateSimMode(SimRoot sim, MapNode mapNode) => new ArenaSimModeManager(sim);

        protected override PointmatchModeRules GetPointmatchModeRules() => Rules;

        /// <summary>
        /// Prefix for every localized key used here, e.g. "ArenaMode/ManualRespawn".
        /// </summary>
        protected override string GetKeyStringGroup() => "ArenaMode";


        #region Self-Destruct

        /// <summary>
        /// Null throws; self-destruct is refused even if the base would allow it; manual respawn is
        /// accepted even if the base refuses it; every other input follows the base.
        /// </summary>
        public override bool AllowMPInput(MPInput mpInput, int sourcePlayer)
        {
            if (mpInput == null)
                throw new ArgumentNullException(nameof(mpInput));

            // Checked before the base call so that a base acceptance can never let self-destruct
            // through.
            if (mpInput is MPSelfDestructShipsInput)
                return false;

            return base.AllowMPInput(mpInput, sourcePlayer) || mpInput is MPManualRespawnInput;
        }

        #endregion

        #region Scorekeeping

        /// <summary>
        /// Carries no data of its own; the acting player comes from Execute's arguments.
        /// </summary>
        [ReflectiveSerialization(Explicit = true)]
        [SerialDerivedType(TypeName = "ManualRespawn")]
        class MPManualRespawnInput : MPInput
        {
            public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
            {
                var mode = (ArenaSimModeManager)game.Sim.Mode;
                // Checked again at execution time because the player's state can change between
                // the click and the input being run.
                if (mode.CanPlayerManualRespawn(playerIndex))
                    mode.ManualRespawn(playerIndex);
            }
        }

        /// <summary>
        /// These widgets are null until CreateModeSpecificGui runs. For a team -1 player all of
        /// them stay null, and _aheadBehindLbl also stays null with one player.
        /// </summary>
        Label _aheadBehindLbl;
        Label _enemyDefeatedLbl;
        Label _enemyDefeatedPointsLbl;
        Button _respawnBtn;

        public override void Update()
        {
            base.Update();

            if (_aheadBehindLbl != null)
            {
                int localPlayerScore = SimMode.LocalPlayerScore;
                int bestOpponent = 0;
                // Starting at int.MinValue lets the first opponent seen always become the best.
                int bestOpponentScore = int.MinValue;
                int bestOpponentCount = 0;
                // Ties are counted. For example, opponents scoring 5, 7 and 7 give a best score of
                // 7 with a count of 2, so the "MultiplePlayers" text replaces a name. bestOpponent
                // keeps the first player who reached 7.
                foreach (int player in Players)
                {
                    int score = SimMode.GetPlayerScore(player);
                    if (player != Game.LocalPlayerIndex)
                    {
                        if (score > bestOpponentScore)
                        {
                            bestOpponent = player;
                            bestOpponentScore = score;
                            bestOpponentCount = 1;
                        }
                        else if (score == bestOpponentScore)
                        {
                            bestOpponentCount++;
                        }
                    }
                }
                string bestOpponentPlayerName = bestOpponentCount > 1
                    ? StringsCfg.GetText(GetKeyStringGroup() + "/MultiplePlayers")
                    : GetPlayerName(bestOpponent);
                // A tie counts as behind: local 7 against best 7 shows the behind text with a gap
                // of 0.
                if (bestOpponentScore >= localPlayerScore)
                {
                    _aheadBehindLbl.Text =
                        StringsCfg.FormatText(GetKeyStringGroup() + "/BehindFirstPlaceFmt", bestOpponentScore - localPlayerScore, bestOpponentPlayerName);
                }
                else
                {
                    // Local 10 against best 7 shows the first-place text with a lead of 3.
                    _aheadBehindLbl.Text =
                        StringsCfg.FormatText(GetKeyStringGroup() + "/AtFirstPlaceFmt", localPlayerScore - bestOpponentScore, bestOpponentPlayerName);
                }
            }

            if (_respawnBtn != null)
            {
                // Shown only while no respawn delay is pending and the local player is not
                // defeated.
                _respawnBtn.SelfActive = !SimMode.LocalPlayerRespawnDelayRemaining.HasValue && !IsPlayerDefeated(Game.LocalPlayerIndex);
                if (_respawnBtn.SelfActive)
                {
                    // When manual respawn is not yet allowed, the button stays visible but
                    // disabled and shows a countdown instead.
                    _respawnBtn.SelfInputActive = SimMode.CanLocalPlayerManualRespawn;
                    if (_respawnBtn.SelfInputActive)
                    {
                        _respawnBtn.Text = StringsCfg.GetText(GetKeyStringGroup() + "/ManualRespawn");
                    }
                    else
                    {
                        // The remaining cooldown is divided by the confirmed clock scale and
                        // rounded up. For example, 3 remaining at a scale of 2 gives 1.5, which
                        // displays as 2.
                        _respawnBtn.Text = StringsCfg.FormatText(
                            GetKeyStringGroup() + "/ManualRespawnCountdownFmt",
                            (int)Mathx.Ceiling(SimMode.LocalPlayerManualRespawnCooldownRemaining / (Halfling.Timing.Time)Sim.ClockScale.Confirmed));
                    }
                }
            }
        }

        /// <summary>
        /// Needs the labels from CreateModeSpecificGui. Because it is async void, its exceptions
        /// never reach the caller. If either label is still active from an earlier run, the call is
        /// dropped entirely, with no sound and no points shown.
        /// </summary>
        public async void AnimateEnemyDefeated(int pointsEarned)
        {
            if (_enemyDefeatedLbl.SelfActive || _enemyDefeatedPointsLbl.SelfActive)
                return;

            App.Audio.Play(Rules.EnemyDefeatedSound, AudioGroups.Interface, false);

            // Score label updates pause while the title pops in and resume before the points count
            // up.
            EnableScoreLabelUpdating(false);
            _enemyDefeatedLbl.SelfActive = true;
            await Task.WhenAll(
                _enemyDefeatedLbl.Animator.TweenColorFrom(Color.TransparentWhite, 0.5f),
                _enemyDefeatedLbl.Animator.TweenScaleFrom(new Halfling.Geometry.Vector2(2.0f, 2.0f), 0.5f, dimensions: Halfling.Gui.Animation.DimensionMask.XY));
            
            EnableScoreLabelUpdating(true);
            _enemyDefeatedPointsLbl.SelfActive = true;
            var tweenInColor = _enemyDefeatedPointsLbl.Animator.TweenColorFrom(Color.TransparentWhite, 0.5f);
            var tweenInOffset = _enemyDefeatedPointsLbl.Animator.TweenOffsetFrom(new Halfling.Geometry.Vector2(0.0f, -25.0f), 0.5f, dimensions: Halfling.Gui.Animation.DimensionMask.XY);

            // Counts the points up over 0.5 of App.Clock time, one step per draw. For example, 40
            // points at t = 0.3 shows "+12", because the value is truncated.
            var startTime = App.Clock.Time;
            var endTime = startTime + 0.5f;
            while (App.Clock.Time < endTime)
            {
                float t = Mathx.InverseLerp((float)startTime, (float)endTime, (float)App.Clock.Time);
                int currentPointCount = (int)(pointsEarned * t);
                _enemyDefeatedPointsLbl.Text = $"+{currentPointCount}";
                await Sim.UntilDraw(1);
            }
            // Set after the loop because truncation and the loop exit can leave the shown count
            // below the real total.
            _enemyDefeatedPointsLbl.Text = $"+{pointsEarned}";

            await Task.WhenAll(tweenInColor, tweenInOffset);

            // The title fades, then the points fade. Each label is deactivated afterwards, which
            // reopens the guard at the top of this method.
            await Task.WhenAll(
                _enemyDefeatedLbl.Animator.TweenColorTo(Color.TransparentWhite, 1.0f));
            _enemyDefeatedLbl.SelfActive = false;

            await Task.WhenAll(
                _enemyDefeatedPointsLbl.Animator.TweenColorTo(Color.TransparentWhite, 1.0f));
            _enemyDefeatedPointsLbl.SelfActive = false;
        }

        /// <summary>
        /// Appends a damage-received column after the base columns. Player values are looked up by
        /// index and team values per team. Values are truncated to int and shown with group
        /// separators, so 12345.6 becomes "12,345" in an English culture.
        /// </summary>
        protected override void GetScoreboardColumns(List<Scoreboard.ColumnInfo> columns)
        {
            base.GetScoreboardColumns(columns);

            columns.Add(new Scoreboard.ColumnInfo
            {
                Name = StringsCfg.KeyString(GetKeyStringGroup() + "/Scoreboard/DamageReceived"),
                GetValueForPlayer = playerID => SimMode.GetPlayerDamageReceived(GetPlayerIndex(playerID)),
                GetValueForTeam = team => SimMode.GetTeamDamageReceived(team),
                FormatValue = value => ((int)value).ToString("n0")
            });
        }

        #endregion

        #region Player Interface

        /// <summary>
        /// Adds the lead/deficit label (with an opponent to compare with), the enemy-defeated
        /// labels and the manual respawn button; a player on team -1 gets none of them.
        /// </summary>
        protected override void CreateModeSpecificGui()
        {
            // Base GUI is built first, before the early return, so a team -1 player still gets it.
            base.CreateModeSpecificGui();
            if (Game.LocalPlayerState.Team == -1)
                return;
            if (Players.Count > 1)
            {
                _aheadBehindLbl = new Label
                {
                    AnchorRect = AnchorPresets.TopCenter,
                    Y = 60f,
                    AutoSize = { AutoWidthMode = AutoSizeMode.PreferredSize, AutoHeightMode = AutoSizeMode.PreferredSize, Anchor = new Vector2(0.5f, 0f) },
                };
                _aheadBehindLbl.TextRenderer.Font = WidgetRules.Instance.ShadowFont;
                _aheadBehindLbl.TextRenderer.HAlignment = HAlignment.Center;
                _aheadBehindLbl.TextRenderer.VAlignment = VAlignment.Top;
                _aheadBehindLbl.TextRenderer.OversizeMode = OversizeMode.Wrap;
                _aheadBehindLbl.TextRenderer.FontSize = 12;
                // Multiplies the existing color, halving its alpha rather than setting it to a
                // fixed value.
                _aheadBehindLbl.TextRenderer.Color *= new Color(1f, 1f, 1f, 0.5f);
                Game.Gui.RootWidget.AddChild(_aheadBehindLbl);
                Game.Gui.IndicatorBlockers.Add(_aheadBehindLbl);
            }

            // Starts hidden; only AnimateEnemyDefeated makes it visible.
            _enemyDefeatedLbl = new Label
            {
                AnchorRect = AnchorPresets.TopCenter,
                Y = 100f,
                TextProvider = StringsCfg.KeyString(GetKeyStringGroup() + "/EnemyDefeated"),
                SelfActive = false,
            };
            _enemyDefeatedLbl.TextRenderer.FontSize = 32;
            _enemyDefeatedLbl.TextRenderer.Color = WidgetRules.Instance.BadTextColor;
            _enemyDefeatedPointsLbl = new Label { AnchorRect = AnchorPresets.TopCenter, Y = 130f, SelfActive = false };
            _enemyDefeatedPointsLbl.TextRenderer.FontSize = 24;
            foreach (var label in new[] { _enemyDefeatedLbl, _enemyDefeatedPointsLbl })
            {
                label.TextRenderer.Font = WidgetRules.Instance.ShadowFont;
                label.TextRenderer.FontStyle = FontStyle.Bold;
                label.TextRenderer.HAlignment = HAlignment.Center;
                label.TextRenderer.VAlignment = VAlignment.Middle;
                label.TextRenderer.OversizeMode = OversizeMode.Wrap;
                label.TextRenderer.Clip = false;
                Game.Gui.RootWidget.AddChild(label);
            }

            // Starts hidden; Update sets its visibility and input state every frame.
            _respawnBtn = new Button
            {
                AnchorRect = AnchorPresets.TopRight,
                Location = new Vector2(-10f, 10f),
                Height = 40f,
                AutoSize = { AutoWidthMode = AutoSizeMode.PreferredSize, Anchor = new Vector2(1f, 0f) },
                ToolTips = { TextProvider = StringsCfg.KeyString(GetKeyStringGroup() + "/ManualRespawnTip") },
                SelfActive = false,
            };
            // All four state renderers get the same settings, so the text keeps its size and font
            // when the button changes state.
            foreach (var renderer in new[] { _respawnBtn.StateNormalTextRenderer, _respawnBtn.StateHighlightedTextRenderer, _respawnBtn.StatePressedTextRenderer, _respawnBtn.StateDisabledTextRenderer })
            {
                renderer.FontSize = 14;
                renderer.Padding = new Borders(10, 2, 10, 2);
                renderer.XmlFormatting = true;
                renderer.Font = WidgetRules.Instance.ShadowFont;
            }
            _respawnBtn.Clicked += OnRespawnClicked;
            Game.Gui.RootWidget.AddChild(_respawnBtn);
            Game.Gui.IndicatorBlockers.Add(_respawnBtn);
            // The miniview moves below the respawn button.
            Game.Gui.Miniview.Y = _respawnBtn.Bottom + 10f;

            // Self-destruct is refused in an Arena battle (AllowMPInput), so its button goes.
            Game.Gui.ShipGui.ShipsCard.DestructButton.Unparent();
        }

        /// <summary>
        /// The SuppressConfirmation setting skips the dialog; otherwise only a Yes answer proceeds.
        /// The check is repeated after the await because the dialog can stay open while the respawn
        /// state changes. The respawn goes through the network input queue instead of calling the
        /// sim mode directly.
        /// </summary>
        private async void OnRespawnClicked(object sender, EventArgs e)
        {
            bool suppressConfirmation = (bool)Inputs.General.SuppressConfirmation;
            if (!suppressConfirmation)
            {
                TwoButtonDialog.DialogResponse response = await TwoButtonDialog.Show(StringsCfg.GetText(GetKeyStringGroup() + "/ManualRespawnConfirm"));
                // The flag is reused here to mean "go ahead", whether the dialog was skipped or
                // answered Yes.
                suppressConfirmation = response == TwoButtonDialog.DialogResponse.Yes;
            }
            if (suppressConfirmation && SimMode.CanLocalPlayerManualRespawn)
                Game.NetManager.EnqueueInput(new MPManualRespawnInput());
        }
        #endregion
    }
}
