/*
 * Runs the shared rules of a player-versus-player simulation: it spawns each player's fleet,
 * places the fleets around the center, sizes and enforces a perimeter that can shrink with time,
 * decides who may attack or damage whom, and paints ships according to the multiplayer color mode.
 * InitSimRoot spawns and positions the ships and derives InitialPerimeter. OnSimStarting then
 * builds the perimeter renderers in a one-time pre-input callback and subscribes to color-mode
 * changes. After that, FixedUpdate damages ships outside the perimeter each tick, and the AI hooks
 * read the same deterministic circle. Each ship's original paint scheme sits in a weak table;
 * split pieces copy it, and it is saved and restored by hand under "OriginalPaintSchemes".
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Network;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Gui;
using Garvetix.Ships;
using Garvetix.Ships.Paint;
using Garvetix.Ships.Parts;
using Garvetix.Simulation;
using Garvetix.Simulation.Cameras;

namespace Garvetix.Modes.Pvp
{
    /// <summary>
    /// Only InitialPerimeter is marked for reflective serialization here; the paint table is
    /// written in WriteTo and read back in the reader constructor by hand.
    /// </summary>
    [ReflectiveSerialization(Explicit = true)]
    internal abstract class PvpSimModeManager : SimModeManager
    {
        /// <summary>
        /// Null means the mode has no perimeter, and every perimeter feature below checks this
        /// first; InitSimRoot sets it only when PerimeterDistance is above zero.
        /// </summary>
        [Serialize]
        public Circle? InitialPerimeter { get; protected set; }
        /// <summary>
        /// Created in the OnSimStarting callback only when a perimeter exists, and cleared by
        /// Dispose; OnDrawPerimeter dereferences it without a null check because it is only
        /// subscribed after creation.
        /// </summary>
        private CircleRenderer? _perimeterRenderer;
        private CircleRenderer? _minimapPerimeterRenderer;
        /// <summary>
        /// Entries do not keep ships alive, and split pieces share their parent's wrapper object;
        /// Add throws if a ship already has an entry.
        /// </summary>
        private readonly ConditionalWeakTable<Ship, Wrapper<PaintScheme>> _originalPaintSchemes = new ConditionalWeakTable<Ship, Wrapper<PaintScheme>>();
        
        
        /// <summary>
        /// Calls the abstract getter on every access, so subclasses decide whether the rules object
        /// is cached.
        /// </summary>
        public PvpModeRules Rules => GetPvpModeRules();
        
        /// <summary>
        /// The cast throws if the game's mode is not a PvpGameModeManager.
        /// </summary>
        public PvpGameModeManager GameMode => (PvpGameModeManager)Game.Mode;
        public PvpInit Init => GameMode.Init;
        
        protected abstract PvpModeRules GetPvpModeRules();
        protected abstract string GetKeyStringGroup();
        
        /// <summary>
        /// Null means no time limit (TimeLimit zero or less); otherwise TotalTime minus logical
        /// time, floored at zero, e.g. TotalTime 600 and LogicalTime 450 give 150, and LogicalTime
        /// 700 gives 0.
        /// </summary>
        public override Time? TimeRemaining
        {
            get
            {
                if (Init.TimeLimit <= Time.Zero)
                    return null;
                return (Time)Mathx.Max((float)(Init.TotalTime - Sim.LogicalTime), 0f);
            }
        }

        protected PvpSimModeManager(SimRoot sim) : base(sim)
        {
        }
        
        /// <summary>
        /// The SimRoot comes from the enclosing serial operation; a nested operation registers this
        /// manager so objects read inside it can reach it. Saves without the key load with an empty
        /// paint table.
        /// </summary>
        [GenericConstructor]
        protected PvpSimModeManager(GenericSerialReader reader) : base(SerialState.CurrentOperation.GetCustomObject<SimRoot>())
        {
            using (var serialState = SerialState.BeginOperation())
            {
                serialState.SetCustomObject<PvpSimModeManager>(this);
                reader.ReflectiveRead(this);
                if (reader.HasValueAt("OriginalPaintSchemes"))
                {
                    var originalPaintSchemes = reader.ReadFromPath<Dictionary<Ship, PaintScheme>>("OriginalPaintSchemes");
                    foreach (var kvp in originalPaintSchemes)
                        _originalPaintSchemes.Add(kvp.Key, new Wrapper<PaintScheme>(kvp.Value));
                }
            }
        }

        public override void Dispose()
        {
            _perimeterRenderer?.Dispose();
            _perimeterRenderer = null;

            _minimapPerimeterRenderer?.Dispose();
            _minimapPerimeterRenderer = null;
        }
        
        /// <summary>
        /// Ships are spawned with addToSim false, positioned, and only then added, so placement
        /// happens before they are in the simulation. Control groups are requested for the local
        /// player's first ten ships.
        /// </summary>
        public override void InitSimRoot()
        {
            // The game speed goes both into the shared multiplayer value and into the clock's own
            // scale factor.
            Sim.ClockScale = new MPValue<float>(Init.GameSpeed);
            Sim.Clock.ScaleFactor = Init.GameSpeed;

            var spawnedShips = new List<Ship>();
            
            for (int player = 0; player < Init.Players.Count; player++)
            {
                SpawnPlayer(player, true, false, spawnedShips);
            }

            PositionStartingShips(spawnedShips);

            foreach (var ship in spawnedShips)
                Sim.Ships.Add(ship);

            if (Init.PerimeterDistance > 0)
            {
                float bestDistance = 0f;
                // The perimeter radius is the farthest reach of any object from the origin plus
                // PerimeterDistance. For example, a circle centered at (300,400) with radius 50
                // reaches 550, and PerimeterDistance 1000 makes the radius 1550. With no objects,
                // the radius is just PerimeterDistance. The default objects come from Sim.Ships,
                // which now holds the spawned ships.
                foreach (var circle in GetPerimeterDistanceObjects())
                    bestDistance = Mathx.Max(circle.Center.DistanceTo(Circle.Zero) + circle.Radius, bestDistance);
                bestDistance += Init.PerimeterDistance;
                InitialPerimeter = new Circle(Vector2.Zero, bestDistance);
            }
        }

        public override void OnSimStarting(bool loaded)
        {
            // Renderers and the camera are set up on the first pre-input pass rather than
            // immediately. The minimap renderer's inner radius is refreshed on every minimap draw.
            Sim.AddOneTimePreInputCallback((_, _, _) =>
            {
                if (InitialPerimeter != null)
                {
                    _perimeterRenderer = new CircleRenderer(Rules.PerimeterCircle);
                    _perimeterRenderer.InnerRadius = InitialPerimeter.Value.Radius;
                    _minimapPerimeterRenderer = new CircleRenderer(Rules.MinimapPerimeterCircle);
                    _minimapPerimeterRenderer.InnerRadius = _perimeterRenderer.InnerRadius;
                    Sim.Overlays.DrawingCustomOverlays += OnDrawPerimeter;
                }
                // Only new games frame the camera, so a loaded save keeps its stored view.
                if (!loaded)
                {
                    InitializeCamera();
                }
            });
            
            // A weak static subscription, so the settings tab's event does not hold this manager
            // alive; any color-mode change repaints every ship.
            Halfling.Events.WeakEventHandler.SubscribeStatic<EventArgs>(
                typeof(Garvetix.Gui.SettingsConfig.MultiplayerSettingsTab), "MPShipColorModeChanged", OnMPShipColorModeChanged);

            if (loaded)
            {
                // Gotta refresh the ship paint scheme to a valid one for this mode
                OnMPShipColorModeChanged(null, null);
            }
        }
        
        /// <summary>
        /// A player can always attack its own ships; otherwise the rule matches CanDamage for an
        /// operational hit that is neither explicitly targeted nor on the same ship.
        /// </summary>
        public override bool CanAttack(int sourcePlayer, int targetPlayer)
        {
            return sourcePlayer == targetPlayer
                || CanDamage(sourcePlayer, targetPlayer, HealthType.Operational, false, false);
        }
        
        /// <summary>
        /// With friendly fire on, this returns true for any pair of players and any health type
        /// other than Structural, null included; otherwise the base rules decide.
        /// </summary>
        public override bool CanDamage(int sourcePlayer, int targetPlayer, HealthType? healthType, bool isExplicitlyTargeted, bool isSameShip)
        {
            // Can't do friendly fire to Structural hitboxes
            if (Init.FriendlyFire && healthType != HealthType.Structural)
                return true;

            return base.CanDamage(sourcePlayer, targetPlayer, healthType, isExplicitlyTargeted, isSameShip);
        }

        /// <summary>
        /// Sight is unlimited when fog of war is off, after the battle ends, or for the team-less
        /// side.
        /// </summary>
        public override bool TeamHasUnlimitedSight(int team)
        {
            return !Init.FogOfWar
                   || GameMode.IsBattleEnded
                   || team == Team.None;
        }

        public override bool IsConstructionLegalFor(Ship ship)
        {
            // No ship may be built or altered in these modes.
            return false;
        }

        public override int GetSaleRefund(int baseCost)
        {
            // The cast truncates toward zero, e.g. a base cost of 999 with a refund fraction of
            // 0.5 gives 499.
            return (int)(baseCost * Rules.FractionalSaleRefund);
        }

        /// <summary>
        /// Ships with a negative player index, or with no command parts, count as insignificant.
        /// </summary>
        public override bool IsShipSignificant(Ship ship)
        {
            // Must have a player to be significant
            return ship.Metadata.PlayerIndex >= 0
                   // Must be controllable to matter
                   && ship.Commands.HasCommandParts;
        }

        public override void OnShipSplit(Ship oldShip, List<Ship> newShips)
        {
            base.OnShipSplit(oldShip, newShips);
            
            // Each piece gets the parent's wrapper so the Original color mode can restore them;
            // pieces of a ship with no entry get none.
            if (_originalPaintSchemes.TryGetValue(oldShip, out var wrapper))
            {
                for (int i = 0; i < newShips.Count; i++)
                    _originalPaintSchemes.Add(newShips[i], wrapper);
            }
        }
        
        /// <summary>
        /// A ship with no crew becomes neutral. So does a ship that has no command parts and whose
        /// weapons are all defensive-only; because All is true on an empty list, this includes
        /// ships with no command parts and no weapons.
        /// </summary>
        public override int GetAllegianceForReducedShip(Ship ship)
        {
            // Kill booters, explicitly defensive ships, and ships without crew
            if (ship.Crew.Count == 0 || (!ship.Commands.HasCommandParts && ship.Weapons.All(w => w.Rules.IsDefensiveOnly)))
                return PlayerIndex.Neutral;
            // else, fall through and return its owner as its allegiance
            return ship.Metadata.PlayerIndex;
        }
        
        /// <summary>
        /// Uses the deterministic circle, so every peer applies the same damage on the same tick.
        /// </summary>
        public override void FixedUpdate()
        {
            if (InitialPerimeter != null)
            {
                // As the battle goes on, the perimeter will shrink to insist upon a resolution
                var curPerimeter = GetPerimeterCircle(true);
                foreach (var ship in Sim.Ships)
                {
                    // Only ships whose whole bounding circle is not inside the perimeter take
                    // damage.
                    if (!curPerimeter.Contains(ship.Physics.WorldBoundingCircle))
                    {
                        float distance = ship.Physics.WorldCenter.DistanceTo(curPerimeter);
                        // The damage fraction grows with distance, e.g. a base of 0.01 plus 0.0001
                        // per unit at distance 200 gives 0.03.
                        float dmgFraction = Rules.PerimeterDamageFractionPerTick + Rules.PerimeterDamageFractionPerTickPerDistance * distance;
                        // Attributes the damage to the ship's own player; the using scope ends
                        // with each loop iteration, so the pushed source pops before the next
                        // ship.
                        using var pop = Sim.PushCurrentActionSourcePlayer(ship.Metadata.PlayerIndex);
                        // Only parts whose physical center lies outside the perimeter are
                        // candidates for damage.
                        ship.ApplyContinuousDamage(Rules.PerimeterDamageChancePerTick, dmgFraction, Rules.PerimeterDamageMediaEffects,
                            part => !curPerimeter.Contains(part.Ship.Physics.TransformShapeToWorld(part.LocalPhysicalCenter)));
                    }
                }
            }
        }

        public override void ClampAIDestination(Ship ship, ref Vector2 avoidanceLoc)
        {
            // can't go too near the perimeter
            if (InitialPerimeter != null)
            {
                var curPerimeter = GetPerimeterCircle(true);
                // The ship keeps a margin of its own diameter inside the perimeter, e.g. radius
                // 1000 and bounding radius 50 give 900; the result is floored at zero.
                curPerimeter.Radius = Mathx.Max(curPerimeter.Radius - ship.Parts.BoundingRadius * 2f, 0f); // guard from going past minimum
                avoidanceLoc = curPerimeter.ClampPoint(ref avoidanceLoc);
            }
        }

        public override bool AllowAIToAttack(Ship sourceShip, Ship targetShip)
        {
            if (InitialPerimeter != null)
            {
                var curPerimeter = GetPerimeterCircle(true);
                // AI may only attack targets whose bounding circle still touches the current
                // perimeter.
                return curPerimeter.IntersectsWith(targetShip.Physics.WorldBoundingCircle);
            }
            // no perimeter, so always allow it
            return true;
        }
        
        /// <summary>
        /// Without a perimeter this yields nothing; otherwise it yields one rect, the perimeter's
        /// bounding box rotated by the minimap's rotation.
        /// </summary>
        public override IEnumerable<RotRect> GetMinimapViewRects(Direction minimapRot)
        {
            if (InitialPerimeter != null)
            {
                yield return GetPerimeterCircle(false).BoundingRect.RotateAroundCenter((float) minimapRot);
            }
        }

        public override void DrawMinimapObjects(float pixelScale)
        {
            if (_minimapPerimeterRenderer != null)
            {
                var curPerimeter = GetPerimeterCircle(false);
                _minimapPerimeterRenderer.InnerRadius = curPerimeter.Radius;
                // Draws with the smoothed, non-deterministic circle, since this only affects
                // drawing.
                _minimapPerimeterRenderer.Draw(App.Graphics, curPerimeter.Center, Color.White);
            }
        }

        public override string GetShipMouseOverText(Ship ship, int fontSize)
        {
            // The player's name is escaped for XML and appended in its own sized span; without a
            // name, the base text is returned unchanged.
            var teamName = GameMode.GetPlayerName(ship.Metadata.PlayerIndex);
            if (teamName != null)
                return base.GetShipMouseOverText(ship, fontSize) +
                       $"\n<nostyle><s{fontSize}>{teamName.EscapeForXml()}</s{fontSize}></nostyle>";
            return base.GetShipMouseOverText(ship, fontSize);
        }

        /// <summary>
        /// Sums TotalPhysicalValue over the team's significant ships only; an empty team totals
        /// zero.
        /// </summary>
        public int CalculateTeamValue(int team)
        {
            int value = 0;
            foreach (var ship in Sim.Ships)
                if (ship.Metadata.Team == team && ship.IsSignificant)
                    value += ship.TotalPhysicalValue;
            return value;
        }
        
        public int CalculatePlayerValue(int playerIndex)
        {
            int value = 0;
            foreach (var ship in Sim.Ships)
                if (ship.Metadata.PlayerIndex == playerIndex && ship.IsSignificant)
                    value += ship.TotalPhysicalValue;
            return value;
        }

        /// <summary>
        /// Turns all of a player's ships' allegiances to AI
        /// </summary>
        public virtual void OnPlayerForfeited(int playerIndex)
        {
            // Clearing the crew makes these ships crewless, the state GetAllegianceForReducedShip
            // also treats as neutral.
            foreach (var ship in Sim.Ships.Where(s => s.Metadata.PlayerIndex == playerIndex))
            {
                ship.Crew.Clear(); // kill AI
                ship.Metadata.PlayerIndex = PlayerIndex.Neutral;
            }
        }

        public override void OnPlayerLeft(int playerIndex, MessengerID playerID)
        {
            base.OnPlayerLeft(playerIndex, playerID);
            
            // Only players on a team forfeit when leaving; team-less players leave nothing behind.
            int playerTeam = Game.GetPlayerState(playerIndex).Team;
            if (playerTeam != Team.None)
            {
                OnPlayerForfeited(playerIndex);
            }
        }

        /// <summary>
        /// InitSimRoot calls this after adding the starting ships, so by default the perimeter
        /// encloses every starting fleet.
        /// </summary>
        protected virtual IEnumerable<Circle> GetPerimeterDistanceObjects()
        {
            // default logic is based on starting ships
            foreach (var ship in Sim.Ships)
                yield return ship.WorldBoundingCircle;
        }

        protected virtual void InitializeCamera()
        {
            Rect? curBounds = null;
            // always only use your own ships' bounds, even though it may occasionally result in you panning to see the enemy ships
            bool isUnbounded = Game.LocalPlayerState.Team == Team.None;
            foreach (var ship in isUnbounded ? Sim.Ships : Sim.Ships.LocalPlayerShips)
            {
                if (!isUnbounded)
                    Sim.PlayerInput.SelectedShips.Add(ship);
                var shipBounds = ship.WorldBoundingCircle.BoundingRect;
                curBounds = curBounds == null ? shipBounds : Rect.BoundRects(curBounds.Value, shipBounds);
            }
            // With no ships to frame, the camera is left untouched.
            if (curBounds != null)
            {
                Sim.Camera.WorldLocation = curBounds.Value.Center;
                Sim.Camera.ViewController.ZoomToFit(curBounds.Value.Size, instant: true);
            }
        }

        /// <summary>
        /// Steps the perimeter a mode smooths between ticks; the base perimeter needs no step, as it
        /// follows the time remaining.
        /// </summary>
        public virtual void UpdatePerimeterCircle()
        {
        }

        /// <summary>
        /// Adds, by spawner tag, the places of the mode's own objects (such as capture points) that
        /// the simulation's generators treat as tagged objects; the base mode has none.
        /// </summary>
        protected virtual void GetExtraTagLocs(Dictionary<Data.ID<Generators.Simulation.SimObjectSpawner>, List<Circle>> extraTagLocs)
        {
        }

        /// <summary>
        /// Places the starting fleets: each team's ships in a slot at the fleet distance from the
        /// center, the slots evenly spread around it and dealt to the teams in an order shuffled
        /// with the simulation's random numbers (the same on every peer), each fleet facing the
        /// center.
        /// </summary>
        protected virtual void PositionStartingShips(List<Ship> ships)
        {
            // A sorted map keeps the teams in team-number order, so the order in which slots are
            // dealt matches on every peer.
            var shipsPerTeam = new SortedDictionary<int, List<Ship>>();
            foreach (var ship in ships)
            {
                int team = Game.GetPlayerState(ship.Metadata.PlayerIndex).Team;
                if (!shipsPerTeam.TryGetValue(team, out var teamShips))
                    shipsPerTeam.Add(team, teamShips = new List<Ship>());
                teamShips.Add(ship);
            }

            // There is always at least one slot. With 3 teams and shuffled slots [2,0,1], the
            // teams get 240°, 0° and 120°.
            var slots = new List<int>(Enumerable.Range(0, Math.Max(shipsPerTeam.Count, 1)));
            Sim.Rand.RandomizeOrder(slots);
            int slot = 0;
            foreach (var teamShips in shipsPerTeam.Values)
            {
                var angle = (Angle)(Angle.ThreeSixty / slots.Count * slots[slot++]);
                // At angle 0 the fleet sits at negative x, the distance FleetDistance from the
                // center; rotating by the slot angle moves it around the circle.
                var loc = new Vector2(-Init.FleetDistance, 0).RotateAroundOrigin(angle);
                PositionShipsInPattern(teamShips, Rules.SpawnPatterns, angle, loc, Rules.DistBetweenPlayersOnTeam, out _);
            }
        }

        /// <summary>
        /// Places one team's <paramref name="ships"/> around <paramref name="loc"/>, facing
        /// <paramref name="angle"/>: each player's ships side by side across the facing,
        /// <paramref name="distBetweenPlayers"/> apart, and within a player's group the ships at the
        /// offsets of the pattern for that many ships (the largest pattern's, extended in a row,
        /// for more), the offsets in units of the rules' distance between ships in a pattern plus
        /// the ships' size. <paramref name="bounds"/> is the rect around all the placed ships.
        /// </summary>
        protected void PositionShipsInPattern(IList<Ship> ships, Vector2[][] patterns, Angle angle, Vector2 loc, float distBetweenPlayers, out Rect bounds)
        {
            var groups = ships.GroupBy(s => s.Metadata.PlayerIndex).OrderBy(g => g.Key).Select(g => g.ToList()).ToList();
            // Spacing uses the largest diameter among all the given ships, or 0 when the list is
            // empty, plus the pattern gap from the rules.
            float spacing = Rules.DistBetweenShipsInPattern + ships.Select(s => s.Parts.BoundingRadius * 2).DefaultIfEmpty(0).Max();
            Direction facing = (Direction)(float)angle;
            bounds = new Rect(loc, Vector2.Zero);
            bool first = true;
            for (int g = 0; g < groups.Count; g++)
            {
                // Groups line up across the facing, centered on loc.
                Vector2 groupLoc = loc + new Vector2(0, (g - (groups.Count - 1) / 2f) * distBetweenPlayers).RotateAroundOrigin(angle);
                List<Ship> group = groups[g];
                for (int i = 0; i < group.Count; i++)
                {
                    // The pattern matches the group size, capped at the largest pattern, e.g. 2
                    // ships use patterns[1], and 6 ships with 4 patterns use patterns[3]. Ships
                    // past the pattern's end fall back to (0, i).
                    Vector2[] pattern = patterns.Length > 0 ? patterns[Math.Min(group.Count, patterns.Length) - 1] : Array.Empty<Vector2>();
                    Vector2 offset = i < pattern.Length ? pattern[i] : new Vector2(0, i);
                    Ship ship = group[i];
                    ship.WorldCenter = groupLoc + (offset * spacing).RotateAroundOrigin(angle);
                    // Subtracting the ship's flight direction makes the way it flies point along
                    // the facing.
                    ship.WorldRotation = facing - ship.FlightDirection;
                    Rect shipRect = ship.WorldBoundingCircle.BoundingRect;
                    // The first ship's rect replaces the zero-size seed rect; later rects are
                    // merged into it.
                    bounds = first ? shipRect : Rect.BoundRects(bounds, shipRect);
                    first = false;
                }
            }
        }

        /// <summary>
        /// Places each of <paramref name="ships"/> as near the center as allowed: on rings from
        /// <paramref name="minDistanceFromCenter"/> outward, stepping
        /// <paramref name="distanceIncrement"/>, each ring tried every
        /// <paramref name="angleIncrement"/> from a random start, at the first spot at least
        /// <paramref name="minDistanceFromOthers"/> clear of the ships <paramref name="avoid"/>
        /// picks (and of the ships already placed).
        /// </summary>
        protected void PositionShipsNearCenter(IList<Ship> ships, float minDistanceFromCenter, float minDistanceFromOthers, Angle angleIncrement, float distanceIncrement, Func<Ship, bool> avoid)
        {
            var placed = new List<Ship>();
            foreach (var ship in ships)
            {
                float radius = ship.Parts.BoundingRadius;
                // Each ship starts its ring search at a random angle from the simulation's random
                // numbers.
                float startAngle = (float)Sim.Rand.Direction();
                bool done = false;
                // Both increments are floored, at 1 unit and 0.01 radians, so the loops always
                // advance. The distance has no upper bound, so the search only ends once a clear
                // spot is found.
                for (float distance = minDistanceFromCenter; !done; distance += Math.Max(distanceIncrement, 1f))
                {
                    for (float a = 0; a < Mathx.TwoPi && !done; a += Math.Max((float)angleIncrement, 0.01f))
                    {
                        Vector2 loc = Vector2.FromAngle(startAngle + a) * distance;
                        // Ships in the list being placed are skipped here because their old
                        // positions do not count; the placed list checks the ones already moved.
                        // The required gap is both radii plus minDistanceFromOthers.
                        bool clear = Sim.Ships.All(other => ships.Contains(other) || !avoid(other)
                            || other.WorldCenter.DistanceTo(loc) >= radius + other.Parts.BoundingRadius + minDistanceFromOthers)
                            && placed.All(other => other.WorldCenter.DistanceTo(loc) >= radius + other.Parts.BoundingRadius + minDistanceFromOthers);
                        if (clear)
                        {
                            ship.WorldCenter = loc;
                            done = true;
                        }
                    }
                }
                placed.Add(ship);
            }
        }

        protected virtual void SpawnPlayer(int playerIndex, bool setControlGroups, bool addToSim = true, List<Ship>? ships = null)
        {
            var playerInit = Init.Players[playerIndex];

            for (int i = 0; i < playerInit.Ships.Count; i++)
            {
                // Illegal ships come back null and are left out of the list.
                var ship = SpawnShip(playerIndex, i, setControlGroups, addToSim);
                if (ship != null)
                    ships?.Add(ship);
            }
        }
        
        protected virtual Ship? SpawnShip(int playerIndex, int shipIndex, bool setControlGroup, bool addToSim = true)
        {
            // Loading draws one value from the simulation's random numbers, so spawn order must
            // match on every peer.
            var ship = LoadSpawnShip(playerIndex, shipIndex);
            
            if (!GameMode.IsShipLegal(playerIndex, shipIndex, ship))
            {
                // An illegal ship is disposed before it gets a paint entry or joins the
                // simulation.
                ship.Dispose();
                return null;
            }
            
            // The loaded paint is recorded before the mode's colors overwrite it, so the Original
            // color mode can restore it later.
            _originalPaintSchemes.Add(ship, new Wrapper<PaintScheme>(ship.Metadata.GetPaintScheme()));
            AssignShipPaintScheme(ship);

            // Only shipIndex 0 to 9 get a control group, and the group number equals the ship
            // index.
            if (setControlGroup && playerIndex == Game.LocalPlayerIndex && shipIndex < 10)
                ship.Metadata.ControlGroups.Add(shipIndex);
            
            if (Init.InitToMax)
                ship.InitializeToReady();
            
            var player = Init.Players[playerIndex];
            if (player.IsAIPlayer)
                ship.AI = GameApp.Rules.ShipAIs[player.AIType!.Value].CreateAI();
            
            if (addToSim)
                Sim.Ships.Add(ship);

            // The jump-in animation runs on the next draw and is skipped if the ship has left the
            // simulation by then.
            Sim.AddOneTimePreDrawCallback((_, _, _, _, _) =>
            {
                if (ship.ExistsInSim(Sim))
                    ship.Renderer.AnimateFtlJumpIn();
            });
            
            return ship;
        }

        protected virtual Ship LoadSpawnShip(int playerIndex, int shipIndex)
        {
            var playerInit = Init.Players[playerIndex];
            
            var shipInit = playerInit.Ships[shipIndex];
            // Legality is not enforced here because SpawnShip checks it and disposes illegal ships
            // itself.
            return LoadSpawnShip(playerIndex, shipIndex, shipInit, false);
        }

        protected Ship LoadSpawnShip(int playerIndex, int shipIndex, MPShipInit shipInit)
        {
            // The overload for an explicitly supplied init throws on an illegal ship instead of
            // returning it.
            return LoadSpawnShip(playerIndex, shipIndex, shipInit, true);
        }

        private Ship LoadSpawnShip(int playerIndex, int shipIndex, MPShipInit shipInit, bool throwIfIllegal)
        {
            // Throws ArgumentNullException for a null init.
            if (shipInit is null)
                throw new ArgumentNullException(nameof(shipInit));
            
            using (var reader = new MemoryStream(shipInit.ShipData))
            {
                try
                {
                    // Seeded from the sim, as every peer loads the same ship with the same random
                    // state (its crew's first updates come from it).
                    var ship = Ship.Load(reader, shipInit.ShipName, playerIndex, randSeed: Sim.Rand.UInt64());

                    if (throwIfIllegal && !GameMode.IsShipLegal(playerIndex, shipIndex, ship))
                        throw new InvalidOperationException($"Player {GameMode.GetPlayerName(playerIndex)} tried to spawn an illegal ship.");
                    
                    return ship;
                }
                catch
                {
                    // On any load failure, the raw ship data is queued as a crash attachment named
                    // after the ship, and the exception is rethrown unchanged.
                    Metrics.AttachFilesOnCrash.Add((shipInit.ShipData, shipInit.ShipName + ".ship"));
                    throw;
                }
            }
        }

        private void AssignShipPaintScheme(Ship ship)
        {
            int player = ship.Metadata.PlayerIndex;
            int team = Game.GetPlayerState(player).Team;
            // Except in the Original mode, only the roof base color is changed. Ships with a
            // negative player or team index keep their current paint.
            switch (Settings.MPShipColorMode)
            {
                case MPShipColorMode.RandomPerPlayer:
                    if (player >= 0)
                    {
                        var scheme = Game.Rules.PlayerColorSchemes[GameMode.GetPlayerColorSchemeIndex(player)];
                        ship.Metadata.SetPaintScheme(scheme, setRoofBaseColor: true, setRoofBaseTexture: false, setRoofDecalColor1: false, setRoofDecalColor2: false);
                    }
                    break;
                // In the friend-and-foe mode, a team-less local player has no side, so ships fall
                // through to per-team colors.
                case MPShipColorMode.FriendAndFoe when Game.LocalPlayerState.Team == Team.None:
                case MPShipColorMode.RandomPerTeam:
                    if (team >= 0)
                    {
                        var scheme = Game.Rules.PlayerColorSchemes[GameMode.GetTeamColorSchemeIndex(team)];
                        ship.Metadata.SetPaintScheme(scheme, setRoofBaseColor: true, setRoofBaseTexture: false, setRoofDecalColor1: false, setRoofDecalColor2: false);
                    }
                    break;
                case MPShipColorMode.FriendAndFoe:
                    // The local player's own ships come first, then teammates, then ships on any
                    // other non-negative team.
                    if (ship.Metadata.PlayerIndex == Game.LocalPlayerIndex)
                        ship.Metadata.SetPaintScheme(Game.Rules.LocalPlayerColorScheme,
                            setRoofBaseColor: true, setRoofBaseTexture: false, setRoofDecalColor1: false, setRoofDecalColor2: false);
                    else if (team == Game.LocalPlayerState.Team)
                        ship.Metadata.SetPaintScheme(Game.Rules.FriendlyPlayerColorScheme,
                            setRoofBaseColor: true, setRoofBaseTexture: false, setRoofDecalColor1: false, setRoofDecalColor2: false);
                    else if (team >= 0)
                        ship.Metadata.SetPaintScheme(Game.Rules.EnemyPlayerColorScheme,
                            setRoofBaseColor: true, setRoofBaseTexture: false, setRoofDecalColor1: false, setRoofDecalColor2: false);
                    break;
                case MPShipColorMode.Original:
                    // Restores the full recorded scheme, textures and decals included; ships
                    // without an entry keep their current paint.
                    if (_originalPaintSchemes.TryGetValue(ship, out var wrapper))
                    {
                        ship.Metadata.SetPaintScheme(wrapper.Value, setRoofBaseColor: true, setRoofBaseTexture: true, setRoofDecalColor1: true, setRoofDecalColor2: true);
                    }
                    break;
                default:
                    // Any color mode not handled above throws.
                    throw new ArgumentOutOfRangeException();
            }
        }

        protected Ship? GetClosestShip(Vector2 loc, Predicate<Ship>? condition = null)
        {
            Ship? closestShip = null;
            float bestDist = float.MaxValue;
            foreach (var ship in Sim.Ships)
            {
                if (condition == null || condition(ship))
                {
                    // Distance is measured to each ship's bounding circle. On a tie the earlier
                    // ship is kept, and null is returned when no ship matches.
                    float dist = ship.Physics.WorldBoundingCircle.DistanceTo(loc);
                    if (dist < bestDist)
                    {
                        closestShip = ship;
                        bestDist = dist;
                    }
                }
            }
            return closestShip;
        }

        /// <summary>
        /// The perimeter as it stands now. <paramref name="deterministic"/> asks for the value every
        /// peer agrees on (for the simulation) rather than one smoothed for drawing; the base
        /// perimeter follows the time remaining, which is both.
        /// </summary>
        protected virtual Circle GetPerimeterCircle(bool deterministic)
        {
            // Callers must check InitialPerimeter for null first. The center never moves; only the
            // radius shrinks.
            Circle curPerimeter = InitialPerimeter!.Value;
            if (Init.ShrinkingPerimeter)
            {
                // The radius scales with the fraction of time left, e.g. 2000 with 150 of 600
                // remaining gives 500; with no time limit it stays full.
                if (TimeRemaining is { } time)
                    curPerimeter.Radius *= time / Init.TotalTime;
            }
            return curPerimeter;
        }

        private void OnDrawPerimeter(object? sender, EventArgs e)
        {
            var curPerimeter = GetPerimeterCircle(false);
            // The ring is drawn only when the view is not wholly inside the perimeter.
            if (!curPerimeter.Contains(Sim.WorldViewRect))
            {
                _perimeterRenderer!.InnerRadius = curPerimeter.Radius;
                _perimeterRenderer.Draw(App.Graphics, curPerimeter.Center, Color.White);
            }
        }

        private void OnMPShipColorModeChanged(object? sender, EventArgs e)
        {
            // Repaints every ship in the simulation with the current color mode; OnSimStarting
            // also calls this directly after a load.
            foreach (var ship in Sim.Ships)
                AssignShipPaintScheme(ship);
        }
        
        protected override void WriteTo(GenericSerialWriter writer)
        {
            base.WriteTo(writer);
            
            // Ships from other simulations can still sit in the weak table and are filtered out;
            // the dictionary is always written, even when empty.
            var originalPaintSchemes = new Dictionary<Ship, PaintScheme>();
            foreach (var kvp in _originalPaintSchemes)
            {
                // Only save ships from within this sim
                var ship = kvp.Key;
                if (ship.Sim == Sim)
                    originalPaintSchemes.Add(ship, kvp.Value.Value);
            }
            
            writer.WriteToPath("OriginalPaintSchemes", originalPaintSchemes);
        }
    }
}
