/*
 * Keeps a point value on each ship in an arena match and moves those points to players as ships
 * lose physical value. Ships are priced from their value when they appear. Each damage,
 * part-destroyed, crew-killed or split event calls AccumulateDamage and then GiveKillCredit.
 * AccumulateDamage turns lost value into points for the credited player, or splits it by last-tick
 * damage. GiveKillCredit shares out all remaining points once a ship is no longer significant.
 * FixedUpdate wears down junk and abandoned ships and drains score from players who stay dead too
 * long. InitSimRoot must fill the player and team tables before any handler indexes them.
 */
using Garvetix.Gui;
using Garvetix.Localization;
using Garvetix.Ships;
using Garvetix.Ships.Crew;
using Garvetix.Ships.Parts;
using Garvetix.Simulation;
using Halfling;
using Halfling.Geometry;
using Halfling.Pooling;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using System;
using System.Collections.Generic;

namespace Garvetix.Modes.MultiPlayer.Pvp.Pointmatch.Arena
{
    /// <summary>
    /// Saved under the serial type name ArenaMode; its three tables of ship, player and team state
    /// are the serialized fields.
    /// </summary>
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "ArenaMode")]
    internal class ArenaSimModeManager : PointmatchSimModeManager
    {
        /// <summary>
        /// Timing and penalty state for one player. LastSpawnTime drives the manual respawn
        /// cooldown. DespawnTime is set from DespawnPlayer until OnPlayerRespawned clears it, and
        /// starts the not-respawning penalty clock.
        /// </summary>
        [ReflectiveSerialization(Explicit = true)]
        private class PlayerInfo
        {
            [Serialize] public int DamageReceived;
            [Serialize] public Time LastSpawnTime;
            [Serialize] public Nullable<Time> DespawnTime;
            /// <summary>
            /// A fractional penalty carried between ticks, since only whole points are charged. For
            /// example, 0.4 per tick charges 1 point on every third tick and leaves 0.2 over.
            /// </summary>
            [Serialize] public float AccumulatedNotRespawningPenalty;
        }

        [ReflectiveSerialization(Explicit = true)]
        private class TeamInfo
        {
            /// <summary>
            /// Sum of points lost by this team's players' ships, added in AddDamageReceived
            /// alongside the player total.
            /// </summary>
            [Serialize] public int DamageReceived;
        }

        /// <summary>
        /// Point bookkeeping for one ship. InitialOwner decides whether credited points count as
        /// gains or losses. RemainingPoints is what the ship can still pay out. PrevValue is the
        /// physical value at the last accounting, so the next event can measure the loss.
        /// </summary>
        [ReflectiveSerialization(Explicit = true)]
        private class ShipInfo
        {
            [Serialize] public readonly int InitialOwner;
            [Serialize] public int RemainingPoints;
            [Serialize] public bool IsAbandoned;
            [Serialize] public int PrevValue;
            /// <summary>
            /// Per player, damage that has not yet bought a whole point; it is carried into that
            /// player's next payout.
            /// </summary>
            [Serialize(ReadContentOnly = true)] public readonly Dictionary<int, int> AccumulatedValueDamagePerPlayer = new Dictionary<int, int>();
            /// <summary>
            /// Per player, a queue of (damage, time) entries; old entries are dropped before new
            /// ones are added and before kill credit is shared.
            /// </summary>
            [Serialize(ReadContentOnly = true)] public readonly Dictionary<int, Queue<(int, Time)>> RollingDamagePerPlayer = new Dictionary<int, Queue<(int, Time)>>();
            /// <summary>
            /// Tick that LastTickDamagePerPlayer belongs to; int.MinValue makes the first recorded
            /// damage always reset the map.
            /// </summary>
            [Serialize] public int LastDamageTick = int.MinValue;
            [Serialize(ReadContentOnly = true)] public Dictionary<int, int> LastTickDamagePerPlayer = new Dictionary<int, int>();

            public ShipInfo() { }

            /// <summary>
            /// Used for spawned ships and split pieces; RemainingPoints stays 0 until the caller
            /// sets it.
            /// </summary>
            public ShipInfo(int initialOwner, int initialValue)
            {
                InitialOwner = initialOwner;
                PrevValue = initialValue;
            }

            public void AddRollingDamageForPlayer(int playerIndex, int damage, Time now)
            {
                if (!RollingDamagePerPlayer.TryGetValue(playerIndex, out Queue<(int, Time)> queue))
                    RollingDamagePerPlayer.Add(playerIndex, queue = new Queue<(int, Time)>());
                // Entries are appended with the current time, so each queue stays ordered by time
                // and the expiry loops can stop at the first entry that is recent enough.
                queue.Enqueue((damage, now));
            }

            public void AddLastTickDamageForPlayer(int playerIndex, int damage, int tick)
            {
                // A new tick discards the previous tick's totals, so the map only ever holds
                // damage from a single tick.
                if (tick != LastDamageTick)
                {
                    LastTickDamagePerPlayer.Clear();
                    LastDamageTick = tick;
                }

                // A missing entry leaves prevDamage at 0, so the first hit in a tick just stores
                // its damage.
                LastTickDamagePerPlayer.TryGetValue(playerIndex, out int prevDamage);
                LastTickDamagePerPlayer[playerIndex] = prevDamage + damage;
            }

            /// <summary>
            /// Drops entries strictly older than expireBefore from the front of the queue; a player
            /// with no queue is ignored.
            /// </summary>
            public void ExpireRollingDamageForPlayer(int playerIndex, Time expireBefore)
            {
                if (RollingDamagePerPlayer.TryGetValue(playerIndex, out Queue<(int, Time)> queue))
                    while (queue.Count > 0 && queue.Peek().Item2 < expireBefore)
                        queue.Dequeue();
            }

            /// <summary>
            /// Same expiry for every player; queues that become empty stay in the map and add
            /// nothing when summed.
            /// </summary>
            public void ExpireRollingDamageForAllPlayers(Time expireBefore)
            {
                foreach (Queue<(int, Time)> queue in RollingDamagePerPlayer.Values)
                    while (queue.Count > 0 && queue.Peek().Item2 < expireBefore)
                        queue.Dequeue();
            }
        }

        /// <summary>
        /// Floating text scale is |points| to the power 0.25, capped at 3. For example, 16 points
        /// shows at scale 2, and 81 or more shows at scale 3.
        /// </summary>
        private const float FLOATING_TEXT_SCALE_EXP = 0.25f;
        private const float FLOATING_TEXT_MAX_SCALE = 3f;

        /// <summary>
        /// Entries are added in GiveInitialPoints and OnShipSplit and removed in OnShipRemoved; a
        /// ship without an entry counts as 0 points.
        /// </summary>
        [Serialize(ReadContentOnly = true, Alias = "_shipInfos2")]
        private readonly Dictionary<Ship, ShipInfo> _shipInfos = new Dictionary<Ship, ShipInfo>();
        /// <summary>
        /// The sorted keys make FixedUpdate apply penalties in player index order on every run.
        /// </summary>
        [Serialize(ReadContentOnly = true, Alias = "_playerInfos2")]
        private readonly SortedDictionary<int, PlayerInfo> _playerInfos = new SortedDictionary<int, PlayerInfo>();
        [Serialize(ReadContentOnly = true, Alias = "_teamInfos2")]
        private readonly SortedDictionary<int, TeamInfo> _teamInfos = new SortedDictionary<int, TeamInfo>();

        public ArenaModeRules Rules => GameApp.Rules.ArenaMode;
        /// <summary>
        /// The cast throws if the current game mode is of another type.
        /// </summary>
        public ArenaGameModeManager GameMode => (ArenaGameModeManager)Game.Mode;
        public ArenaInit Init => GameMode.Init;

        public bool CanLocalPlayerManualRespawn => CanPlayerManualRespawn(Game.LocalPlayerIndex);
        public Time LocalPlayerManualRespawnCooldownRemaining => GetPlayerManualRespawnCooldownRemaining(Game.LocalPlayerIndex);

        public ArenaSimModeManager(SimRoot sim) : base(sim)
        {
        }

        [GenericConstructor]
        protected ArenaSimModeManager(GenericSerialReader reader) : base(reader)
        {
        }

        /// <summary>
        /// Each player starts with LastSpawnTime set to now, so the manual respawn cooldown runs
        /// from match start. Each distinct team gets one TeamInfo. Then every existing ship is
        /// priced.
        /// </summary>
        public override void InitSimRoot()
        {
            base.InitSimRoot();

            foreach (int p in GameMode.Players)
            {
                PlayerInfo playerInfo = new PlayerInfo();
                playerInfo.LastSpawnTime = Sim.LogicalTime;
                _playerInfos.Add(p, playerInfo);

                int team = Game.GetPlayerState(p).Team;
                if (!_teamInfos.ContainsKey(team))
                    _teamInfos.Add(team, new TeamInfo());
            }

            foreach (Ship ship in Sim.Ships)
                GiveInitialPoints(ship);
        }

        public override void OnSimStarting(bool loaded)
        {
            base.OnSimStarting(loaded);

            // Removing a ship from the sim also drops its ShipInfo through OnShipRemoved.
            Sim.Ships.Removed += OnShipRemoved;
        }

        public override void OnPartDamaged(Ship ship, Part part, int damage)
        {
            base.OnPartDamaged(ship, part, damage);

            // due to queued damage actions, a part might be damaged even after the ship or part is removed, or very
            // soon after the part is destroyed (making OnPartDestroyed get skipped), so we have to check that it exists
            if (part.ExistsInSim(Sim) && _shipInfos.TryGetValue(ship, out ShipInfo info) && info.RemainingPoints > 0)
            {
                // Lost value is paid out first, so GiveKillCredit only shares the points that
                // remain after this event.
                AccumulateDamage(ship, info, part.WorldCenter);
                GiveKillCredit(ship, info);
            }
        }

        public override void OnPartDestroyed(Ship ship, Part part)
        {
            base.OnPartDestroyed(ship, part);

            // can't check part.ExistsInSim() here, since the part has already been removed from the sim
            if (_shipInfos.TryGetValue(ship, out ShipInfo info) && info.RemainingPoints > 0)
            {
                // The floating text location is rebuilt from the part's local center and the
                // ship's transform.
                AccumulateDamage(ship, info, ship.TransformPointToWorld(part.LocalCenter));
                GiveKillCredit(ship, info);
            }
        }

        public override void OnCrewKilled(Ship ship, Crewman crewman)
        {
            base.OnCrewKilled(ship, crewman);

            if (_shipInfos.TryGetValue(ship, out ShipInfo info) && info.RemainingPoints > 0)
            {
                // Crew location is in ship coordinates and is transformed to world space for the
                // floating text.
                AccumulateDamage(ship, info, ship.TransformPointToWorld(crewman.Location));
                GiveKillCredit(ship, info);
            }
        }

        /// <summary>
        /// Every piece gets a ShipInfo with the old owner. Significant pieces take points in
        /// proportion to value: with PrevValue 1000 and 10 points, one point is 100 value, so a
        /// piece worth 450 takes 4. The old entry keeps 6 points and a PrevValue of 550. Once the
        /// old ship has no points left, the loop stops, and later pieces get no entry, so they read
        /// as 0 points.
        /// </summary>
        public override void OnShipSplit(Ship oldShip, List<Ship> newShips)
        {
            base.OnShipSplit(oldShip, newShips);

            if (_shipInfos.TryGetValue(oldShip, out ShipInfo info) && info.RemainingPoints > 0)
            {
                // Starting at int.MinValue guarantees the first insignificant piece sets
                // damageLoc.
                int maxValue = int.MinValue;
                Nullable<Vector2D> damageLoc = default;

                foreach (Ship newShip in newShips)
                {
                    int prevValue = newShip.TotalPhysicalValue;
                    ShipInfo newInfo = new ShipInfo(info.InitialOwner, prevValue);
                    _shipInfos.Add(newShip, newInfo);

                    if (newShip.IsSignificant)
                    {
                        // use the old prevValue/remaining points ratio to guess how many remaining points belong to this new ship
                        int avgValuePerPoint = info.PrevValue / info.RemainingPoints;
                        // Integer division truncates, so a piece rounds down to whole points and
                        // any leftover stays with the old ship.
                        int newRemainingPoints = prevValue / avgValuePerPoint;

                        newInfo.RemainingPoints = newRemainingPoints;
                        info.RemainingPoints -= newRemainingPoints;
                        // Removing the piece's value from PrevValue means AccumulateDamage counts
                        // only value that vanished, not value that moved into a piece.
                        info.PrevValue -= prevValue;

                        if (info.RemainingPoints <= 0)
                            break;
                    }
                    else if (newShip.TotalPhysicalValue > maxValue)
                    {
                        maxValue = newShip.TotalPhysicalValue;
                        damageLoc = newShip.WorldCenter;
                    }
                }

                // damageLoc stays null if every piece was significant, and then no floating text
                // is shown.
                AccumulateDamage(oldShip, info, damageLoc);
                GiveKillCredit(oldShip, info);
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            // Both the decay and the penalty stop once the battle has ended.
            if (!GameMode.IsBattleEnded)
            {
                // abandoned ships and junk deteriorate over time
                // so if you edge out a win by a few points, the enemy remaining junk will eventually lose to your junk
                foreach (Ship ship in Sim.Ships)
                {
                    if (ship.IsJunk || (_shipInfos.TryGetValue(ship, out ShipInfo info) && info.IsAbandoned))
                    {
                        // The decay is attributed to player index -1; the crediting code here
                        // never calls AddPoints for a negative index.
                        using (Sim.PushCurrentActionSourcePlayer(-1))
                            ApplyContinuousDamage(ship, Rules.JunkDamageChancePerTick, Rules.JunkDamageFractionPerTick);
                    }
                }

                // "not respawning penalty"
                foreach (KeyValuePair<int, PlayerInfo> kv in _playerInfos)
                {
                    (int playerIndex, PlayerInfo playerInfo) = kv;

                    // if we've been dead for X seconds, start penalizing
                    if (playerInfo.DespawnTime != null &&
                        (Time)playerInfo.DespawnTime + Rules.RespawnDelay + (Time)Rules.NotRespawningPenaltyDelay < Sim.LogicalTime &&
                        !GameMode.IsPlayerDefeated(playerIndex))
                    {
                        // the amount of points we will lose will be a fraction of the points the player has
                        int prevScore = GetPlayerScore(playerIndex);
                        // The penalty is a fraction of the current score per second, scaled by the
                        // tick interval. For example, score 200 at 0.01 per second with 0.05 s
                        // ticks adds 0.1 per tick, so about 1 point is charged every tenth tick. A
                        // score of zero or below is never penalized.
                        if (prevScore > 0)
                        {
                            playerInfo.AccumulatedNotRespawningPenalty += prevScore * Rules.NotRespawningPenaltyFractionPerSecond * (float)Sim.FixedUpdater.Interval;
                            int penalty = (int)Mathx.Floor(playerInfo.AccumulatedNotRespawningPenalty);
                            AddPoints(playerIndex, -penalty);
                            playerInfo.AccumulatedNotRespawningPenalty -= penalty;
                        }
                    }
                }
            }
        }

        public override string GetShipMouseOverText(Ship ship, int fontSize)
        {
            string txt = base.GetShipMouseOverText(ship, fontSize);

            int shipPoints = GetShipPoints(ship);
            // The format key becomes "ArenaMode/ShipPointsFmt" through GetKeyStringGroup; ships
            // with 0 points add no line.
            if (shipPoints != 0)
                txt += string.Format("\n<nostyle><s{0}>{1}</s{2}></nostyle>", fontSize, Strings.FormatText(GetKeyStringGroup() + "/ShipPointsFmt", shipPoints), fontSize);

            return txt;
        }

        public override int GetAllegianceForReducedShip(Ship ship)
        {
            // A reduced ship that still holds points stays with its current player; only ships
            // without points use the base rule.
            if (GetShipPoints(ship) > 0)
                return ship.Metadata.PlayerIndex;
            else
                return base.GetAllegianceForReducedShip(ship);
        }

        /// <summary>
        /// Throws KeyNotFoundException for a player or team that InitSimRoot did not register. The
        /// received totals count points, not raw value.
        /// </summary>
        public void AddDamageReceived(int playerIndex, int damage)
        {
            PlayerInfo playerInfo = _playerInfos[playerIndex];
            playerInfo.DamageReceived += damage;

            TeamInfo teamInfo = _teamInfos[Game.GetPlayerState(playerIndex).Team];
            teamInfo.DamageReceived += damage;
        }

        public int GetShipPoints(Ship ship)
        {
            return _shipInfos.TryGetValue(ship, out ShipInfo info) ? info.RemainingPoints : 0;
        }

        public int GetPlayerDamageReceived(int playerIndex)
        {
            return _playerInfos[playerIndex].DamageReceived;
        }

        public int GetTeamDamageReceived(int team)
        {
            return _teamInfos[team].DamageReceived;
        }

        public override void ModifyAIAttackValue(Ship sourceShip, Ship targetShip, ref float value)
        {
            float points = GetShipPoints(targetShip);
            value = points / value;
        }

        /// <summary>
        /// Despawns with the respawn timer running; this method does not check
        /// CanPlayerManualRespawn itself.
        /// </summary>
        public void ManualRespawn(int playerIndex)
        {
            DespawnPlayer(playerIndex, true);
        }

        public bool CanPlayerManualRespawn(int playerIndex)
        {
            // Requires three things: no respawn already pending, the cooldown since LastSpawnTime
            // to have passed, and the player not to be defeated.
            return
                GetPlayerRespawnDelayRemaining(playerIndex) == null &&
                GetPlayerManualRespawnCooldownRemaining(playerIndex) <= Time.Zero &&
                !GameMode.IsPlayerDefeated(playerIndex);
        }

        public Time GetPlayerManualRespawnCooldownRemaining(int playerIndex)
        {
            // The cooldown minus the time since the last spawn, clamped at zero. For example, a 30
            // s cooldown with 12 s since spawning leaves 18 s.
            return (Time)Mathx.Max((float)(Rules.ManualRespawnCooldown - (Sim.LogicalTime - _playerInfos[playerIndex].LastSpawnTime)), 0f);
        }

        public int GetPlayerTotalPointValue(int playerIndex)
        {
            int ret = 0;

            foreach (Ship ship in Sim.Ships)
            {
                // Counts ships by their current owner in Metadata, not by ShipInfo.InitialOwner.
                if (ship.Metadata.PlayerIndex == playerIndex && _shipInfos.TryGetValue(ship, out ShipInfo info))
                    ret += info.RemainingPoints;
            }

            return ret;
        }

        public int GetPlayerTotalPhysicalValue(int playerIndex)
        {
            int ret = 0;

            foreach (Ship ship in Sim.Ships)
            {
                // Counts every ship the player owns, including ships without a ShipInfo.
                if (ship.Metadata.PlayerIndex == playerIndex)
                    ret += ship.TotalPhysicalValue;
            }

            return ret;
        }

        /// <summary>
        /// Records the despawn time that starts the penalty clock. Then it handles each ship first
        /// owned by the player. Ships with no points left self-destruct. Ships still holding points
        /// are marked abandoned so FixedUpdate decays them, and their PrevValue is reset so earlier
        /// unaccounted loss is credited to nobody.
        /// </summary>
        protected override void DespawnPlayer(int playerIndex, bool startRespawnTimer)
        {
            base.DespawnPlayer(playerIndex, startRespawnTimer);

            _playerInfos[playerIndex].DespawnTime = Sim.LogicalTime;

            foreach (Ship ship in Sim.Ships)
            {
                if (_shipInfos.TryGetValue(ship, out ShipInfo info) && info.InitialOwner == playerIndex)
                {
                    if (info.RemainingPoints <= 0)
                    {
                        ship.SelfDestruct(Rules.RespawnSelfDestructDuration);
                    }
                    else
                    {
                        info.PrevValue = ship.TotalPhysicalValue;
                        info.IsAbandoned = true;
                    }
                }
            }
        }

        protected override void PositionRespawnedShips(int playerIndex, List<Ship> ships)
        {
            PositionShipsNearCenter(ships, Rules.MinRespawnDistanceFromCenter, Rules.MinRespawnDistanceFromOthers, Rules.RespawnCheckAngleIncrement, Rules.RespawnCheckDistanceIncrement, s => !s.IsJunk);

            // delete junk so they don't interfere with positioning/pathfinding
            foreach (Ship ship in ships)
            {
                // The pooled list is released at the end of the using block, once per respawned
                // ship.
                using (TempList<Ship> junk = TempList<Ship>.Alloc())
                {
                    // Junk overlapping a respawned ship's bounding circle is removed, per the
                    // junk comment above.
                    Sim.Ships.FindIntersectingWith(ship.WorldBoundingCircle, true, junk);
                    // Only junk is removed; removal also drops its ShipInfo through the Removed
                    // handler.
                    foreach (Ship j in junk)
                        if (j.IsJunk)
                            Sim.Ships.Remove(j);
                }
            }
        }

        /// <summary>
        /// Clearing DespawnTime stops the penalty, the new spawn time restarts the manual cooldown,
        /// and the new ships get their starting points.
        /// </summary>
        protected override void OnPlayerRespawned(int playerIndex, List<Ship> ships)
        {
            PlayerInfo info = _playerInfos[playerIndex];
            info.LastSpawnTime = Sim.LogicalTime;
            info.DespawnTime = null;

            foreach (Ship ship in ships)
                GiveInitialPoints(ship);
        }

        private void GiveInitialPoints(Ship ship)
        {
            ShipInfo info = new ShipInfo(ship.Metadata.PlayerIndex, ship.TotalPhysicalValue);
            // Starting points come from the ship's value over Rules.ValuePerPoint, rounded up.
            // PrevValue starts at the same value, so the first loss is measured from spawn. Add
            // throws if the ship already has an entry.
            info.RemainingPoints = (int)Mathx.Ceiling(ship.TotalPhysicalValue / Rules.ValuePerPoint);
            _shipInfos.Add(ship, info);
        }

        /// <summary>
        /// Measures the value lost since PrevValue. If an action source player is set, all of it
        /// goes to that player. Otherwise it is split among the players who damaged the ship in the
        /// latest recorded tick. location is used only for floating text.
        /// </summary>
        private void AccumulateDamage(Ship ship, ShipInfo info, Vector2D? location)
        {
            // Adds damage to the player's leftover and pays whole points at the ship's value per
            // point. For example, 150 damage leaves value 850 with 10 points: 1000/10 is 100 per
            // point, so 1 point is paid and 50 is left over.
            void _AccumulateDamageForPlayer(int damage, int creditToPlayer)
            {
                if (damage <= 0)
                    return;

                if (info.RemainingPoints > 0)
                {
                    info.AccumulatedValueDamagePerPlayer.TryGetValue(creditToPlayer, out int adjustedDamage);
                    adjustedDamage += damage;

                    int adjustedVal = ship.TotalPhysicalValue + adjustedDamage;

                    float valuePerPoint = (float)adjustedVal / info.RemainingPoints;
                    int pointsReceived = (int)(adjustedDamage / valuePerPoint);
                    // When AreEnemies is true the player gains the points; otherwise the same
                    // amount is taken from them.
                    int incPoints = AreEnemies(creditToPlayer, info.InitialOwner) ? pointsReceived : -pointsReceived;
                    if (creditToPlayer >= 0)
                        AddPoints(creditToPlayer, incPoints);
                    AddDamageReceived(info.InitialOwner, pointsReceived);

                    info.RemainingPoints -= pointsReceived;

                    // the accumulated damage is what the player has dealt that was not enough to "pay for" a point
                    // we have to subtract the damage that was just paid for, but since the points are fixed pt, multiply it by valuePerPoint
                    // and round-up, i.e. protect the player (so you can't incremental-chip damage down to negative points)
                    adjustedDamage -= (int)Mathx.Ceiling(pointsReceived * valuePerPoint);

                    info.AccumulatedValueDamagePerPlayer[creditToPlayer] = adjustedDamage;

                    DisplayDamagePoints(incPoints, creditToPlayer, location);
                }

                // "track damage in real-time duration" -- require killers to damage the target "in real time"
                info.ExpireRollingDamageForPlayer(creditToPlayer, Sim.LogicalTime - Rules.RollingDamageTime);
                info.AddRollingDamageForPlayer(creditToPlayer, damage, Sim.LogicalTime);
                info.AddLastTickDamageForPlayer(creditToPlayer, damage, Sim.Tick);
            }

            int prevValue = info.PrevValue;
            int curValue = ship.TotalPhysicalValue;
            // This is zero or negative if the value did not drop; the local function ignores those
            // amounts.
            int totalDamageDone = prevValue - curValue;
            // Updating PrevValue before crediting means each unit of lost value is counted only
            // once.
            info.PrevValue = curValue;

            if (Sim.CurrentActionSourcePlayer is int creditToPlayer) // e.g. when a player hits someone else's ships
            {
                _AccumulateDamageForPlayer(totalDamageDone, creditToPlayer);
            }
            else if (info.LastTickDamagePerPlayer.Count > 0) // e.g. when many ships hit at once, or there's collateral damage from a ship split
            {
                // iterate in descending order to give the top damager the largest fraction of the damage
                using (TempList<(int playerIndex, int damage)> dmgPerPlayer = TempList<(int playerIndex, int damage)>.Alloc())
                {
                    int totalTickDamage = 0;
                    foreach ((int playerIndex, int damage) in info.LastTickDamagePerPlayer)
                    {
                        dmgPerPlayer.Add((playerIndex, damage));
                        totalTickDamage += damage;
                    }
                    dmgPerPlayer.Sort((p1, p2) => p2.damage.CompareTo(p1.damage));

                    foreach ((int playerIndex, int playerDamage) in dmgPerPlayer)
                    {
                        // only take _as much_ damage as "wanted" by the total, otherwise we can "over-credit" players
                        int damageToGiveCredit = (int)Mathx.Ceiling((float)playerDamage / totalTickDamage * totalDamageDone);

                        totalDamageDone -= damageToGiveCredit;
                        totalTickDamage -= playerDamage;

                        _AccumulateDamageForPlayer(damageToGiveCredit, playerIndex);
                    }
                }
            }
        }

        /// <summary>
        /// Once a ship is no longer significant, pays out all its remaining points in proportion to
        /// each player's damage within the rolling window.
        /// </summary>
        private void GiveKillCredit(Ship ship, ShipInfo info)
        {
            void _GiveKillCredit(int points, int creditToPlayer)
            {
                int incPoints = AreEnemies(creditToPlayer, info.InitialOwner) ? points : -points;

                // Only positive gains for the local player trigger the defeat animation.
                if (creditToPlayer == Game.LocalPlayerIndex && incPoints > 0)
                    GameMode.AnimateEnemyDefeated(points);

                if (creditToPlayer >= 0)
                    AddPoints(creditToPlayer, incPoints);

                AddDamageReceived(info.InitialOwner, points);

                DisplayDamagePoints(incPoints, creditToPlayer, ship.WorldCenter);
            }

            // A ship is settled once, because paying out sets RemainingPoints to 0 and later
            // events skip it.
            if (!ship.IsSignificant && info.RemainingPoints > 0)
            {
                // kill credit is given per player on _all_ rolling damage they've caused in the period before the _last_ piece of damage over "that period" was dealt

                info.ExpireRollingDamageForAllPlayers(Sim.LogicalTime - Rules.RollingDamageTime);

                using (TempList<(int playerIndex, int damage)> dmgPerPlayer = TempList<(int playerIndex, int damage)>.Alloc())
                {
                    int totalInPeriod = 0;
                    foreach (KeyValuePair<int, Queue<(int, Time)>> kv in info.RollingDamagePerPlayer)
                    {
                        (int otherPlayer, Queue<(int, Time)> queue) = kv;

                        int dmgInPeriod = 0;
                        foreach ((int damage, Time _) in queue)
                        {
                            totalInPeriod += damage;
                            dmgInPeriod += damage;
                        }
                        if (dmgInPeriod > 0)
                            dmgPerPlayer.Add((otherPlayer, dmgInPeriod));
                    }

                    // iterate in descending order to give the top damager the largest fraction of the remaining points
                    dmgPerPlayer.Sort((p1, p2) => p2.damage.CompareTo(p1.damage));
                    foreach ((int playerIndex, int dmgInPeriod) in dmgPerPlayer)
                    {
                        // For example, with 9 points and damage of A 300 and B 100, A gets
                        // ceil(6.75) = 7. That leaves 2 points and a total of 100, so B gets
                        // ceil(2) = 2, and the payout sums to exactly 9.
                        int rem_points_to_give = (int)Mathx.Ceiling((float)dmgInPeriod / totalInPeriod * info.RemainingPoints);

                        info.RemainingPoints -= rem_points_to_give;
                        totalInPeriod -= dmgInPeriod;

                        // A player whose share comes to 0 gets no points, no damage-received entry
                        // and no text.
                        if (rem_points_to_give > 0)
                            _GiveKillCredit(rem_points_to_give, playerIndex);
                    }
                }
            }
        }

        private void DisplayDamagePoints(int points, int creditToPlayer, Vector2D? location)
        {
            // Text appears only for the local player's nonzero points, and only when the setting
            // is on and the location is known, in view and inside the local player's sight.
            if (Settings.MPShowDamagePoints && points != 0 && creditToPlayer == Game.LocalPlayerIndex && location is Vector2D loc && Sim.WorldViewRect.Contains(loc) && Sim.Ships.LocalPlayerSightCirclesContains(loc))
            {
                // Gains are shown with a plus sign in the label color, and losses in the bad-text
                // color.
                Game.Gui.CreateFloatingText(points >= 0 ? string.Format("+{0}", points) : points.ToString(), loc, points >= 0 ? WidgetRules.Instance.Label.TextRenderer.Color : WidgetRules.Instance.BadTextColor, 1f, new Vector2D(0f, -64f), Mathx.Min(Mathx.Pow(Mathx.Abs(points), FLOATING_TEXT_SCALE_EXP), FLOATING_TEXT_MAX_SCALE));
            }
        }

        protected override PointmatchModeRules GetPointmatchModeRules()
        {
            return Rules;
        }

        protected override string GetKeyStringGroup()
        {
            return "ArenaMode";
        }

        protected override Time GetRespawnDelay()
        {
            // The same Rules.RespawnDelay is added to DespawnTime in FixedUpdate before the
            // not-respawning penalty delay starts counting.
            return Rules.RespawnDelay;
        }

        /// <summary>
        /// After removal the ship reads as 0 points, and its damage history is discarded.
        /// </summary>
        private void OnShipRemoved(Ship ship)
        {
            _shipInfos.Remove(ship);
        }
    }
}
