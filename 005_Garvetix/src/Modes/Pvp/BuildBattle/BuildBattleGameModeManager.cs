/*
 * Runs a round-based multiplayer build-and-battle mode. Each round has a build phase, in which
 * players spend funds on randomly offered techs that unlock parts, resources and toggle choices
 * for one build ship each. That is followed by a battle phase, fought by cloned copies of those
 * ships. AdvancePhase alternates the two phases and rebuilds ships, funds, offers and GUI in a
 * fixed order. Round winners earn victory points until a team reaches the limit. All state changes
 * come through the nested MPInput classes, so every machine applies them in the same order. The
 * lock, offer, stash, money and point dictionaries are serialized and folded into the integrity
 * hash so peers can be compared.
 */
using System;
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Game.Gui;
using Garvetix.Game.Multiplayer;
using Garvetix.Game.Multiplayer.MPInputs;
using Garvetix.Gui.Multiplayer;
using Garvetix.GalaxyMap;
using Garvetix.Gui;
using Garvetix.Localization;
using Garvetix.Resources;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.UI;
using Garvetix.Ships;
using Garvetix.Ships.AI;
using Garvetix.Simulation;
using Halfling;
using Halfling.Application;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.Gui.Animation;
using Halfling.Gui.Components.Children;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Components.ToolTips;
using Halfling.Gui.Components.Triggers;
using Halfling.Gui.Dialogs;
using Halfling.Gui.Triggers.TweenTriggers;
using Halfling.Network;
using Halfling.Pooling;
using Halfling.Random;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Garvetix.Modes.Pvp.BuildBattle
{
    [SerialDerivedType(TypeName = "BuildBattleMode")]
    [ReflectiveSerialization(Explicit = true)]
    internal partial class BuildBattleGameModeManager : PvpGameModeManager
    {
        /// <summary>
        /// Hides the base Rules, SimMode and Init members with this mode's concrete types; the
        /// casts assume the sim mode and init were created for this mode, as CreateSimMode does.
        /// </summary>
        public new BuildBattleModeRules Rules => GameApp.Rules.BuildBattleMode;

        public new BuildBattleSimModeManager SimMode => (BuildBattleSimModeManager)Sim.Mode;
        public new BuildBattleInit Init => (BuildBattleInit)base.Init;

        /// <summary>
        /// These accessors hand out the live dictionaries rather than copies, so callers that
        /// change them change the mode's shared state directly.
        /// </summary>
        public Dictionary<int, HashSet<ID<BuildBattleTechRules>>> PlayerUnlockedTechsThisRound => _playerUnlockedTechsThisRound;
        public Dictionary<int, int> PlayerTotalMoneyEarned => _playerTotalMoneyEarned;
        public Dictionary<int, HashSet<ID<BuildBattleTechRules>>> PlayerUnlockedTechs => _playerUnlockedTechs;
        public Dictionary<int, ID<BuildBattleTechRules>> PlayersStashedTech => _playersStashedTech;
        public Dictionary<int, ID<BuildBattleTechRules>> PlayersUnlockedStashedTech => _playersUnlockedStashedTech;

        /// <summary>
        /// Per player, every tech not yet bought; the constructor seeds it with all techs and the
        /// offer logic draws candidates only from here.
        /// </summary>
        [Serialize(ReadContentOnly = true)]
        private readonly Dictionary<int, HashSet<ID<BuildBattleTechRules>>> _playerLockedTechs = new Dictionary<int, HashSet<ID<BuildBattleTechRules>>>();
        /// <summary>
        /// Per player, every tech offered in any round so far. Once a tech is in here it is not
        /// offered again, unless the set is reset when too few candidates remain.
        /// </summary>
        [Serialize(ReadContentOnly = true)]
        private readonly Dictionary<int, HashSet<ID<BuildBattleTechRules>>> _playerOfferedTechs = new Dictionary<int, HashSet<ID<BuildBattleTechRules>>>();
        /// <summary>
        /// Per player, the offers shown this round; only these, or the stashed tech, can be bought
        /// or stashed.
        /// </summary>
        [Serialize(ReadContentOnly = true)]
        private readonly Dictionary<int, HashSet<ID<BuildBattleTechRules>>> _currentlyOfferedTechs = new Dictionary<int, HashSet<ID<BuildBattleTechRules>>>();
        /// <summary>
        /// Per player, at most one tech set aside to stay purchasable after its round's offers are
        /// replaced.
        /// </summary>
        [Serialize(ReadContentOnly = true)]
        private readonly Dictionary<int, ID<BuildBattleTechRules>> _playersStashedTech = new Dictionary<int, ID<BuildBattleTechRules>>();
        /// <summary>
        /// Records a stashed tech that was bought while it was no longer among the current offers;
        /// clearing the stash can restore it, and it is wiped at the start of each build phase.
        /// </summary>
        [Serialize(ReadContentOnly = true)]
        private readonly Dictionary<int, ID<BuildBattleTechRules>> _playersUnlockedStashedTech = new Dictionary<int, ID<BuildBattleTechRules>>();
        /// <summary>
        /// Parts still forbidden per player; seeded with every part of the mode's ship rules minus
        /// the whitelist, then shrunk as techs are unlocked.
        /// </summary>
        [Serialize(ReadContentOnly = true)]
        private readonly Dictionary<int, HashSet<ID<PartRules>>> _playerLockedParts = new Dictionary<int, HashSet<ID<PartRules>>>();
        [Serialize(ReadContentOnly = true)]
        private readonly Dictionary<int, HashSet<ID<ResourceRules>>> _playerLockedResources = new Dictionary<int, HashSet<ID<ResourceRules>>>();
        /// <summary>
        /// Toggle choices are keyed by toggle ID and choice index together, so two choices of one
        /// toggle are locked separately.
        /// </summary>
        [Serialize(ReadContentOnly = true)]
        private readonly Dictionary<int, HashSet<(ID<PartToggleGuiRules>, int)>> _playerLockedToggleChoices = new Dictionary<int, HashSet<(ID<PartToggleGuiRules>, int)>>();
        [Serialize(ReadContentOnly = true)]
        private readonly Dictionary<int, HashSet<ID<BuildBattleTechRules>>> _playerUnlockedTechs = new Dictionary<int, HashSet<ID<BuildBattleTechRules>>>();
        /// <summary>
        /// Techs bought in the current round only; their count drives the per-round surcharge, and
        /// only these can be refunded.
        /// </summary>
        [Serialize(ReadContentOnly = true)]
        private readonly Dictionary<int, HashSet<ID<BuildBattleTechRules>>> _playerUnlockedTechsThisRound = new Dictionary<int, HashSet<ID<BuildBattleTechRules>>>();
        /// <summary>
        /// Not serialized: rebuilt as all-false by both constructors, so a loaded game starts with
        /// nobody ready.
        /// </summary>
        private readonly Dictionary<int, bool> _playersReady = new Dictionary<int, bool>();
        /// <summary>
        /// One snapshot texture per player per round, filled when a battle phase begins; this
        /// manager owns and disposes them unless GetMatchResultsScreen takes them over.
        /// </summary>
        private readonly Dictionary<int, Texture[]> _playerShipSnapshots = new Dictionary<int, Texture[]>();
        [Serialize(ReadContentOnly = true)]
        private readonly Dictionary<int, int> _playerTotalMoneyEarned = new Dictionary<int, int>();
        /// <summary>
        /// Funding multiplier that evens out teams of different sizes; it is set once in
        /// FinishInitNewGame and applied to every round's funds.
        /// </summary>
        [Serialize(ReadContentOnly = true)]
        private readonly Dictionary<int, float> _playerTeamMoneyFactor = new Dictionary<int, float>();
        [Serialize]
        private readonly Dictionary<int, int> _teamVictoryPoints = new Dictionary<int, int>();
        private readonly Dictionary<int, LayoutBox<Image, Widget>> _teamVictoryPointIcons = new Dictionary<int, LayoutBox<Image, Widget>>();

        [Serialize] private int _currentRoundNumber;
        /// <summary>
        /// Result of each round: a team index, int.MaxValue for a tie, or -1 for a round not yet
        /// played.
        /// </summary>
        [Serialize] private readonly int[] _winningTeamEachRound;

        // gui
        private LayoutBox _techButtonBox;
        private BuildBattleTechButton _stashedTechButton;
        private LayoutBox _readyBox;
        private Button _readyButton;
        private Button _cancelReadyButton;
        private Label _phaseTimeLbl;
        private Label _battleVictoryDefeatLbl;
        private Label _roundAnnouncementLbl;
        private Label _roundPhaseLbl;
        private LayoutBox _roundAnnouncementBox;
        /// <summary>
        /// Last whole second of phase time already handled by the countdown, so each second's beep
        /// is decided once.
        /// </summary>
        private int _prevSecondsLeft;

        [Serialize]
        public bool IsBuildPhase { get; private set; }
        /// <summary>
        /// True when no entry is false, and so also when there are no entries; players who left or
        /// forfeited are forced to true so they never hold the others back.
        /// </summary>
        public bool AllPlayersReady => !_playersReady.ContainsValue(false);
        public int CurrentRoundNumber => _currentRoundNumber;

        public BuildBattleGameModeManager(GameRoot game, PvpInit init) : base(game, init)
        {
            // Every player starts with all techs locked. Parts come from the mode's ship rules
            // minus the whitelisted ones. Only resources that some tech unlocks start locked, and
            // so do only toggle choices that some tech unlocks.
            foreach (var player in Players)
            {
                _playerLockedTechs.Add(player, new HashSet<ID<BuildBattleTechRules>>(Rules.TechsByID.Keys));
                _playerLockedParts.Add(player, new HashSet<ID<PartRules>>(GameApp.Rules.GetShipRules(Rules.ShipRules).PartsByID.Keys));
                _playerLockedParts[player].RemoveRange(Rules.WhitelistedPartIDs);
                _playerLockedResources.Add(player, new HashSet<ID<ResourceRules>>(Rules.TechsByResource.Keys));
                _playerLockedToggleChoices.Add(player, new HashSet<(ID<PartToggleGuiRules>,int)>(Rules.ToggleChoicesUnlockedByTech.Values));
                _playersReady.Add(player, false);
                _playerUnlockedTechsThisRound.Add(player, new HashSet<ID<BuildBattleTechRules>>());
                // The snapshot array is sized to the game's maximum round count so each round's
                // capture has a slot.
                _playerShipSnapshots.Add(player, new Texture[Init.GetMaxRoundsThisGame]);
            }

            // Every round is marked unplayed (-1) until AddVictoryPoint records its result.
            _winningTeamEachRound = new int[Init.GetMaxRoundsThisGame];
            for (int i = 0; i < _winningTeamEachRound.Length; i++)
            {
                _winningTeamEachRound[i] = -1;
            }
        }
         
        /// <summary>
        /// Only the fields without serialization attributes are rebuilt here; everything marked
        /// Serialize is restored by the reader, and snapshots from earlier rounds are not restored.
        /// </summary>
        [GenericConstructor]
        protected BuildBattleGameModeManager(GenericSerialReader reader) : base(reader)
        {
            foreach (var player in Players)
            {
                _playersReady.Add(player, false);
                _playerShipSnapshots.Add(player, new Texture[Init.GetMaxRoundsThisGame]);
            }
        }

        public override void Dispose()
        {
            base.Dispose();
            // Snapshots still held here are disposed; after GetMatchResultsScreen has taken them
            // the dictionary is empty and nothing is disposed twice.
            foreach (Texture[] textures in _playerShipSnapshots.Values)
            {
                foreach (Texture texture in textures)
                {
                    texture?.Dispose();
                }
            }
            _playerShipSnapshots.Clear();
            // Build ships live in the sim mode's table even while a battle clone fights, so any
            // that are not already disposed are disposed here.
            foreach (Ship ship in SimMode.PlayersBuildPhaseShips.Values)
            {
                if (!ship.IsDisposed) ship.Dispose();
            }
        }

        public override SimModeManager CreateSimMode(SimRoot sim, MapNode mapNode)
            => new BuildBattleSimModeManager(sim);

        /// <summary>
        /// Runs once for a new game. It sets the money factors, grants the first round's funds,
        /// zeros the victory points, draws the first offers and opens the build phase.
        /// </summary>
        public override void FinishInitNewGame()
        {
            // Each player's factor is the largest team size over their own team size. With teams
            // of 3 and 2 players, the 3-player team gets 3/3 = 1.0 and the 2-player team gets 3/2
            // = 1.5, so each side's total funding matches.
            int teamMax = Teams.Max(t => GetPlayersOnTeam(t).Count());

            foreach(int team in Teams)
            {
                foreach (PlayerState playerState in GetPlayersOnTeam(team))
                {
                    float teamMoneyFactor = (float)teamMax / GetPlayersOnTeam(team).Count();
                    _playerTeamMoneyFactor.Add(playerState.Index, teamMoneyFactor);
                }
            }
            foreach (var player in Players)
            {
                // Round 0's funds are granted here; later rounds add theirs in
                // BeginBuildPhaseForPlayer. With 1000 funds and factor 1.5 a player starts at
                // 1500, truncated to an int.
                _playerTotalMoneyEarned.Add(player, (int)(Init.FundsPerRound[0] * _playerTeamMoneyFactor[player]));
            }
            foreach (int team in Teams)
            {
                _teamVictoryPoints.Add(team, 0);
            }

            // Offers are drawn after the funds and points exist, while _currentRoundNumber is
            // still 0, so the first round gets its extra offerings.
            RandomizeAllPlayersTechSelection();

            IsBuildPhase = true;
        }

        /// <summary>
        /// winningTeam is a team index, or int.MaxValue for a tied round. Call this before
        /// _currentRoundNumber moves on, because the result is stored at the current round.
        /// </summary>
        /// <summary>
        /// The two-team timer shows each team's won points as won icons and the rest as open ones.
        /// </summary>
        private void UpdateVictoryPointUI()
        {
            // Only the two-team layout fills _teamVictoryPointIcons, so with any other team count
            // this loop does nothing. With a limit of 3 and 1 point won, the first icon shows the
            // won sprite and the other two the open one.
            foreach (var (team, icons) in _teamVictoryPointIcons)
            {
                int won = _teamVictoryPoints[team];
                for (int i = 0; i < icons.Children.Count; i++)
                {
                    icons.Children[i].Sprite.CopySpriteFrom(i < won ? Rules.VictoryPointWonIcon : Rules.VictoryPointIcon);
                }
            }
        }

        public void AddVictoryPoint(int winningTeam)
        {
            // int.MaxValue marks a tie, and a tie gives every team a point. If two teams are one
            // point short of the limit, a tie can therefore bring both to the limit at once.
            if (winningTeam != int.MaxValue) 
            {
                _teamVictoryPoints[winningTeam]++; 
            }
            else // count a tie as a victory point for all teams
            {
                foreach (int team in Teams)
                {
                    _teamVictoryPoints[team]++;
                }
            }
            // The result is written at the round that was just fought, so the scoreboard can show
            // it once _currentRoundNumber has moved past it.
            _winningTeamEachRound[_currentRoundNumber] = winningTeam;
            UpdateVictoryPointUI();

            // The match ends as soon as any team reaches the limit.
            if (_teamVictoryPoints.Any(team => team.Value >= Init.VictoryPointLimit))
            {
                // The round counter is advanced before EndBattle so that the scoreboard's
                // ShowColumn test, which needs the current round to be greater than the column's
                // round, also shows the final round.
                _currentRoundNumber++;
                if (winningTeam != int.MaxValue)
                    EndBattle(winningTeam);
                else using (var playersTied = TempList<int>.Alloc())
                    {
                        foreach (int team in Teams)
                        {
                            if (_teamVictoryPoints[team] >= Init.VictoryPointLimit)
                                playersTied.Add(team);
                        }
                        EndBattle(playersTied);
                    }
            }
        }

        public override bool IsPlayerDefeated(int playerIndex)
        {
            var playerState = Game.GetPlayerState(playerIndex);
            // A player is defeated exactly when their team is, so everyone on a team shares one
            // outcome.
            return IsTeamDefeated(playerState.Team);
        }

        public override bool IsTeamDefeated(int team)
        {
            // A team counts as defeated once any other team has reached the limit. In a tie where
            // two teams both reach it, each is defeated by the other.
            foreach(var (winningTeam, winningTeamVP) in _teamVictoryPoints)
            {
                if(winningTeamVP >= Init.VictoryPointLimit && winningTeam != team)
                    return true;
            }
            return false;
        }

        public override bool IsPartLocked(PartRules part, bool hasExisting, bool isRepair, out ITextProvider tooltip, int? playerIndex = null)
        {
            // No tooltip is given; the lock is answered for the named player, or the local player
            // when none is given.
            tooltip = null;
            return IsPartLockedForPlayer(part.ID, playerIndex ?? Game.LocalPlayerIndex);
        }


        public override bool IsResourceLocked(ResourceRules resourceRules, int? playerIndex = null)
        {
            return IsResourceLockedForPlayer(resourceRules.ID, playerIndex ?? Game.LocalPlayerIndex);
        }

        public bool IsPartLockedForPlayer(ID<PartRules> part, int playerIndex)
        {
            // Locks apply only where IsHumanPlayerIndex holds; any other index is never locked.
            return IsHumanPlayerIndex(playerIndex) && _playerLockedParts[playerIndex].Contains(part);
        }

        public bool IsResourceLockedForPlayer(ID<ResourceRules> resource, int playerIndex)
        {
            return IsHumanPlayerIndex(playerIndex) && _playerLockedResources[playerIndex].Contains(resource);
        }

        public override bool IsToggleChoiceLocked(PartRules part, ID<PartToggleGuiRules> toggleID, int choice, Ship ship)
        {
            // With no ship there is no owner to check, so the choice is reported as unlocked.
            return ship != null && IsToggleChoiceLockedForPlayer(toggleID, choice, ship.Metadata.PlayerIndex);
        }

        public bool IsToggleChoiceLockedForPlayer(ID<PartToggleGuiRules> toggleID, int choice, int playerIndex)
        {
            return IsHumanPlayerIndex(playerIndex) && _playerLockedToggleChoices[playerIndex].Contains((toggleID, choice));
        }

        public override void OnGameStarting(bool loaded)
        {
            base.OnGameStarting(loaded);

            // Observers have none of the mode's controls, so only a playing client sets up the
            // build UI or hides it for battle.
            if (!Init.MPPlayers[Game.LocalPlayerIndex].IsObserver)
            {
                if (IsBuildPhase)
                {
                    Sim.PlayerInput.SelectSingleShip(SimMode.PlayersBuildPhaseShips[Game.LocalPlayerIndex]);
                    Game.Gui.ShipGui.BuildToolbox.SelfActive = true;
                    // The countdown baseline starts at the remaining time, so loading mid-phase
                    // does not beep for every second already gone.
                    _prevSecondsLeft = (int)(SimMode.PhaseTimeRemaining / Sim.ClockScale.Confirmed);
                }
                else
                {
                    _readyBox.SelfActive = false;
                    _techButtonBox.SelfActive = false;
                    // In battle the tech buttons are hidden, so the timer moves back up to the top
                    // edge.
                    _timeBox.Y = 10;
                }
            }
            AnimatePhaseAnnouncement();
            if (loaded)
            {
                // A loaded game has restored victory points but freshly built icons, so the icons
                // are refreshed once here.
                UpdateVictoryPointUI();
            }
        }


        /// <summary>
        /// The mode's own inputs and the build toolbox's ship updates always pass here; their
        /// Execute methods do their own checks (a ship update, the mode's construction legality).
        /// Abandoning ships is never allowed, and self-destruct is allowed only in battle.
        /// </summary>
        public override bool AllowMPInput(MPInput mpInput, int sourcePlayerIndex, MessengerID sourcePlayerID)
        {
            if (mpInput is MPUnlockTechInput
                || mpInput is MPRefundTechInput
                || mpInput is MPSetReadyInput
                || mpInput is MPStashTechInput
                || mpInput is MPUnStashTechInput
                || mpInput is MPUpdateShipInput)
                return true;
            if (mpInput is MPAbandonShipsInput)
                return false;
            if (mpInput is MPSelfDestructShipsInput || mpInput is MPTeamSelfDestructInput)
                return !IsBuildPhase;
            return base.AllowMPInput(mpInput, sourcePlayerIndex, sourcePlayerID);
        }

        public override void OnPlayerLeft(int playerIndex, MessengerID playerID)
        {
            base.OnPlayerLeft(playerIndex, playerID);
            // A player who leaves is counted as ready so AllPlayersReady can still become true.
            _playersReady[playerIndex] = true;
        }

        public override void OnPlayerForfeited(int playerIndex)
        {
            base.OnPlayerForfeited(playerIndex);
            _playersReady[playerIndex] = true;
            // The local player's ready box and tech buttons are hidden, and the timer is moved
            // back to the top.
            if (playerIndex == Game.LocalPlayerIndex)
            {
                _readyBox.SelfActive = false;
                _techButtonBox.SelfActive = false;
                _timeBox.Y = 10;
            }

            // end the match if only one team remains after forfeit
            int teamsRemaining = 0;
            // int.MaxValue is only a placeholder here; it is used only when exactly one team has
            // not forfeited, and by then it has been set to that team.
            int winningTeam = int.MaxValue;
            foreach (var team in Teams)
            {
                if (!HasTeamForfeited(team))
                {
                    teamsRemaining++;
                    winningTeam = team;
                }
            }
            if (teamsRemaining == 1)
            {
                EndBattle(winningTeam);
            }

            // remove forfeited player from teams
            Game.GetPlayerState(playerIndex).Team = -5;
        }

        public override void Update()
        {
            base.Update();
            if (_phaseTimeLbl != null)
            {
                // Sim time is divided by the confirmed clock scale to get real seconds. For
                // example, 120 sim seconds at a clock scale of 2 show as 60 seconds, formatted
                // "01:00".
                TimeSpan timeSpan = (TimeSpan)(SimMode.PhaseTimeRemaining / Sim.ClockScale.Confirmed);
                _phaseTimeLbl.Text = $"{timeSpan.Minutes:00}:{timeSpan.Seconds:00}";
            }
            if (IsBuildPhase) ProcessCountdownTimer();
        }

        /// <summary>
        /// Folds every serialized lock, offer, stash and unlock table into the hash so peers whose
        /// mode states have drifted apart give different hashes.
        /// </summary>
        public override void GetIntegrityHash(IntegrityHash iHash)
        {
            base.GetIntegrityHash(iHash);

            HashIDSets(_playerLockedTechs);
            HashIDSets(_playerOfferedTechs);
            HashIDSets(_currentlyOfferedTechs);
            HashIDs(_playersStashedTech);
            HashIDs(_playersUnlockedStashedTech);
            HashIDSets(_playerLockedParts);
            HashIDSets(_playerLockedResources);
            HashToggleChoiceSets(_playerLockedToggleChoices);
            HashIDSets(_playerUnlockedTechs);
            HashIDSets(_playerUnlockedTechsThisRound);

            void HashIDSets<T>(Dictionary<int, HashSet<ID<T>>> dict)
            {
                // The entry count is hashed before the entries, so tables that differ only in how
                // many entries they hold still hash differently.
                dict.Count.GetIntegrityHash(iHash);
                // HashSet and Dictionary enumeration order follows insertion history, which can
                // differ between machines, so keys and IDs are sorted before hashing.
                foreach (var (playerIndex, ids) in dict.OrderBy(kvp => kvp.Key))
                {
                    playerIndex.GetIntegrityHash(iHash);
                    ids.Count.GetIntegrityHash(iHash);
                    foreach (ID<T> id in ids.Order())
                    {
                        id.GetIntegrityHash(iHash);
                    }
                }
            }

            void HashToggleChoiceSets<T>(Dictionary<int, HashSet<(ID<T>, int)>> dict)
            {
                dict.Count.GetIntegrityHash(iHash);
                foreach (var (playerIndex, choices) in dict.OrderBy(kvp => kvp.Key))
                {
                    playerIndex.GetIntegrityHash(iHash);
                    choices.Count.GetIntegrityHash(iHash);
                    // Ordered by toggle ID, then by choice, so two choices of the same toggle
                    // always come out in the same order.
                    foreach (var (id, choice) in choices.OrderBy(v => v.Item1).ThenBy(v => v.Item2))
                    {
                        id.GetIntegrityHash(iHash);
                        choice.GetIntegrityHash(iHash);
                    }
                }
            }

            void HashIDs<T>(Dictionary<int, ID<T>> dict)
            {
                dict.Count.GetIntegrityHash(iHash);
                foreach (var (playerIndex, id) in dict.OrderBy(kvp => kvp.Key))
                {
                    playerIndex.GetIntegrityHash(iHash);
                    id.GetIntegrityHash(iHash);
                }
            }
        }

        public void ProcessCountdownTimer()
        {
            // Every whole second that has passed since the last call is stepped through. Only the
            // last second stepped decides the beep, because playBeep is reassigned on each pass.
            int currentSecondsLeft = (int)(SimMode.PhaseTimeRemaining / Sim.ClockScale.Confirmed);
            bool playBeep = false;
            while (_prevSecondsLeft > currentSecondsLeft)
            {
                _prevSecondsLeft--;
                // The second bands nest, from the tightest to the loosest. For example, if
                // FastestCountdownStart were 5, FastCountdownStart 30 and FastCountdownInterval 5,
                // then seconds 5 to 1 and 0 beep, seconds 30, 25, 20, 15 and 10 beep, and seconds
                // above 30 beep every BaseCountdownInterval.
                if (_prevSecondsLeft <= Rules.FastestCountdownStart)
                {
                    playBeep = true;
                }
                else if (_prevSecondsLeft <= Rules.FastCountdownStart)
                {
                    playBeep = _prevSecondsLeft % Rules.FastCountdownInterval == 0;
                }
                else
                {
                    playBeep = _prevSecondsLeft % Rules.BaseCountdownInterval == 0;
                }
            }

            if (playBeep)
            {
                App.Audio.Play(GameApp.Rules.Menus.CountdownBeepSound, AudioGroups.Interface, false);
            }
        }

        /// <summary>
        /// Added to a player index to get the index that owns that player's AI-controlled battle
        /// clone; player 2's clone belongs to index 102.
        /// </summary>
        public const int AI_CONTROLLED_PLAYER_INDEX_OFFSET = 100;

        /// <summary>
        /// Splits an amount equally among a team's players who are not defeated. The division is an
        /// integer division, so 100 split among 3 players gives each 33 and the leftover 1 goes to
        /// nobody. With no eligible player the amount is dropped.
        /// </summary>
        public void AddTeamIncome(int team, int amount)
        {
            using (TempList<int> teamPlayerIndices = TempList<int>.Alloc())
            {
                foreach (int index in Players)
                {
                    var player = Game.GetPlayerState(index);
                    if (player.Team == team && !IsPlayerDefeated(index))
                        teamPlayerIndices.Add(index);
                }
                if (teamPlayerIndices.Count == 0) return;

                amount /= teamPlayerIndices.Count;
                foreach (int index in teamPlayerIndices)
                {
                    _playerTotalMoneyEarned[index] += amount;
                }
            }
        }

        public bool IsPlayerReady(int playerIndex)
        {
            // Players missing from the table count as not ready.
            return _playersReady.TryGetValue(playerIndex, out bool ready) && ready;
        }

        public void AdvancePhase()
        {
            if (IsBuildPhase)
            {
                // Entering battle runs the sim at the game's chosen speed; the build phase below
                // runs at normal speed.
                Sim.ClockScale = new MPValue<float>(Init.GameSpeed);
                ResetReadyPlayers();

                if (!Init.MPPlayers[Game.LocalPlayerIndex].IsObserver && !HasPlayerForfeited(Game.LocalPlayerIndex))
                {
                    _readyBox.SelfActive = false;
                    _techButtonBox.SelfActive = false;
                    _timeBox.Y = 10;
                }
                IsBuildPhase = false;

                foreach (int playerIndex in Players)
                {
                    // Forfeited players get no battle ship.
                    if (HasPlayerForfeited(playerIndex)) continue; // if player has forfeited, we are finished processing them
                    // Each battle ship is cloned from the build ship that the sim mode keeps per
                    // player.
                    BeginBattlePhaseForPlayer(playerIndex, SimMode.PlayersBuildPhaseShips[playerIndex]);
                }

                // Ships are restocked and placed only after every player's clone has been added.
                SimMode.RestockShipsToCapacity(true);
                SimMode.PositionShipsAndCamerasForBattle();
            }
            else
            {
                Sim.ClockScale = new MPValue<float>(1);

                // The round result banner from PostBattlePhase is hidden before the build phase
                // opens.
                if (_battleVictoryDefeatLbl != null)
                {
                    _battleVictoryDefeatLbl.SelfActive = false;
                }
                ResetReadyPlayers();

                if (!Init.MPPlayers[Game.LocalPlayerIndex].IsObserver && !HasPlayerForfeited(Game.LocalPlayerIndex))
                {
                    _readyBox.SelfActive = true;
                    _techButtonBox.SelfActive = true;
                    _timeBox.Y = 112;
                }

                // Clearing this round's purchases ends refunds for them and resets the surcharge
                // count to zero.
                ResetPlayersUnlockedTechsThisPhase();
                // The battle ships are removed before the build ships are added back, so the build
                // ships do not share the sim with battle clones.
                CleanupAfterBattlePhase();
                // The round is advanced before the build ships are set up and offers are drawn.
                // That way the new round's funds are granted, and the funds threshold counts the
                // new round too.
                _currentRoundNumber++;
                IsBuildPhase = true;

                foreach (int playerIndex in Players)
                {
                    if (HasPlayerForfeited(playerIndex)) continue; // if player has forfeited, we are finished processing them
                    BeginBuildPhaseForPlayer(playerIndex, SimMode.PlayersBuildPhaseShips[playerIndex]);
                }

                SimMode.PositionBuildShips(SimMode.PlayersBuildPhaseShips.Values.ToList());

                // Offers are drawn after the round advances, so the first-round extra offerings
                // never apply again.
                RandomizeAllPlayersTechSelection();
                // The record of a stash bought last round is cleared on every machine, as it is
                // part of the shared state.
                _playersUnlockedStashedTech.Clear();
                if (!Init.MPPlayers[Game.LocalPlayerIndex].IsObserver && !HasPlayerForfeited(Game.LocalPlayerIndex))
                {
                    // Only the local player's buttons are rebuilt; other machines rebuild their
                    // own from the same shared offers.
                    UpdateTechButtons(_techButtonBox);

                }
            }
            AnimatePhaseAnnouncement();

            // The countdown baseline is reset after the new phase time is set, so the jump to a
            // full timer does not replay beeps.
            SimMode.SetNewPhaseTime();
            _prevSecondsLeft = (int)(SimMode.PhaseTimeRemaining / Sim.ClockScale.Confirmed);
        }

        public void PostBattlePhase(int winningTeam)
        {
            App.Audio.Play(Rules.GameEndSound);
            if (_battleVictoryDefeatLbl != null)
            {
                if (winningTeam != int.MaxValue)
                {
                    // The banner names the winning team and the round that was just fought,
                    // counted from 1. It is green for the local player's team and red otherwise,
                    // and left uncoloured for a forfeited local player, whose team is -5.
                    _battleVictoryDefeatLbl.Text = Strings.FormatText(GetKeyStringGroup() + "/BattleWinnerFmt", GetTeamName(winningTeam).Text, (_currentRoundNumber + 1).ToString());
                    if (Game.LocalPlayerState.Team != -5)
                        _battleVictoryDefeatLbl.TextRenderer.Color = winningTeam == Game.LocalPlayerState.Team ? WidgetRules.Instance.GoodTextColor : WidgetRules.Instance.BadTextColor;
                }
                else
                {
                    _battleVictoryDefeatLbl.Text = Strings.GetText(GetKeyStringGroup() + "/TieRound");
                }
            }

            // The sim drops to one eighth speed so the end of the fight plays out slowly behind
            // the banner.
            Sim.ClockScale = new MPValue<float>(1 / 8f);
            if (_battleVictoryDefeatLbl != null)
            {
                _battleVictoryDefeatLbl.SelfActive = true;
                _battleVictoryDefeatLbl.Animator.TweenColorFrom(Color.TransparentWhite, 0.25f, Mathx.EaseIn);
                _battleVictoryDefeatLbl.Animator.TweenScaleFrom(new Vector2(3), 0.5f, Mathx.EaseIn);
            }
        }

        public override IAppState GetMatchResultsScreen(out Action disposeMatchResults)
        {
            // Ownership of the snapshot textures moves to the results screen. Clearing the
            // dictionary keeps Dispose from freeing textures the screen still shows.
            var matchResults = (MatchResultsDialog)base.GetMatchResultsScreen(out Action disposeBaseMatchResults);

            // the results screen keeps showing the ship snapshots, so they are disposed with it
            var toDispose = new List<Texture>();
            foreach (Texture[] textures in _playerShipSnapshots.Values)
            {
                foreach (Texture texture in textures)
                {
                    if (texture != null)
                        toDispose.Add(texture);
                }
            }
            _playerShipSnapshots.Clear();

            disposeMatchResults = () =>
            {
                disposeBaseMatchResults?.Invoke();
                // If the screen is still rendering, the textures are freed only once its rendering
                // stops; otherwise they are freed right away.
                if (matchResults.RootWidget.IsRenderingActive)
                {
                    matchResults.RootWidget.RenderingDeactivated += (sender, args) =>
                    {
                        foreach (Texture texture in toDispose)
                        {
                            texture.Dispose();
                        }
                    };
                    return;
                }
                foreach (Texture texture in toDispose)
                {
                    texture.Dispose();
                }
            };
            return matchResults;
        }

        private void BeginBattlePhaseForPlayer(int playerIndex, Ship buildShip)
        {
            // A 128 by 128 capture of the build ship is stored for this round before the ship
            // leaves the sim; the scoreboard shows it as the round's ship.
            _playerShipSnapshots[playerIndex][_currentRoundNumber] = buildShip.Renderer.CaptureScreenShot(new IntVector2(128, 128), true);

            IReadOnlyList<Ship> ships = Sim.Ships.GetShipsForPlayer(playerIndex);
            // All of the player's ships are removed from the end of the list backwards, so
            // removals do not shift entries still to be visited. Every ship except the build ship
            // is disposed, because the build ship is reused next build phase.
            for (int i = ships.Count - 1; i >= 0; i--)
            {
                Sim.Ships.Remove(ships[i], dispose: ships[i] != buildShip, handleLostShip: false);
            }

            // A seed is drawn from the shared sim random per player in Players order, so every
            // machine hands each clone the same seed.
            ulong randSeed = Sim.Rand.UInt64();

            Ship battleShip;
            if (Init.AIControlledBattles) // create a version of the ship controlled by an AI 
            {
                int team = Game.GetPlayerState(playerIndex).Team;
                // The clone belongs to the offset index, and that index's player state is put on
                // the owner's team so the AI fights on the right side.
                int AIPlayerIndex = playerIndex + AI_CONTROLLED_PLAYER_INDEX_OFFSET;
                battleShip = Ship.CloneExactFrom(buildShip, AIPlayerIndex, randSeed);
                Game.GetPlayerState(AIPlayerIndex).Team = team;
                ID<ShipAIRules> aiRules = Rules.AIRules;
                ShipAIRules actualAi = GameApp.Rules.ShipAIs[aiRules];
                battleShip.AI = new ShipAI(actualAi);
                // The AI's origin is placed at the first capture point.
                battleShip.AI.Origin = SimMode.CapturePoints[0].Location;
            }
            else // add the slave version that is controlled by local players
            {
                battleShip = Ship.CloneExactFrom(buildShip, playerIndex, randSeed);
            }
            Sim.Ships.Add(battleShip, false, true);
        }

        private void BeginBuildPhaseForPlayer(int playerIndex, Ship buildShip)
        {
            // The build ship is turned so its flight direction points up, centred in the player's
            // build area, and brought fully to rest before it rejoins the sim.
            buildShip.WorldRotation = Direction.Up - buildShip.FlightDirection;
            buildShip.WorldCenter = SimMode.GetBuildAreaForPlayer(playerIndex).Circle.Center;
            buildShip.Physics.PhysicsWrapper.LinearVelocity = Vector2.Zero;
            buildShip.Physics.PhysicsWrapper.AngularVelocity = Angle.Zero;
            buildShip.Thrusters.ZeroActivationLevels();
            Sim.Ships.Add(buildShip, false, true);

            // Uses the round number already advanced by AdvancePhase, so this adds the new round's
            // funds times the team factor. With 800 funds for the round and factor 1.5, 1200 is
            // added.
            _playerTotalMoneyEarned[playerIndex] += (int)(Init.FundsPerRound[_currentRoundNumber] * _playerTeamMoneyFactor[playerIndex]);

            if (playerIndex == Game.LocalPlayerIndex)
            {
                // Only the local player's camera, selection and toolbox follow their own build
                // ship.
                Sim.Camera.WorldLocation = buildShip.WorldCenter;
                Sim.PlayerInput.SelectSingleShip(buildShip);
                Game.Gui.ShipGui.BuildToolbox.SelfActive = true;
            }
        }

        private void RandomizeAllPlayersTechSelection()
        {
            foreach (int playerIndex in Players)
            {
                // A stashed tech that has since been bought is dropped before new offers are
                // drawn.
                UpdateStashedTechForPlayer(playerIndex);
            }

            // With mirroring on, one seed is drawn and each player gets a new generator from it,
            // so all players draw the same sequence of picks. Their offers match only while their
            // candidate pools match.
            if (Init.MirrorTechOfferings) // randomize all player material selections with a shared rand seed
            {
                ulong seed = Sim.Rand.UInt64();
                foreach (int index in Players)
                {
                    FastRand rand = new FastRand(seed);
                    RandomizeTechSelectionForPlayer(rand, index);
                }
            }
            else
            {
                foreach (int index in Players)
                {
                    RandomizeTechSelectionForPlayer(Sim.Rand, index);
                }
            }
        }

        private HashSet<ID<BuildBattleTechRules>> GetAvailableTechsForPlayer(
            int playerIndex, HashSet<ID<BuildBattleTechRules>> playerOfferedTechs, int totalCurrentFunds)
        {
            var availableTechs = new HashSet<ID<BuildBattleTechRules>>();
            foreach (var lockedTech in _playerLockedTechs[playerIndex])
            {
                var tech = Rules.TechsByID[lockedTech];
                if (playerOfferedTechs.Contains(lockedTech)) continue; // already offered
                if (tech.Prerequisites != null && !playerOfferedTechs.IsSupersetOf(tech.Prerequisites))
                    continue; // prerequisites not unlocked
                if (totalCurrentFunds < tech.FundsThresholdBeforeOffered)
                    continue; // not enough funds to be offered

                availableTechs.Add(lockedTech);
            }
            return availableTechs;
        }

        private void RandomizeTechSelectionForPlayer(Rand rand, int playerIndex)
        {
            int randomOfferings = Rules.RandomOfferingsPerRound;
            // On round 0, for example, 3 random offerings plus 2 extra first-round offerings gives
            // 5 random slots before the category slots are added.
            if (_currentRoundNumber == 0) randomOfferings += Rules.ExtraFirstRoundOfferings; // first round gets extra offers

            if (!_playerOfferedTechs.TryGetValue(playerIndex, out var playerOfferedTechs))
            {
                _playerOfferedTechs.Add(playerIndex, playerOfferedTechs = new HashSet<ID<BuildBattleTechRules>>());
            }

            int totalCurrentFunds = 0;
            // The funds threshold uses every round's funds up to and including the current round.
            // With rounds funded 500 and 700, round 1 sees 1200, regardless of what was spent.
            for (int i = 0; i <= _currentRoundNumber; i++)
            {
                totalCurrentFunds += Init.FundsPerRound[i];
            }

            var availableTechs = GetAvailableTechsForPlayer(playerIndex, playerOfferedTechs, totalCurrentFunds);

            // make available offerings redundant if player is out
            if (availableTechs.Count < Rules.TotalOfferingsPerRound)
            {
                playerOfferedTechs.Clear();
                if (!_playerUnlockedTechs.TryGetValue(playerIndex, out var playerUnlockedTechs))
                {
                    _playerUnlockedTechs.Add(playerIndex, playerUnlockedTechs = new HashSet<ID<BuildBattleTechRules>>());
                }
                playerOfferedTechs.AddRange(playerUnlockedTechs);
                if (_playersStashedTech.TryGetValue(playerIndex, out var stashedTech))
                    playerOfferedTechs.Add(stashedTech);

                availableTechs = GetAvailableTechsForPlayer(playerIndex, playerOfferedTechs, totalCurrentFunds);
            }

            if (!_currentlyOfferedTechs.TryGetValue(playerIndex, out var currentlyOfferedTechs))
            {
                _currentlyOfferedTechs.Add(playerIndex, currentlyOfferedTechs = new HashSet<ID<BuildBattleTechRules>>());
            }
            // The previous round's offers are discarded before new ones are picked.
            currentlyOfferedTechs.Clear();

            // do per-category offerings
            void OfferSpecificTechByCategory(HashSet<ID<BuildBattleTechRules>> techsInCategory, int offeringsPerRound)
            {
                var specificOfferedTechs = availableTechs.Where(techsInCategory.Contains).ToList();
                int offerings = Mathx.Min(specificOfferedTechs.Count, offeringsPerRound);
                // Slots that a category cannot fill pass on to the random pool. A category allowed
                // 2 offers that has only 1 candidate adds 1 to randomOfferings.
                randomOfferings += offeringsPerRound - offerings;
                for (int i = 0; i < offerings; i++)
                {
                    // Chosen techs are removed from availableTechs, so later categories and the
                    // random pool cannot pick them again.
                    ID<BuildBattleTechRules> chosenTech = rand.RemoveElement(specificOfferedTechs);
                    currentlyOfferedTechs.Add(chosenTech);
                    availableTechs.Remove(chosenTech);
                }
            }
            foreach (var (id, offerings) in Rules.TechOfferingsPerRound)
            {
                OfferSpecificTechByCategory(Rules.TechsByCategory[id], offerings);
            }

            // The random slots draw from what is left in availableTechs. The local function picks
            // from its own copy, so removing from availableTechs while picking is allowed.
            OfferSpecificTechByCategory(availableTechs, randomOfferings);

            // Everything offered this round is recorded in the history so it is not offered again.
            playerOfferedTechs.AddRange(currentlyOfferedTechs);
        }

        private void UnlockTech(ID<BuildBattleTechRules> tech, int playerIndex)
        {
            if (!_playerUnlockedTechs.TryGetValue(playerIndex, out var playerUnlockedTechs))
            {
                _playerUnlockedTechs.Add(playerIndex, playerUnlockedTechs = new HashSet<ID<BuildBattleTechRules>>());
            }

            // Add returns false for a tech already unlocked, so a repeated unlock changes nothing
            // and charges nothing.
            if (playerUnlockedTechs.Add(tech))
            {
                if (_playersStashedTech.TryGetValue(playerIndex, out var stashedTech) && stashedTech == tech)
                {
                    // A stashed tech bought while it is also among the current offers simply
                    // clears the stash. If it was bought from the stash alone, the purchase is
                    // recorded so it can be undone.
                    if (_currentlyOfferedTechs[playerIndex].Contains(tech))
                    {
                        StashTech(null, playerIndex);
                    }
                    else
                    {
                        _playersUnlockedStashedTech[playerIndex] = tech;
                    }
                }

                BuildBattleTechRules techRules = Rules.TechsByID[tech];
                // The surcharge grows with the number already bought this round. With cost 10 and
                // surcharge 5, the third purchase costs 10 + 5 × 2 = 20.
                int additionalUnlockCost = Init.AdditionalUnlockCost * _playerUnlockedTechsThisRound[playerIndex].Count;
                _playerTotalMoneyEarned[playerIndex] -= techRules.Cost + additionalUnlockCost;

                if (techRules.PartsUnlocked != null)
                {
                    _playerLockedParts[playerIndex].RemoveRange(techRules.PartsUnlocked);
                }
                if (techRules.ResourcesUnlocked != null)
                {
                    _playerLockedResources[playerIndex].RemoveRange(techRules.ResourcesUnlocked);
                }
                if (techRules.ToggleChoicesUnlocked != null)
                {
                    _playerLockedToggleChoices[playerIndex].RemoveRange(techRules.ToggleChoicesUnlocked);
                }
                // The tech is counted only after the charge, so its own purchase is not surcharged
                // against itself.
                _playerUnlockedTechsThisRound[playerIndex].Add(tech);
                if (Sim != null)
                {
                    var ships = Sim.Ships.GetShipsForPlayer(playerIndex);
                    foreach (Ship ship in ships)
                    {
                        // Every ship of the player rechecks its blueprint parts against the new
                        // locks.
                        ship.BlueprintParts.FlagAllForValidityUpdate();
                    }
                }
                e_unlockedPartsChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        private void RefundUnlockedTech(ID<BuildBattleTechRules> tech, int playerIndex)
        {
            if (_playerUnlockedTechs.TryGetValue(playerIndex, out var playerUnlockedTechs) && playerUnlockedTechs.Remove(tech))
            {

                // A refunded stash purchase is forgotten, so clearing the stash later will not
                // restore it.
                if (_playersUnlockedStashedTech.TryGetValue(playerIndex, out var unlockedStashedTech) && unlockedStashedTech == tech)
                {
                    _playersUnlockedStashedTech.Remove(playerIndex);
                }

                _playerUnlockedTechsThisRound[playerIndex].Remove(tech);

                BuildBattleTechRules techRules = Rules.TechsByID[tech];
                // The surcharge is computed from the count that remains after removal. Undoing the
                // most recent of three purchases returns cost + surcharge × 2, which is exactly
                // what that purchase was charged.
                int additionalUnlockCost = Init.AdditionalUnlockCost * _playerUnlockedTechsThisRound[playerIndex].Count;
                _playerTotalMoneyEarned[playerIndex] += techRules.Cost + additionalUnlockCost;

                if (techRules.PartsUnlocked != null)
                {
                    var partsToLock = new HashSet<ID<PartRules>>(techRules.PartsUnlocked);

                    // The refunded tech was already removed from the unlocked set, so only techs
                    // still held are consulted. Parts they also unlock stay unlocked.
                    foreach (var unlockedTech in _playerUnlockedTechs[playerIndex]) // remove parts that the player has unlocked by another tech
                    {
                        var otherTech = Rules.TechsByID[unlockedTech];
                        var otherTechPartsUnlocked = otherTech.PartsUnlocked;
                        if (otherTechPartsUnlocked != null)
                        {
                            partsToLock.RemoveRange(otherTechPartsUnlocked);
                        }
                    }
                    _playerLockedParts[playerIndex].AddRange(partsToLock);
                }
                if (techRules.ResourcesUnlocked != null)
                {
                    var resourcesToLock = new HashSet<ID<ResourceRules>>(techRules.ResourcesUnlocked);

                    foreach (var unlockedTech in _playerUnlockedTechs[playerIndex]) // remove resources that the player has unlocked by another tech
                    {
                        if (unlockedTech == tech)
                            continue;
                        var otherTech = Rules.TechsByID[unlockedTech];
                        var otherTechResourcesUnlocked = otherTech.ResourcesUnlocked;
                        if (otherTechResourcesUnlocked != null)
                        {
                            resourcesToLock.RemoveRange(otherTechResourcesUnlocked);
                        }
                    }
                    _playerLockedResources[playerIndex].AddRange(resourcesToLock);
                }
                if (techRules.ToggleChoicesUnlocked != null)
                {
                    var choicesToLock = new HashSet<(ID<PartToggleGuiRules>, int)>(techRules.ToggleChoicesUnlocked);

                    foreach (var unlockedTech in _playerUnlockedTechs[playerIndex]) // remove toggle choices that the player has unlocked by another tech
                    {
                        if (unlockedTech == tech)
                            continue;
                        var otherTech = Rules.TechsByID[unlockedTech];
                        var otherTechToggleChoicesUnlocked = otherTech.ToggleChoicesUnlocked;
                        if (otherTechToggleChoicesUnlocked != null)
                        {
                            choicesToLock.RemoveRange(otherTechToggleChoicesUnlocked);
                        }
                    }
                    _playerLockedToggleChoices[playerIndex].AddRange(choicesToLock);
                }
                if (Sim != null)
                {
                    var ships = Sim.Ships.GetShipsForPlayer(playerIndex);
                    foreach (Ship ship in ships)
                    {
                        ship.BlueprintParts.FlagAllForValidityUpdate();
                    }
                }
                e_unlockedPartsChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public bool CanRefundTech(ID<BuildBattleTechRules> tech, int playerIndex, bool flashAndSoundOnError)
        {
            // Only techs bought this round and still held are checked. For any other tech the
            // result is true, so callers must check the round themselves, as MPRefundTechInput
            // does.
            if (_playerUnlockedTechsThisRound.TryGetValue(playerIndex, out var unlockedTechsThisRound)
                && unlockedTechsThisRound.Contains(tech)
                && _playerUnlockedTechs[playerIndex].Contains(tech))
            {
                bool techInUse = false;
                BuildBattleTechRules techRules = Rules.TechsByID[tech];
                if (techRules.PartsUnlocked != null)
                {
                    // Only parts unlocked by this tech and by no other held tech matter; parts
                    // another tech also grants would stay usable after the refund.
                    var partsTechUnlocked = new HashSet<ID<PartRules>>(techRules.PartsUnlocked);

                    foreach (var unlockedTech in _playerUnlockedTechs[playerIndex])
                    {
                        if (unlockedTech == tech)
                            continue;
                        var otherTech = Rules.TechsByID[unlockedTech];
                        var otherTechPartsUnlocked = otherTech.PartsUnlocked;
                        if (otherTechPartsUnlocked != null)
                        {
                            partsTechUnlocked.RemoveRange(otherTechPartsUnlocked);
                        }
                    }

                    // The loop runs over all parts instead of stopping at the first hit, so every
                    // blocking part flashes.
                    foreach (Part part in SimMode.PlayersBuildPhaseShips[playerIndex].Parts)
                    {
                        if (partsTechUnlocked.Contains(part.Rules.ID))
                        {
                            techInUse = true;
                            if (flashAndSoundOnError)
                            {
                                Game.Gui.FlashProhibitingPart(part);
                            }
                        }
                    }
                }
                if (techRules.ResourcesUnlocked != null)
                {
                    var resourcesTechUnlocked = new HashSet<ID<ResourceRules>>(techRules.ResourcesUnlocked);

                    foreach (var unlockedTech in _playerUnlockedTechs[playerIndex])
                    {
                        if (unlockedTech == tech)
                            continue;
                        var otherTech = Rules.TechsByID[unlockedTech];
                        var otherTechResourcesUnlocked = otherTech.ResourcesUnlocked;
                        if (otherTechResourcesUnlocked != null)
                        {
                            resourcesTechUnlocked.RemoveRange(otherTechResourcesUnlocked);
                        }
                    }

                    foreach (ID<ResourceRules> resource in resourcesTechUnlocked)
                    {
                        // A resource counts as in use when the build ship's confirmed desired
                        // amount of it is above zero.
                        if (SimMode.PlayersBuildPhaseShips[playerIndex].Resources.GetDesired(resource, MPValueType.Confirmed) > 0)
                        {
                            techInUse = true;
                        }
                    }
                }
                if (techRules.ToggleChoicesUnlocked != null)
                {
                    var togglesTechUnlocked = new HashSet<(ID<PartToggleGuiRules>, int)>(techRules.ToggleChoicesUnlocked);

                    foreach (var unlockedTech in _playerUnlockedTechs[playerIndex])
                    {
                        if (unlockedTech == tech)
                            continue;
                        var otherTech = Rules.TechsByID[unlockedTech];
                        var otherTechResourcesUnlocked = otherTech.ToggleChoicesUnlocked;
                        if (otherTechResourcesUnlocked != null)
                        {
                            togglesTechUnlocked.RemoveRange(otherTechResourcesUnlocked);
                        }
                    }

                    foreach ((ID<PartToggleGuiRules>, int) toggleChoice in togglesTechUnlocked)
                    {
                        HashSet<PartUIToggle> allToggles = new HashSet<PartUIToggle>();
                        PartUIToggle.GetAllOnShip(SimMode.PlayersBuildPhaseShips[playerIndex], toggleChoice.Item1, allToggles);

                        // A toggle blocks the refund when it is set to the choice the tech
                        // unlocked.
                        foreach (var toggle in allToggles.Where(toggle => toggle.Mode == toggleChoice.Item2))
                        {
                            techInUse = true;
                            if (flashAndSoundOnError)
                            {
                                if (toggle.Part != null)
                                {
                                    Game.Gui.FlashProhibitingPart(toggle.Part);
                                }
                            }
                        }
                    }
                }

                if (techInUse)
                {
                    if (flashAndSoundOnError)
                    {
                        Game.Gui.PlayErrorSound();
                    }
                    return false;
                }
            }
            return true;
        }

        private void StashTech(ID<BuildBattleTechRules>? tech, int playerIndex)
        {
            // A null tech clears the stash, unless a stashed tech was bought this round. In that
            // case that tech is put back in the stash, so the purchase can still be refunded from
            // there.
            if (tech == null)
            {
                if (PlayersUnlockedStashedTech.TryGetValue(playerIndex, out var unlockedTech))
                {
                    _playersStashedTech[playerIndex] = unlockedTech;
                    tech = unlockedTech;
                }
                else
                {
                    _playersStashedTech.Remove(playerIndex);
                }
            }
            else
            {
                ID<BuildBattleTechRules> actualTech = tech.GetValueOrDefault();
                _playersStashedTech[playerIndex] = actualTech;
            }

            // Only the local player's GUI shows the stash slot, so only it rebuilds the button.
            if (playerIndex == Game.LocalPlayerIndex)
            {
                _techButtonBox.Children.Remove(_stashedTechButton);
                _stashedTechButton = new BuildBattleTechButton(tech, this, Game.LocalPlayerIndex, true);
                if (tech.HasValue)
                {
                    var triggerManager = _stashedTechButton.Triggers;
                    // The new stash button fades in and slides in from 20 pixels to the left over
                    // 0.1 seconds.
                    var selectTweenTrigger = new WidgetSelfActiveTweenTrigger(AddInfluencers)
                    {
                        InTime = 0.1f,
                        OutTime = 0.1f,
                        InEasingFunc = Mathx.EaseInOut,
                        DontAnimateAtFull = true
                    };
                    triggerManager.Add(selectTweenTrigger);

                    void AddInfluencers(Widget widget, InfluencerWeightFunc weightFunc)
                    {
                        // fade widget in
                        widget.Animator.AddActiveInfluencer(new ColorInfluencer(Color.TransparentWhite, () =>
                        {
                            const float weight = 1;
                            // The influence is the inverse of the trigger weight, so the
                            // transparency and offset are full before the tween and gone when it
                            // completes.
                            return weight - weightFunc();
                        }));
                        widget.Animator.AddActiveInfluencer(new OffsetInfluencer(new Vector2(-20, 0), () =>
                        {
                            const float weight = 1;
                            return weight - weightFunc();
                        }));
                    }
                }
                _techButtonBox.AddChild(_stashedTechButton);
            }
        }

        private void CleanupAfterBattlePhase()
        {
            // remove ships
            for (int i = Sim.Ships.Count - 1; i >= 0; i--)
            {
                // Junk ships are kept in the sim with their crew deleted; every other ship is
                // removed and disposed. The loop runs backwards because removal shifts later
                // entries.
                if (Sim.Ships[i].IsJunk)
                {
                    Sim.Ships[i].Crew.DeleteAllOnShip();
                }
                else
                {
                    Sim.Ships.Remove(Sim.Ships[i], dispose: true, handleLostShip: false);
                }
            }

            // remove space crew
            while (Sim.Crew.InSpace.Count > 0)
            {
                Sim.Crew.RemoveSpaceCrew(Sim.Crew.InSpace[0]);
            }
        }

        private void ResetReadyPlayers()
        {
            foreach (int playerIndex in Players)
            {
                // Disconnected and forfeited players start each phase already ready so they never
                // hold the others back.
                _playersReady[playerIndex] = Game.DisconnectedPlayersByID.Values.Contains(playerIndex) || HasPlayerForfeited(playerIndex);
            }

            if (!Init.MPPlayers[Game.LocalPlayerIndex].IsObserver)
            {
                _readyButton.SelfActive = true;
                _cancelReadyButton.SelfActive = false;
            }
        }

        private void ResetPlayersUnlockedTechsThisPhase()
        {
            foreach (int playerIndex in _playerUnlockedTechsThisRound.Keys)
            {
                _playerUnlockedTechsThisRound[playerIndex].Clear();
            }
        }

        protected override void GetScoreboardColumns(List<Scoreboard.ColumnInfo> columns)
        {
            base.GetScoreboardColumns(columns);

            for (int i = 0; i < Init.GetMaxRoundsThisGame; i++)
            {
                // The loop index is copied into a local so each column's lambdas keep their own
                // round.
                int round = i;
                columns.Add(new Scoreboard.ColumnInfo(Strings.KeyStringFmt(GetKeyStringGroup() + "/Scoreboard/RoundsFmt", i + 1),
                    playerID =>
                    {
                        return RoundValueFromTeam(Game.GetPlayerState(playerID, false).Team, round);
                    },
                    team =>
                    {
                        return RoundValueFromTeam(team, round);
                    })
                {
                    FormatValue = (float value) =>
                    {
                        // RoundValueFromTeam gives 1 for a won round, 0 for a tie and -1 for a
                        // lost one, and that value picks the text shown.
                        if (value == 0) return Strings.KeyString(GetKeyStringGroup() + "/Scoreboard/RoundTie").Text;
                        if (value > 0) return Strings.KeyString(GetKeyStringGroup() + "/Scoreboard/RoundWon").Text;
                        return Strings.KeyString(GetKeyStringGroup() + "/Scoreboard/RoundLost").Text;
                    },

                    GetShipTexture = playerID =>
                    {
                        int playerIndex = GetPlayerIndex(playerID);
                        // Rounds already played show that round's ship snapshot; later rounds show
                        // the ship library icon.
                        return _currentRoundNumber > round ? _playerShipSnapshots[playerIndex][round] : GameApp.Rules.Menus.ShipLibraryIcon.Texture;
                    },

                    ShowColumn = (isTeamRow) => _currentRoundNumber > round,
                });
            }
        }

        protected override void GetPlayerboardColumns(List<Scoreboard.ColumnInfo> columns)
        {
            base.GetPlayerboardColumns(columns);

            // With exactly two teams, victory points appear as icons beside the timer, so the
            // scoreboard column is added only for other team counts.
            if (Teams.Count != 2)
            {
                columns.Add(new Scoreboard.ColumnInfo(Strings.KeyString(GetKeyStringGroup() + "/Scoreboard/VictoryPoints"),
                    playerID =>
                    {
                        return _teamVictoryPoints[GetTeamIndex(GetPlayerIndex(playerID))];
                    },
                    team =>
                    {
                        return _teamVictoryPoints[team];
                    })
                {
                    IsVPColumn = true,
                    VPIcon = new Image(Rules.VictoryPointIcon),
                    VPWonIcon = new Image(Rules.VictoryPointWonIcon),
                });
            }
            columns.Add(new Scoreboard.ColumnInfo(Strings.KeyString(GetKeyStringGroup() + "/Scoreboard/ReadyCheck"),
                playerID =>
                {
                    // The cell value is the player index itself, which FormatValue uses to look up
                    // that player's ready flag.
                    return GetPlayerIndex(playerID);
                },
                isTeamRow => 0)
            {
                FormatValue = playerIndex =>
                {
                    return _playersReady[(int)playerIndex] ? Strings.KeyString("GameSetupScreen/PlayerIsReady").Text
                        : Strings.KeyString("GameSetupScreen/PlayerIsNotReady").Text;
                },
                XmlFormatting = true,
                ShowColumn = (isRow) => IsBuildPhase && !isRow,
            });
        }

        protected override Scoreboard.ScoreboardConfig GetPlayerboardConfig()
        {
            Scoreboard.ScoreboardConfig config = base.GetPlayerboardConfig();
            config.VictoryPointLimit = Init.VictoryPointLimit;
            config.NameWidth = Init.HasTeams ? 150 : 125;
            return config;
        }

        private float RoundValueFromTeam(int team, int round)
        {
            // An unplayed round holds -1, which is not int.MaxValue and matches no team, so it
            // would read as lost; the round columns are hidden until the round has been played.
            // For example, if team 1 won round 0, team 1 gets 1 and team 0 gets -1 there.
            if (_winningTeamEachRound[round] != int.MaxValue)
            {
                if (team == _winningTeamEachRound[round])
                    return 1;
                return -1;
            }
            return 0;
        }

        private void UpdateStashedTechForPlayer(int playerIndex)
        {
            // The stash is dropped once its tech has been bought. When there is no stash, Remove
            // does nothing.
            if (!_playersStashedTech.TryGetValue(playerIndex, out var stashedTech)
                || (_playerUnlockedTechs.TryGetValue(playerIndex, out var unlocked)
                    && unlocked.Contains(stashedTech)))
            {
                _playersStashedTech.Remove(playerIndex);
            }
        }

        private void UpdateTechButtons(LayoutBox buttonBox)
        {
            buttonBox.Children.Clear();
            // The buttons are built in the order the offered set yields them: offers first, then a
            // separator, then the stash slot, which is empty when nothing is stashed.
            foreach (ID<BuildBattleTechRules> offer in _currentlyOfferedTechs[Game.LocalPlayerIndex])
            {
                buttonBox.AddChild(new BuildBattleTechButton(offer, this, Game.LocalPlayerIndex, false));
            }
            var separator = new MenuSeparator { Width = 2, Height = 92 };
            buttonBox.AddChild(separator);

            if (!_playersStashedTech.TryGetValue(Game.LocalPlayerIndex, out var stashedTech))
            {
                _stashedTechButton = new BuildBattleTechButton(null, this, Game.LocalPlayerIndex, true);
            }
            else
            {
                _stashedTechButton = new BuildBattleTechButton(stashedTech, this, Game.LocalPlayerIndex, true);
            }
            buttonBox.AddChild(_stashedTechButton);

            // The entry triggers are attached in a pre-draw callback that runs once. Each button's
            // fade and 100-pixel drop start 0.5 seconds in, plus 0.025 seconds per position, so
            // the buttons appear one after another.
            Game.Gui.AddOneTimePreDrawCallback((guiRoot) =>
            {
                for (int i = 0; i < buttonBox.Children.Count; i++)
                {
                    var triggerManager = buttonBox.Children[i].Triggers;
                    var selectTweenTrigger = new WidgetSelfActiveTweenTrigger(AddInfluencers)
                    {
                        InTime = 0.1f,
                        OutTime = 0.1f,
                        InEasingFunc = Mathx.EaseInOut,
                        InDelay = 0.5f + i * 0.025f,
                        DontAnimateAtFull = true
                    };
                    triggerManager.Add(selectTweenTrigger);
                }

                void AddInfluencers(Widget widget, InfluencerWeightFunc weightFunc)
                {
                    // fade widget in
                    widget.Animator.AddActiveInfluencer(new ColorInfluencer(Color.TransparentWhite, () =>
                    {
                        const float weight = 1;
                        return weight - weightFunc();
                    }));
                    widget.Animator.AddActiveInfluencer(new OffsetInfluencer(new Vector2(0, -100), () =>
                    {
                        const float weight = 1;
                        return weight - weightFunc();
                    }));
                }
            });
        }

        /// <summary>
        /// As an async void method, it continues on its own after each await while the game goes
        /// on; nothing awaits or cancels it.
        /// </summary>
        private async void AnimatePhaseAnnouncement()
        {
            _roundAnnouncementLbl.TextProvider = Strings.KeyStringFmt(GetKeyStringGroup() + "/RoundAnnouncementFmt", _currentRoundNumber + 1);
            _roundPhaseLbl.TextProvider = IsBuildPhase ? Strings.KeyString(GetKeyStringGroup() + "/BuildPhaseAnnouncement")
                : Strings.KeyString(GetKeyStringGroup() + "/BattlePhaseAnnouncement");
            await Task.Delay(500);

            // If the round result banner is showing after the first half second, the announcement
            // is skipped so the two do not overlap.
            if (_battleVictoryDefeatLbl.SelfActive) return;
            _roundAnnouncementLbl.SelfActive = true;
            _roundPhaseLbl.SelfActive = true;
            // The phase label is made transparent before it becomes active, so it stays hidden
            // until its own fade-in starts after the round label's.
            _roundPhaseLbl.TextRenderer.Color = Color.TransparentWhite;
            await _roundAnnouncementLbl.Animator.TweenColorFrom(Color.TransparentWhite, 0.25f, Mathx.EaseIn);
            await Task.Delay(500);
            _roundPhaseLbl.TextRenderer.Color = Label.Default.TextRenderer.Color;
            await _roundPhaseLbl.Animator.TweenColorFrom(Color.TransparentWhite, 0.25f, Mathx.EaseIn);

            // Both labels stay up for two seconds, then fade out together and are deactivated.
            await Task.Delay(2000);
            _roundAnnouncementLbl.Animator.TweenColorTo(Color.TransparentWhite, 0.25f, Mathx.EaseOut);
            await _roundPhaseLbl.Animator.TweenColorTo(Color.TransparentWhite, 0.25f, Mathx.EaseOut);
            _roundAnnouncementLbl.SelfActive = false;
            _roundPhaseLbl.SelfActive = false;
        }

        protected override void CreateModeSpecificGui()
        {
            // Only these standard features are kept in the mode's GUI.
            GuiFeatures retainFeatures = GuiFeatures.DefaultShipRuleset
                | GuiFeatures.CommunicationLog
                | GuiFeatures.GameSpeed
                | GuiFeatures.Ping
                | GuiFeatures.Forfeit
                | GuiFeatures.Chat
                | GuiFeatures.Scoreboard;
            CreateModeSpecificGui(retainFeatures);

            _timeBox = new LayoutBox
            {
                AnchorRect = AnchorPresets.TopCenter,
                Y = 10,
                AutoSize =
                {
                    AutoWidthMode = AutoSizeMode.ChildrenSize,
                    AutoHeightMode = AutoSizeMode.ChildrenSize,
                    Anchor = new Vector2(0.5f, 0),
                },
                ToolTipDisplay = Game.Gui.ToolTipLabelBelow,
            };
            _timeBox.Children.LayoutAlgorithm = LayoutAlgorithms.TileTopLeftHorizontal;
            _timeBox.NineSlice.Flags = NineSliceFlags.None;
            Game.Gui.RootWidget.AddChild(_timeBox);
            Game.Gui.IndicatorBlockers.Add(_timeBox);

            var phaseTimeBox = new LayoutBox
            {
                AutoSize =
                {
                    AutoWidthMode = AutoSizeMode.ChildrenSize,
                    AutoHeightMode = AutoSizeMode.ChildrenSize
                }
            };
            _phaseTimeLbl = new Label
            {
                Size = new Vector2(76, 36),
                ToolTips = { TextProvider = Strings.KeyString(GetKeyStringGroup() + "/TimeRemainingTip") }
            };
            _phaseTimeLbl.TextRenderer.FontSize = 24;
            phaseTimeBox.AddChild(_phaseTimeLbl);

            _timeBox.AddChild(phaseTimeBox);

            // With exactly two teams, each team gets a row of open victory icons, one per point up
            // to the limit. Team 0's name label is docked on the left and the other team's on the
            // right.
            if (Teams.Count == 2)
            {
                foreach (int team in Teams)
                {
                    if (!_teamVictoryPointIcons.ContainsKey(team))
                    {
                        var teamVictoryPointBox = new LayoutBox<Image, Widget>
                        {
                            AutoSize =
                            {
                                AutoWidthMode = AutoSizeMode.ChildrenSize,
                                AutoHeightMode = AutoSizeMode.Constant
                            },
                            Height = 36,
                            NineSlice = { Flags = NineSliceFlags.None },
                            Children =
                            {
                                LayoutAlgorithm = LayoutAlgorithms.TileTopLeftHorizontal
                            }
                        };
                        _teamVictoryPointIcons.Add(team, teamVictoryPointBox);
                        _timeBox.AddChild(teamVictoryPointBox);
                    }
                    for (int i = 0; i < Init.VictoryPointLimit; i++)
                    {
                        Image vpIcon = new Image(Rules.VictoryPointIcon)
                        {
                            NineSlice = { Flags = NineSliceFlags.None },
                            Size = new Vector2(36, 36),
                        };
                        _teamVictoryPointIcons[team].AddChild(vpIcon);
                    }

                    var vpLabel = new Label
                    {
                        AutoSize =
                        {
                            AutoWidthMode = AutoSizeMode.ChildrenSize,
                            AutoHeightMode = AutoSizeMode.Interval
                        },
                        Height = 36,
                        TextProvider = Strings.KeyStringFmt("Multiplayer/TeamFmt", team + 1),
                        DockMode = team == 0 ? DockMode.Left : DockMode.Right,
                    };
                    vpLabel.TextRenderer.FontSize = 16;
                    _teamVictoryPointIcons[team].DockedChildren.RemainderPadding = new Borders(5, 0, 5, 0);
                    _teamVictoryPointIcons[team].DockedChildren.Add(vpLabel);
                }
                _timeBox.Children.WidgetPadding = new Vector2(5, 0);
                _timeBox.Children.BorderPadding = new Borders(0, 0, 5, 0);
                // Moving the timer to index 1 puts it between the two teams' icon rows.
                _timeBox.Children.MoveChild(phaseTimeBox, 1);
            }


            _roundAnnouncementBox = new LayoutBox
            {
                AutoSize =
                {
                    AutoWidthMode = AutoSizeMode.ChildrenSize,
                    AutoHeightMode = AutoSizeMode.ChildrenSize,
                    Anchor = new Vector2(0.5f, 0.5f),
                },
                AnchorRect = AnchorPresets.Center,
                Children =
                {
                    LayoutAlgorithm = LayoutAlgorithms.CenterMiddleByColumn
                },
                NineSlice = { Flags = NineSliceFlags.None },
                SelfActive = true
            };
            Game.Gui.RootWidget.AddChild(_roundAnnouncementBox);
            _roundAnnouncementLbl = new Label
            {
                TextRenderer =
                {
                    FontSize = 48,
                    Font = WidgetRules.Instance.ShadowFont
                },
                Size = new Vector2(500, 48),
                SelfActive = false
            };
            _roundAnnouncementBox.AddChild(_roundAnnouncementLbl);
            _roundPhaseLbl = new Label
            {
                TextRenderer =
                {
                    FontSize = 64,
                    Font = WidgetRules.Instance.ShadowFont,
                    FontStyle = Halfling.Graphics.Text.FontStyle.Bold,
                },
                Size = new Vector2(500, 64),
                SelfActive = false
            };
            _roundAnnouncementBox.AddChild(_roundPhaseLbl);

            _battleVictoryDefeatLbl = new Label
            {
                TextRenderer =
                {
                    FontSize = 48,
                    Font = WidgetRules.Instance.GlowFont,
                },
                PercentileRect = new Rect(0, 0, 100, 100),
                SelfActive = false
            };
            Game.Gui.RootWidget.AddChild(_battleVictoryDefeatLbl);

            // Abandon and self-destruct buttons are removed from the ships card; self-destruct is
            // offered through the forfeit dialog instead. Loading ships is removed as well unless
            // the game allows it.
            Game.Gui.ShipGui.ShipsCard.AbandonButton.Unparent();
            Game.Gui.ShipGui.ShipsCard.DestructButton.Unparent();
            if (!Init.AllowShipLoading)
            {
                Game.Gui.ShipGui.BuildToolbox.LoadIntoButton.Unparent();
                Game.Gui.ShipGui.BuildToolbox.LoadReplaceButton.Unparent();
            }

            var initPlayer = Init.MPPlayers[Game.LocalPlayerIndex];
            if (!initPlayer.IsObserver)
            {
                // Players are given room at the top for the tech buttons: the timer, paused label
                // and speed bar move down 112 pixels, and AdvancePhase toggles the timer between
                // 10 and 112 as the buttons show and hide.
                _timeBox.Y = 112;
                Game.Gui.PausedLabel.Y += 112;
                Game.Gui.GameSpeedBar.Y += 112;

                _techButtonBox = new LayoutBox
                {
                    NineSlice = { Flags = NineSliceFlags.None },
                    AnchorRect = AnchorPresets.TopCenter,
                    Y = 10,
                    AutoSize =
                    {
                        AutoWidthMode = AutoSizeMode.ChildrenSize,
                        AutoHeightMode = AutoSizeMode.ChildrenSize,
                        Anchor = new Vector2(0.5f, 0),
                    },
                    Children =
                    {
                        LayoutAlgorithm = LayoutAlgorithms.CenterTop,
                        BorderPadding = new Borders(0),
                        WidgetPadding = new Vector2(10)
                    },
                    InputBlockMode = InputBlockMode.Disabled
                };
                Game.Gui.RootWidget.AddChild(_techButtonBox);
                Game.Gui.IndicatorBlockers.Add(_techButtonBox);

                UpdateTechButtons(_techButtonBox);

                _readyBox = new LayoutBox
                {
                    AutoSize =
                    {
                        AutoWidthMode = AutoSizeMode.ChildrenSize,
                        AutoHeightMode = AutoSizeMode.ChildrenSize
                    },
                    NineSlice = { Flags = NineSliceFlags.None }
                };
                Game.Gui.MenuBar.AddChild(_readyBox);

                _readyButton = new Button();
                _readyButton.CopySettingsFrom(WidgetRules.Instance.GoodButton);
                _readyButton.TextProvider = Strings.KeyString("GameSetupScreen/Ready");
                _readyButton.StateNormalTextRenderer.Padding = new Borders(12, 0, 12, 0);
                _readyButton.AutoSize.AutoWidthMode = AutoSizeMode.ChildrenSize;
                _readyButton.Height = 40;
                _readyBox.AddChild(_readyButton);

                _cancelReadyButton = new Button();
                _cancelReadyButton.CopySettingsFrom(WidgetRules.Instance.BadButton);
                _cancelReadyButton.SelfActive = false;
                _cancelReadyButton.TextProvider = Strings.KeyString("GameSetupScreen/CancelReady");
                _cancelReadyButton.StateNormalTextRenderer.Padding = new Borders(12, 0, 12, 0);
                _cancelReadyButton.AutoSize.AutoWidthMode = AutoSizeMode.ChildrenSize;
                _cancelReadyButton.Height = 40;
                _readyBox.AddChild(_cancelReadyButton);

                // Ready state goes out as a network input so every machine records it in the same
                // order.
                _readyButton.Clicked += (a, b) =>
                {
                    Game.NetManager.EnqueueInput(new MPSetReadyInput(true));
                };
                _readyButton.BeforeInputWhileActive((a, b) =>
                {
                    // The ready button accepts input only while the build ship can take commands,
                    // the same test MPSetReadyInput applies.
                    _readyButton.SelfInputActive = SimMode.PlayersBuildPhaseShips[Game.LocalPlayerIndex].Commands.CanExecuteCommands;
                });
                _cancelReadyButton.Clicked += (a, b) =>
                {
                    Game.NetManager.EnqueueInput(new MPSetReadyInput(false));
                };
                _cancelReadyButton.BeforeInputWhileActive((a, b) =>
                {
                    // Cancelling is blocked during the sim mode's pre-battle countdown.
                    _cancelReadyButton.SelfInputActive = !SimMode.IsPreBattleCountdown;
                });
            }
        }

        protected override async void OnForfeitClicked(object sender, EventArgs e)
        {
            if (IsBuildPhase)
            {
                // In the build phase only the whole game can be forfeited; in battle the player
                // can also give up just the round.
                var result = await TwoButtonDialog.Show(Strings.GetText(GetKeyStringGroup() + "/ForfeitConfirm"), Strings.GetText(GetKeyStringGroup() + "/ForfeitGame"));
                if (result == TwoButtonDialog.DialogResponse.Button1)
                {
                    Game.NetManager.EnqueueInput(new MPForfeitInput());
                }
            }
            else
            {
                var result = await ThreeButtonDialog.Show(Strings.GetText(GetKeyStringGroup() + "/ForfeitConfirm"),
                        Strings.GetText(GetKeyStringGroup() + "/ForfeitRound"), Strings.GetText(GetKeyStringGroup() + "/ForfeitGame"));
                switch (result)
                {
                    case ThreeButtonDialog.DialogResponse.Cancel:
                        break;
                    case ThreeButtonDialog.DialogResponse.Button1:
                        // Giving up the round self-destructs the local player's battle ships. With
                        // AI-controlled battles those belong to the offset AI index, otherwise to
                        // the player's own index.
                        if (Init.AIControlledBattles)
                        {
                            Game.NetManager.EnqueueInput(new MPTeamSelfDestructInput(Sim.Ships.AllShips
                                .Where(s => s.Metadata.PlayerIndex == Game.LocalPlayerIndex + AI_CONTROLLED_PLAYER_INDEX_OFFSET)));
                        }
                        else
                        {
                            Game.NetManager.EnqueueInput(new MPTeamSelfDestructInput(Sim.Ships.AllShips
                                .Where(s => s.Metadata.PlayerIndex == Game.LocalPlayerIndex)));
                        }
                        break;
                    case ThreeButtonDialog.DialogResponse.Option2:
                        Game.NetManager.EnqueueInput(new MPForfeitInput());
                        break;
                    default:
                        break;
                }
            }
        }

        protected override PvpModeRules GetPvpModeRules()
        {
            return Rules;
        }

        protected override string GetKeyStringGroup()
        {
            return "BuildBattleMode";
        }

        [SerialDerivedType(TypeName = "UnlockTech_BuildBattle")]
        [ReflectiveSerialization(Explicit = true)]
        public class MPUnlockTechInput : MPInput
        {
            [Serialize]
            public ID<BuildBattleTechRules> TechID;

            public MPUnlockTechInput(ID<BuildBattleTechRules> techID)
            {
                TechID = techID;
            }

            public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
            {
                var mode = (BuildBattleGameModeManager)game.Mode;
                // A tech can be bought when it is on this round's offers or is the player's stash.
                // The offer table is indexed directly, so it must already hold the player, which
                // RandomizeTechSelectionForPlayer ensures.
                if (mode._currentlyOfferedTechs[playerIndex].Contains(TechID)
                    || mode._playersStashedTech.TryGetValue(playerIndex, out var stashedTech) && stashedTech == TechID)
                {
                    // calculate bonus purchasing cost
                    int additionalUnlockCost = mode._playerUnlockedTechsThisRound[playerIndex].Count * mode.Init.AdditionalUnlockCost;
                    int totalCost = mode.Rules.TechsByID[TechID].Cost + additionalUnlockCost;
                    // The surcharge uses the mode's count of this round's purchases. A total of
                    // zero or below is always allowed; otherwise the player state's money must
                    // cover it.
                    if (totalCost <= 0 || (totalCost <= game.GetPlayerState(playerIndex).Money)) // player must have enough money
                    {
                        mode.UnlockTech(TechID, playerIndex);
                    }
                }
            }
        }

        [SerialDerivedType(TypeName = "LockTech_BuildBattle")]
        [ReflectiveSerialization(Explicit = true)]
        public class MPRefundTechInput : MPInput
        {
            [Serialize]
            public ID<BuildBattleTechRules> TechID;

            public MPRefundTechInput(ID<BuildBattleTechRules> techID)
            {
                TechID = techID;
            }

            public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
            {
                var mode = (BuildBattleGameModeManager)game.Mode;
                // A refund needs the tech to be bought this round and to be unused on the build
                // ship; the check runs without flashing or sounds because it runs on every
                // machine.
                if (mode._playerUnlockedTechsThisRound.TryGetValue(playerIndex, out var techsThisRound)
                    && techsThisRound.Contains(TechID)
                    && mode.CanRefundTech(TechID, playerIndex, false))
                {
                    mode.RefundUnlockedTech(TechID, playerIndex);
                }
            }
        }

        [SerialDerivedType(TypeName = "Ready_BuildBattle")]
        [ReflectiveSerialization(Explicit = true)]
        public class MPSetReadyInput : MPInput
        {
            [Serialize]
            public bool Ready;

            public MPSetReadyInput(bool ready)
            {
                Ready = ready;
            }

            public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
            {
                var mode = (BuildBattleGameModeManager)game.Mode;
                if (Ready)
                {
                    // Becoming ready requires a build ship that can take commands; becoming
                    // unready is always accepted. The local GUI swaps buttons and hides the
                    // toolbox only for the sending player.
                    if (mode.SimMode.PlayersBuildPhaseShips[playerIndex].Commands.CanExecuteCommands)
                    {
                        mode._playersReady[playerIndex] = Ready;
                        if (playerIndex == game.LocalPlayerIndex)
                        {
                            game.Gui.ShipGui.BuildToolbox.SelfActive = false;
                            mode._readyButton.SelfActive = false;
                            mode._cancelReadyButton.SelfActive = true;
                        }
                    }
                }
                else
                {
                    mode._playersReady[playerIndex] = Ready;
                    if (playerIndex == game.LocalPlayerIndex)
                    {
                        mode._cancelReadyButton.SelfActive = false;
                        mode._readyButton.SelfActive = true;
                    }
                }
            }
        }

        [SerialDerivedType(TypeName = "TeamSelfDestruct_BuildBattle")]
        [ReflectiveSerialization(Explicit = true)]
        private class MPTeamSelfDestructInput : MPInput
        {
            /// <summary>
            /// An input with no ships reports itself empty, and Execute throws if it is run without
            /// ships.
            /// </summary>
            public override bool IsEmpty => Ships.Count == 0;

            [Serialize(ReadContentOnly = true)]
            public List<Ship> Ships { get; } = new List<Ship>();

            [Serialize]
            public Time Duration { get; set; } = 5f;

            public MPTeamSelfDestructInput() { }

            public MPTeamSelfDestructInput(Ship ship)
            {
                Ships.Add(ship);
            }

            public MPTeamSelfDestructInput(IEnumerable<Ship> ships)
            {
                Ships.AddRange(ships);
            }

            public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
            {
                if (Ships.Count == 0)
                {
                    throw new Exception("Expected at least one ship.");
                }

                var mode = (BuildBattleGameModeManager)game.Mode;

                // Nothing happens during the build phase. In battle, each ship must be on the
                // sender's team and be owned by the sender or the sender's AI clone index, unless
                // force is set, which needs only a non-null ship.
                if (!mode.IsBuildPhase)
                {
                    for (int i = 0; i < Ships.Count; i++)
                    {
                        Ship ship = Ships[i];

                        if ((force && ship != null)
                            || (ship != null
                            && ship.Metadata.Team == game.GetPlayerState(playerIndex).Team
                            && (ship.Metadata.PlayerIndex == playerIndex || ship.Metadata.PlayerIndex == playerIndex + AI_CONTROLLED_PLAYER_INDEX_OFFSET)))
                        {
                            ship.SelfDestruct(Duration);
                        }
                    }
                }
            }
        }

        [SerialDerivedType(TypeName = "StashTech_BuildBattle")]
        [ReflectiveSerialization(Explicit = true)]
        public class MPStashTechInput : MPInput
        {
            [Serialize]
            public ID<BuildBattleTechRules> TechID;

            public MPStashTechInput(ID<BuildBattleTechRules> techID)
            {
                TechID = techID;
            }

            public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
            {
                var mode = (BuildBattleGameModeManager)game.Mode;
                // Only a current offer can be stashed, and stashing replaces any earlier stash.
                if (mode._currentlyOfferedTechs[playerIndex].Contains(TechID))
                {
                    mode.StashTech(TechID, playerIndex);
                }
            }
        }

        [SerialDerivedType(TypeName = "UnStashTech_BuildBattle")]
        [ReflectiveSerialization(Explicit = true)]
        public class MPUnStashTechInput : MPInput
        {
            [Serialize]
            public ID<BuildBattleTechRules> TechID;

            public MPUnStashTechInput(ID<BuildBattleTechRules> techID)
            {
                TechID = techID;
            }

            public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
            {
                var mode = (BuildBattleGameModeManager)game.Mode;
                // The ID must match the current stash; clearing then goes through StashTech(null),
                // which can restore a stash bought this round.
                if (mode._playersStashedTech.TryGetValue(playerIndex, out var stashedTech) && stashedTech == TechID)
                {
                    mode.StashTech(null, playerIndex);
                }
            }
        }
    }
}
