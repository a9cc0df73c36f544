/*
 * Runs the point-match rules inside the simulation by keeping a score for each player and each
 * team, ending the battle when a team reaches the goal, when one team is left or when time runs
 * out, and respawning players whose fleets are gone. InitSimRoot must run first, because it
 * creates the player and team records and starts a background load of every chosen ship. Each
 * FixedUpdate checks the end conditions first. It then either starts a respawn timer for a player
 * with no significant ships or respawns that player once the timer has passed and auto-respawn is
 * on. Each respawn takes its ships from the preloaded cache and queues a fresh load for the next
 * time.
 */
using Garvetix.Game.Multiplayer;
using Garvetix.Ships;
using Garvetix.Simulation;
using Garvetix.Simulation.Cameras;
using Halfling;
using Halfling.Collections;
using Halfling.Pooling;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace Garvetix.Modes.MultiPlayer.Pvp.Pointmatch
{
    [ReflectiveSerialization(Explicit=true)]
    abstract class PointmatchSimModeManager : PvpSimModeManager
    {
        [ReflectiveSerialization(Explicit=true)]
        class PlayerInfo
        {
            /// <summary>
            /// Null when no respawn is pending. DespawnPlayer sets it to the logical time at which
            /// the player may respawn.
            /// </summary>
            [Serialize] public Time? RespawnAt;
            /// <summary>
            /// While false, the player stays down even after the delay has passed, until
            /// SetPlayerAutoRespawn turns it on.
            /// </summary>
            [Serialize] public bool AutoRespawn;
            [Serialize] public int Score;

            public PlayerInfo(bool autoRespawn)
            {
                AutoRespawn = autoRespawn;
            }
        }

        [ReflectiveSerialization(Explicit=true)]
        class TeamInfo
        {
            [Serialize] public int Score;
        }

        /// <summary>
        /// The sorted keys make the integrity hash and the rank loops visit player and team entries
        /// in a fixed order.
        /// </summary>
        [Serialize(ReadContentOnly=true)] readonly SortedDictionary<int, PlayerInfo> _playerInfos = new SortedDictionary<int, PlayerInfo>();
        [Serialize(ReadContentOnly = true)] readonly SortedDictionary<int, TeamInfo> _teamInfos = new SortedDictionary<int, TeamInfo>();

        /// <summary>
        /// Holds background loads of each player's chosen ships, keyed by player and chosen-ship
        /// index, so that a respawn can take a ship that is already built.
        /// </summary>
        readonly Dictionary<(int playerIndex, int shipIndex), Task<Ship>> _shipRespawnCache = new Dictionary<(int, int), Task<Ship>>();

        public PointmatchModeRules Rules { get { return GetPointmatchModeRules(); } }
        public PointmatchGameModeManager GameMode { get { return (PointmatchGameModeManager)Game.Mode; } }
        public PointmatchInit Init { get { return GameMode.Init; } }
        public int LocalPlayerScore { get { return GetPlayerScore(Game.LocalPlayerIndex); } }
        public int LocalPlayerRank { get { return GetPlayerRank(Game.LocalPlayerIndex); } }
        public int LocalPlayerRankInTeam { get { return GetPlayerRankInTeam(Game.LocalPlayerIndex); } }
        public int LocalTeamScore { get { return GetTeamScore(Game.LocalPlayerState.Team); } }
        public int LocalTeamRank { get { return GetTeamRank(Game.LocalPlayerState.Team); } }
        public Time? LocalPlayerRespawnDelayRemaining { get { return GetPlayerRespawnDelayRemaining(Game.LocalPlayerIndex); } }

        protected PointmatchSimModeManager(SimRoot sim) : base(sim)
        { }

        [GenericConstructor]
        protected PointmatchSimModeManager(GenericSerialReader reader) : base(reader)
        { }

        public override void Dispose()
        {
            base.Dispose();
            // Reading Result waits for any load still running, so disposal blocks until every
            // cached ship exists and then disposes it.
            foreach(var task in _shipRespawnCache.Values)
                task.Result.Dispose();
        }

        public override void InitSimRoot()
        {
            base.InitSimRoot();

            foreach(int playerIndex in GameMode.Players)
            {
                var playerInit = Init.Players[playerIndex];

                // AI players, and every player when ship changes are off, respawn without waiting
                // for a choice.
                _playerInfos.Add(playerIndex, new PlayerInfo(!Init.AllowChangeShips || playerInit.IsAIPlayer));

                int teamId = Game.GetPlayerState(playerIndex).Team;
                // Several players can share a team, so the team record is created only for the
                // first of them.
                if(!_teamInfos.ContainsKey(teamId))
                    _teamInfos.Add(teamId, new TeamInfo());

                for(int chosenShipIndex = 0; chosenShipIndex < playerInit.Ships.Count; chosenShipIndex++)
                    RefreshCachedShip(playerIndex, chosenShipIndex);
            }
        }

        public override void GetIntegrityHash(IntegrityHash iHash)
        {
            base.GetIntegrityHash(iHash);

            // Each player adds their index, score, respawn time and auto-respawn flag to the hash.
            // A missing respawn time is hashed as Time.Zero, so every entry adds the same number
            // of values.
            foreach(var (playerIndex, playerInfo) in _playerInfos)
            {
                playerIndex.GetIntegrityHash(iHash);
                playerInfo.Score.GetIntegrityHash(iHash);
                if(playerInfo.RespawnAt.HasValue)
                    playerInfo.RespawnAt.Value.GetIntegrityHash(iHash);
                else
                    Time.Zero.GetIntegrityHash(iHash);
                playerInfo.AutoRespawn.GetIntegrityHash(iHash);
            }

            foreach(var (teamId, teamInfo) in _teamInfos)
            {
                teamId.GetIntegrityHash(iHash);
                teamInfo.Score.GetIntegrityHash(iHash);
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            if(!GameMode.IsBattleEnded)
            {
                if(_HasOneRemainingTeam() || HasTeamReachedGoal() || _HasTimeLimitExpired())
                    GameMode.EndBattle(GetWinningTeams());
            }

            // This check is repeated so that no one respawns in the same update in which EndBattle
            // has just ended the battle.
            if(!GameMode.IsBattleEnded)
            {
                foreach(int playerIndex in GameMode.Players)
                {
                    var playerInfo = _playerInfos[playerIndex];

                    // A pending timer means the player is waiting to respawn. Otherwise the player
                    // is watched for losing every significant ship, which starts the timer.
                    if(playerInfo.RespawnAt.HasValue)
                    {
                        if(playerInfo.AutoRespawn && CanPlayerRespawn(playerIndex))
                        {
                            RespawnPlayer(playerIndex);
                            playerInfo.RespawnAt = null;
                            // Resets the flag, so a human player who is allowed to change ships
                            // must opt in again before the next respawn.
                            playerInfo.AutoRespawn = !Init.AllowChangeShips || Init.Players[playerIndex].IsAIPlayer;
                        }
                    }
                    else
                    {
                        if(ShouldRespawnPlayer(playerIndex))
                            DespawnPlayer(playerIndex, true);
                    }
                }
            }
        }

        bool _HasTimeLimitExpired()
        {
            return TimeRemaining == null ? false : TimeRemaining.Value <= Time.Zero;
        }

        bool _HasOneRemainingTeam()
        {
            // A game with a single team never ends this way, because that team would always count
            // as the last one left.
            return GameMode.Teams.Count > 1 && GameMode.CountUndefeatedTeams() <= 1;
        }

        public void AddPoints(int playerIndex, int points)
        {
            var playerInfo = _playerInfos[playerIndex];
            // Points may be negative. Each call changes the player's score and their team's score
            // by the same amount.
            playerInfo.Score += points;

            var teamInfo = _teamInfos[Game.GetPlayerState(playerIndex).Team];
            teamInfo.Score += points;
        }

        public int GetPlayerScore(int playerIndex)
        {
            return _playerInfos[playerIndex].Score;
        }

        public int GetPlayerRank(int playerIndex)
        {
            // The rank is zero-based and counts only strictly higher scores, so tied players share
            // a rank: scores of 10, 7 and 7 give ranks 0, 1 and 1.
            int rank = 0;

            int playerScore = GetPlayerScore(playerIndex);
            foreach((int otherIndex, var otherInfo) in _playerInfos)
            {
                if(playerIndex != otherIndex && otherInfo.Score > playerScore)
                    rank++;
            }

            return rank;
        }

        public int GetPlayerRankInTeam(int playerIndex)
        {
            int rank = 0;

            int playerScore = GetPlayerScore(playerIndex);
            int team = Game.GetPlayerState(playerIndex).Team;

            // The same counting as GetPlayerRank, but only players on the same team are compared.
            foreach((int otherIndex, var otherInfo) in _playerInfos)
            {
                int otherTeam = Game.GetPlayerState(otherIndex).Team;

                if(playerIndex != otherIndex && otherTeam == team && otherInfo.Score > playerScore)
                    rank++;
            }

            return rank;
        }

        public int GetTeamScore(int team)
        {
            return _teamInfos[team].Score;
        }

        public int GetTeamRank(int team)
        {
            int rank = 0;

            int teamScore = GetTeamScore(team);
            // Teams are ranked the same way: team scores of 9, 9 and 4 give ranks 0, 0 and 2.
            foreach((int otherTeam, var otherInfo) in _teamInfos)
            {
                if(team != otherTeam && otherInfo.Score > teamScore)
                    rank++;
            }

            return rank;
        }

        public Time? GetPlayerRespawnDelayRemaining(int playerIndex)
        {
            if(GameMode.IsBattleEnded)
                return null;

            // Example: with RespawnAt at 12 s and a logical time of 10 s the result is 2 s; after
            // 12 s it is clamped to 0 instead of going negative. The result is null when the
            // battle has ended, the player is unknown or no respawn is pending.
            if(_playerInfos.TryGetValue(playerIndex, out var playerInfo) && playerInfo.RespawnAt.HasValue)
                return (Time)Mathx.Max((float)(playerInfo.RespawnAt.Value - Sim.LogicalTime), 0f);

            return null;
        }

        protected abstract void PositionRespawnedShips(int playerIndex, List<Ship> ships);
        protected abstract PointmatchModeRules GetPointmatchModeRules();
        protected abstract Time GetRespawnDelay();

        bool HasTeamReachedGoal()
        {
            // A goal of zero or less means there is no goal.
            if(Init.GoalPoints <= 0)
                return false;

            foreach(var teamInfo in _teamInfos.Values)
            {
                if(teamInfo.Score >= Init.GoalPoints)
                    return true;
            }
            return false;
        }

        List<int> GetWinningTeams()
        {
            // Collects every non-forfeited team that shares the highest score: scores of 5, 8 and
            // 8 for teams 0, 1 and 2 give [1, 2]. If every team has forfeited, the list is empty.
            var scoredTeams = new List<int>();
            int highestScore = Int32.MinValue;
            foreach((int teamId, var teamInfo) in _teamInfos)
            {
                if(GameMode.HasTeamForfeited(teamId))
                    continue;

                if(teamInfo.Score > highestScore)
                {
                    scoredTeams.Clear();
                    scoredTeams.Add(teamId);
                    highestScore = teamInfo.Score;
                }
                else if(teamInfo.Score == highestScore)
                    scoredTeams.Add(teamId);
            }
            return scoredTeams;
        }

        public override void OnPlayerForfeited(int playerIndex)
        {
            base.OnPlayerForfeited(playerIndex);
            // Cancels any pending respawn. ShouldRespawnPlayer also skips forfeited players, so no
            // new timer is started.
            _playerInfos[playerIndex].RespawnAt = null;
        }

        public bool GetPlayerAutoRespawn(int playerIndex)
        {
            return _playerInfos[playerIndex].AutoRespawn;
        }

        public void SetPlayerAutoRespawn(int playerIndex, bool autoRespawn)
        {
            _playerInfos[playerIndex].AutoRespawn = autoRespawn;
        }

        public bool CanPlayerRespawn(int playerIndex)
        {
            var playerInfo = _playerInfos[playerIndex];
            // Requires a pending timer whose time has passed and at least one chosen ship to
            // spawn.
            return playerInfo.RespawnAt != null && Sim.LogicalTime >= playerInfo.RespawnAt.Value && Init.Players[playerIndex].Ships.Count > 0;
        }

        bool ShouldRespawnPlayer(int playerIndex)
        {
            // True when the player has not forfeited and none of their ships is significant, which
            // includes the case where they have no ships at all.
            return !GameMode.HasPlayerForfeited(playerIndex) &&
                Sim.Ships.All(s => s.Metadata.PlayerIndex != playerIndex || !s.IsSignificant);
        }

        protected virtual void DespawnPlayer(int playerIndex, bool startRespawnTimer)
        {
            // Clears the crew of every ship the player owns, whether significant or not.
            foreach(var ship in Sim.Ships)
            {
                if(ship.Metadata.PlayerIndex == playerIndex)
                    ship.Crew.Clear();
            }

            if(startRespawnTimer)
                _playerInfos[playerIndex].RespawnAt = Sim.LogicalTime + GetRespawnDelay();
        }

        protected virtual void RespawnPlayer(int playerIndex)
        {
            using(var spawnedShips = TempList<Ship>.Alloc())
            {
                // SpawnPlayer fills the temporary list, which is released when the using block
                // ends. The ships are positioned before they are added to the simulation.
                SpawnPlayer(playerIndex, false, spawnedShips);
                PositionRespawnedShips(playerIndex, spawnedShips);
                foreach(var ship in spawnedShips)
                    Sim.Ships.Add(ship, addTimeOrigins: true);

                OnPlayerRespawned(playerIndex, spawnedShips);

                // For the local player only, the new ships become the selection, and the camera
                // centres on the rectangle bounding all of them and zooms out to fit it. This
                // relies on at least one ship having been spawned.
                if(playerIndex == Game.LocalPlayerIndex)
                {
                    Sim.PlayerInput.SelectedShips.Clear();
                    Sim.PlayerInput.SelectedShips.AddRange(spawnedShips);

                    Rect? bounds = null;
                    foreach(var ship in spawnedShips)
                    {
                        var shipBounds = ship.Parts.WorldBoundingCircle.BoundingRect;
                        if(!bounds.HasValue)
                            bounds = shipBounds;
                        else
                            bounds = Rect.BoundRects(bounds.Value, shipBounds);
                    }

                    var target = new FixedPointFocusTarget(bounds!.Value.Center);
                    Sim.Camera.ViewController.FocusOn(target, false, false, true);
                    Sim.Camera.ViewController.ZoomOutToFit(bounds.Value.Size, false);
                }
            }
        }

        protected override Ship LoadSpawnShip(int playerIndex, int shipIndex)
        {
            // A cached load is used up and a new one is started straight away, so each respawn of
            // the same ship gets a fresh instance. Without a cache entry, the base class loads the
            // ship on the calling thread.
            if(_shipRespawnCache.TryGetValue((playerIndex, shipIndex), out var task))
            {
                var result = task.Result;
                RefreshCachedShip(playerIndex, shipIndex);
                result.ShipThread = null;
                // The cached ship was built inside Task.Run, so its thread is set to the thread
                // that takes it.
                result.ShipThread = Thread.CurrentThread;
                return result;
            }
            else
                return base.LoadSpawnShip(playerIndex, shipIndex);
        }

        public void RefreshCachedShip(int playerIndex, int shipIndex)
        {
            // Replaces any earlier task for this key.
            _shipRespawnCache[(playerIndex, shipIndex)] = Task.Run(() => base.LoadSpawnShip(playerIndex, shipIndex));
        }

        protected virtual void OnPlayerRespawned(int playerIndex, List<Ship> ships)
        { }

        /// <summary>
        /// Sealed so that the PvP base always receives the same rules object that Rules returns.
        /// </summary>
        protected sealed override PvpModeRules GetPvpModeRules() { return GetPointmatchModeRules(); }
    }
}
