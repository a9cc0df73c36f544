using System;
using Garvetix.Input;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Input;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

#nullable enable
namespace Garvetix.Ships.Commands;

/// <summary>
/// An order to fight a ship: the attacker keeps at an edge-to-edge distance from the target along
/// a follow angle, turned (by default) to face it, and its weapons fall back to this target when
/// they have none of their own. The AI's tactics modules pick the distance, angle and rotation.
/// </summary>
[ReflectiveSerialization(Explicit = true), SerialDerivedType(TypeName = "Attack")]
internal class AttackCommand : BaseFollowCommand, IAttackCommand
{
    public new AttackCommandRules Rules => GameApp.Rules.Commands.Attack;

    /// <summary>
    /// Set for an attack the ship's formation goes into together: the followers in formation
    /// match their arrival with it.
    /// </summary>
    public bool WalkInPerfectFormation
    {
        get => MatchArrivalTimesOfFormationFollowers;
        set => MatchArrivalTimesOfFormationFollowers = value;
    }

    /// <summary>
    /// The attack comes from the far side: the preferred angle is turned by half a turn.
    /// </summary>
    [Serialize(Optional = true)]
    public bool FollowReversed { get; set; }

    /// <summary>
    /// Taken off the preferred attack angle (a flanking offset).
    /// </summary>
    [Serialize(Optional = true)]
    public Angle FollowAltAngle { get; set; }

    /// <summary>
    /// Starts at the target's edge plus the ship's own radius, facing the target (rotation 0 in
    /// follow-angle mode), from wherever the ship is now.
    /// </summary>
    public AttackCommand(Ship ship, CommandID id, Ship target, bool collisionAvoidance, bool isTentative, bool walkInPerfectFormation)
        : base(ship, id, target, collisionAvoidance, isTentative)
    {
        EdgeToEdgeFollowRadius = ship.Parts.BoundingRadius;
        RotationMode = FollowRotationMode.FollowAngleRelative;
        Rotation = Direction.Zero;
        WalkInPerfectFormation = walkInPerfectFormation;
    }

    /// <summary>
    /// For the orders the simulation gives itself (AI): confirmed at once; any avoidance flag
    /// turns avoidance on.
    /// </summary>
    public AttackCommand(Ship ship, CommandID id, Ship target, CollisionAvoidanceFlags collisionAvoidance = CollisionAvoidanceFlags.All)
        : this(ship, id, target, collisionAvoidance != CollisionAvoidanceFlags.None, false, false)
    {
    }

    [GenericConstructor]
    protected AttackCommand(GenericSerialReader reader)
        : base(reader)
    {
    }

    public override void GetIntegrityHash(Garvetix.Game.Multiplayer.IntegrityHash iHash)
    {
        base.GetIntegrityHash(iHash);
        FollowReversed.GetIntegrityHash(iHash);
        ((float)FollowAltAngle).GetIntegrityHash(iHash);
    }

    /// <summary>
    /// The order lapses too once this ship may no longer attack the target (it surrendered, or the
    /// two made peace).
    /// </summary>
    public override bool IsValid()
    {
        return base.IsValid() && Target.CanBeAttackedBy(Ship, false);
    }

    public override void GetWorldDestinations(System.Collections.Generic.List<(Vector2, Direction, Halfling.Timing.Time, Color)> dests, Vector2 origin)
    {
        if (AdjustmentCommand != null)
        {
            AdjustmentCommand.GetWorldDestinations(dests, origin);
            return;
        }
        GetVisualDestination(origin, out var loc, out var rot);
        dests.Add((loc, rot, PlayerTimeGiven, GetCommandColor()));
    }

    /// <summary>
    /// Tries <paramref name="rotationsToCheck"/> rotations evenly round the turn (follow-angle
    /// relative: 0 faces the target) at the current distance and angle, and takes the one where
    /// the weapons that count toward firepower bring the most rating onto the target; the current
    /// rotation is left only for one better by the switch threshold factor.
    /// </summary>
    public void SetBestAttackRotation(bool checkLOS, bool useIdealRange, int rotationsToCheck, float switchThresholdFactor)
    {
        if (rotationsToCheck <= 0)
            return;
        var worldFollowAngle = GetWorldFollowAngle();
        var currentRot = Rotation ?? Direction.Zero;
        var best = currentRot;
        var bestScore = ScoreAttackPlacement(FollowRadius, worldFollowAngle, currentRot, checkLOS, useIdealRange);
        var currentScore = bestScore;

        for (int i = 0; i < rotationsToCheck; i++)
        {
            var rot = (Direction)(Mathx.TwoPi * i / rotationsToCheck);
            var score = ScoreAttackPlacement(FollowRadius, worldFollowAngle, rot, checkLOS, useIdealRange);
            if (score > bestScore)
            {
                best = rot;
                bestScore = score;
            }
        }

        if (bestScore > currentScore * switchThresholdFactor)
        {
            RotationMode = FollowRotationMode.FollowAngleRelative;
            Rotation = best;
        }
    }

    /// <summary>
    /// Like <see cref="SetBestAttackRotation"/>, over every distance at which one of the weapons
    /// that count toward firepower has its ideal range as well. With
    /// <paramref name="keepWithinSight"/> the distance never takes the target out of the ship's
    /// sight.
    /// </summary>
    public void SetBestAttackRadiusAndRotation(bool checkLOS, bool useIdealRange, int rotationsToCheck, float switchThresholdFactor, bool keepWithinSight)
    {
        if (rotationsToCheck <= 0)
            return;
        var worldFollowAngle = GetWorldFollowAngle();
        var ownRadius = Ship.Parts.BoundingRadius;
        var targetRadius = TargetRadius;
        var maxEdgeDist = keepWithinSight ? Ship.Sensors.SightRadius - ownRadius * 2 - targetRadius : float.MaxValue;

        var currentRot = Rotation ?? Direction.Zero;
        var bestRadius = EdgeToEdgeFollowRadius;
        var bestRot = currentRot;
        var bestScore = ScoreAttackPlacement(FollowRadius, worldFollowAngle, currentRot, checkLOS, useIdealRange);
        var currentScore = bestScore;

        foreach (var weapon in Ship.Weapons.OperationalWeapons)
        {
            if (!weapon.ShouldEstimateFirepower)
                continue;
            // The weapon's range from its place on the ship, less the ship's own radius, is the
            // gap at which the target's edge sits at that range.
            var edgeDist = Mathx.Min(weapon.GetStandardIdealRange(targetRadius) - ownRadius, maxEdgeDist);
            if (edgeDist < 0)
                edgeDist = 0;
            var followRadius = edgeDist + ownRadius + targetRadius;
            for (int i = 0; i < rotationsToCheck; i++)
            {
                var rot = (Direction)(Mathx.TwoPi * i / rotationsToCheck);
                var score = ScoreAttackPlacement(followRadius, worldFollowAngle, rot, checkLOS, useIdealRange);
                if (score > bestScore)
                {
                    bestScore = score;
                    bestRadius = edgeDist;
                    bestRot = rot;
                }
            }
        }

        if (bestScore > currentScore * switchThresholdFactor)
        {
            EdgeToEdgeFollowRadius = bestRadius;
            RotationMode = FollowRotationMode.FollowAngleRelative;
            Rotation = bestRot;
        }
    }

    /// <summary>
    /// The firepower rating the ship would bring onto the target standing at
    /// <paramref name="followRadius"/> along <paramref name="worldFollowAngle"/> with the
    /// follow-angle relative <paramref name="rotation"/>.
    /// </summary>
    private float ScoreAttackPlacement(float followRadius, Direction worldFollowAngle, Direction rotation, bool checkLOS, bool useIdealRange)
    {
        var targetLoc = Target.Physics.WorldCenter;
        var shipLoc = targetLoc + Vector2.FromAngle(worldFollowAngle) * followRadius;
        var shipRot = -rotation + worldFollowAngle + MathF.PI;

        // The target in the ship's own space, where the ship's centre is its parts' centre.
        var localTarget = Ship.Parts.LocalCenter + (targetLoc - shipLoc).Transform((Direction)(-(float)shipRot));
        var localCircle = new Circle(localTarget, TargetRadius);
        float? idealRadius = useIdealRange ? TargetRadius : null;

        var score = 0f;
        foreach (var weapon in Ship.Weapons.OperationalWeapons)
        {
            if (weapon.ShouldEstimateFirepower && weapon.IsInCoverage(localCircle, checkLOS, idealRadius))
                score += weapon.Rules.AIFirepowerRating.GetValue(weapon.Part);
        }
        return score;
    }

    protected override Command CloneSubclass(CommandID newID)
    {
        return new AttackCommand(Ship, newID, Target, CollisionAvoidance, false, WalkInPerfectFormation)
        {
            EdgeToEdgeFollowRadius      = EdgeToEdgeFollowRadius,
            FollowAngle                 = FollowAngle,
            UseWorldRelativeFollowAngle = UseWorldRelativeFollowAngle,
            Rotation                    = Rotation,
            RotationMode                = RotationMode,
            RotationTarget              = RotationTarget,
            FollowReversed              = FollowReversed,
            FollowAltAngle              = FollowAltAngle,
        };
    }

    protected override void AddWidgets()
    {
        base.AddWidgets();
        AddWidget(new FocusWidget(Rules.FocusWidget, this));
    }

    protected override BaseFollowCommandRules GetBaseFollowCommandRules()
        => Rules;

    protected override Color GetCommandColor()
        => Settings.GetCurrentEnemyColor();

    /// <summary>
    /// The enemy's turns aren't known ahead, so its actual rotation is used.
    /// </summary>
    protected override Direction GetTargetIntendedRotation()
        => Target.Physics.Rotation;

    protected override Direction GetTargetIntendedVisualRotation()
        => Target.Rotation;

    protected override bool PreferWorldRelativeFollowAngle()
        => (bool)Inputs.Game.ShipRelativeAttackAngle == Settings.PreferShipRelativeAttackAngle || !Target.IsWithinSightOfTeam(Ship.Metadata.Team);

    protected override bool ShouldUseOrbitMode()
        => true;

    /// <summary>
    /// Marks the target: a handle on the target ship itself.
    /// </summary>
    private class FocusWidget : CommandWidget
    {
        private readonly AttackCommand _command;

        public FocusWidget(CommandWidgetRules rules, AttackCommand command)
            : base(rules, command)
        {
            _command = command ?? throw new ArgumentNullException(nameof(command));
        }

        protected override Color GetColorFactor()
            => _command.GetCommandColor();

        protected override Vector2 GetWorldLocation(Vector2 origin)
            => _command.Target.WorldCenter;

        protected override Direction GetWorldRotation(Vector2 origin)
            => _command.Sim.Camera.WorldRotation;
    }
}
