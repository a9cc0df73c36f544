/*
 * Shows a stasis spawner as a map and minimap indicator. It picks icons, colours and sort order,
 * marks the FTL points the local player may jump to, and shows the jump fuel cost while an FTL
 * destination is being chosen. Activation registers the landmark in two static tables with weak
 * keys, one keyed by spawner and one by simulation, and GetLandmark and GetLandmarks read those
 * tables. Deactivation removes both entries and passes the spawner's reserved object ID and its
 * ship, if there is one, to the move-command replacement. Subclasses extend activation and
 * deactivation only through the third-level hooks, which run after registration and after removal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Garvetix.Game;
using Garvetix.Game.SelectionStates;
using Garvetix.Input;
using Garvetix.Modes.Career.Missions;
using Garvetix.Nebulas;
using Garvetix.Ships.Commands;
using Garvetix.Simulation;
using Garvetix.Simulation.Cameras;
using Garvetix.Simulation.Stasis;
using Halfling.Geometry;
using Halfling.Gui.Components.Text;
using Halfling.Graphics;
using Halfling.Gui.Components.Input;
using Halfling.Scene2D;
using Halfling.Serialization;

#nullable enable

namespace Garvetix.Ships.Special
{
    [ReflectiveSerialization(Explicit = true)]
    class StasisLandmark : ObjectIndicatorSource, IFocusTarget
    {
        /// <summary>
        /// Holds one landmark per spawner, and an entry disappears once its spawner is collected.
        /// ConditionalWeakTable.Add throws if the spawner already has a landmark.
        /// </summary>
        static readonly ConditionalWeakTable<StasisSpawner, StasisLandmark> s_spawnerLandmarks =
            new ConditionalWeakTable<StasisSpawner, StasisLandmark>();

        /// <summary>
        /// Holds a per-simulation list that the first activation in that simulation creates;
        /// GetLandmarks hands this list out directly.
        /// </summary>
        static readonly ConditionalWeakTable<SimRoot, List<StasisLandmark>> s_simLandmarks =
            new ConditionalWeakTable<SimRoot, List<StasisLandmark>>();

        readonly ITextProvider? _name;
        readonly StasisLandmarkIcons? _customIcons;


        public StasisSpawner StasisSpawner { get; }

        [Serialize(Optional = true)]
        public bool IsFtlPoint { get; set; }

        public bool IsUsableFtlPointForLocalPlayer => IsUsableFtlPointFor(Game!.LocalPlayerIndex);

        [Serialize(Optional = true)]
        public bool IsDiscovered { get; set; }

        public override bool SuppressFutureAutoSlow => false;

        /// <summary>
        /// Custom icons divide the base size by the ship glow scale, so a base of 32 with a scale
        /// of 2 gives 16.
        /// </summary>
        public override float UISize
        {
            get
            {
                float baseSize = base.UISize;
                if (_customIcons is not null)
                    baseSize /= GameApp.Rules.Game.GameGui.ObjectIndicators.ShipIconGlowShipScale;
                return baseSize;
            }
        }

        public override bool IsEnemy =>
            Sim.Mode.AreEnemies(StasisSpawner.ObjectAllegiance, Game!.LocalPlayerIndex);

        public override Color Color
        {
            get
            {
                // A usable FTL point takes the FTL colour ahead of the enemy or neutral allegiance
                // colours.
                if (IsUsableFtlPointForLocalPlayer)
                    return Game!.Gui.Rules.FtlPointColor;

                bool isEnemy = Sim.Mode.AreEnemies(StasisSpawner.ObjectAllegiance, Game!.LocalPlayerIndex);
                return isEnemy ? Settings.GetCurrentEnemyColor() : Settings.GetCurrentNeutralColor();
            }
        }

        public override Direction IconRotation
        {
            get
            {
                if (_customIcons == null)
                    return base.IconRotation;

                // Turns the custom art so it follows the spawner's direction, taking off the art's
                // own flight direction and the camera's world rotation.
                Direction result =
                    StasisSpawner.Direction -
                    _customIcons.FlightDirection -
                    Sim.Camera.WorldRotation;
                return result;
            }
        }

        public override Color TextColor
        {
            get
            {
                // Keeps the hue, saturation and alpha of Color but sets value to 1, so the text
                // stays at full brightness even when the indicator colour is dark.
                Color.ToHSVA(out float h, out float s, out _, out float a);
                const double v = 1;
                return Color.FromHSVA(h, s, (float) v, a);
            }
        }

        public override int Sort
        {
            get
            {
                // While an FTL jump destination is being chosen, valid destinations get
                // int.MaxValue; every other case gets 1.
                bool useMaximumSort =
                    Game?.Gui.GetSelectionState() is LocalFtlJumpState &&
                    IsValidFtlDestinationForLocalPlayer();

                return useMaximumSort ? int.MaxValue : 1;
            }
        }

        public override bool ShowPulse =>
            Game!.Gui.GetSelectionState() is LocalFtlJumpState &&
            IsValidFtlDestinationForLocalPlayer();

        public override bool ShowOnMinimap => IsDiscovered;

        public override float? MinimapRadius => null;

        public override bool HasDefaultIcon => true;

        public override bool HasCustomIcon => true;

        public override ISprite MinimapSprite => GameApp.Rules.Game.GameGui.Minimap.NeutralPipSprite;

        public override CommandContext CommandContext => new CommandContext.StasisLandmarkContext(this);

        public StasisLandmark(StasisSpawner ss, ITextProvider name, StasisLandmarkIcons? icons, bool isFtlPoint)
        {
            if (ss is null)
                throw new ArgumentNullException(nameof(ss));

            StasisSpawner = ss;
            _name = name;
            _customIcons = icons;
            IsFtlPoint = isFtlPoint;
        }

        /// <summary>
        /// The indicator shows only once discovered, and it is never drawn off screen or pingable.
        /// </summary>
        public override bool? ShouldShowA(out bool allowOffScreen, out bool isPingable)
        {
            allowOffScreen = false;
            isPingable = false;
            return IsDiscovered;
        }

        public override void GetIcons(out ISprite normal, out ISprite highlighted,
            out ISprite pressed)
        {
            if (_customIcons != null)
            {
                normal = _customIcons.Normal;
                highlighted = _customIcons.Highlighted;
                pressed = _customIcons.Pressed;
                return;
            }

            ObjectIndicatorRules rules = GameApp.Rules.Game.GameGui.ObjectIndicators;
            // The FTL sprites need an FTL point outside every nebula whose strength reaches its
            // type's jump-prohibit threshold, and nebulas with no threshold never block. If Sim is
            // null, the `?? true` keeps the FTL sprites.
            if (IsFtlPoint &&
                (!Sim?.Nebulas.IsInside(StasisSpawner.Location,
                     nsi => nsi.TypeRules.ProhibitFtlJumpInThreshold is { } t &&
                            nsi.Strength >= t) ??
                 true))
            {
                normal = rules.FtlPointNormalSprite;
                highlighted = rules.FtlPointHighlightedSprite;
                pressed = rules.FtlPointPressedSprite;
            }
            else
            {
                normal = rules.NeutralShipDotNormalSprite;
                highlighted = rules.NeutralShipDotHighlightedSprite;
                pressed = rules.NeutralShipDotPressedSprite;
            }
        }

        /// <summary>
        /// The mark of the mission the landmark's spawner belongs to, tracked or not, at its
        /// offset from the icon's middle; nothing when it belongs to none.
        /// </summary>
        public override void DrawCustomIcon(GraphicsManager gfx, IntRect pixelRect, Rect uiScreenRect, Color colorScale, InputState inputState)
        {
            var association = StasisSpawner.GetMissionAssociation(Game, out _);
            if (association == MissionAssociation.None)
                return;
            var missions = GameApp.Rules.CareerMode.Gui.Missions;
            if (association == MissionAssociation.Tracked)
                DrawIconMark(gfx, missions.TrackedMissionLandmarkIcon, uiScreenRect.Center + missions.TrackedMissionLandmarkIconOffset, colorScale);
            else
                DrawIconMark(gfx, missions.UntrackedMissionLandmarkIcon, uiScreenRect.Center + missions.UntrackedMissionLandmarkIconOffset, colorScale);
        }

        public override string GetNonMouseoverText()
        {
            // Only during FTL jump selection, and only for a valid destination, does the text
            // become the total fuel cost for the jumping ships to reach this location, formatted
            // with the shortened flag.
            if (Game!.Gui.GetSelectionState() is LocalFtlJumpState jumpState && IsValidFtlDestinationForLocalPlayer())
            {
                int fuelCost =
                    Sim!.GetTotalFtlJumpFuelCost(jumpState.GetJumpingShips(WorldLocation), WorldLocation, out bool shortened);
                return fuelCost.ToXmlFuelCostString(shortened);
            }

            return base.GetNonMouseoverText();
        }

        public override void OnClicked()
        {
            Sim.Camera.ViewController.FocusOn(this, Inputs.Game.AppendSelection, playSound: true);
        }

        public override void OnFocusClicked()
        {
            Sim.Camera.ViewController.FocusOn(this, playSound: true);
        }

        /// <summary>
        /// Requires all four checks: the FTL point flag, no prohibiting nebula at the spawner,
        /// radar visibility for the player's team given IsDiscovered, and allegiance that is not
        /// hostile to the player. The radar check counts as false when Sim is null at that step.
        /// </summary>
        public bool IsUsableFtlPointFor(int playerIndex)
        {
            return
                IsFtlPoint &&
                !Sim.Nebulas.IsInside(StasisSpawner.Location,
                     nsi => nsi.TypeRules.ProhibitFtlJumpInThreshold is { } t && nsi.Strength >= t) &&
                (Sim?.Mode.IsLandmarkOnRadarOfTeam(
                     IsDiscovered,
                     Sim.Mode.GetTeamFromPlayerIndex(playerIndex)) ??
                 false) &&
                !Sim.Mode.AreEnemies(StasisSpawner.ObjectAllegiance, playerIndex);
        }

        protected sealed override void OnComponentActivated2()
        {
            // If this spawner already has a landmark, this call throws before the per-simulation
            // list is touched.
            s_spawnerLandmarks.Add(StasisSpawner, this);

            // Creates the simulation's list on first use.
            var landmarks = s_simLandmarks.GetValue(Sim, _ => new List<StasisLandmark>());
            landmarks.Add(this);

            OnComponentActivated3();
        }

        protected virtual void OnComponentActivated3()
        {
        }

        protected sealed override void OnComponentDeactivated2()
        {
            // Deactivating a landmark that is not in this simulation's list throws, and the
            // spawner table is left unchanged.
            if (!s_simLandmarks.TryGetValue(Sim, out List<StasisLandmark>? landmarks) ||
                !landmarks.Remove(this))
            {
                throw new Exception("StasisLandmark not registered with SimRoot.");
            }

            s_spawnerLandmarks.Remove(StasisSpawner);

            // Hands the reserved ID and the ship holding it to
            // MoveCommand.ReplaceMoveCommandsWith; nothing happens when no ship holds that ID.
            Ship? ship = Sim.Ships[StasisSpawner.ReservedObjectID];
            if (ship != null)
                MoveCommand.ReplaceMoveCommandsWith(StasisSpawner.ReservedObjectID, ship);

            OnComponentDeactivated3();
        }

        protected virtual void OnComponentDeactivated3()
        {
        }

        /// <summary>
        /// An empty selection, or one with no FTL drives, gives false even for a usable point.
        /// </summary>
        protected virtual bool IsValidFtlDestinationForLocalPlayer()
        {
            return IsUsableFtlPointForLocalPlayer &&
                   Sim.PlayerInput.SelectedCommandExecutableShips.Any(s => s.Ftl.HasFtlDrives);
        }

        /// <summary>
        /// Returns null when the spawner has no active landmark.
        /// </summary>
        public static StasisLandmark? GetLandmark(StasisSpawner spawner)
        {
            if (spawner is null)
                throw new ArgumentNullException(nameof(spawner));

            s_spawnerLandmarks.TryGetValue(spawner, out var ret);
            return ret;
        }

        public static IEnumerable<StasisLandmark> GetLandmarks(SimRoot sim, Func<StasisLandmark, bool>? condition = null)
        {
            if (sim is null)
                throw new ArgumentNullException(nameof(sim));

            // With no condition, callers get the live list itself, so they see later activations
            // and deactivations. Changing the list while it is being enumerated throws. With a
            // condition, the result is a lazy filter over that same list.
            if (s_simLandmarks.TryGetValue(sim, out var landmarks))
            {
                if (condition is null)
                    return landmarks;

                return landmarks.Where(condition);
            }
            return Enumerable.Empty<StasisLandmark>();
        }

        /// <summary>
        /// As a focus target, the landmark sits at its world location and never moves.
        /// </summary>
        Vector2 IFocusTarget.WorldCenter => WorldLocation;

        Vector2 IFocusTarget.WorldVelocity => Vector2.Zero;

        bool IFocusTarget.IsSignificant => true;

        /// <summary>
        /// Counts as present only in the scene that is its own simulation.
        /// </summary>
        bool IFocusTarget.ExistsInScene(SceneRoot scene) => Sim == scene;
    }
}
