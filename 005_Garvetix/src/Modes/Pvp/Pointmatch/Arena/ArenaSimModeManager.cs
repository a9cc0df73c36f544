/*
 * Runs arena scoring: each ship is given points in proportion to its physical value, and drops in
 * that value are turned into points for whoever caused them. Part damage, part destruction, crew
 * deaths and ship splits all pass through AccumulateDamage, which converts value loss into points
 * using per-player carry-overs. GiveKillCredit then pays out a ship's leftover points once the
 * ship is no longer significant, shared by recent rolling damage. Player and team tallies live in
 * sorted dictionaries created in InitSimRoot, so a player index must be registered there before
 * any damage or respawn call uses it. FixedUpdate wears down junk and abandoned ships and charges
 * players who stay despawned.
 */
using Garvetix.Simulation;
using Garvetix.Ships;
using Halfling;
using Halfling.Serialization;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Crew;
using Garvetix.Crew;
using Halfling.Geometry;
using System.Collections.Generic;
using System.Linq;
using System;
using Halfling.Pooling;
using Garvetix.Gui;
using Garvetix.Localization;
using Halfling.Timing;

namespace Garvetix.Modes.Pvp.Pointmatch.Arena
{
    [ReflectiveSerialization(Explicit=true)]
    [SerialDerivedType(TypeName="ArenaMode")]
    class ArenaSimModeManager : PointmatchSimModeManager
    {
        /// <summary>
        /// Floating text scale is min(|points|^0.25, 3); for example, 16 points gives scale 2, and
        /// 256 points gives 4, which is capped to 3.
        /// </summary>
        const float FLOATING_TEXT_SCALE_EXP = 0.25f;
        const float FLOATING_TEXT_MAX_SCALE = 3;
        
        public ArenaModeRules Rules
        { get { return GameApp.Rules.ArenaMode; } }
        
        public ArenaGameModeManager GameMode
        { get { return (ArenaGameModeManager)Game.Mode;} }
        public ArenaInit Init
        { get { return GameMode.Init; } }        
        
        public bool CanLocalPlayerManualRespawn
        { get { return CanPlayerManualRespawn(Game.LocalPlayerIndex); } }
        
        public Time LocalPlayerManualRespawnCooldownRemaining
        { get { return GetPlayerManualRespawnCooldownRemaining(Game.LocalPlayerIndex); } }
        
        
        /// <summary>
        /// Scoring state for one ship, keyed by the Ship in _shipInfos and dropped when the ship
        /// leaves Sim.Ships.
        /// </summary>
        [ReflectiveSerialization(Explicit=true)]
        class ShipInfo
        {
            /// <summary>
            /// Player whose loss each point represents; credit is positive for that player's
            /// enemies and negative for everyone else, even after the ship changes hands.
            /// </summary>
            [Serialize]
            public readonly int InitialOwner;
            [Serialize]
            public int RemainingPoints;
            /// <summary>
            /// Set on despawn for ships that still carry points, so that FixedUpdate keeps wearing
            /// them down like junk.
            /// </summary>
            [Serialize]
            public bool IsAbandoned;
            /// <summary>
            /// Last TotalPhysicalValue that was accounted for; the next AccumulateDamage treats the
            /// difference from the current value as fresh damage.
            /// </summary>
            [Serialize]
            public int PrevValue;
            /// <summary>
            /// Per player, the value damage that has not yet added up to a whole point; the
            /// remainder carries over to later hits.
            /// </summary>
            [Serialize(ReadContentOnly=true)]
            public readonly Dictionary<int, int> AccumulatedValueDamagePerPlayer = new Dictionary<int, int>();
            /// <summary>
            /// Timestamped damage per player, appended in logical-time order, so expiry can pop
            /// from the front until it reaches an entry that is new enough.
            /// </summary>
            [Serialize(ReadContentOnly=true)]
            public readonly Dictionary<int, Queue<(int damage, Time time)>> RollingDamagePerPlayer = new Dictionary<int, Queue<(int damage, Time time)>>();
            /// <summary>
            /// Starts at int.MinValue so that the first recorded tick always clears and claims the
            /// dictionary below.
            /// </summary>
            [Serialize]
            public int LastDamageTick = int.MinValue;
            /// <summary>
            /// Damage per player within the single most recent tick that recorded damage;
            /// AccumulateDamage uses it to split damage that has no action source.
            /// </summary>
            [Serialize(ReadContentOnly=true)]
            public Dictionary<int, int> LastTickDamagePerPlayer = new Dictionary<int, int>();

            public ShipInfo()
            {
            }
            public ShipInfo(int initialOwner, int initialValue)
            {
                InitialOwner = initialOwner;
                PrevValue = initialValue;
            }
            
            
            public void AddRollingDamageForPlayer(int playerIndex, int damage, Time now)
            {
                if(!RollingDamagePerPlayer.TryGetValue(playerIndex, out var q))
                    RollingDamagePerPlayer.Add(playerIndex, q = new Queue<(int, Time)>());
                
                q.Enqueue((damage, now));
            }
            /// <summary>
            /// A new tick number throws away the previous tick's shares before adding; hits within
            /// the same tick are summed per player.
            /// </summary>
            public void AddLastTickDamageForPlayer(int playerIndex, int damage, int tick)
            {
                if(tick != LastDamageTick)
                {
                    LastTickDamagePerPlayer.Clear();
                    LastDamageTick = tick;
                }
                
                LastTickDamagePerPlayer.TryGetValue(playerIndex, out var existingDamage);
                LastTickDamagePerPlayer[playerIndex] = existingDamage + damage;
            }
            
            /// <summary>
            /// Stops at the first entry that is not expired, which is correct only because entries
            /// are enqueued with non-decreasing times.
            /// </summary>
            public void ExpireRollingDamageForPlayer(int playerIndex, Time expireBefore)
            {
                if(RollingDamagePerPlayer.TryGetValue(playerIndex, out var q))
                {
                    while(q.Count > 0 && q.Peek().time < expireBefore)
                        q.Dequeue();
                }
            }
            public void ExpireRollingDamageForAllPlayers(Time expireBefore)
            {
                foreach(var q in RollingDamagePerPlayer.Values)
                {
                    while(q.Count > 0 && q.Peek().time < expireBefore)
                        q.Dequeue();
                }
            }
        }
        
        /// <summary>
        /// Per-player arena state: points lost (DamageReceived), spawn timing for the
        /// manual-respawn cooldown, and the fractional carry of the not-respawning penalty.
        /// </summary>
        [ReflectiveSerialization(Explicit=true)]
        class PlayerInfo
        {
            [Serialize]
            public int DamageReceived;
            [Serialize]
            public Time LastSpawnTime;
            /// <summary>
            /// Null while the player is spawned; set by DespawnPlayer and cleared by
            /// OnPlayerRespawned.
            /// </summary>
            [Serialize]
            public Time? DespawnTime;
            [Serialize]
            public float AccumulatedNotRespawningPenalty;
        }
        
        /// <summary>
        /// Sum of DamageReceived over the team's players, kept in step by AddDamageReceived.
        /// </summary>
        [ReflectiveSerialization(Explicit=true)]
        class TeamInfo
        {
            [Serialize]
            public int DamageReceived;
        }
        
        public ArenaSimModeManager(SimRoot sim) : base(sim)
        {
        }

        [Halfling.Serialization.Generic.GenericConstructor]
        protected ArenaSimModeManager(Halfling.Serialization.Generic.GenericSerialReader reader) : base(reader)
        {
        }
        
        /// <summary>
        /// Holds entries only for ships that got points or were created by a split of a scored
        /// ship; GetShipPoints treats any other ship as worth 0.
        /// </summary>
        [Serialize(ReadContentOnly=true, Alias="_shipInfos2")]
        readonly Dictionary<Ship, ShipInfo> _shipInfos = new Dictionary<Ship, ShipInfo>();
        [Serialize(ReadContentOnly=true, Alias="_playerInfos2")]
        readonly SortedDictionary<int, PlayerInfo> _playerInfos = new SortedDictionary<int, PlayerInfo>();
        [Serialize(ReadContentOnly=true, Alias="_teamInfos2")]
        readonly SortedDictionary<int, TeamInfo> _teamInfos = new SortedDictionary<int, TeamInfo>();
        

        /// <summary>
        /// LastSpawnTime starts at sim start, so the manual-respawn cooldown already runs from the
        /// first tick. Several players can share one team, so a TeamInfo is created only once per
        /// team.
        /// </summary>
        public override void InitSimRoot()
        {
            base.InitSimRoot();
            
            foreach(int playerIndex in GameMode.Players)
            {
                var info = new PlayerInfo();
                info.LastSpawnTime = Sim.LogicalTime;
                _playerInfos.Add(playerIndex, info);
                int team = Game.GetPlayerState(playerIndex).Team;
                if(!_teamInfos.ContainsKey(team))
                    _teamInfos.Add(team, new TeamInfo());
            }
            
            foreach(var ship in Sim.Ships)
                GiveInitialPoints(ship);
        }
        
        public override void OnSimStarting(bool loaded)
        {
            base.OnSimStarting(loaded);
            // Hooked on both fresh and loaded starts, so that entries for removed ships are
            // dropped whichever way the sim began.
            Sim.Ships.Removed += OnShipRemoved;
        }
        
        /// <summary>
        /// Only counted while the part still exists in the sim and the ship still has points.
        /// AccumulateDamage converts the value drop, and GiveKillCredit then pays out whatever is
        /// left if the ship stopped being significant.
        /// </summary>
        public override void OnPartDamaged(Ship ship, Part part, int damage)
        {
            base.OnPartDamaged(ship, part, damage);
            
            if(part.ExistsInSim(Sim) && _shipInfos.TryGetValue(ship, out var info) && info.RemainingPoints > 0)
            {
                AccumulateDamage(ship, info, part.WorldCenter);
                GiveKillCredit(ship, info);
            }
        }
        
        public override void OnPartDestroyed(Ship ship, Part part)
        {
            base.OnPartDestroyed(ship, part);
            
            if(_shipInfos.TryGetValue(ship, out var info) && info.RemainingPoints > 0)
            {
                // The part has been destroyed, so its location comes from transforming its local
                // center through the ship.
                AccumulateDamage(ship, info, ship.TransformPointToWorld(part.LocalCenter));
                GiveKillCredit(ship, info);
            }
        }
        
        public override void OnCrewKilled(CrewSoul crew, Vector2 worldLoc, Ship wasOnShip, Ship wasAssignedToShip)
        {
            base.OnCrewKilled(crew, worldLoc, wasOnShip, wasAssignedToShip);
            
            // The credit goes to the ship the crew member died on (the damaged ship).
            var ship = wasOnShip;
            if(ship != null && _shipInfos.TryGetValue(ship, out var info) && info.RemainingPoints > 0)
            {
                AccumulateDamage(ship, info, worldLoc);
                GiveKillCredit(ship, info);
            }
        }
        
        public override void OnShipSplit(Ship oldShip, List<Ship> newShips)
        {
            base.OnShipSplit(oldShip, newShips);
            
            if(_shipInfos.TryGetValue(oldShip, out var info) && info.RemainingPoints > 0)
            {
                // Tracks the most valuable piece that is not significant, whose center becomes the
                // display location for the value lost to such debris.
                int biggestPhysValue = int.MinValue;
                Vector2? biggestPos = null;
                foreach(var newShip in newShips)
                {
                    int physValue = newShip.TotalPhysicalValue;
                    // Every piece keeps the original owner and starts with its current value as
                    // PrevValue, so that only later losses count against it; pieces that are not
                    // significant start with 0 points.
                    var newInfo = new ShipInfo(info.InitialOwner, physValue);
                    _shipInfos.Add(newShip, newInfo);
                    
                    if(newShip.IsSignificant)
                    {
                        // distribute remaining points by physGen cost
                        int physValPerPoint = info.PrevValue / info.RemainingPoints;
                        int points = physValue / physValPerPoint;
                        newInfo.RemainingPoints = points;
                        info.RemainingPoints -= points;
                        info.PrevValue -= physValue;
                        if(info.RemainingPoints <= 0)
                            break;
                    }
                    else if(newShip.TotalPhysicalValue > biggestPhysValue)
                    {
                        biggestPhysValue = newShip.TotalPhysicalValue;
                        biggestPos = newShip.WorldCenter; // extra damage applied at this location
                    }
                }
                
                // PrevValue now excludes the significant pieces, so value carried off by
                // insignificant debris counts as damage to the old ship. With no such debris the
                // location is null and no text is shown.
                AccumulateDamage(oldShip, info, biggestPos);
                GiveKillCredit(oldShip, info);
            }
        }
        
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            
            if(!GameMode.IsBattleEnded)
            {
                // apply damage to junk and left behind ships
                foreach(var ship in Sim.Ships)
                {
                    // Junk ships and abandoned ships still holding points both take continuous
                    // damage here.
                    if(ship.IsJunk || (_shipInfos.TryGetValue(ship, out var info) && info.IsAbandoned))
                    {
                        // apply as neutral player
                        using(Sim.PushCurrentActionSourcePlayer(-1))
                            ship.ApplyContinuousDamage(Rules.JunkDamageChancePerTick, Rules.JunkDamageFractionPerTick, null, null);
                    }
                }
                
                // apply not-respawning penalty
                foreach(var (playerIndex, info) in _playerInfos)
                {
                    if(info.DespawnTime != null)
                    {
                        // The penalty begins only after the despawn time plus the respawn delay
                        // plus the penalty grace delay have passed, and never for defeated
                        // players.
                        if(info.DespawnTime.Value + Rules.RespawnDelay + (Time)Rules.NotRespawningPenaltyDelay < Sim.LogicalTime && !GameMode.IsPlayerDefeated(playerIndex))
                        {
                            int score = GetPlayerScore(playerIndex);
                            if(score > 0)
                            {
                                // Fractional penalties accumulate and only whole points are
                                // subtracted. For example, a score of 200, a rate of 0.01 per
                                // second and a 0.05 s interval add 0.1 per tick, which costs 1
                                // point every 10 ticks.
                                info.AccumulatedNotRespawningPenalty += score * Rules.NotRespawningPenaltyFractionPerSecond * (float)Sim.FixedUpdater.Interval;
                                int penalty = (int)Mathx.Floor(info.AccumulatedNotRespawningPenalty);
                                AddPoints(playerIndex, -penalty);
                                info.AccumulatedNotRespawningPenalty -= penalty;
                            }
                        }
                    }
                }
            }
        }
        
        public override string GetShipMouseOverText(Ship ship, int fontSize)
        {
            string str = base.GetShipMouseOverText(ship, fontSize);
            int points = GetShipPoints(ship);
            // The localized line is added only for ships with nonzero points, under the ArenaMode
            // string group.
            if(points != 0)
                str += $"\n<nostyle><s{fontSize}>{Strings.FormatText(GetKeyStringGroup()+"/ShipPointsFmt", points)}</s{fontSize}></nostyle>";
            return str;
        }
        
        public override int GetAllegianceForReducedShip(Ship ship)
        {
            // A ship that still carries points stays with its current metadata player; other ships
            // use the base allegiance.
            if(GetShipPoints(ship) > 0)
                return ship.Metadata.PlayerIndex;
            else
                return base.GetAllegianceForReducedShip(ship);
        }
        
        
        /// <summary>
        /// Throws if the player or their team was not registered in InitSimRoot.
        /// </summary>
        public void AddDamageReceived(int playerIndex, int damage)
        {
            var info = _playerInfos[playerIndex];
            info.DamageReceived += damage;
            var teamInfo = _teamInfos[Game.GetPlayerState(playerIndex).Team];
            teamInfo.DamageReceived += damage;
        }
        
        public int GetShipPoints(Ship ship)
        {
            if(_shipInfos.TryGetValue(ship, out var info))
                return info.RemainingPoints;
            else
                return 0;
        }
        public int GetPlayerDamageReceived(int playerIndex)
        {
            return _playerInfos[playerIndex].DamageReceived;
        }
        public int GetTeamDamageReceived(int team)
        {
            return _teamInfos[team].DamageReceived;
        }
        
        /// <summary>
        /// Replaces the incoming value with the target's points divided by it; for example, 10
        /// points and a value of 5 give 2, and a target without points gives 0.
        /// </summary>
        public override void ModifyAIAttackValue(Ship sourceShip, Ship targetShip, ref float value)
        {
            float points = GetShipPoints(targetShip);
            value = points / value;
        }
        
        public void ManualRespawn(int playerIndex)
        {
            // Goes through the normal despawn, with the respawn timer started.
            DespawnPlayer(playerIndex, true);
        }
        public bool CanPlayerManualRespawn(int playerIndex)
        {
            // All three must hold: no respawn countdown pending, the cooldown since the last spawn
            // has run out, and the player is not defeated.
            return GetPlayerRespawnDelayRemaining(playerIndex) == null &&
                    GetPlayerManualRespawnCooldownRemaining(playerIndex) <= Time.Zero &&
                    !GameMode.IsPlayerDefeated(playerIndex);
        }
        public Time GetPlayerManualRespawnCooldownRemaining(int playerIndex)
        {
            // Clamped at zero. For example, a 30 s cooldown with the last spawn 12 s ago leaves 18
            // s.
            return (Time)Mathx.Max((float)(Rules.ManualRespawnCooldown - (Sim.LogicalTime - _playerInfos[playerIndex].LastSpawnTime)), 0);
        }
        
        public int GetPlayerTotalPointValue(int playerIndex)
        {
            int result = 0;
            foreach(var ship in Sim.Ships)
            {
                // Counts by current metadata owner, not InitialOwner, and skips ships that have no
                // scoring entry.
                if(ship.Metadata.PlayerIndex == playerIndex && _shipInfos.TryGetValue(ship, out var info))
                    result += info.RemainingPoints;
            }
            return result;
        }
        
        public int GetPlayerTotalPhysicalValue(int playerIndex)
        {
            int result = 0;
            foreach(var ship in Sim.Ships)
            {
                // Includes every ship the player currently owns, whether or not it carries points.
                if(ship.Metadata.PlayerIndex == playerIndex)
                    result += ship.TotalPhysicalValue;
            }
            return result;
        }
        
        protected override void DespawnPlayer(int playerIndex, bool startRespawnTimer)
        {
            base.DespawnPlayer(playerIndex, startRespawnTimer);
            _playerInfos[playerIndex].DespawnTime = Sim.LogicalTime;
            
            // Only ships first owned by this player are handled. Spent ships self-destruct; ships
            // with points are kept as abandoned targets.
            foreach(var ship in Sim.Ships)
            {
                if(_shipInfos.TryGetValue(ship, out var info) && info.InitialOwner == playerIndex)
                {
                    if(info.RemainingPoints <= 0)
                        ship.SelfDestruct(Rules.RespawnSelfDestructDuration);
                    else
                    {
                        // Refreshing PrevValue means that value changes made before abandonment
                        // are not later counted as damage.
                        info.PrevValue = ship.TotalPhysicalValue;
                        info.IsAbandoned = true;
                    }
                }
            }
        }
        
        protected override void PositionRespawnedShips(int playerIndex, List<Ship> ships)
        {
            // Places the ships near the center, keeping the distance only from ships that are not
            // junk.
            PositionShipsNearCenter(ships, Rules.MinRespawnDistanceFromCenter, Rules.MinRespawnDistanceFromOthers, Rules.RespawnCheckAngleIncrement, Rules.RespawnCheckDistanceIncrement, s => !s.IsJunk);
            
            foreach(var ship in ships)
            {
                using var intersectingTempList = TempList<Ship>.Alloc();
                Sim.Ships.FindIntersectingWith(ship.WorldBoundingCircle, usePhysicsLocation: false, intersectingTempList);
                
                // Anything overlapping a respawned ship's bounding circle is removed and disposed,
                // without the lost-ship handling.
                foreach(var intersecting in intersectingTempList) // delete existing ships in the way
                    Sim.Ships.Remove(intersecting, dispose: true, handleLostShip: false);
            }
        }
        
        protected override void OnPlayerRespawned(int playerIndex, List<Ship> ships)
        {
            var info = _playerInfos[playerIndex];
            info.LastSpawnTime = Sim.LogicalTime;
            // Clearing DespawnTime stops the not-respawning penalty in FixedUpdate.
            info.DespawnTime = null;
            
            foreach(var ship in ships)
                GiveInitialPoints(ship);
        }
        
        
        /// <summary>
        /// Takes the ship's value divided by Rules.ValuePerPoint through Ceiling; for example, 1000
        /// value at 100 per point gives 10 points. Add throws if the ship already has an entry.
        /// </summary>
        void GiveInitialPoints(Ship ship)
        {
            var info = new ShipInfo(ship.Metadata.PlayerIndex, ship.TotalPhysicalValue);
            info.RemainingPoints = (int)Mathx.Ceiling(ship.TotalPhysicalValue / Rules.ValuePerPoint);
            _shipInfos.Add(ship, info);
        }
        
        void AccumulateDamage(Ship ship, ShipInfo info, Vector2? location)
        {
            int shipPhysVal = ship.TotalPhysicalValue;
            // Value lost since the last accounting; the update of PrevValue right after it makes
            // sure that each loss is counted only once.
            int physValueDamage = info.PrevValue - shipPhysVal;
            info.PrevValue = shipPhysVal;

            void _AccumulateDamageForPlayer(int damage, int creditToPlayer)
            {
                if(damage > 0)
                {
                    if(info.RemainingPoints > 0)
                    {
                        info.AccumulatedValueDamagePerPlayer.TryGetValue(creditToPlayer, out int damagePerPlayer);
                        damagePerPlayer += damage;
                        
                        // Adds the uncredited damage back to the current value to get a value per
                        // remaining point. Example: value 900, 100 damage and 10 points give 100
                        // per point, so 1 point is lost with no carry. With 150 damage, the rate
                        // is 105 per point, 1 point is lost and 45 carries over.
                        int physValue = ship.TotalPhysicalValue + damagePerPlayer;
                        float damageFractionRemaining = (float)physValue / info.RemainingPoints;
                        int pointsLost = (int)(damagePerPlayer / damageFractionRemaining);
                        
                        int receiverScore = AreEnemies(creditToPlayer, info.InitialOwner) ? pointsLost : -pointsLost;
                        // Points are never added for a negative player index, but the ship still
                        // loses them and the owner still records them as damage received.
                        if(creditToPlayer >= 0) // -1 could mean 'neutral'
                            AddPoints(creditToPlayer, receiverScore);
                        
                        AddDamageReceived(info.InitialOwner, pointsLost);
                        info.RemainingPoints -= pointsLost;
                        damagePerPlayer -= (int)Mathx.Ceiling(pointsLost * damageFractionRemaining);
                        info.AccumulatedValueDamagePerPlayer[creditToPlayer] = damagePerPlayer;
                        
                        DisplayDamagePoints(receiverScore, creditToPlayer, location);
                    }
                    
                    // Rolling and last-tick damage are recorded even for ships with no points
                    // left, so that kill credit and the splitting of sourceless damage still see
                    // them.
                    var now = Sim.LogicalTime;
                    info.ExpireRollingDamageForPlayer(creditToPlayer, now - Rules.RollingDamageTime);
                    info.AddRollingDamageForPlayer(creditToPlayer, damage, now);
                    info.AddLastTickDamageForPlayer(creditToPlayer, damage, Sim.Tick);
                }
            }
            
            if(Sim.CurrentActionSourcePlayer != null)
                _AccumulateDamageForPlayer(physValueDamage, Sim.CurrentActionSourcePlayer.Value);
            else if(info.LastTickDamagePerPlayer.Count > 0) // otherwise need to do rolling, split damage calculation
            {
                // _AccumulateDamageForPlayer writes back into LastTickDamagePerPlayer, so the
                // shares are copied first instead of crediting while enumerating that dictionary.
                using var listTempList = TempList<(int byPlayerIndex, int damage)>.Alloc();
                // copy into list simply because lowest allocation possible...
                int totalDamage = 0;
                foreach(var (playerIndex, damage) in info.LastTickDamagePerPlayer)
                {
                    listTempList.Add((playerIndex, damage));
                    totalDamage += damage;
                }
                
                // sort from most to least damage
                listTempList.Sort((p1,p2) => p2.damage.CompareTo(p1.damage));
                
                foreach(var (playerIndex, damage) in listTempList)
                {
                    // Each share takes its proportion of the remaining damage, and both totals
                    // shrink, so the last player takes exactly what is left. Example: shares of 60
                    // and 40 over 10 damage give ceil(6)=6, then 40/40 of 4 = 4.
                    int damageForPlayer = (int)Mathx.Ceiling((float)damage / totalDamage * physValueDamage);
                    physValueDamage -= damageForPlayer;
                    totalDamage -= damage;
                    _AccumulateDamageForPlayer(damageForPlayer, playerIndex);
                }
            }
        }
        
        void GiveKillCredit(Ship ship, ShipInfo info)
        {
            void _GiveKillCredit(int points, int creditToPlayer)
            {
                int receiverScore = AreEnemies(creditToPlayer, info.InitialOwner) ? points : -points;
                    
                if(creditToPlayer == Game.LocalPlayerIndex && receiverScore > 0)
                    GameMode.AnimateEnemyDefeated(points);
                
                if(creditToPlayer >= 0) // -1 could mean 'neutral'
                    AddPoints(creditToPlayer, receiverScore);
                
                AddDamageReceived(info.InitialOwner, points);
                DisplayDamagePoints(receiverScore, creditToPlayer, ship.WorldCenter);
            }
            
            // Pays out only once the ship is no longer significant and still holds points. If no
            // rolling damage remains, the ship keeps its points.
            if(!ship.IsSignificant && info.RemainingPoints > 0)
            {
                info.ExpireRollingDamageForAllPlayers(Sim.LogicalTime - Rules.RollingDamageTime);
                
                using var damageByPlayerTempList = TempList<(int byPlayerIndex, int damage)>.Alloc();
                
                int totalDamage = 0;
                foreach(var (playerIndex, queue) in info.RollingDamagePerPlayer)
                {
                    int playerDamage = 0;
                    foreach(var (damage,_) in queue)
                    {
                        totalDamage += damage;
                        playerDamage += damage;
                    }
                    // Players with no damage inside the window are left out, so totalDamage counts
                    // only the shares that are paid.
                    if(playerDamage > 0)
                        damageByPlayerTempList.Add((playerIndex, playerDamage));
                }
                
                damageByPlayerTempList.Sort((p1,p2) => p2.damage.CompareTo(p1.damage));
                
                foreach(var (playerIndex, playerDamage) in damageByPlayerTempList)
                {
                    // Uses the same shrinking-remainder split, so the points reach zero once
                    // anyone has damage. Example: 5 points with shares of 70 and 30 give
                    // ceil(3.5)=4, then 30/30 of 1 = 1.
                    int points = (int)Mathx.Ceiling((float)playerDamage / totalDamage * info.RemainingPoints);
                    info.RemainingPoints -= points;
                    totalDamage -= playerDamage;
                    if(points > 0)
                        _GiveKillCredit(points, playerIndex);
                }
            }
        }
        
        void DisplayDamagePoints(int points, int creditToPlayer, Vector2? location)
        {
            // Shown only for the local player's nonzero credit at a known location, and only when
            // the location is in view and inside the local player's sight circles.
            if(Settings.MPShowDamagePoints && points != 0 && creditToPlayer == Game.LocalPlayerIndex && location.HasValue)
            {
                var worldRect = Sim.WorldViewRect;
                var loc = location.Value;
                if(worldRect.Contains(ref loc) && Sim.Ships.LocalPlayerSightCirclesContains(location.Value))
                {
                    // Gains show with a plus sign in the normal label color and losses in the
                    // bad-text color; the text floats upward and is scaled by the point magnitude.
                    Game.Gui.CreateFloatingText(points >= 0 ? $"+{points}" : points.ToString(), location.Value, points >= 0 ? WidgetRules.Instance.Label.TextRenderer.Color : WidgetRules.Instance.BadTextColor, 1, new Vector2(0,-64), Mathx.Min(Mathx.Pow(Mathx.Abs(points), FLOATING_TEXT_SCALE_EXP), FLOATING_TEXT_MAX_SCALE));
                }
            }
        }
        
        protected override PointmatchModeRules GetPointmatchModeRules()
        {
            return Rules;
        }
        protected override string GetKeyStringGroup()
        {
            // Prefix for localization keys such as the mouse-over points format.
            return "ArenaMode";
        }
        protected override Time GetRespawnDelay()
        {
            return Rules.RespawnDelay;
        }
        
        
        /// <summary>
        /// Runs through the Sim.Ships.Removed subscription made in OnSimStarting, so _shipInfos
        /// does not keep entries for departed ships.
        /// </summary>
        void OnShipRemoved(Ship ship)
        {
            _shipInfos.Remove(ship);
        }
    }
}
