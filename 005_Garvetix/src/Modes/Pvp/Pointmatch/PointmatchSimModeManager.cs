/*
 * Runs the simulation side of a point match: it keeps per-player and per-team scores, drives each
 * player's death and respawn cycle, and ends the battle on a goal, the time limit, or a single
 * remaining team. InitSimRoot fills the player and team tables and starts background loading of
 * every ship slot, so it has to run before the tick, score or respawn members look anything up.
 * FixedUpdate moves players between alive and waiting states, and OnInputTick checks the end
 * conditions. The score and respawn tables are serialized and fed to the integrity hash, while the
 * ship cache lives only in memory.
 */
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Ships;
using Garvetix.Simulation;
using Garvetix.Simulation.Cameras;
using Halfling;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Pooling;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;

namespace Garvetix.Modes.Pvp.Pointmatch
{
    [ReflectiveSerialization(Explicit = true)]
    abstract class PointmatchSimModeManager : PvpSimModeManager
    {
        public PointmatchModeRules Rules
        {
            get { return this.GetPointmatchModeRules(); }
        }

        public PointmatchGameModeManager GameMode
        {
            get { return (PointmatchGameModeManager)this.Game.Mode; }
        }

        public PointmatchInit Init
        {
            get { return this.GameMode.Init; }
        }

        public int LocalPlayerScore
        {
            get { return this.GetPlayerScore(this.Game.LocalPlayerIndex); }
        }

        public int LocalPlayerRank 
        {
            get { return this.GetPlayerRank(this.Game.LocalPlayerIndex); }
        }

        public int LocalPlayerRankInTeam
        {
            get { return this.GetPlayerRankInTeam(this.Game.LocalPlayerIndex); }
        }

        public int LocalTeamScore
        {
            get { return this.GetTeamScore(this.Game.LocalPlayerState.Team); }
        }

        public int LocalTeamRank
        {
            get { return this.GetTeamRank(this.Game.LocalPlayerState.Team); }
        }

        public Time? LocalPlayerRespawnDelayRemaining
        {
            get { return this.GetPlayerRespawnDelayRemaining(this.Game.LocalPlayerIndex); }
        }

        /// <summary>
        /// Keyed by player index; because the dictionary is sorted, enumeration is in key order on
        /// every machine, which keeps the integrity hash and the rank loops in a fixed order.
        /// </summary>
        [Serialize(ReadContentOnly = true)]
        private readonly SortedDictionary<int, PlayerInfo> _playerInfos = new SortedDictionary<int, PlayerInfo>();

        [Serialize(ReadContentOnly = true)]
        private readonly SortedDictionary<int, TeamInfo> _teamInfos = new SortedDictionary<int, TeamInfo>();

        /// <summary>
        /// Keyed by (player index, ship slot index); each value is a task that loads a ship on the
        /// thread pool so a respawn can take a ready ship. It carries no Serialize attribute.
        /// </summary>
        private readonly Dictionary<ValueTuple<int, int>, Task<Ship>> _shipRespawnCache = new Dictionary<(int, int), Task<Ship>>();

        protected PointmatchSimModeManager(SimRoot sim)
            : base(sim)
        {
        }

        [GenericConstructor]
        protected PointmatchSimModeManager(GenericSerialReader reader)
            : base(reader)
        {
        }

        public override void Dispose()
        {
            base.Dispose();

            // Result blocks until each pending load finishes before its ship is disposed.
            foreach (Task<Ship> shipTask in _shipRespawnCache.Values)
            {
                shipTask.Result.Dispose();
            }
        }

        public override void InitSimRoot()
        {
            base.InitSimRoot();

            foreach (int playerIndex in this.GameMode.Players)
            {
                MPPlayerInit playerInit = this.Init.Players[playerIndex];

                // Auto-respawn starts on when ship changes are off or the player is an AI; for
                // example, with AllowChangeShips false every player gets true.
                _playerInfos.Add(playerIndex, new PlayerInfo(!this.Init.AllowChangeShips || playerInit.IsAIPlayer));

                int team = this.Game.GetPlayerState(playerIndex).Team;

                // The first player found on a team creates its entry; later teammates share it.
                if (!_teamInfos.ContainsKey(team))
                {
                    _teamInfos.Add(team, new TeamInfo());
                }

                // Starts a background load for every ship slot the player brought.
                for (int i = 0; i < playerInit.Ships.Count; i++)
                {
                    this.RefreshCachedShip(playerIndex, i);
                }
            }
        }

        public override void GetIntegrityHash(IntegrityHash iHash)
        {
            base.GetIntegrityHash(iHash);

            // The hash covers each player's index, score, respawn time and auto-respawn flag, with
            // a null respawn time hashed as Time.Zero.
            foreach ((int playerIndex, PlayerInfo playerInfo) in _playerInfos)
            {
                playerIndex.GetIntegrityHash(iHash);
                playerInfo.Score.GetIntegrityHash(iHash);
                (playerInfo.RespawnAt ?? Time.Zero).GetIntegrityHash(iHash);
                playerInfo.AutoRespawn.GetIntegrityHash(iHash);
            }

            foreach ((int team, TeamInfo teamInfo) in _teamInfos)
            {
                team.GetIntegrityHash(iHash);
                teamInfo.Score.GetIntegrityHash(iHash);
            }
        }

        public override void OnInputTick(Time dt)
        {
            // True only in games with more than one team where at most one team is still
            // undefeated, so a single-team game never ends this way.
            bool HasOneRemainingTeam()
            {
                return this.GameMode.Teams.Count > 1 && !(this.GameMode.CountUndefeatedTeams() > 1);
            }

            bool HasTimeLimitExpired()
            {
                // A null TimeRemaining means the match has no time limit.
                return this.TimeRemaining != null && this.TimeRemaining.Value <= Time.Zero;
            }

            base.OnInputTick(dt);

            if (!this.GameMode.IsBattleEnded)
            {
                // The IsBattleEnded check above makes this fire once; GetWinningTeams can return
                // several teams on a tie.
                if (HasOneRemainingTeam() || this.HasTeamReachedGoal() || HasTimeLimitExpired())
                {
                    this.GameMode.EndBattle(this.GetWinningTeams());
                }
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            // Each player is either waiting (RespawnAt set) or alive (RespawnAt null). A waiting
            // player respawns only when auto-respawn is on, the delay has passed and they have at
            // least one ship; with auto-respawn off they keep waiting until SetPlayerAutoRespawn
            // turns it on.
            if (!this.GameMode.IsBattleEnded)
            {
                foreach (int playerIndex in this.GameMode.Players)
                {
                    PlayerInfo playerInfo = _playerInfos[playerIndex];

                    if (playerInfo.RespawnAt != null)
                    {
                        if (playerInfo.AutoRespawn && this.CanPlayerRespawn(playerIndex))
                        {
                            this.RespawnPlayer(playerIndex);
                            // Clearing the timer returns the player to the alive state, where the
                            // check below decides when they next die.
                            playerInfo.RespawnAt = null;
                        }
                    }
                    else if (this.ShouldRespawnPlayer(playerIndex))
                    {
                        // Reached when a non-forfeited player has no significant ship left, which
                        // starts their respawn delay.
                        this.DespawnPlayer(playerIndex, startRespawnTimer: true);
                    }
                }
            }
        }

        /// <summary>
        /// Adds the same amount to the player and to their current team, so the two totals move
        /// together; the amount is not checked, so negative points lower both.
        /// </summary>
        public void AddPoints(int playerIndex, int points)
        {
            PlayerInfo playerInfo = _playerInfos[playerIndex];
            playerInfo.Score += points;

            int team = this.Game.GetPlayerState(playerIndex).Team;
            TeamInfo teamInfo = _teamInfos[team];
            teamInfo.Score += points;
        }

        public int GetPlayerScore(int playerIndex)
        {
            return _playerInfos[playerIndex].Score;
        }

        /// <summary>
        /// Zero-based rank counting players with a strictly higher score, so ties share a rank;
        /// scores 10, 10 and 5 give ranks 0, 0 and 2.
        /// </summary>
        public int GetPlayerRank(int playerIndex)
        {
            int rank = 0;
            int score = this.GetPlayerScore(playerIndex);

            foreach ((int otherPlayerIndex, PlayerInfo otherPlayerInfo) in _playerInfos)
            {
                if (playerIndex != otherPlayerIndex && otherPlayerInfo.Score > score)
                {
                    rank++;
                }
            }

            return rank;
        }

        /// <summary>
        /// Same count as GetPlayerRank but only over players whose current team matches this
        /// player's.
        /// </summary>
        public int GetPlayerRankInTeam(int playerIndex)
        {
            int rank = 0;
            int score = this.GetPlayerScore(playerIndex);
            int team = this.Game.GetPlayerState(playerIndex).Team;

            foreach ((int otherPlayerIndex, PlayerInfo otherPlayerInfo) in _playerInfos)
            {
                int otherPlayerTeam = this.Game.GetPlayerState(otherPlayerIndex).Team;

                if (playerIndex != otherPlayerIndex && otherPlayerTeam == team && otherPlayerInfo.Score > score)
                {
                    rank++;
                }
            }

            return rank;
        }

        public int GetTeamScore(int team)
        {
            return _teamInfos[team].Score;
        }

        /// <summary>
        /// Zero-based team rank with ties sharing a rank, counted the same way as the player ranks.
        /// </summary>
        public int GetTeamRank(int team)
        {
            int rank = 0;
            int score = this.GetTeamScore(team);

            foreach ((int otherTeam, TeamInfo otherTeamInfo) in _teamInfos)
            {
                if (team != otherTeam && otherTeamInfo.Score > score)
                {
                    rank++;
                }
            }

            return rank;
        }

        /// <summary>
        /// Null when the battle is over, the player is unknown, or the player is not waiting;
        /// otherwise the time left, clamped at zero, so RespawnAt 12 s at logical time 10 s gives 2
        /// s, and at 13 s gives 0.
        /// </summary>
        public Time? GetPlayerRespawnDelayRemaining(int playerIndex)
        {
            if (this.GameMode.IsBattleEnded)
            {
                return null;
            }

            PlayerInfo playerInfo;
            if (_playerInfos.TryGetValue(playerIndex, out playerInfo) && playerInfo.RespawnAt != null)
            {
                return (Time)Mathx.Max((float)(playerInfo.RespawnAt.Value - this.Sim.LogicalTime), 0f);
            }

            return null;
        }

        public override void OnPlayerForfeited(int playerIndex)
        {
            base.OnPlayerForfeited(playerIndex);

            // Clearing the timer stops a pending respawn, and ShouldRespawnPlayer's forfeit check
            // keeps a new timer from starting.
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

        /// <summary>
        /// All three must hold: the player is waiting, the logical time has reached RespawnAt, and
        /// the player's setup lists at least one ship.
        /// </summary>
        public bool CanPlayerRespawn(int playerIndex)
        {
            PlayerInfo playerInfo = _playerInfos[playerIndex];

            return playerInfo.RespawnAt != null &&
                   this.Sim.LogicalTime >= playerInfo.RespawnAt.Value &&
                   this.Init.Players[playerIndex].Ships.Count > 0;
        }

        /// <summary>
        /// Captures the ship setup before queuing, then starts the three-argument LoadSpawnShip on
        /// the thread pool, replacing any task already stored for that slot.
        /// </summary>
        public void RefreshCachedShip(int playerIndex, int shipIndex)
        {
            Debug.Assert(this.Init.Players[playerIndex].Ships[shipIndex] is MPShipInit);

            MPShipInit shipInit = this.Init.Players[playerIndex].Ships[shipIndex];
            _shipRespawnCache[(playerIndex, shipIndex)] = Task.Run(() =>
            {
                return this.LoadSpawnShip(playerIndex, shipIndex, shipInit);
            });
        }

        /// <summary>
        /// Shifts cached entries down after a slot is removed: for each slot from shipIndex up to
        /// 4, that slot's entry is dropped and the next slot's entry moves into it. Removing slot 1
        /// with slots 0 to 3 cached leaves the old 2 in slot 1, the old 3 in slot 2, and slot 3
        /// empty. Keys above 5 are not moved.
        /// </summary>
        public void OnShipRemoved(int playerIndex, int shipIndex)
        {
            for (int i = shipIndex; i < 5; i++)
            {
                ValueTuple<int, int> key = (playerIndex, i);
                ValueTuple<int, int> newKey = (playerIndex, i + 1);

                _shipRespawnCache.Remove(key);

                if (_shipRespawnCache.TryGetValue(newKey, out Task<Ship> task))
                {
                    _shipRespawnCache.Remove(newKey);
                    _shipRespawnCache[key] = task;
                }
            }
        }

        /// <summary>
        /// True for a non-forfeited player when every ship they own in the sim is not significant,
        /// including when they own none.
        /// </summary>
        private bool ShouldRespawnPlayer(int playerIndex)
        {
            return !this.GameMode.HasPlayerForfeited(playerIndex) &&
                   this.Sim.Ships.All(s => s.Metadata.PlayerIndex != playerIndex || !s.IsSignificant);
        }

        /// <summary>
        /// Clearing the crew leaves the player's ships in the sim. With startRespawnTimer set, the
        /// delay starts from the current logical time, and auto-respawn is reset to the same
        /// default InitSimRoot uses, so a choice made while waiting lasts only until the next
        /// death.
        /// </summary>
        protected virtual void DespawnPlayer(int playerIndex, bool startRespawnTimer)
        {
            foreach (Ship ship in this.Sim.Ships)
            {
                if (ship.Metadata.PlayerIndex == playerIndex)
                {
                    ship.Crew.Clear();
                }
            }

            if (startRespawnTimer)
            {
                _playerInfos[playerIndex].RespawnAt = this.Sim.LogicalTime + this.GetRespawnDelay();
                _playerInfos[playerIndex].AutoRespawn = !this.Init.AllowChangeShips || this.Init.Players[playerIndex].IsAIPlayer;
            }
        }

        /// <summary>
        /// Ships are spawned outside the sim, placed by PositionRespawnedShips, and only then added
        /// with spawn invulnerability. The pooled list is disposed when this method returns, so
        /// PositionRespawnedShips and OnPlayerRespawned overrides should not keep a reference to
        /// it.
        /// </summary>
        protected virtual void RespawnPlayer(int playerIndex)
        {
            using TempList<Ship> ships = TempList<Ship>.Alloc();

            this.SpawnPlayer(playerIndex, setControlGroups: true, addToSim: false, ships: ships);

            this.PositionRespawnedShips(playerIndex, ships);

            foreach (Ship ship in ships)
            {
                this.Sim.Ships.Add(ship);
                ship.SetTemporaryInvulnerability(this.Rules.ShipSpawnInvulnerabilityDuration);
            }

            this.OnPlayerRespawned(playerIndex, ships);

            // For the local player the new ships become the selection, and the camera frames them.
            if (playerIndex == this.Game.LocalPlayerIndex)
            {
                this.Sim.PlayerInput.SelectedShips.Clear();
                this.Sim.PlayerInput.SelectedShips.AddRange(ships);

                Rect? boundingRect = null;

                // Merges the rectangles around each ship's world bounding circle into one
                // rectangle; the camera centres on it and zooms out until it fits.
                foreach (Ship ship in (List<Ship>)ships)
                {
                    Rect spawnedShipBoundingRect = ship.Parts.WorldBoundingCircle.BoundingRect;

                    if (boundingRect == null)
                    {
                        boundingRect = spawnedShipBoundingRect;
                    }
                    else
                    {
                        boundingRect = Rect.BoundRects(boundingRect.Value, spawnedShipBoundingRect);
                    }
                }

                this.Sim.Camera.ViewController.FocusOn(new FixedPointFocusTarget(boundingRect.Value.Center));

                this.Sim.Camera.ViewController.ZoomOutToFit(boundingRect.Value.Size);
            }
        }

        /// <summary>
        /// Uses the preloaded ship when one is cached: it waits for the task, queues a fresh load
        /// for the same slot so the next respawn also has one ready, and binds the ship to the
        /// calling thread, since the load ran on a pool thread. Slots without a cache entry fall
        /// back to the base loader.
        /// </summary>
        protected override Ship LoadSpawnShip(int playerIndex, int shipIndex)
        {
            if (_shipRespawnCache.TryGetValue((playerIndex, shipIndex), out Task<Ship> shipTask))
            {
                Ship ship = shipTask.Result;

                this.RefreshCachedShip(playerIndex, shipIndex);

                ship.ShipThread = null;
                ship.ShipThread = System.Threading.Thread.CurrentThread;

                return ship;
            }

            return base.LoadSpawnShip(playerIndex, shipIndex);
        }

        /// <summary>
        /// Called before the ships are added to the sim, so implementations place ships that are
        /// not yet in the world.
        /// </summary>
        protected abstract void PositionRespawnedShips(int playerIndex, List<Ship> ships);

        protected virtual void OnPlayerRespawned(int playerIndex, List<Ship> ships) { }

        protected abstract PointmatchModeRules GetPointmatchModeRules();

        protected sealed override PvpModeRules GetPvpModeRules()
        {
            return this.GetPointmatchModeRules();
        }

        protected abstract Time GetRespawnDelay();

        /// <summary>
        /// A goal of zero or less never ends the battle; otherwise any team at or above the goal
        /// does.
        /// </summary>
        private bool HasTeamReachedGoal()
        {
            if (this.Init.GoalPoints <= 0)
            {
                return false;
            }

            foreach (TeamInfo teamInfo in _teamInfos.Values)
            {
                if (teamInfo.Score >= this.Init.GoalPoints)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Collects the highest-scoring teams among those that have not forfeited; scores 30, 30
        /// and 20 give both 30-point teams. Starting from int.MinValue lets the first eligible team
        /// lead even with a negative score, and the list is empty when every team has forfeited.
        /// </summary>
        private List<int> GetWinningTeams()
        {
            List<int> winners = new List<int>();

            int highestScore = int.MinValue;

            foreach ((int team, TeamInfo teamInfo) in _teamInfos)
            {
                if (!this.GameMode.HasTeamForfeited(team))
                {
                    if (teamInfo.Score > highestScore)
                    {
                        winners.Clear();
                        winners.Add(team);

                        highestScore = teamInfo.Score;
                    }
                    else if (teamInfo.Score == highestScore)
                    {
                        winners.Add(team);
                    }
                }
            }

            return winners;
        }

        /// <summary>
        /// Per-player state: RespawnAt is null while the player is alive and holds the logical
        /// respawn time while they wait.
        /// </summary>
        [ReflectiveSerialization(Explicit = true)]
        private class PlayerInfo
        {
            [Serialize]
            public Time? RespawnAt;

            [Serialize]
            public bool AutoRespawn;

            [Serialize]
            public int Score;

            public PlayerInfo(bool autoRespawn)
            {
                this.AutoRespawn = autoRespawn;
            }
        }

        [ReflectiveSerialization(Explicit = true)]
        private class TeamInfo
        {
            [Serialize]
            public int Score;
        }
    }
}
