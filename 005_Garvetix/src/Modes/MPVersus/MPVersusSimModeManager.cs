/*
 * Runs the versus-mode rules inside the simulation: an optional countdown clamped at zero, random
 * damage to ships beyond an optional perimeter, fog-of-war sight checks, and drawing of the
 * perimeter ring. The ring renderers are built in a one-time pre-input callback registered by
 * OnSimStarting, which also selects the starting fleet and frames the camera in a fresh game.
 * Dispose releases the renderers. The remaining time and the fog flag are serialized, while the
 * renderers are rebuilt on each start.
 */
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Localization;
using Garvetix.Ships;
using Garvetix.Ships.Parts;
using Garvetix.Simulation;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Pooling;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using System;
using System.Collections.Generic;
using System.Linq;

#nullable enable
namespace Garvetix.Modes.MPVersus
{
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "MPVersusMode")]
    internal class MPVersusSimModeManager : SimModeManager
    {
        /// <summary>
        /// Null means the match has no time limit. Otherwise FixedUpdate counts the value down and
        /// clamps it at zero.
        /// </summary>
        [Serialize] public Time? TimeRemaining { get; private set; }

        [Serialize] private readonly bool _fogOfWar;

        /// <summary>
        /// Not serialized. The renderer is built only if a perimeter exists when the sim starts, so
        /// null means there is nothing to draw.
        /// </summary>
        private CircleRenderer? _perimeterRenderer;
        private CircleRenderer? _minimapPerimeterRenderer;


        public MPVersusModeRules Rules => GameApp.Rules.VersusMode;

        /// <summary>
        /// The cast throws if Game.Mode is of some other non-null type.
        /// </summary>
        public MPVersusGameModeManager GameMode => (MPVersusGameModeManager)Game.Mode;


        public MPVersusSimModeManager(SimRoot sim, Time? timeLimit, bool fogOfWar)
            : base(sim)
        {
            // A zero or negative limit becomes null, so a limit of zero is treated the same as no
            // limit.
            this.TimeRemaining = timeLimit is { } limit && limit > Time.Zero
                ? timeLimit
                : null;
            _fogOfWar = fogOfWar;
        }


        /// <summary>
        /// The owning SimRoot comes from the serial operation already in progress. This manager is
        /// then set as the custom object of a nested operation while its own fields are read.
        /// </summary>
        [GenericConstructor]
        protected MPVersusSimModeManager(GenericSerialReader reader)
            : base(SerialState.CurrentOperation.GetCustomObject<SimRoot>())
        {
            using (var state = SerialState.BeginOperation())
            {
                state.SetCustomObject(this);
                reader.ReflectiveRead(this);
            }
        }


        /// <summary>
        /// Setting the fields to null makes a second call harmless and stops DrawMinimapObjects
        /// from using a disposed renderer.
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
            // Runs once, before the first input pass. The mouse position, scene and input
            // arguments go unused.
            Sim.AddOneTimePreInputCallback(delegate (Vector2D worldMousePos, SceneRoot scene, object? input)
            {
                if (GameMode.Perimeter is { } perimeter)
                {
                    _perimeterRenderer = new CircleRenderer(Rules.PerimeterCircle) {
                        InnerRadius = perimeter.Radius,
                    };
                    var uvRect = Rules.PerimeterCircle.UVRect;
                    // Stretches the texture width by the circle's circumference. For a width of 64
                    // and a radius of 1000, 64 × 2π × 1000 truncates to about 402,123.
                    uvRect.Width = (int)((uvRect.Width * 2f * (float)Math.PI) * _perimeterRenderer.InnerRadius);
                    _perimeterRenderer.UVRect = uvRect;
                    _minimapPerimeterRenderer = new CircleRenderer(Rules.MinimapPerimeterCircle) {
                        InnerRadius = _perimeterRenderer.InnerRadius,
                    };
                    _minimapPerimeterRenderer.UVRect = uvRect;
                    // The handler is subscribed only when a perimeter exists, which lets
                    // OnDrawPerimeter assume one.
                    Sim.Overlays.DrawingCustomOverlays += OnDrawPerimeter;
                }
                // Skipped for a loaded game, so its selection and camera are left untouched.
                if (!loaded)
                {
                    Rect? bounds = null;
                    // With a local team, only the local player's ships are selected; with team -1,
                    // every ship is. Bounds grows into the union of their bounding rects.
                    foreach (Ship ship in Game.PlayerState.LocalPlayerTeam != -1 ? (IEnumerable<Ship>)Sim.Ships.LocalPlayerShips : Sim.Ships)
                    {
                        Sim.PlayerInput.SelectedShips.Add(ship);
                        var shipBounds = ship.WorldBoundingCircle.BoundingRect;
                        bounds = bounds is { } b ? Rect.BoundRects(b, shipBounds) : shipBounds;
                    }
                    // With no ships, bounds stays null and the camera does not move.
                    if (bounds is { } r)
                    {
                        Sim.Camera.WorldLocation = r.Center;
                        Sim.Camera.ViewController.ZoomToFit(r.Size, true);
                    }
                }
            });
        }


        public override bool PlayerHasUnlimitedSight(int playerIndex)
        {
            // Sight is unlimited when fog is off, for player index -1, or for a player whose team
            // is -1.
            return !_fogOfWar || playerIndex == -1 || Game.GetPlayerTeam(playerIndex) == -1;
        }

        public override bool IsShipSignificant(Ship ship)
        {
            return ship.Metadata.PlayerIndex >= 0 && ship.Commands.HasCommandParts;
        }

        public override int GetAllegianceForReducedShip(Ship ship)
        {
            // Returns -3 for a ship with no crew. It also returns -3 for a ship with no command
            // parts whose weapons are all defensive-only, which includes a ship with no weapons,
            // since All is true on an empty set. Any other ship gets its owner's player index.
            return ship.Crew.Count == 0 || (!ship.Commands.HasCommandParts
                && ship.Weapons.All(w => w.Rules.IsDefensiveOnly)) ? -3
                : ship.Metadata.PlayerIndex;
        }

        public override void FixedUpdate()
        {
            if (TimeRemaining is { } timeRemaining)
            {
                // Subtracts one fixed interval divided by the clock scale factor. For example, a
                // 1/60 s interval at scale 2 takes 1/120 s off.
                TimeRemaining = timeRemaining - (Time)(Sim.FixedUpdater.Interval / (Time)Sim.Clock.ScaleFactor);
                if (TimeRemaining.Value < Time.Zero)
                    TimeRemaining = Time.Zero;
            }

            if (GameMode.Perimeter is { } perimeter)
            {
                foreach (var ship in Sim.Ships)
                {
                    // Ships whose bounding circle lies wholly inside the perimeter skip the
                    // per-part test.
                    if (!perimeter.Contains(ship.Physics.WorldBoundingCircle))
                    {
                        // Parts are gathered first and hit afterwards, so OnHit never runs while
                        // ship.Parts is being enumerated.
                        using var outsideParts = TempList<Part>.Alloc();
                        foreach (var part in ship.Parts)
                        {
                            Vector2D worldCenter = ship.Physics.TransformShapeToWorld(part.LocalPhysicalCenter);
                            // Because of short-circuiting, the random draw happens only for parts
                            // that are outside, so the number of draws depends on where the parts
                            // are.
                            if (!perimeter.Contains(worldCenter) && Sim.Rand.Single() < Rules.PerimeterDamageChancePerTick)
                            {
                                ((List<Part>)outsideParts).Add(part);
                            }
                        }
                        foreach (var part in (List<Part>)outsideParts)
                        {
                            // Damage is rounded up, so any positive fraction deals at least 1.
                            part.OnHit((int)Halfling.Mathx.Ceiling(Rules.PerimeterDamageFractionPerTick * part.Rules.MaxHealth));
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Yields nothing without a perimeter; otherwise yields the perimeter's bounding rect
        /// alone.
        /// </summary>
        public override IEnumerable<Rect> GetMinimapViewRects()
        {
            if (GameMode.Perimeter is {} perimeter)
            {
                yield return perimeter.BoundingRect;
            }
        }


        public override void DrawMinimapObjects()
        {
            // The renderer exists only if a perimeter was present at start, which is what the ! on
            // Perimeter relies on.
            _minimapPerimeterRenderer?.Draw(App.Graphics, GameMode.Perimeter!.Value.Center, Color.White);
        }


        public override string GetShipMouseOverText(Ship ship, int fontSize)
        {
            // The name line is appended only when GetPlayerName returns non-null. The name is
            // escaped for XML and wrapped in a size tag for the given font size.
            string? playerName = GameMode.GetPlayerName(ship.Metadata.PlayerIndex);
            if (playerName != null)
            {
                return base.GetShipMouseOverText(ship, fontSize)
                    + $"\n<nostyle><s{fontSize}>{StringTools.EscapeForXml(playerName)}</s{fontSize}></nostyle>";
            }
            return base.GetShipMouseOverText(ship, fontSize);
        }


        private void OnDrawPerimeter(object? sender, EventArgs e)
        {
            // The ring is not drawn while the whole world view rect lies inside the perimeter.
            if (!GameMode.Perimeter!.Value.Contains(Sim.WorldViewRect))
            {
                _perimeterRenderer!.Draw(App.Graphics, GameMode.Perimeter!.Value.Center, Color.White);
            }
        }
    }
}
