/*
 * Runs the simulation side of a versus match: a countdown, optional fog of war, and a circular
 * perimeter that may shrink and that damages ships outside it. It also limits the AI to the
 * perimeter and draws it on the main view and the minimap. The time limit is converted to
 * simulation time at construction, and MicroUpdate counts it down. GetPerimeterCircle scales the
 * initial radius by the remaining fraction when the subclass reports a shrinking perimeter. Every
 * perimeter feature first checks GameMode.InitialPerimeter. The renderers are created in a
 * one-time pre-input callback and released in Dispose.
 */
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Pooling;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using Garvetix.Ships;
using Garvetix.Ships.Parts;
using Garvetix.Simulation;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Garvetix.Modes.MultiPlayer.Versus
{
    [ReflectiveSerialization(Explicit = true)]
    internal abstract class VersusSimModeManager : SimModeManager
    {
        /// <summary>
        /// A null value means there is no time limit. The field is serialized so loaded games keep
        /// the same shrink ratio.
        /// </summary>
        [Serialize] private readonly Time? _totalTime;
        [Serialize] private readonly bool  _fogOfWar;

        /// <summary>
        /// Not serialized; OnSimStarting recreates these after a load.
        /// </summary>
        private CircleRenderer _perimeterRenderer;
        private CircleRenderer _minimapPerimeterRenderer;

        public abstract bool       HasShrinkingPerimeter();
        protected abstract VersusModeRules GetRules();

        public new          VersusModeRules         Rules     => GetRules();
        public new          VersusGameModeManager   GameMode  => (VersusGameModeManager)Game.Mode;
        [Serialize] public Time?                    TimeRemaining { get; private set; }

        protected VersusSimModeManager(SimRoot sim, VersusInit init) : base(sim)
        {
            // The limit is scaled by game speed, so a limit of 600 at speed 2 becomes 1200. A zero
            // or negative limit leaves both times null.
            _totalTime = init.TimeLimit > Time.Zero
                             ? (Time?)(Time)((float)init.TimeLimit * init.GameSpeed) : null;
            TimeRemaining = _totalTime;
            _fogOfWar = init.FogOfWar;
        }

        /// <summary>
        /// Takes the SimRoot from the enclosing serial operation, then opens a nested operation
        /// that exposes this manager to the objects read inside it.
        /// </summary>
        [GenericConstructor]
        protected VersusSimModeManager(GenericSerialReader reader) :
            base(SerialState.CurrentOperation.GetCustomObject<SimRoot>())
        {
            using (var state = SerialState.BeginOperation())
            {
                state.SetCustomObject(this);
                reader.ReflectiveRead(this);
            }
        }

        /// <summary>
        /// Setting the renderers to null makes DrawMinimapObjects skip perimeter drawing
        /// afterwards.
        /// </summary>
        public override void Dispose()
        {
            _perimeterRenderer?.Dispose();
            _perimeterRenderer = null;
            _minimapPerimeterRenderer?.Dispose();
            _minimapPerimeterRenderer = null;
        }

        public override void OnSimStarting(bool loaded)
        {
            // The one-time callback runs once, before the first input, for both new and loaded
            // games.
            Sim.AddOneTimePreInputCallback((amountTicked, sceneRoot, state) =>
            {
                if (GameMode.InitialPerimeter != null)
                {
                    _perimeterRenderer = new CircleRenderer(Rules.PerimeterCircle);
                    _perimeterRenderer.InnerRadius = GameMode.InitialPerimeter.Value.Radius;

                    _minimapPerimeterRenderer = new CircleRenderer(Rules.MinimapPerimeterCircle);
                    _minimapPerimeterRenderer.InnerRadius = _perimeterRenderer.InnerRadius;

                    Sim.Overlays.DrawingCustomOverlays += OnDrawPerimeter;
                }

                // Selection and camera framing happen only for new games.
                if (!loaded)
                {
                    // This stays null when no ship is selected, and in that case the camera is
                    // left untouched.
                    Rect? combinedRect = null;

                    // Observers select every ship, everyone else only their own
                    IEnumerable<Ship> shipsToSelect = Game.PlayerState.LocalPlayerTeam != -1
                                                          ? Sim.Ships.LocalPlayerShips
                                                          : (IEnumerable<Ship>)Sim.Ships;
                    foreach (var ship in shipsToSelect)
                    {
                        Sim.PlayerInput.SelectedShips.Add(ship);

                        var rect = ship.WorldBoundingCircle.BoundingRect;
                        // Grows the rectangle to cover every selected ship's bounding rect.
                        combinedRect = combinedRect == null ? rect : Rect.BoundRects(combinedRect.Value, rect);
                    }

                    if (combinedRect != null)
                    {
                        Sim.Camera.WorldLocation = combinedRect.Value.Center;
                        Sim.Camera.ViewController.ZoomToFit(combinedRect.Value.Size, true);
                    }
                }
            }, null);
        }

        /// <summary>
        /// Own ships always count as attackable; for other players the answer comes from CanDamage.
        /// </summary>
        public override bool CanAttack(int sourcePlayer, int targetPlayer) =>
            sourcePlayer == targetPlayer || CanDamage(sourcePlayer, targetPlayer);

        /// <summary>
        /// Sight is unlimited when fog is off, for player index -1, or for any player on the
        /// observer team -1.
        /// </summary>
        public override bool PlayerHasUnlimitedSight(int playerIndex) =>
            !_fogOfWar || playerIndex == -1 || Game.GetPlayerTeam(playerIndex) == -1;

        /// <summary>
        /// A ship only counts if it has an owner index of 0 or more and still has command parts.
        /// </summary>
        public override bool IsShipSignificant(Ship ship) =>
            ship.Metadata.PlayerIndex >= 0 && ship.Commands.HasCommandParts;

        /// <summary>
        /// Returns -3 for a ship with no crew, or one with no command parts whose weapons are all
        /// defensive-only. A ship with no weapons at all also passes that All test.
        /// </summary>
        public override int GetAllegianceForReducedShip(Ship ship) =>
            ship.Crew.Count == 0 ||
            (!ship.Commands.HasCommandParts &&
             ship.Weapons.All(w => w.Rules.IsDefensiveOnly))
                ? -3
                : ship.Metadata.PlayerIndex;

        /// <summary>
        /// The countdown is clamped at zero, so the perimeter fraction computed from it never turns
        /// negative.
        /// </summary>
        public override void MicroUpdate()
        {
            if (TimeRemaining != null)
            {
                TimeRemaining -= Sim.MicroUpdater.Interval;
                if (TimeRemaining.Value < Time.Zero) TimeRemaining = Time.Zero;
            }
        }

        public override void FixedUpdate()
        {
            // Fills the list with every part sharing the highest health fraction, keeping ties.
            // For fractions 0.5, 1.0 and 1.0, both full parts remain. The caller must pass an
            // empty list.
            void _GetEligibleParts(Ship t, IList<Part> parts)
            {
                float bestFrac = 0f;
                foreach (var part in t.Parts)
                {
                    float frac = (float)part.Health / part.Rules.MaxHealth;
                    if (frac >= bestFrac)
                    {
                        if (frac > bestFrac)
                        {
                            bestFrac = frac;
                            parts.Clear();
                        }

                        parts.Add(part);
                    }
                }
            }

            if (GameMode.InitialPerimeter != null)
            {
                var curPerimeter = GetPerimeterCircle();

                foreach (var ship in Sim.Ships)
                {
                    // Only ships whose bounding circle is not fully inside the perimeter are
                    // processed.
                    if (!curPerimeter.Contains(ship.Physics.WorldBoundingCircle))
                    {
                        // Hits are queued and applied before eligible parts are recomputed, so
                        // each new round picks from the healthiest parts after the earlier damage.
                        using var partsToDamage = TempList<Part>.Alloc();

                        void _DamageParts()
                        {
                            foreach (var part in partsToDamage)
                            {
                                var worldLoc = ship.Physics.TransformShapeToWorld(part.LocalPhysicalCenter);
                                float dist = worldLoc.DistanceTo(curPerimeter);
                                // For example, 0.01 + 0.001 × 50 units gives 0.06, which on a part
                                // with MaxHealth 200 is Ceiling(12) = 12 damage.
                                float percent = Rules.PerimeterDamageFractionPerTick +
                                                Rules.PerimeterDamageFractionPerTickPerDistance * dist;
                                part.OnHit((int)Mathx.Ceiling(percent * part.Rules.MaxHealth));
                            }

                            partsToDamage.Clear();
                        }

                        using (var eligibleParts = TempList<Part>.Alloc())
                        {
                            // The hit budget is the chance times the part count. With 0.05 × 30 =
                            // 1.5, the first pass always hits and the second hits with probability
                            // 0.5.
                            for (float numHits = Rules.PerimeterDamageChancePerTick * ship.Parts.Count; numHits > 0f; numHits--)
                            {
                                if (eligibleParts.Count == 0)
                                {
                                    _DamageParts();
                                    _GetEligibleParts(ship, eligibleParts);
                                }

                                if (numHits > 1f || Sim.Rand.Single() < numHits)
                                {
                                    int partIndex = Sim.Rand.Int32(0, eligibleParts.Count - 1);
                                    var part      = eligibleParts[partIndex];
                                    // Removing the picked part means it is hit at most once per
                                    // eligible round.
                                    eligibleParts.RemoveAt(partIndex);

                                    var worldLoc = ship.Physics.TransformShapeToWorld(part.LocalPhysicalCenter);
                                    // A picked part whose centre is inside the perimeter uses up
                                    // the hit without taking damage.
                                    if (!curPerimeter.Contains(worldLoc))
                                    {
                                        partsToDamage.Add(part);
                                    }
                                }
                            }
                        }

                        // Applies any hits queued since the last refill.
                        _DamageParts();
                    }
                }
            }
        }

        public override void ClampAIDestination(Ship ship, ref Vector2D avoidanceLoc)
        {
            if (GameMode.InitialPerimeter == null) return;
            var perimeterCircle = GetPerimeterCircle();
            // The radius shrinks by twice the ship's bounding radius, with a floor of 0. A radius
            // of 1000 and a bounding radius of 50 give 900.
            perimeterCircle.Radius = Halfling.Mathx.Max(perimeterCircle.Radius - ship.Parts.BoundingRadius * 2, 0f);
            avoidanceLoc = perimeterCircle.ClampPoint(avoidanceLoc);
        }

        /// <summary>
        /// When there is a perimeter, the AI only attacks targets that overlap the current perimeter.
        /// </summary>
        public override bool AllowAIToAttack(Ship sourceShip, Ship targetShip) => GameMode.InitialPerimeter == null || GetPerimeterCircle().IntersectsWith(targetShip.Physics.WorldBoundingCircle);

        /// <summary>
        /// Yields nothing when there is no perimeter.
        /// </summary>
        public override IEnumerable<Rect> GetMinimapViewRects()
        {
            if (GameMode.InitialPerimeter != null)
            {
                yield return GetPerimeterCircle().BoundingRect;
            }
        }

        public override void DrawMinimapObjects()
        {
            if (_minimapPerimeterRenderer != null)
            {
                var perimeterCircle = GetPerimeterCircle();
                // The radius is refreshed on every draw so the minimap follows the shrink.
                _minimapPerimeterRenderer.InnerRadius = perimeterCircle.Radius;
                _minimapPerimeterRenderer.Draw(App.Graphics, perimeterCircle.Center, Color.White);
            }
        }

        public override string GetShipMouseOverText(Ship ship, int fontSize)
        {
            // When the player has a name, it is XML-escaped and appended on a new line at the
            // given font size.
            string playerName = GameMode.GetPlayerName(ship.Metadata.PlayerIndex);
            return
                playerName == null
                    ? base.GetShipMouseOverText(ship, fontSize)
                    : base.GetShipMouseOverText(ship, fontSize) +
                      $"\n<nostyle><s{fontSize}>{StringTools.EscapeForXml(playerName)}</s{fontSize}></nostyle>";
        }

        private Circle GetPerimeterCircle()
        {
            // Nullable's Value is a copy, so scaling the radius leaves InitialPerimeter unchanged.
            // For example, a radius of 1000 with 300 of 1200 remaining gives 250.
            var perimeter = GameMode.InitialPerimeter.Value;
            if (HasShrinkingPerimeter())
            {
                if (TimeRemaining != null && _totalTime != null)
                {
                    perimeter.Radius *= TimeRemaining.Value / _totalTime.Value;
                }
            }

            return perimeter;
        }

        private void OnDrawPerimeter(object sender, EventArgs e)
        {
            var curPerimeter = GetPerimeterCircle();
            // The perimeter is drawn only when the view extends past it.
            if (!curPerimeter.Contains(Sim.WorldViewRect))
            {
                _perimeterRenderer.InnerRadius = curPerimeter.Radius;
                _perimeterRenderer.Draw(App.Graphics, curPerimeter.Center, Color.White);
            }
        }
    }
}
