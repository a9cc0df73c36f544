/*
 * Runs the client side of the Arena variant of pointmatch, layered on the pointmatch base, which
 * supplies the players, scoring and GUI hooks. It creates an ArenaSimModeManager for the sim and
 * reads scores, damage and respawn timers from it. CreateModeSpecificGui builds the Arena widgets
 * once, Update refreshes them from sim state, and AnimateEnemyDefeated plays a kill banner when
 * called. Clicking respawn confirms with the user and then queues an MPManualRespawnInput through
 * the net manager, and that input re-checks eligibility on the sim before respawning. AllowMPInput
 * blocks self-destruct input and admits the respawn input.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Garvetix.Game;
using Garvetix.Game.Gui;
using Garvetix.Game.Multiplayer;
using Garvetix.Game.Multiplayer.MPInputs;
using Garvetix.GalaxyMap;
using Garvetix.Gui;
using Garvetix.Input;
using Garvetix.Localization;
using Garvetix.Simulation;
using Halfling;
using Halfling.Audio;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Graphics.Text;
using Halfling.Gui;
using Halfling.Gui.Animation;
using Halfling.Gui.Dialogs;
using Halfling.Input;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;

namespace Garvetix.Modes.MultiPlayer.Pvp.Pointmatch.Arena
{
    [ReflectiveSerialization(Explicit = true), SerialDerivedType(TypeName = "ArenaMode")]
    internal class ArenaGameModeManager : PointmatchGameModeManager
    {
        /// <summary>
        /// These widgets are built only when the local player's Team is not -1, and the
        /// ahead/behind label also needs more than one player; otherwise they stay null, which
        /// Update checks before touching them.
        /// </summary>
        private Label _aheadBehindLbl;
        private Label _enemyDefeatedLbl;
        private Label _enemyDefeatedPointsLbl;
        private Button _respawnBtn;

        public ArenaModeRules Rules { get { return GameApp.Rules.ArenaMode; } }
        /// <summary>
        /// Hides the base SimMode with a cast that holds only while Sim.Mode is the
        /// ArenaSimModeManager that CreateSimMode returns; any other mode object would throw
        /// InvalidCastException here.
        /// </summary>
        public new ArenaSimModeManager SimMode { get { return (ArenaSimModeManager)Sim.Mode; } }
        public new ArenaInit Init { get { return (ArenaInit)base.Init; } }

        public ArenaGameModeManager(GameRoot game, ArenaInit init)
            : base(game, init)
        {
        }

        /// <summary>
        /// Used by the generic serial reader to rebuild the manager from serialized state instead
        /// of from an init.
        /// </summary>
        [GenericConstructor]
        protected ArenaGameModeManager(GenericSerialReader reader)
            : base(reader)
        {
        }

        /// <summary>
        /// The map node is ignored; Arena sim behaviour depends only on the sim root.
        /// </summary>
        public override SimModeManager CreateSimMode(SimRoot sim, MapNode mapNode)
        {
            return new ArenaSimModeManager(sim);
        }

        public override void Update()
        {
            base.Update();

            if (_aheadBehindLbl != null)
            {
                var localScore = SimMode.LocalPlayerScore;
                // Starting at int.MinValue lets the first opponent seen always take the lead, and
                // firstPlaceCount counts how many opponents share the top score.
                var firstPlaceScore = int.MinValue;
                var firstPlacePlayer = 0;
                var firstPlaceCount = 0;
                // The local player is skipped, so the comparison is against the best opponent
                // only. Example: opponent scores 40, 55, 55 give firstPlaceScore 55 and
                // firstPlaceCount 2, so the generic "MultiplePlayers" text replaces a name.
                foreach (var playerIndex in Players)
                {
                    var score = SimMode.GetPlayerScore(playerIndex);
                    if (playerIndex != Game.LocalPlayerIndex)
                    {
                        if (score > firstPlaceScore)
                        {
                            firstPlacePlayer = playerIndex;
                            firstPlaceScore = score;
                            firstPlaceCount = 1;
                        }
                        else if (score == firstPlaceScore)
                            ++firstPlaceCount;
                    }
                }
                var firstPlacePlayerName = (firstPlaceCount > 1) ? Strings.GetText(GetKeyStringGroup() + "/MultiplePlayers") : GetPlayerName(firstPlacePlayer);
                // A tie counts as behind with a gap of 0. Example: local 30 against best 55 shows
                // behind by 25, while local 70 shows ahead by 15.
                if (firstPlaceScore >= localScore)
                    _aheadBehindLbl.Text = Strings.FormatText(GetKeyStringGroup() + "/BehindFirstPlaceFmt", firstPlaceScore - localScore, firstPlacePlayerName);
                else
                    _aheadBehindLbl.Text = Strings.FormatText(GetKeyStringGroup() + "/AtFirstPlaceFmt", localScore - firstPlaceScore, firstPlacePlayerName);
            }

            if (_respawnBtn != null)
            {
                // The button is shown only when no automatic respawn countdown is pending and the
                // local player is not defeated.
                _respawnBtn.SelfActive = !SimMode.LocalPlayerRespawnDelayRemaining.HasValue && !IsPlayerDefeated(Game.LocalPlayerIndex);
                if (_respawnBtn.SelfActive)
                {
                    _respawnBtn.SelfInputActive = SimMode.CanLocalPlayerManualRespawn;
                    // While the cooldown runs, the button is disabled and shows whole seconds
                    // rounded up from remaining cooldown divided by ClockScale. Example: 5
                    // remaining at ClockScale 2 gives 2.5, shown as 3.
                    if (_respawnBtn.SelfInputActive)
                        _respawnBtn.Text = Strings.GetText(GetKeyStringGroup() + "/ManualRespawn");
                    else
                        _respawnBtn.Text = Strings.FormatText(GetKeyStringGroup() + "/ManualRespawnCountdownFmt",
                            (int)Mathx.Ceiling(SimMode.LocalPlayerManualRespawnCooldownRemaining / (Time)Sim.ClockScale));
                }
            }
        }

        /// <summary>
        /// This is fire-and-forget (async void), and a call is ignored while either label is still
        /// visible, so overlapping kills don't restart the sequence. The labels become inactive
        /// again only at the very end.
        /// </summary>
        public async void AnimateEnemyDefeated(int pointsEarned)
        {
            if (_enemyDefeatedLbl.SelfActive || _enemyDefeatedPointsLbl.SelfActive)
                return;

            App.Audio.Play(Rules.EnemyDefeatedSound, AudioGroups.Interface, false);

            // Score label updates are paused only while the banner tweens in, then resumed before
            // the points count-up.
            EnableScoreLabelUpdating(false);

            // Animate the "enemy defeated" text
            _enemyDefeatedLbl.SelfActive = true;
            // The fade-in and the shrink from double size run together for 0.5 s.
            await Task.WhenAll(
                _enemyDefeatedLbl.Animator.TweenColorFrom(Color.TransparentWhite, 0.5f),
                _enemyDefeatedLbl.Animator.TweenScaleFrom(new Vector2D(2, 2), 0.5f));

            EnableScoreLabelUpdating(true);

            // Animate the points label
            _enemyDefeatedPointsLbl.SelfActive = true;
            // The points label's fade and slide are started but not awaited until after the
            // count-up loop, so the three run side by side.
            var taskA = _enemyDefeatedPointsLbl.Animator.TweenColorFrom(Color.TransparentWhite, 0.5f);
            var taskB = _enemyDefeatedPointsLbl.Animator.TweenOffsetFrom(new Vector2D(0, -25), 0.5f);
            var startTime = App.Clock.Time;
            var endTime = startTime + 0.5f;
            // The shown number counts up with elapsed clock time over 0.5 s and is truncated.
            // Example: pointsEarned 200 at t = 0.25 shows "+50".
            while (App.Clock.Time < endTime)
            {
                var t = Mathx.InverseLerp((float)startTime, (float)endTime, (float)App.Clock.Time);
                var points = (int)(pointsEarned * t);
                _enemyDefeatedPointsLbl.Text = $"+{points}";
                // Yields until the next draw, so the text changes at most once per frame instead
                // of spinning.
                await Sim.UntilDraw();
            }
            // Sets the exact total, because truncation in the loop can leave it short of
            // pointsEarned.
            _enemyDefeatedPointsLbl.Text = $"+{pointsEarned}";
            await Task.WhenAll(taskA, taskB);

            // The banner fades out over 1 s, then the points label fades out over 1 s, one after
            // the other.
            await Task.WhenAll(_enemyDefeatedLbl.Animator.TweenColorTo(Color.TransparentWhite, 1));
            _enemyDefeatedLbl.SelfActive = false;

            await Task.WhenAll(_enemyDefeatedPointsLbl.Animator.TweenColorTo(Color.TransparentWhite, 1));
            _enemyDefeatedPointsLbl.SelfActive = false;
        }

        /// <summary>
        /// Throws on a null input.
        /// </summary>
        public override bool AllowMPInput(MPInput mpInput)
        {
            if (mpInput == null)
                throw new ArgumentNullException(nameof(mpInput));

            // Don't allow players to destroy their own ships in
            // the middle of an Arena battle.
            if (mpInput is MPSelfDestructShipsInput)
                return false;

            // The manual respawn input is accepted even when the base rules reject it.
            return base.AllowMPInput(mpInput) || mpInput is MPManualRespawnInput;
        }

        protected override PointmatchModeRules GetPointmatchModeRules()
        {
            return Rules;
        }

        /// <summary>
        /// Prefix for every string key this manager looks up, such as "ArenaMode/ManualRespawn".
        /// </summary>
        protected override string GetKeyStringGroup()
        {
            return "ArenaMode";
        }

        protected override void CreateModeSpecificGui()
        {
            base.CreateModeSpecificGui();

            if (Game.LocalPlayerState.Team != -1)
            {
                // The ahead/behind label is built only when there are more than one player.
                if (Players.Count > 1)
                {
                    _aheadBehindLbl = new Label()
                    {
                        AnchorRect = AnchorPresets.TopCenter,
                        Y = 60f,
                        AutoSize =
                        {
                            AutoWidthMode = AutoSizeMode.PreferredSize,
                            AutoHeightMode = AutoSizeMode.PreferredSize,
                            Anchor = new Vector2D(0.5f, 0f),
                        },
                    };
                    _aheadBehindLbl.TextRenderer.Font = WidgetRules.Instance.ShadowFont;
                    _aheadBehindLbl.TextRenderer.HAlignment = HAlignment.Center;
                    _aheadBehindLbl.TextRenderer.VAlignment = VAlignment.Top;
                    _aheadBehindLbl.TextRenderer.OversizeMode = OversizeMode.Vertical;
                    _aheadBehindLbl.TextRenderer.FontSize = 12;
                    // Halves the alpha of the existing text colour and keeps its RGB.
                    _aheadBehindLbl.TextRenderer.Color *= new Color(1f, 1f, 1f, 0.5f);

                    Game.Gui.RootWidget.AddChild(_aheadBehindLbl);
                    Game.Gui.IndicatorBlockers.Add(_aheadBehindLbl);
                }

                _enemyDefeatedLbl = new Label()
                {
                    AnchorRect = AnchorPresets.TopCenter,
                    Y = 100f,
                    TextProvider = Strings.KeyString(GetKeyStringGroup() + "/EnemyDefeated"),
                };
                _enemyDefeatedLbl.TextRenderer.Font = WidgetRules.Instance.ShadowFont;
                _enemyDefeatedLbl.TextRenderer.FontSize = 32;
                _enemyDefeatedLbl.TextRenderer.Color = WidgetRules.Instance.BadTextColor;
                _enemyDefeatedLbl.TextRenderer.FontStyle = FontStyle.Bold;
                _enemyDefeatedLbl.TextRenderer.HAlignment = HAlignment.Center;
                _enemyDefeatedLbl.TextRenderer.VAlignment = VAlignment.Middle;
                _enemyDefeatedLbl.TextRenderer.OversizeMode = OversizeMode.Vertical;
                _enemyDefeatedLbl.TextRenderer.Clip = false;
                // Both kill labels start hidden, and only AnimateEnemyDefeated makes them visible.
                // The "+100" text below is overwritten during the count-up.
                _enemyDefeatedLbl.SelfActive = false;

                Game.Gui.RootWidget.AddChild(_enemyDefeatedLbl);

                _enemyDefeatedPointsLbl = new Label()
                {
                    AnchorRect = AnchorPresets.TopCenter,
                    Y = 130f,
                    Text = "+100",
                };
                _enemyDefeatedPointsLbl.TextRenderer.Font = WidgetRules.Instance.ShadowFont;
                _enemyDefeatedPointsLbl.TextRenderer.FontSize = 24;
                _enemyDefeatedPointsLbl.TextRenderer.FontStyle = FontStyle.Bold;
                _enemyDefeatedPointsLbl.TextRenderer.HAlignment = HAlignment.Center;
                _enemyDefeatedPointsLbl.TextRenderer.VAlignment = VAlignment.Middle;
                _enemyDefeatedPointsLbl.TextRenderer.OversizeMode = OversizeMode.Vertical;
                _enemyDefeatedPointsLbl.TextRenderer.Clip = false;
                _enemyDefeatedPointsLbl.SelfActive = false;

                Game.Gui.RootWidget.AddChild(_enemyDefeatedPointsLbl);

                _respawnBtn = new Button()
                {
                    AnchorRect = AnchorPresets.TopRight,
                    Location = new Vector2D(-10f, 10f),
                    Height = 40f,
                    AutoSize =
                    {
                        AutoWidthMode = AutoSizeMode.PreferredSize,
                        Anchor = new Vector2D(1f, 0f),
                    },
                    ToolTips =
                    {
                        TextProvider = Strings.KeyString(GetKeyStringGroup() + "/ManualRespawnTip"),
                    },
                };
                // The same font, size, padding and XML formatting go on all four button states, so
                // the text looks alike in every state.
                _respawnBtn.StateNormalTextRenderer.FontSize = 14;
                _respawnBtn.StateNormalTextRenderer.Padding = new Borders(10, 2, 10, 2);
                _respawnBtn.StateNormalTextRenderer.XmlFormatting = true;
                _respawnBtn.StateNormalTextRenderer.Font = WidgetRules.Instance.ShadowFont;
                _respawnBtn.StateHighlightedTextRenderer.FontSize = 14;
                _respawnBtn.StateHighlightedTextRenderer.Padding = new Borders(10, 2, 10, 2);
                _respawnBtn.StateHighlightedTextRenderer.XmlFormatting = true;
                _respawnBtn.StateHighlightedTextRenderer.Font = WidgetRules.Instance.ShadowFont;
                _respawnBtn.StatePressedTextRenderer.FontSize = 14;
                _respawnBtn.StatePressedTextRenderer.Padding = new Borders(10, 2, 10, 2);
                _respawnBtn.StatePressedTextRenderer.XmlFormatting = true;
                _respawnBtn.StatePressedTextRenderer.Font = WidgetRules.Instance.ShadowFont;
                _respawnBtn.StateDisabledTextRenderer.FontSize = 14;
                _respawnBtn.StateDisabledTextRenderer.Padding = new Borders(10, 2, 10, 2);
                _respawnBtn.StateDisabledTextRenderer.XmlFormatting = true;
                _respawnBtn.StateDisabledTextRenderer.Font = WidgetRules.Instance.ShadowFont;
                // The button starts hidden until Update sees that it may be shown.
                _respawnBtn.SelfActive = false;
                _respawnBtn.Clicked += OnRespawnClicked;

                Game.Gui.RootWidget.AddChild(_respawnBtn);
                Game.Gui.IndicatorBlockers.Add(_respawnBtn);
                // The miniview is moved down so that it sits 10 units below the respawn button.
                Game.Gui.Miniview.Y = _respawnBtn.Bottom + 10f;
            }

            // Remove the "Destroy All Ships" button, because it won't
            // work in an ArenaMode battle.
            Game.Gui.ShipGui.ShipsCard.DestructButton.Unparent();
        }

        /// <summary>
        /// Adds a damage-received column. Values are truncated to int and formatted with group
        /// separators: 12345.6 becomes 12345, written "12,345" under an English culture.
        /// </summary>
        protected override void GetScoreboardColumns(List<Scoreboard.ColumnInfo> columns)
        {
            base.GetScoreboardColumns(columns);

            columns.Add(new Scoreboard.ColumnInfo
            {
                Name = Strings.KeyString(GetKeyStringGroup() + "/Scoreboard/DamageReceived"),
                GetValueForPlayer = playerIndex => SimMode.GetPlayerDamageReceived(playerIndex),
                GetValueForTeam = team => SimMode.GetTeamDamageReceived(team),
                FormatValue = value => ((int)value).ToString("n0"),
            });
        }

        /// <summary>
        /// The SuppressConfirmation input skips the dialog, and only the dialog's first button
        /// confirms.
        /// </summary>
        private async void OnRespawnClicked(object sender, EventArgs e)
        {
            bool confirmed = (bool)Garvetix.Input.Inputs.General.SuppressConfirmation;
            if (!confirmed)
            {
                var result = await TwoButtonDialog.Show(
                    Strings.GetText(GetKeyStringGroup() + "/ManualRespawnConfirm"));
                confirmed = (result == TwoButtonDialog.DialogResponse.Button1);
            }

            // Eligibility is checked again after the await, because the cooldown or the player's
            // state may have changed while the dialog was open.
            if (confirmed && SimMode.CanLocalPlayerManualRespawn)
            {
                // The respawn is not done locally; it is queued as a multiplayer input, and its
                // Execute method performs it.
                Game.NetManager.EnqueueInput(new MPManualRespawnInput());
            }
        }

        [ReflectiveSerialization(Explicit = true), SerialDerivedType(TypeName = "ManualRespawn")]
        private class MPManualRespawnInput : MPInput
        {
            /// <summary>
            /// The force flag is ignored. Eligibility is checked for sourcePlayer, the player who
            /// sent the input, and an ineligible request does nothing.
            /// </summary>
            public override void Execute(GameRoot game, int sourcePlayer, bool force = false)
            {
                var sim = (ArenaSimModeManager)game.Sim.Mode;
                if (sim.CanPlayerManualRespawn(sourcePlayer))
                    sim.ManualRespawn(sourcePlayer);
            }
        }
    }
}
