/*
 * Runs the simulation side of a player-versus-player match and leaves mode-specific rules and key
 * strings to subclasses. InitSimRoot spawns every player's fleet, positions the fleets and then
 * adds them to the sim, and after that derives an optional circular perimeter from where the ships
 * ended up. FixedUpdate, the AI hooks and the draw handlers all read the perimeter through
 * GetPerimeterCircle, which shrinks it with the remaining match time. The serialized shuffle in
 * _colorSchemeIndexes and the per-ship original paint schemes feed AssignShipPaintScheme. That
 * method runs at spawn and again whenever the multiplayer colour setting changes.
 */
#region

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Garvetix.Gui;
using Garvetix.Ships;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Weapons;
using Garvetix.Simulation;
using Garvetix.Simulation.MediaEffects;
using Halfling;
using Halfling.Events;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Pooling;
using Halfling.Random;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;

#endregion

namespace Garvetix.Modes.MultiPlayer.Pvp
{
    [ReflectiveSerialization(Explicit = true)]
    abstract class PvpSimModeManager : SimModeManager
    {
        #region Fields

        /// <summary>
        /// A shuffled permutation of the indexes into Rules.PlayerColorSchemes, looked up directly
        /// by player index. It is serialized so that a loaded game keeps the same colour for each
        /// player.
        /// </summary>
        [Serialize] protected List<int> _colorSchemeIndexes;
        /// <summary>
        /// Both renderers stay null until the one-time callback in OnSimStarting creates them, and
        /// only when a perimeter exists. Dispose releases them and sets them back to null, so
        /// disposing twice does nothing extra.
        /// </summary>
        private CircleRenderer _perimeterRenderer;
        private CircleRenderer _minimapPerimeterRenderer;

        #endregion

        #region Construction and Disposal

        protected PvpSimModeManager(SimRoot sim)
            : base(sim) { }

        /// <summary>
        /// Used during deserialization. The base constructor takes the SimRoot from the surrounding
        /// serial operation, and a nested operation then exposes this manager as the custom object
        /// while the [Serialize] members are read back.
        /// </summary>
        [GenericConstructor]
        protected PvpSimModeManager(GenericSerialReader reader)
            : base(SerialState.CurrentOperation.GetCustomObject<SimRoot>())
        {
            using (var s = SerialState.BeginOperation())
            {
                s.SetCustomObject(this);
                reader.ReflectiveRead(this);
            }
        }

        public override void Dispose()
        {
            _perimeterRenderer?.Dispose();
            _perimeterRenderer = null;
            _minimapPerimeterRenderer?.Dispose();
            _minimapPerimeterRenderer = null;
        }

        #endregion

        #region Abstract Methods

        protected abstract PvpModeRules GetPvpModeRules();
        protected abstract string GetKeyStringGroup();

        #endregion

        #region Properties

        /// <summary>
        /// Calls the abstract getter on every access, so each subclass decides whether the rules
        /// object is cached.
        /// </summary>
        public PvpModeRules Rules => GetPvpModeRules();
        /// <summary>
        /// Casts the game's current mode, so this throws if the active game mode is not a
        /// PvpGameModeManager.
        /// </summary>
        public PvpGameModeManager GameMode => (PvpGameModeManager)Game.Mode;
        public PvpInit Init => GameMode.Init;

        [Serialize]
        public Circle? InitialPerimeter { get; protected set; }
        /// <summary>
        /// Null when the match has no time limit. Otherwise it is TotalTime minus elapsed logical
        /// time, floored at zero: with TotalTime 600 s and 450 s elapsed it gives 150 s, and at 650
        /// s elapsed it gives 0.
        /// </summary>
        public Time? TimeRemaining => Init.TimeLimit > Time.Zero ? (Time)Mathx.Max((float)(Init.TotalTime - Sim.LogicalTime), 0f) : (Time?)null;

        #endregion

        #region Sim Methods

        /// <summary>
        /// Holds each spawned ship's paint scheme from before any recolouring, so the Original
        /// colour mode can restore it. A ConditionalWeakTable entry does not keep its ship alive,
        /// and Add throws if the same ship is registered twice.
        /// </summary>
        private readonly ConditionalWeakTable<Ship, Wrapper<PaintScheme>> _originalPaintSchemes =
            new ConditionalWeakTable<Ship, Wrapper<PaintScheme>>();

        public override void InitSimRoot()
        {
            // Applies the chosen game speed to both the sim's clock scale and the clock's own
            // scale factor.
            Sim.ClockScale = Init.GameSpeed;
            Sim.Clock.ScaleFactor = Init.GameSpeed;

            // Builds 0..n-1 over the available colour schemes and shuffles it with a FastRand
            // seeded from the sim's random stream. Because the seed comes from the sim, the
            // shuffle depends on the sim's random state.
            _colorSchemeIndexes = Enumerable.Range(0, Rules.PlayerColorSchemes.Length).ToList();
            new FastRand(Sim.Rand.UInt64()).RandomizeOrder(_colorSchemeIndexes);

            var ships = new List<Ship>();

            // Ships are collected instead of being added right away, so that PositionStartingShips
            // can lay out every fleet before any of them enter Sim.Ships.
            for (var i = 0; i < Init.Players.Count; i++)
            {
                SpawnPlayer(i, false, ships);
            }

            // Recolours every ship in the sim whenever the multiplayer ship colour setting
            // changes.
            WeakEventHandler.SubscribeStatic<EventArgs>(typeof(SettingsDialog), nameof(SettingsDialog.MPShipColorModeChanged), OnMPShipColorModeChanged<EventArgs>, false);

            PositionStartingShips(ships);

            foreach (var ship in ships)
                Sim.Ships.Add(ship);

            // The perimeter is computed only after the ships are in Sim.Ships, because
            // GetPerimeterDistanceObjects enumerates them. Example: a ship circle centred at
            // (300,400) with radius 50 reaches 550 from the origin, and a PerimeterDistance of 200
            // makes the perimeter radius 750.
            if (Init.PerimeterDistance > 0)
            {
                var maxLimitDist = 0f;
                foreach (var c in GetPerimeterDistanceObjects())
                {
                    var curLoc = c.Center;
                    maxLimitDist = Mathx.Max(curLoc.DistanceTo(Circle.Zero) + c.Radius, maxLimitDist);
                }
                maxLimitDist += Init.PerimeterDistance;
                InitialPerimeter = new Circle(Vector2D.Zero, maxLimitDist);
            }
        }

        /// <summary>
        /// Renderer setup and camera framing are deferred to the next pre-input callback. Camera
        /// framing is skipped when the sim was loaded rather than freshly started.
        /// </summary>
        public override void OnSimStarting(bool loaded)
        {
            Sim.AddOneTimePreInputCallback((loc, root, state) =>
            {
                if (InitialPerimeter.HasValue)
                {
                    _perimeterRenderer = new CircleRenderer(Rules.PerimeterCircle);
                    _perimeterRenderer.InnerRadius = InitialPerimeter.Value.Radius;
                    _minimapPerimeterRenderer = new CircleRenderer(Rules.MinimapPerimeterCircle);
                    _minimapPerimeterRenderer.InnerRadius = _perimeterRenderer.InnerRadius;
                    Sim.Overlays.DrawingCustomOverlays += OnDrawPerimeter;
                }

                if (!loaded)
                    InitializeCamera();
            });
        }

        /// <summary>
        /// A player can always attack its own ships. For anyone else, attacking is allowed when
        /// operational damage would be allowed, without explicit targeting and without the
        /// same-ship case.
        /// </summary>
        public override bool CanAttack(int sourcePlayer, int targetPlayer)
        {
            return sourcePlayer == targetPlayer || CanDamage(sourcePlayer, targetPlayer, HealthType.Operational, false, false);
        }

        public override bool CanDamage(int sourcePlayer, int targetPlayer,
                                       HealthType? healthType, bool isExplicitlyTargeted, bool isSameShip)
        {
            // With friendly fire on, every kind of damage except structural is allowed, including
            // a null health type. Structural damage still goes through the base rules.
            if (Init.FriendlyFire && healthType != HealthType.Structural)
                return true;

            return base.CanDamage(sourcePlayer, targetPlayer, healthType, isExplicitlyTargeted, isSameShip);
        }

        public override bool TeamHasUnlimitedSight(int team)
        {
            // Spectators (team -1) always see everything.
            return !Init.FogOfWar || GameMode.IsBattleEnded || team == -1;
        }

        /// <summary>
        /// A ship counts only while it belongs to a real player, meaning a non-negative index, and
        /// still has command parts.
        /// </summary>
        public override bool IsShipSignificant(Ship ship) { return ship.Metadata.PlayerIndex >= 0 && ship.Commands.HasCommandParts; }
        public override int GetAllegianceForReducedShip(Ship ship)
        {
            // A ship with no crew, or with no command parts and only defensive weapons, gets this
            // pic value instead of its player's index. A ship with no weapons and no command parts
            // also qualifies, because All is true on an empty sequence.
            var pic = -3;
            if (ship.Crew.Count == 0 || (!ship.Commands.HasCommandParts && ship.Weapons.All(w => w.Rules.IsDefensiveOnly)))
                return pic;

            return ship.Metadata.PlayerIndex;
        }

        public override void FixedUpdate()
        {
            // The perimeter is evaluated once per tick, so every ship in this pass is tested
            // against the same shrinking radius.
            if (InitialPerimeter.HasValue)
            {
                var curPerimeter = GetPerimeterCircle();

                foreach (var ship in Sim.Ships)
                {
                    // Only ships whose whole bounding circle is not inside the perimeter are
                    // considered.
                    if (!curPerimeter.Contains(ship.Physics.WorldBoundingCircle))
                    {
                        var dist = ship.Physics.WorldCenter.DistanceTo(curPerimeter);
                        // Damage grows with distance from the perimeter. For example, 0.01 per
                        // tick plus 0.0001 per unit at a distance of 200 gives a fraction of 0.03.
                        var damageFraction = Rules.PerimeterDamageFractionPerTick +
                                               (Rules.PerimeterDamageFractionPerTickPerDistance * dist);
                        // The damage is attributed to the ship's own player while it is applied.
                        using (Sim.PushCurrentActionSourcePlayer(ship.Metadata.PlayerIndex))
                        {
                            ApplyContinuousDamage(ship, Rules.PerimeterDamageChancePerTick,
                                damageFraction, Rules.PerimeterDamageMediaEffects,
                                partToDamage =>
                                {
                                    var partCenter = partToDamage.Ship.Physics.TransformShapeToWorld(partToDamage.LocalPhysicalCenter);

                                    // Only apply continuous damage to parts that are outside the perimeter, to give ships a chance to run back inside before catching on fire or whatever.
                                    return !curPerimeter.Contains(partCenter);
                                });
                        }
                    }
                }
            }
        }

        public override void ClampAIDestination(Ship ship, ref Vector2D avoidanceLoc)
        {
            if (InitialPerimeter.HasValue)
            {
                // Shrink perimeter based on ship size, to keep the outside of the ships from going outside the perimeter.
                var perimeter = GetPerimeterCircle();
                // Pulls the radius in by twice the ship's bounding radius, floored at zero. For
                // example, an 800 perimeter for a ship of radius 50 becomes 700, and the
                // destination is then clamped into that circle.
                perimeter.Radius = Mathx.Max(perimeter.Radius - (ship.Parts.BoundingRadius * 2), 0f);
                avoidanceLoc = perimeter.ClampPoint(avoidanceLoc);
            }
        }

        public override bool AllowAIToAttack(Ship sourceShip, Ship targetShip)
        {
            // Don't allow firing past the sides of the perimeter circle, to prevent ammo being wasted for no visible reason.
            if (InitialPerimeter.HasValue)
                return GetPerimeterCircle().IntersectsWith(targetShip.Physics.WorldBoundingCircle);

            return true;
        }

        /// <summary>
        /// Yields nothing when there is no perimeter, and otherwise yields the current perimeter's
        /// bounding box rotated to the minimap.
        /// </summary>
        public override IEnumerable<RotRect> GetMinimapViewRects(Direction minimapRot)
        {
            if (InitialPerimeter.HasValue)
                yield return GetPerimeterCircle().BoundingRect.RotateAroundCenter((float)minimapRot);
        }

        public override void DrawMinimapObjects(float pixelScale)
        {
            // The minimap renderer is reused every frame, with its inner radius updated to follow
            // the shrinking perimeter.
            if (_minimapPerimeterRenderer != null)
            {
                var perimeter = GetPerimeterCircle();
                _minimapPerimeterRenderer.InnerRadius = perimeter.Radius;
                _minimapPerimeterRenderer.Draw(App.Graphics, perimeter.Center, Halfling.Graphics.Color.White);
            }
        }

        #endregion

        public override string GetShipMouseOverText(Ship ship, int fontSize)
        {
            // When the game mode has a name for the ship's player, it is XML-escaped and appended
            // on a new line at the given font size.
            var playerName = GameMode.GetPlayerName(ship.Metadata.PlayerIndex);
            if (playerName != null)
                return base.GetShipMouseOverText(ship, fontSize) + $"\n<nostyle><s{fontSize}>{playerName.EscapeForXml()}</s{fontSize}></nostyle>";

            return base.GetShipMouseOverText(ship, fontSize);
        }

        /// <summary>
        /// Sums TotalPhysicalValue over significant ships on the team, and returns 0 when none
        /// match.
        /// </summary>
        public int CalculateTeamValue(int team)
        {
            var totalValue = 0;

            foreach (var ship in Sim.Ships)
            {
                if (ship.Metadata.Team == team && ship.IsSignificant)
                    totalValue += ship.TotalPhysicalValue;
            }

            return totalValue;
        }

        /// <summary>
        /// Same sum as CalculateTeamValue, filtered by player index instead of team.
        /// </summary>
        public int CalculatePlayerValue(int playerIndex)
        {
            var totalValue = 0;

            foreach (var ship in Sim.Ships)
            {
                if (ship.Metadata.PlayerIndex == playerIndex && ship.IsSignificant)
                    totalValue += ship.TotalPhysicalValue;
            }

            return totalValue;
        }

        public int GetPlayerColorSchemeIndex(int playerIndex)
        {
            // Indexes straight into the shuffled list, so a player index outside 0..count-1
            // throws.
            return _colorSchemeIndexes[playerIndex];
        }

        /// <summary>
        /// Every member of a team shares the colour of the first player in GameMode.Players who is
        /// on that team. The method returns -1 when no player is on it.
        /// </summary>
        public int GetTeamColorSchemeIndex(int team)
        {
            foreach (var playerIndex in GameMode.Players)
            {
                if (Game.GetPlayerState(playerIndex).Team == team)
                    return GetPlayerColorSchemeIndex(playerIndex);
            }

            return -1;
        }

        /// <summary>
        /// Clears the crew and sets the player index to -3. That drops every one of the player's
        /// ships out of IsShipSignificant, because it requires a non-negative index.
        /// </summary>
        public virtual void OnPlayerForfeited(int playerIndex)
        {
            foreach (var playerShip in Sim.Ships.Where(s => s.Metadata.PlayerIndex == playerIndex))
            {
                playerShip.Crew.Clear();
                playerShip.Metadata.PlayerIndex = -3;
            }
        }

        #region Protected Methods

        protected virtual IEnumerable<Circle> GetPerimeterDistanceObjects()
        {
            // Go outside all ships
            foreach (var ship in Sim.Ships)
                yield return ship.WorldBoundingCircle;
        }

        /// <summary>
        /// A spectator's camera frames every ship. A player's camera frames only their own ships,
        /// which are also selected. The view is centred on the union of the ships' bounding boxes
        /// and zoomed to fit it, and the camera is left untouched when no ship is found.
        /// </summary>
        protected virtual void InitializeCamera()
        {
            Rect? totalBounds = null;

            var spectator = Game.LocalPlayerState.Team == -1;
            foreach (var playerShip in spectator ? (IEnumerable<Ship>)Sim.Ships : Sim.Ships.LocalPlayerShips)
            {
                if (!spectator)
                    Sim.PlayerInput.SelectedShips.Add(playerShip);

                var bounds = playerShip.WorldBoundingCircle.BoundingRect;
                totalBounds = totalBounds == null ? bounds : Rect.BoundRects(totalBounds.Value, bounds);
            }

            if (totalBounds != null)
            {
                Sim.Camera.WorldLocation = totalBounds.Value.Center;
                Sim.Camera.ViewController.ZoomToFit(totalBounds.Value.Size);
            }
        }

        /// <summary>
        /// Passing a list collects the ships so the caller can position them before adding them to
        /// the sim. When addToSim is true, each ship is added on spawn instead.
        /// </summary>
        protected virtual void SpawnPlayer(int playerIndex, bool addToSim = true, List<Ship> ships = null)
        {
            var player = Init.Players[playerIndex];
            for (var i = 0; i < player.Ships.Count; i++)
            {
                var ship = SpawnShip(playerIndex, i, addToSim);
                ships?.Add(ship);
            }
        }

        protected virtual Ship SpawnShip(int playerIndex, int shipIndex, bool addToSim = true)
        {
            // The loaded paint scheme is recorded before AssignShipPaintScheme overwrites it, so
            // the Original mode can restore it later.
            var spawnShip = LoadSpawnShip(playerIndex, shipIndex);
            _originalPaintSchemes.Add(spawnShip, new Wrapper<PaintScheme>(spawnShip.Metadata.GetPaintScheme()));
            AssignShipPaintScheme(spawnShip);

            // The local player's first ten ships, indexes 0 to 9, get a control group equal to
            // their index.
            if (playerIndex == Game.LocalPlayerIndex && shipIndex < 10)
                spawnShip.Metadata.ControlGroups.Add(shipIndex);

            if (Init.InitToMax)
                spawnShip.InitializeToMax(true);

            var playerList = Init.Players[playerIndex];
            // An AI player gets a fresh AI instance for each ship, created from the configured AI
            // type.
            if (playerList.IsAIPlayer)
            {
                spawnShip.AI = GameApp.Rules.ShipAIs[playerList.AIType].CreateAI();
            }

            if (addToSim)
                Sim.Ships.Add(spawnShip);

            // Play the FTL jump-in animation on the next draw.
            Sim.AddOneTimePreDrawCallback((viewport, camera, root, clip, state) =>
            {
                spawnShip.Renderer.AnimateFtlJumpIn();
            });

            return spawnShip;
        }

        protected virtual Ship LoadSpawnShip(int playerIndex, int shipIndex)
        {
            var player = Init.Players[playerIndex];
            var shipData = player.Ships[shipIndex];

            // The ship is read from the serialized bytes stored in the init data, using the
            // spawning player's index.
            using (var stream = new MemoryStream(shipData.ShipData))
            {
                // Wrap in a try-catch in case the ship data is invalid (usually due to parts being missing or failed to load):
                try
                {
                    return Ship.Load(stream, shipData.ShipName, playerIndex, false, false, false, 0ul);
                }
                catch
                {
                    // Attach the ship data to the crash report.
                    Metrics.AttachFilesOnCrash.Add((shipData.ShipData, shipData.ShipName + ".ship"));
                    throw; // Let the caller decide how to handle failure
                }
            }
        }

        /// <summary>
        /// Chooses the ship's paint from the current colour setting. In every case that does not
        /// apply a scheme, such as an out-of-range player or a negative team, the ship keeps
        /// whatever paint it already has.
        /// </summary>
        void AssignShipPaintScheme(Ship ship)
        {
            var playerIndex = ship.Metadata.PlayerIndex;
            var team = Game.GetPlayerState(playerIndex).Team;

            switch (Settings.MPShipColorMode)
            {
                case MPShipColorMode.RandomPerPlayer:
                {
                    if (playerIndex < 0 || playerIndex >= _colorSchemeIndexes.Count)
                        break;

                    var colorScheme = Rules.PlayerColorSchemes[_colorSchemeIndexes[playerIndex]];
                    ship.Metadata.SetPaintScheme(colorScheme, true, false, true, true, true);
                } break;

                case MPShipColorMode.FriendAndFoe:
                {
                    // A spectator has no friend or foe, so this mode falls through to colouring
                    // per team.
                    if (Game.LocalPlayerState.Team == -1)
                        goto case MPShipColorMode.RandomPerTeam;

                    // The local player's ships are checked first, then teammates, then other
                    // players on a real team. Ships whose team is negative match none of these
                    // branches.
                    if (ship.Metadata.PlayerIndex == Game.LocalPlayerIndex)
                    {
                        ship.Metadata.SetPaintScheme(Rules.LocalPlayerColorScheme, true, false, true, true, true);
                    }
                    else if (team == Game.LocalPlayerState.Team)
                    {
                        ship.Metadata.SetPaintScheme(Rules.FriendlyPlayerColorScheme, true, false, true, true, true);
                    }
                    else if (team >= 0)
                    {
                        ship.Metadata.SetPaintScheme(Rules.EnemyPlayerColorScheme, true, false, true, true, true);
                    }
                } break;

                case MPShipColorMode.RandomPerTeam:
                {
                    if (team < 0)
                        break;

                    // Uses the colour of the first listed player on that team, so all teammates
                    // look the same.
                    var colorScheme = Rules.PlayerColorSchemes[GetTeamColorSchemeIndex(team)];
                    ship.Metadata.SetPaintScheme(colorScheme, true, false, true, true, true);
                } break;

                case MPShipColorMode.Original:
                {
                    // Only ships spawned through SpawnShip have an entry here. Any other ship
                    // keeps its current paint.
                    if (_originalPaintSchemes.TryGetValue(ship, out var original))
                    {
                        ship.Metadata.SetPaintScheme(original.Value, true, true, true, true, true);
                    }
                } break;

                default:
                    // Reached only for a colour mode value that none of the cases above handle.
                    throw new ArgumentOutOfRangeException();
            }
        }

        protected virtual void PositionStartingShips(List<Ship> ships)
        {
            // Groups the ships as team, then player index, then ship list. Teams and players are
            // later walked in ascending key order, so the layout does not depend on spawn order.
            var shipsByTeamPlayers = new Dictionary<int, Dictionary<int, List<Ship>>>();
            foreach (var ship in ships)
            {
                var playerIndex = ship.Metadata.PlayerIndex;
                var team = Game.GetPlayerState(playerIndex).Team;
                if (!shipsByTeamPlayers.TryGetValue(team, out var playerShipsDict))
                    shipsByTeamPlayers.Add(team, playerShipsDict = new Dictionary<int, List<Ship>>());

                if (!playerShipsDict.TryGetValue(playerIndex, out var playerShips))
                    playerShipsDict.Add(playerIndex, playerShips = new List<Ship>());

                playerShips.Add(ship);
            }

            void PositionShips(List<Dictionary<int, List<Ship>>> playerShipsLists)
            {
                // Ends up as the height of the tallest team stack, which the code stores under
                // this radius name, and is used to space three or more teams.
                var maxRadiusScanCircleRadius = float.MinValue;
                foreach (var playerShipsDict in playerShipsLists)
                {
                    var playerBounds = default(Rect);
                    foreach (var playerShips in playerShipsDict.OrderBy(kvp => kvp.Key).Select(kvp => kvp.Value))
                    {
                        // Each player's fleet is first laid out in its pattern around the origin,
                        // and the returned bounds describe that layout.
                        PositionShipsInPattern(playerShips, Rules.SpawnPatterns, 0f, Vector2D.Zero, Rules.DistBetweenShipsInPattern,
                            out var pattern);

                        // Visually stack player fleets of the same team on top of each other
                        var offset = (playerBounds.Bottom - pattern.Top) +
                                     Rules.DistBetweenPlayersOnTeam;
                        // Moves the bounds down by the same offset as the ships, so the union
                        // below reflects where the fleet now sits. For the first player,
                        // playerBounds is still default(Rect), so the offset is measured from that
                        // empty rect.
                        pattern.Y += offset;

                        // Apply the visual offset to the actual ships:
                        foreach (var playerShip in playerShips)
                        {
                            var playerWorldCenter = playerShip.WorldCenter;
                            playerWorldCenter.Y += offset;
                            playerShip.WorldCenter = playerWorldCenter;
                        }

                        playerBounds = playerBounds == default(Rect) ? pattern : Rect.BoundRects(playerBounds, pattern);
                    }

                    maxRadiusScanCircleRadius = Mathx.Max(maxRadiusScanCircleRadius, playerBounds.Height);

                    // Center the team's ships on the origin.
                    foreach (var playerShips in playerShipsDict.OrderBy(kvp => kvp.Key).Select(kvp => kvp.Value))
                    {
                        foreach (var playerShip in playerShips)
                        {
                            // Subtracting the stack's centre puts each team's combined stack on
                            // the origin before it is placed around the arena.
                            playerShip.WorldCenter -= playerBounds.Center;
                        }
                    }
                }

                float teamShipDist;
                // A single team stays at the origin. Two teams sit FleetDistance from the centre
                // on opposite sides.
                if (playerShipsLists.Count <= 1)
                    teamShipDist = 0;
                else if (playerShipsLists.Count == 2)
                    teamShipDist = Init.FleetDistance;
                else
                {
                    var s = Init.FleetDistance + (maxRadiusScanCircleRadius / 2);
                    // With three or more teams, fleets sit on the corners of a regular polygon
                    // whose side is s. The distance from centre to corner is s / (2·sin(π/n)),
                    // which is 0.707·s for n = 4. Half of the tallest team stack is added to s, so
                    // neighbouring teams keep FleetDistance of clearance.
                    teamShipDist = s * (1f / Mathx.Sin((float)Math.PI / playerShipsLists.Count)) / 2;
                }

                // Each team is shifted to (-teamShipDist, 0) and then rotated about the origin by
                // 360/n times its index. With two teams, team 0 stays on the negative x side and
                // team 1 is turned 180 degrees onto the positive side.
                var teamIndex = 0;
                foreach (var playerShipsDict in playerShipsLists)
                {
                    var angle = (Angle.ThreeSixty / playerShipsLists.Count) * teamIndex;
                    var pos = new Vector2D(-teamShipDist, 0f);
                    foreach (var playerShips in playerShipsDict.OrderBy(kvp => kvp.Key).Select(kvp => kvp.Value))
                    {
                        foreach (var playerShip in playerShips)
                        {
                            var shipLoc = playerShip.WorldCenter + pos;
                            var newLoc = shipLoc.RotateAroundOrigin(angle);
                            // Rotating the heading by the same angle turns the whole formation as
                            // a unit, so each team keeps facing the centre the way team 0 does.
                            playerShip.WorldRotation += angle;
                            playerShip.WorldCenter = newLoc;
                        }
                    }
                    teamIndex++;
                }
            }

            PositionShips(shipsByTeamPlayers.OrderBy(kvp => kvp.Key).Select(kvp => kvp.Value).ToList());
        }

        protected void PositionShipsNearCenter(List<Ship> ships, float minDistanceFromCenter, float minDistanceFromOthers,
                                               Angle angleIncrement, float radiusIncrement, Predicate<Ship> avoidShipCondition)
        {
            // The ships are first laid out at the origin only to measure the circle that bounds
            // them. The pattern is laid out again once a spot is chosen.
            PositionShipsInPattern(ships, Rules.SpawnPatterns, Angle.Zero, Vector2D.Zero, Rules.DistBetweenShipsInPattern,
                out var ignore1);

            var shipsStackCircle = Circle.Zero;
            foreach (var ship in ships)
                shipsStackCircle = Circle.BoundCircles(shipsStackCircle, ship.WorldBoundingCircle);

            // The clearance test uses the formation's bounding radius plus the requested gap from
            // other ships.
            minDistanceFromOthers += shipsStackCircle.Radius;

            // A random starting angle keeps successive placements from always trying the same
            // direction first.
            var baseAngle = Sim.Rand.Angle();

            // Searches ring by ring outward from minDistanceFromCenter, trying each angle step on
            // a ring, and returns at the first test circle that no ship matching
            // avoidShipCondition intersects.
            for (var radius = minDistanceFromCenter; ; radius += radiusIncrement)
            {
                for (var angle = Angle.Zero; angle < Angle.ThreeSixty; angle += angleIncrement)
                {
                    var nextAngle = angle + baseAngle;
                    var loc = Vector2D.FromAngle(nextAngle) * radius;
                    var testBounds = new Circle(loc, minDistanceFromOthers);

                    if (!Sim.Ships.HasIntersectingWith(testBounds, true, true, avoidShipCondition))
                    {
                        var closestShip = GetClosestShip(loc, s => s.IsEnemiesWith(ships[0]));
                        // The formation faces the closest enemy of the first ship. With no enemy
                        // it faces back through the origin, opposite its placement angle.
                        var shipDir = closestShip != null ? loc.DirectionTo(closestShip.Physics.WorldCenter) : (Direction)(nextAngle + Angle.OneEighty);
                        PositionShipsInPattern(ships, Rules.SpawnPatterns, (Angle)shipDir, loc,
                            Rules.DistBetweenShipsInPattern, out var ignore2);
                        return;
                    }
                }
            }
        }

        protected Ship GetClosestShip(Vector2D loc, Predicate<Ship> condition = null)
        {
            Ship closestShip = null;
            var lowestDist = float.MaxValue;
            foreach (var ship in Sim.Ships)
            {
                if (condition == null || condition(ship))
                {
                    // Measures distance to the ship's bounding circle rather than its centre. The
                    // strict comparison keeps the first ship found on ties, and the method returns
                    // null when no ship matches.
                    var dist = ship.Physics.WorldBoundingCircle.DistanceTo(loc);
                    if (dist < lowestDist)
                    {
                        closestShip = ship;
                        lowestDist = dist;
                    }
                }
            }

            return closestShip;
        }

        protected void PositionShipsInPattern(List<Ship> playerShips, Vector2D[][] spawnPatterns, Angle rot, Vector2D patternCenter,
                                              float shipDist, out Rect playerBounds)
        {
            // Give ships some extra room by adding ship radius to ship spacing
            shipDist += playerShips.Max(s => s.Parts.BoundingRadius) * 2;

            // The pattern is chosen by fleet size, so three ships use spawnPatterns[2]. Each
            // offset in it is rotated by rot and scaled by the spacing.
            var shipPattern = spawnPatterns[playerShips.Count - 1];
            playerBounds = default(Rect);
            for (var i = 0; i < playerShips.Count; i++)
            {
                var ship = playerShips[i];
                ship.WorldRotation = (Direction)(-ship.FlightDirection) + rot;
                ship.WorldCenter = patternCenter + (shipPattern[i].RotateAroundOrigin(rot) * shipDist);
                // The returned bounds are the union of every ship's bounding box in world space.
                var shipBounds = ship.WorldBoundingCircle.BoundingRect;
                if (playerBounds == default(Rect))
                    playerBounds = shipBounds;
                else
                    playerBounds = Rect.BoundRects(playerBounds, shipBounds);
            }
        }

        /// <summary>
        /// Damages roughly damageChancePerPart times the number of eligible parts, always drawing
        /// from the healthiest eligible parts. Chosen parts are removed from the candidate list, so
        /// none is hit twice in one batch. When the list runs out, the batch is applied and the
        /// list is rebuilt from the new health values.
        /// </summary>
        protected void ApplyContinuousDamage(Ship ship, float damageChancePerPart, float damageFractionPerPart, MultiMediaEffectRules mediaEffects = null,
                                             Predicate<Part> partFilter = null)
        {
            using (var partsToDamage = TempList<Part>.Alloc())
            using (var partHealthNormalizedList = TempList<Part>.Alloc())
            {
                void AddHealthiestParts(IList<Part> parts)
                {
                    // Collects every eligible part tied at the highest health fraction, and clears
                    // the list whenever a higher fraction appears.
                    var highestHealthFraction = 0f;
                    foreach (var part in ship.Parts)
                    {
                        if (partFilter == null || partFilter(part))
                        {
                            var curHealthFraction = (float)part.Health / part.Rules.MaxHealth;
                            if (curHealthFraction >= highestHealthFraction)
                            {
                                if (curHealthFraction > highestHealthFraction)
                                {
                                    highestHealthFraction = curHealthFraction;
                                    parts.Clear();
                                }

                                parts.Add(part);
                            }
                        }
                    }
                }

                void DamageParts()
                {
                    for (var i = 0; i < partsToDamage.Count; i++)
                    {
                        var part = partsToDamage[i];
                        if (mediaEffects != null)
                        {
                            using (DataStack.PushStackFrame(part))
                            {
                                var pars = new MediaEffectParams(Sim);
                                var contactPoint = part.Ship.TransformPointToWorld(((Rect)part.Rect).Center);
                                var dir = part.Ship.TransformRotationToWorld(part.Direction);
                                pars.Set(MediaEffectParam.FrameOfReference, (Vector2D)part.Ship.Physics.Body.GetLinearVelocityFromWorldPoint(contactPoint));
                                pars.Set(MediaEffectParam.Intensity, damageFractionPerPart);
                                mediaEffects.PlayOneShot(Sim, contactPoint, dir, pars);
                            }
                        }
                        // Damage is the fraction of max health, rounded up. A fraction of 0.03
                        // deals 3 to a part with max health 100 and ceil(1.5) = 2 to a part with
                        // max health 50.
                        part.OnHit((int)Mathx.Ceiling(damageFractionPerPart * part.Rules.MaxHealth));
                    }

                    // Clearing the batch makes the next call start empty. The first call inside
                    // the loop happens while the batch is empty and does nothing.
                    partsToDamage.Clear();
                }

                var validPartCount = partFilter != null
                    ? ship.Parts.Count(p => partFilter(p))
                    : ship.Parts.Count;
                // The count steps down by one each iteration. For example, a chance of 0.25 over
                // 10 parts gives 2.5, then 1.5, then 0.5, so two parts are always hit and a third
                // is hit half the time.
                for (float damageAttemptsCount = damageChancePerPart * validPartCount;
                     damageAttemptsCount > 0;
                     damageAttemptsCount--)
                {
                    if (partHealthNormalizedList.Count == 0)
                    {
                        DamageParts();
                        AddHealthiestParts(partHealthNormalizedList);
                        if (partHealthNormalizedList.Count == 0)
                            return;
                    }

                    // Check for a partial chance and potentially continue to next part.
                    if (damageAttemptsCount <= 1 && Sim.Rand.Single() >= damageAttemptsCount)
                        continue;

                    var damageTargetPart = Sim.Rand.Int32(0, partHealthNormalizedList.Count - 1);
                    var part = partHealthNormalizedList[damageTargetPart];
                    partHealthNormalizedList.RemoveAt(damageTargetPart);
                    partsToDamage.Add(part);
                }

                // Applies whatever remains of the last batch after the attempts run out.
                DamageParts();
            }
        }

        #endregion

        #region Private Methods

        private Circle GetPerimeterCircle()
        {
            // Without a shrinking perimeter or a time limit, the initial circle is returned as is.
            var perim = InitialPerimeter.Value;
            if (Init.ShrinkingPerimeter)
            {
                if (TimeRemaining != null)
                {
                    // Scales the radius by the fraction of time left. For example, radius 1000
                    // with 150 s of 600 s remaining becomes 250, and it reaches 0 when time runs
                    // out.
                    perim.Radius *= (TimeRemaining.Value / Init.TotalTime);
                }
            }
            return perim;
        }

        void OnDrawPerimeter(object sender, EventArgs e)
        {
            var perimeter = GetPerimeterCircle();
            // The perimeter is drawn only when the view extends past it.
            if (!perimeter.Contains(Sim.WorldViewRect))
            {
                _perimeterRenderer.InnerRadius = perimeter.Radius;
                _perimeterRenderer.Draw(App.Graphics, perimeter.Center, Halfling.Graphics.Color.White);
            }
        }

        void OnMPShipColorModeChanged<TEventArgs>(object sender, TEventArgs e)
        {
            // Re-runs the paint assignment on every ship, so ships added after spawn are
            // recoloured too.
            foreach (var ship in Sim.Ships)
            {
                AssignShipPaintScheme(ship);
            }
        }

        #endregion
    }
}
