/*
 * Defines the tuning data and the follow command that brings a ship up to a gate ship before an
 * FTL jump. The command builds on the base follow behaviour, and its constructor picks a follow
 * radius and a rotation relative to the gate. IsValid drops the command once the ship has no FTL
 * drives. For a confirmed human-player command, it is also dropped once the confirmed route no
 * longer leads first to the gate's destination. EffectsActivated sets that destination when it is
 * not already the next stop, and while the ship adjusts position the icon reports FTL readiness
 * instead of the base icon.
 */
using Garvetix.Ships.Commands;
using Garvetix.Simulation;
using Garvetix.Ships.Special;
using Garvetix.Graphics;
using Garvetix.Simulation.Overlays;
using Garvetix.Game.Multiplayer;
using Garvetix.GalaxyMap;
using Halfling;
using Halfling.Input;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;

namespace Garvetix.Ships.Commands {

    /// <summary>
    /// The command reads these rules through GameApp.Rules.Commands.FtlGateJump. Only the two
    /// PortableHash fields feed the portable hash; the rest are visual settings such as the icon,
    /// colour and course-line look.
    /// </summary>
    [ReflectiveSerialization(Explicit = true), ReflectivePortableHashing(Explicit = true)]
    class FtlGateJumpCommandRules : BaseFollowCommandRules {
        [Serialize]
        public ISprite FtlReadinessIcon;
        [Serialize, PortableHash]
        public float DefaultDistRadiusFactor;
        [Serialize, PortableHash]
        public float DestinationSeparationRadiusFactor;
        [Serialize]
        public Color CommandColor;
        [Serialize]
        public CappedLine CourseLine;
        [Serialize]
        public float CourseLinePulseInterval;
        [Serialize]
        public Color CourseLinePulseColorFactor;
        [Serialize]
        public float CourseLineUOffsetSpeed;
    }


    /// <summary>
    /// Command given to a ship when assigning it to jump through a gate.
    /// </summary>
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "FtlGateJump")]
    class FtlGateJumpCommand : BaseFollowCommand {
        
        /// <summary>
        /// Hides the base Rules with this command's own rules object, so members here reach the
        /// gate-specific fields.
        /// </summary>
        public new FtlGateJumpCommandRules Rules => GameApp.Rules.Commands.FtlGateJump;

        /// <summary>
        /// What the ship steers round; any flag turns the follow's avoidance on.
        /// </summary>
        [Serialize(Optional = true)]
        public CollisionAvoidanceFlags CollisionAvoidanceFlags { get; set; }

        /// <summary>
        /// The jump waits until the ship's crew are back aboard.
        /// </summary>
        [Serialize(Optional = true)]
        public bool WaitForCrew { get; set; }
        public override bool MustBeOnlyCommand => true;

        /// <summary>
        /// Whether the ship is adjusting its position in preparation to jump through the gate.
        /// </summary>
        public bool PreparingToJump => _adjustingPosition;

        // The map node that the target gate leads to
        public MapNode? DestinationNode => FtlGate.GetGate(Target)?.DestinationNode;


        public FtlGateJumpCommand(Ship commandedShip, CommandID id, Ship target, CollisionAvoidanceFlags collisionAvoidance = CollisionAvoidanceFlags.All, bool isTentative = false, bool waitForCrew = false)
            : base(commandedShip, id, target, collisionAvoidance != CollisionAvoidanceFlags.None, isTentative) {
            CollisionAvoidanceFlags = collisionAvoidance;
            WaitForCrew = waitForCrew;
            // By default it'll stay at its current distance to the gate ship, but no farther out than the distance given by DefaultDistRadiusFactor
            var defaultDist = commandedShip.WorldBoundingRadius + target.WorldBoundingRadius + Rules.DefaultDistRadiusFactor * Mathx.Max(commandedShip.WorldBoundingRadius, target.WorldBoundingRadius);
            // Worked example: radii 10 and 30 with a factor of 0.5 give 10 + 30 + 0.5 * 30 = 55. A
            // ship 80 away is drawn in to 55, while a ship 40 away keeps 40.
            FollowRadius = Mathx.Min(defaultDist, commandedShip.DetWorldCenter.DistanceTo(Target.DetWorldCenter));
            // Stores the gap between the gate's and the ship's flight directions as the rotation,
            // applied in TargetRotationRelative mode.
            Rotation = target.FlightDirection - commandedShip.FlightDirection;
            RotationMode = FollowRotationMode.TargetRotationRelative;
        }


        [GenericConstructor]
        public FtlGateJumpCommand(GenericSerialReader reader) : base(reader) {
        }
        

        public override bool IsValid() {
            // Without FTL drives the command is invalid, even if the base follow is still valid.
            if (!base.IsValid() || !Ship.Ftl.HasFtlDrives)
                return false;

            // The route check applies only to confirmed commands on human-player ships with a
            // game. GetFirstNodeInPathTo gives the next node toward the confirmed destination. The
            // command fails when no destination is confirmed or when that next node isn't the
            // gate's destination.
            if (IsConfirmed && Ship.IsHumanPlayerShip && Game != null) {
                // Is the player still taking this route?
                if (Game.DestinationMapNode.Confirmed == null || Game.Map.Nodes.GetFirstNodeInPathTo(Game.DestinationMapNode.Confirmed, true) != DestinationNode)
                    return false;
            }

            return true;
        }

        public override void GetWorldDestinations(List<(Vector2, Direction, Time, Color)> dests, Vector2 origin) {
            // When an adjustment command exists, its destinations are drawn instead of this
            // command's. The cast requires the adjustment to be an FtlGateJumpCommand.
            if (AdjustmentCommand != null) {
                ((FtlGateJumpCommand)AdjustmentCommand).GetWorldDestinations(dests, origin);
                return;
            }
            // Otherwise one entry is added: the visual position and facing derived from the ship's
            // current center, with PlayerTimeGiven and the command colour.
            GetVisualDestination(Ship.WorldCenter, out var shipPos, out var shipDir);
            dests.Add((shipPos, shipDir, PlayerTimeGiven, GetCommandColor()));
        }

        public override bool TryGetIconInfo(out ISprite? icon, out float value, out IconValueMode mode) {
            // Outside the preparation phase the base icon is used. During it, the icon shows
            // FtlReadinessProgress as a percentage.
            if (!PreparingToJump)
                return base.TryGetIconInfo(out icon, out value, out mode);
            icon = Rules.FtlReadinessIcon;
            value = Ship.Ftl.FtlReadinessProgress;
            mode = IconValueMode.Percentage;
            return true;
        }

        protected override void EffectsActivated() {
            base.EffectsActivated();
            // Only human-player ships with a game change the shared destination. If the confirmed
            // destination already routes first through the gate's destination, no new MPValue is
            // assigned.
            if (Ship.IsHumanPlayerShip && Game != null) {
                var dest = DestinationNode;
                // Make sure our target's destination is also the destination to go to next.
                if (dest != null && !_IsDestinationSet())
                    Game.DestinationMapNode = new MPValue<MapNode?>(dest);

                bool _IsDestinationSet() {
                    return Game.DestinationMapNode.Confirmed != null
                        && Game.Map.Nodes.GetFirstNodeInPathTo(Game.DestinationMapNode.Confirmed, true) == dest;
                }
            }
        }

        protected override Direction GetTargetIntendedRotation() => Target.DetRotation;
        protected override Direction GetTargetIntendedVisualRotation() => Target.Rotation;

        protected override Color GetCommandColor() => Rules.CommandColor;

        protected override BaseFollowCommandRules GetBaseFollowCommandRules() => Rules;

        /// <summary>
        /// A world-relative follow angle is used when the input state differs from the setting, so
        /// the input flips the preference. It is also used whenever the target is out of sight of
        /// the ship's team.
        /// </summary>
        protected override bool PreferWorldRelativeFollowAngle() => (bool)Garvetix.Input.Inputs.Game.WorldRelativeFollowAngle != Settings.PreferWorldRelativeFollowAngle || !Target.IsWithinSightOfTeam(Ship.Metadata.Team);

        /// <summary>
        /// Orbit mode is never used for a gate jump.
        /// </summary>
        protected override bool ShouldUseOrbitMode() => false;

        protected override Command CloneSubclass(CommandID newID) {
            // The clone passes isTentative as false and leaves waitForCrew at its default, so
            // WaitForCrew comes from the initializer. The initializer also overwrites the radius
            // and rotation the constructor computed, keeping the original's follow settings.
            return new FtlGateJumpCommand(Ship, newID, Target, CollisionAvoidanceFlags, false) {
                FollowRadius = FollowRadius,
                FollowAngle = FollowAngle,
                UseWorldRelativeFollowAngle = UseWorldRelativeFollowAngle,
                Rotation = Rotation,
                RotationMode = RotationMode,
                RotationTarget = RotationTarget,
                CollisionAvoidanceFlags = CollisionAvoidanceFlags,
                WaitForCrew = WaitForCrew
            };
        }
    }
}
