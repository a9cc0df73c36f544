/*
 * Keeps a ship at a set distance and bearing from another ship, works out where it should end up
 * and which way it should face, and draws and edits that order. The follow geometry is stored as
 * an edge-to-edge gap, an optional follow angle (either fixed in the world or relative to the
 * target's rotation) and an optional rotation whose meaning depends on RotationMode. Paired Get
 * and Set methods convert between that stored form and world directions, in simulation and visual
 * (interpolated) variants. Hold-click dragging, PointAt and the nested widgets write into these
 * properties, UpdateImpl drops a rotation target that has been lost, and the integrity hash covers
 * the serialized state.
 */
using System;
using Garvetix.Game.Multiplayer;
using Garvetix.Simulation;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.Input;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;

#nullable enable
namespace Garvetix.Ships.Commands;

[ReflectiveSerialization(Explicit = true)]
internal abstract partial class BaseFollowCommand : Command
{
    /// <summary>
    /// Serialized, so an in-progress position adjustment survives save and load; UpdateImpl copies
    /// it into _wasAdjustingPosition on each update.
    /// </summary>
    [Serialize(Optional = true)]
    protected bool _adjustingPosition;
    /// <summary>
    /// Value of _adjustingPosition as of the last UpdateImpl; GetCurrentIntendedRotation reads this
    /// snapshot rather than the live flag.
    /// </summary>
    protected bool _wasAdjustingPosition;

    [Serialize(Optional = true)]
    protected bool _adjustingRotation;
    private bool _handlingInput;

    /// <summary>
    /// Set by HoldClickAdjust once a drag has set the radius; not serialized.
    /// </summary>
    protected bool _hasManualFollowRadius;
    /// <summary>
    /// Set by PointAt; not serialized.
    /// </summary>
    protected bool _hasManualFollowRotation;

    [Serialize]
    public Ship Target { get; protected set; }

    /// <summary>
    /// The target's bounding radius, but 0 whenever the target is out of sight of this ship's team,
    /// so the order circle and FollowRadius shrink to ship-only sizes for hidden targets.
    /// </summary>
    public float TargetRadius {
        get {
            if (!Target.IsWithinSightOfTeam(Ship.Metadata.Team))
                return 0.0f;
            return Target.Parts.BoundingRadius;
        }
    }

    /// <summary>
    /// Center-to-center distance derived from the stored gap. With ship radius 10, a visible target
    /// of radius 20 and a gap of 50, the getter gives 80, and setting 100 stores a gap of 70.
    /// Because TargetRadius depends on visibility, the same stored gap gives a different
    /// FollowRadius when the target is hidden.
    /// </summary>
    public float FollowRadius {
        get { return EdgeToEdgeFollowRadius + Ship.Parts.BoundingRadius + TargetRadius; }
        set { EdgeToEdgeFollowRadius = value - Ship.Parts.BoundingRadius - TargetRadius; }
    }

    /// <summary>
    /// The serialized form of the follow distance; IsValid rejects the order once this becomes NaN
    /// or infinite.
    /// </summary>
    [Serialize(Optional = true)]
    public float EdgeToEdgeFollowRadius { get; set; }

    /// <summary>
    /// Null means no fixed bearing, so the ship follows from its current bearing relative to the
    /// target.
    /// </summary>
    [Serialize(Optional = true)]
    public Direction? FollowAngle { get; set; }

    /// <summary>
    /// When true, FollowAngle is an absolute world direction; otherwise it is added to the target's
    /// rotation.
    /// </summary>
    [Serialize(Optional = true)]
    public bool UseWorldRelativeFollowAngle { get; set; }

    [Serialize(Optional = true)]
    public FollowRotationMode RotationMode { get; set; } =
        FollowRotationMode.FollowAngleRelative;

    /// <summary>
    /// Null means the order sets no facing; otherwise it is read through RotationMode by
    /// GetWorldRotation and written by SetWorldRotation.
    /// </summary>
    [Serialize(Optional = true)]
    public Direction? Rotation { get; set; }

    [Serialize(Optional = true)]
    public ITarget? RotationTarget { get; set; }

    [Serialize(Optional = true)]
    public bool CollisionAvoidance { get; set; }

    /// <summary>
    /// Hides the base Rules with the follow rules supplied by the subclass; GetCommandRules returns
    /// this, so base code also gets them.
    /// </summary>
    public new BaseFollowCommandRules Rules {
        get { return GetBaseFollowCommandRules(); }
    }

    protected abstract Direction GetTargetIntendedRotation();
    protected abstract Direction GetTargetIntendedVisualRotation();

    protected abstract BaseFollowCommandRules GetBaseFollowCommandRules();

    /// <summary>
    /// Widgets are added here and in the deserializing constructor, so both paths build the same
    /// widget set.
    /// </summary>
    protected BaseFollowCommand(Ship ship, CommandID id, Ship target,
                                bool collisionAvoidance, bool isTentative)
        : base(ship, id, isTentative)
    {
        if (target == null)
            throw new ArgumentNullException("target");
        // A ship cannot follow itself, since that gives no distance or bearing to keep.
        if (target == ship)
            throw new InvalidOperationException("A ship can't target itself!");

        Target = target;
        CollisionAvoidance = collisionAvoidance;

        AddWidgets();
    }

    [GenericConstructor]
    protected BaseFollowCommand(GenericSerialReader reader) : base(reader)
    {
        AddWidgets();
    }

    /// <summary>
    /// Feeds the state into the hash in a fixed order. A null Rotation or a missing rotation target
    /// adds 0 in its slot, while a null FollowAngle adds nothing. The rotation target is identified
    /// by its world center and Target by its unique ID.
    /// </summary>
    public override void GetIntegrityHash(IntegrityHash iHash)
    {
        base.GetIntegrityHash(iHash);
        _adjustingPosition.GetIntegrityHash(iHash);
        _adjustingRotation.GetIntegrityHash(iHash);
        Target.UniqueID.GetIntegrityHash(iHash);
        EdgeToEdgeFollowRadius.GetIntegrityHash(iHash);

        if (FollowAngle != null)
            FollowAngle.Value.GetIntegrityHash(iHash);

        UseWorldRelativeFollowAngle.GetIntegrityHash(iHash);
        ((int) RotationMode).GetIntegrityHash(iHash);

        if (Rotation != null)
            Rotation.Value.GetIntegrityHash(iHash);
        else
            0.GetIntegrityHash(iHash);

        if (HasRotationTarget())
            RotationTarget!.WorldCenter.GetIntegrityHash(iHash);
        else
            0.GetIntegrityHash(iHash);
    }

    /// <summary>
    /// Valid only while the target still exists, is on this team's radar, and the gap is a finite
    /// number.
    /// </summary>
    public override bool IsValid()
    {
        return base.IsValid() && Target != null && Target.ExistsInSim(Sim) &&
               Target.IsWithinRadarOfTeam(Ship.Metadata.Team) && float.IsFinite(EdgeToEdgeFollowRadius);
    }

    public override (Vector2, Direction?) GetDestination()
    {
        GetDestination(out Vector2 destLoc, out Direction? destRot);
        return (destLoc, destRot);
    }


    /// <summary>
    /// Returns null once the target is gone. If the position was being adjusted as of the last
    /// update, the destination's own rotation is returned; otherwise the result is the bearing from
    /// the ship to its destination, taken relative to the ship's flight direction.
    /// </summary>
    public override Direction? GetCurrentIntendedRotation()
    {
        if (!Target.ExistsInSim(Sim))
        {
            return null;
        }

        if (_wasAdjustingPosition)
        {
            GetDestination(out var loc, out var destRot);
            return destRot;
        }

        GetDestination(out var dest, out var _);
        return Ship.Physics.WorldCenter.DirectionTo(dest) - Ship.FlightDirection;
    }

    /// <summary>
    /// A pending adjustment command takes priority, so the next order in a chain starts where the
    /// adjusted order will end.
    /// </summary>
    public override Vector2 GetNextCommandOrigin(Vector2 prevCommandOrigin)
    {
        if (AdjustmentCommand != null)
        {
            return AdjustmentCommand.GetNextCommandOrigin(prevCommandOrigin);
        }

        GetVisualDestination(prevCommandOrigin, out var loc, out var rot);
        return loc;
    }

    /// <summary>
    /// Turns a held click into a new follow radius and, when the pointer is far enough around the
    /// target from the ship, a new follow angle.
    /// </summary>
    public override void HoldClickAdjust(Vector2 worldMouseLoc, Vector2 screenMouseLoc,
                                         Vector2 originScreenMouseLoc)
    {
        // Before adjustment has started, drags that begin inside the target's circle, or that have
        // moved less than the pixel threshold times the UI scale, are ignored. Once AdjustingSince
        // is set this test is skipped, so the drag carries on freely.
        if (AdjustingSince == null
            && (worldMouseLoc.DistanceSquaredTo(Target.WorldCenter) < TargetRadius.Squared()
                || screenMouseLoc.DistanceSquaredTo(originScreenMouseLoc)
                < (Rules.RightClickAdjustPixelThreshold * GuiRoot.GlobalUIScale).Squared()))
        {
            return;
        }


        var targetLoc = Target.WorldCenter;
        // The setter subtracts both radii, so the pointer's distance from the target becomes the
        // center-to-center follow distance.
        FollowRadius = worldMouseLoc.DistanceTo(targetLoc);
        _hasManualFollowRadius = true;

        var worldRelAngle = targetLoc.DirectionTo(worldMouseLoc);

        // The angle threshold shrinks as the radius grows. With a threshold of 50, radius 100 and
        // camera scale 1, the pointer must be at least 0.5 radians from the ship's current bearing
        // to set an angle; anything closer clears FollowAngle, so the ship keeps its own bearing.
        if (worldRelAngle.AngularDistanceTo(targetLoc.DirectionTo(Ship.WorldCenter))
            >= Rules.RightClickSetsAngleThreshold / FollowRadius * Sim.Camera.UniformScale)
        {
            if (PreferWorldRelativeFollowAngle())
            {
                FollowAngle = worldRelAngle;
                UseWorldRelativeFollowAngle = true;
            }
            else
            {
                // Stored relative to the target's current world rotation, so the bearing turns
                // with the target.
                FollowAngle = worldRelAngle - Target.WorldRotation;
                UseWorldRelativeFollowAngle = false;
            }
        }
        else
        {
            FollowAngle = null;
        }

        OnHoldClickAdjusting(true);

        // Records the start time only on the first call that gets this far, which also turns off
        // the early-return test above.
        if (AdjustingSince == null)
        {
            var time = App.Clock.Time;
            AdjustingSince = time;
        }
    }

    /// <summary>
    /// Keeps the visual destination but faces the ship toward worldLoc. The direction, taken
    /// relative to the flight direction, is written back into Rotation for the current
    /// RotationMode.
    /// </summary>
    public void PointAt(Vector2 worldLoc)
    {
        GetVisualDestination(Ship.WorldCenter, out var destLoc, out var destRot);
        var rot = destLoc.DirectionTo(worldLoc) - Ship.FlightDirection;

        GetVisualDestination(Ship.WorldCenter, out var origLoc, out var origDestRot);

        SetWorldVisualRotation(GetWorldVisualFollowAngle(), origLoc, rot);
        _hasManualFollowRotation = true;
    }

    public override bool AlreadySatisfiesContext(CommandContext context)
    {
        return context is CommandContext.ShipContext ctx && ctx.Target == Target;
    }

    /// <summary>
    /// Outside a serialization operation, a rotation target that no longer exists or is off radar
    /// is cleared when effects activate.
    /// </summary>
    protected override void EffectsActivated()
    {
        base.EffectsActivated();

        if (RotationTarget != null && SerialState.CurrentOperation == null)
        {
            if (!HasRotationTarget())
                RotationTarget = null;
        }
    }

    /// <summary>
    /// Adds one deleter, one mover and four rotators at ship-relative up, right, left and down;
    /// subclasses can override this to add more.
    /// </summary>
    protected virtual void AddWidgets()
    {
        AddWidget(new DeleterWidget(Rules.DeleterWidget, this));
        AddWidget(new MoverWidget(Rules.MoverWidget, this));
        AddWidget(new RotatorWidget(Rules.RotatorWidget, this, Direction.Up));
        AddWidget(new RotatorWidget(Rules.RotatorWidget, this, Direction.Right));
        AddWidget(new RotatorWidget(Rules.RotatorWidget, this, Direction.Left));
        AddWidget(new RotatorWidget(Rules.RotatorWidget, this, Direction.Down));
    }


    protected override void UpdateImpl(ref Command? replacementCommand)
    {
        base.UpdateImpl(ref replacementCommand);

        // The snapshot is taken after the base update on each tick.
        _wasAdjustingPosition = _adjustingPosition;

        // A lost rotation target is cleared first, so that SetWorldRotation takes a branch that
        // does not need a target. Rotation is then rebuilt from the ship's current physics
        // rotation, so the stored facing matches where the ship points now.
        if (RotationTarget != null && !HasRotationTarget())
        {
            RotationTarget = null;
            SetWorldRotation(GetWorldFollowAngle(), Ship.Physics.Rotation);
        }
    }

    /// <summary>
    /// Draws the order with <see cref="BaseFollowCommandRules"/>: the path from
    /// <paramref name="origin"/> to the destination and on to the target, the circle round the
    /// target (shrinking over CircleDuration once the order is given), the ship's ghost at the
    /// destination and its facing there (toward the rotation target when there is one), then
    /// <see cref="DrawExtraUnderlays"/>. The ghost blinks and fades as
    /// <see cref="Command.DrawOrderGhost"/> says.
    /// </summary>
    protected override void DrawUnderlayImpl(Vector2 origin, Vector2 worldMouseLoc,
                                             float cameraScale, float pixelToWorldScale, bool isPending)
    {
        var rules = GetBaseFollowCommandRules();
        var color = GetCommandColor();
        GetVisualDestination(origin, out var destLoc, out var destRot);

        rules.MovePathLine.Draw(origin, destLoc, color, Mathx.Pow(cameraScale, rules.MovePathLineCamScaleExponent));
        rules.TargetPathLine.Draw(destLoc, Target.WorldCenter, color, Mathx.Pow(cameraScale, rules.TargetPathLineCamScaleExponent));

        DrawOrderCircle(rules.Circle, Target.WorldCenter, TargetRadius + rules.CircleAddedRadius, rules.CircleShrinkFromFactor,
                        rules.CircleDuration, color, cameraScale);
        DrawOrderGhost(destLoc, destRot, rules.GhostColorFactor, rules.GhostBlinkColorFactor, rules.BlinkInterval, rules.BlinkCount,
                       rules.FadeMinDistance, rules.FadeMaxDistance, rules.FadeMinAngle, rules.FadeMaxAngle);

        // Without a live rotation target, the facing line runs one ship bounding radius out from
        // the destination, along destRot plus the flight direction.
        var facing = HasRotationTarget()
            ? RotationTarget!.WorldCenter
            : destLoc + Vector2.FromAngle(destRot + Ship.FlightDirection) * Ship.WorldBoundingRadius;
        rules.RotationTargetLine.Draw(destLoc, facing, color, cameraScale);

        DrawExtraUnderlays(origin, worldMouseLoc, cameraScale, pixelToWorldScale, isPending, destLoc, destRot);
    }

    protected virtual void DrawExtraUnderlays(Vector2 origin, Vector2 worldMouseLoc,
                                              float cameraScale, float pixelToWorldScale,
                                              bool isPending, Vector2 destLoc, Direction destRot)
    {
    }

    /// <summary>
    /// Simulation-side follow bearing. FollowAngle is used when it is world-relative, or when the
    /// target is present and visible; otherwise the result is the current physics bearing from the
    /// target to the ship. overrideTargetRotation replaces the target's intended rotation for
    /// target-relative angles.
    /// </summary>
    protected Direction GetWorldFollowAngle(Direction? overrideTargetRotation = null)
    {
        if (FollowAngle != null
            && (UseWorldRelativeFollowAngle
                || Target.ExistsInSim(Sim)
                    && Target.IsWithinSightOfTeam(Ship.Metadata.Team)))
        {
            if (UseWorldRelativeFollowAngle)
                return FollowAngle.Value;

            return FollowAngle.Value
                   + (overrideTargetRotation ?? GetTargetIntendedRotation());
        }

        return Target.Physics.WorldCenter.DirectionTo(Ship.Physics.WorldCenter);
    }

    /// <summary>
    /// Makes the same choice as GetWorldFollowAngle, but uses drawn positions and the target's
    /// visual rotation, for drawing and widgets.
    /// </summary>
    protected Direction GetWorldVisualFollowAngle(Direction? overrideTargetRotation = null)
    {
        if (FollowAngle != null
            && (UseWorldRelativeFollowAngle
                || Target.ExistsInSim(Sim)
                  && Target.IsWithinSightOfTeam(Ship.Metadata.Team)))
        {
            if (UseWorldRelativeFollowAngle)
                return FollowAngle.Value;

            return FollowAngle.Value
                   + (overrideTargetRotation ?? GetTargetIntendedVisualRotation());
        }

        return Target.WorldCenter.DirectionTo(Ship.WorldCenter);
    }

    /// <summary>
    /// Converts the stored Rotation to a world direction. In FollowAngleRelative with no rotation
    /// target, world = followAngle + PI − Rotation, which SetWorldRotation inverts: with
    /// followAngle 0 and a desired world rotation of PI/2, Rotation is stored as PI/2 and read back
    /// as PI/2. With a live rotation target, the angle is measured from the bearing to that target
    /// instead.
    /// </summary>
    private Direction? GetWorldRotation(Direction worldFollowAngle, Vector2 worldDest,
                                        Direction? overrideTargetRot = null)
    {
        if (Rotation == null)
            return null;

        switch (RotationMode)
        {
            case FollowRotationMode.WorldRelative:
                return Rotation.Value;
            case FollowRotationMode.FollowAngleRelative
                when HasRotationTarget():
                return Ship.Physics.WorldCenter.DirectionTo(RotationTarget!.WorldCenter)
                       + Rotation.Value;
            case FollowRotationMode.FollowAngleRelative:
                return -Rotation.Value + worldFollowAngle + MathF.PI;
            case FollowRotationMode.TargetRotationRelative when HasRotationTarget():
                return Rotation.Value + RotationTarget!.WorldRotation;
            case FollowRotationMode.TargetRotationRelative:
                return Rotation.Value + (overrideTargetRot ?? GetTargetIntendedRotation());
            default:
                throw new ArgumentOutOfRangeException();
        }
    }

    /// <summary>
    /// Visual counterpart of GetWorldRotation: it measures from the destination toward the rotation
    /// target's interpolated center and uses interpolated or visual target rotations.
    /// </summary>
    private Direction? GetWorldVisualRotation(Direction worldFollowAngle,
                                              Vector2 worldDest,
                                              Direction? overrideTargetRot = null)
    {
        if (Rotation == null)
            return null;

        switch (RotationMode)
        {
            case FollowRotationMode.WorldRelative:
                return Rotation.Value;
            case FollowRotationMode.FollowAngleRelative
                when HasRotationTarget():
                return worldDest.DirectionTo(RotationTarget!.InterpolatedWorldCenter) +
                       Rotation.Value;
            case FollowRotationMode.FollowAngleRelative:
                return -Rotation.Value + worldFollowAngle + MathF.PI;
            case FollowRotationMode.TargetRotationRelative when HasRotationTarget():
                return Rotation.Value + RotationTarget!.InterpolatedWorldRotation;
            case FollowRotationMode.TargetRotationRelative:
                return Rotation.Value + (overrideTargetRot ?? GetTargetIntendedVisualRotation());
            default:
                throw new ArgumentOutOfRangeException();
        }
    }

    /// <summary>
    /// Inverse of GetWorldRotation; each branch matches its case there, so a set followed by a get
    /// returns rot.
    /// </summary>
    private void SetWorldRotation(Direction worldFollowAngle, Direction rot)
    {
        switch (RotationMode)
        {
            case FollowRotationMode.WorldRelative:
                Rotation = rot;
                break;
            case FollowRotationMode.FollowAngleRelative when HasRotationTarget():
                Rotation = rot - Ship.Physics.WorldCenter.DirectionTo(
                    RotationTarget!.WorldCenter);
                break;
            case FollowRotationMode.FollowAngleRelative:
                Rotation = -rot + worldFollowAngle + MathF.PI;
                break;
            case FollowRotationMode.TargetRotationRelative when HasRotationTarget():
                Rotation = rot - RotationTarget!.WorldRotation;
                break;
            case FollowRotationMode.TargetRotationRelative:
                Rotation = rot - GetTargetIntendedRotation();
                break;
            default:
                throw new ArgumentOutOfRangeException();
        }
    }

    /// <summary>
    /// Inverse of GetWorldVisualRotation, used by PointAt to store a facing chosen on screen.
    /// </summary>
    private void SetWorldVisualRotation(Direction worldFollowAngle, Vector2 worldDest,
                                        Direction rot)
    {
        switch (RotationMode)
        {
            case FollowRotationMode.WorldRelative:
                Rotation = rot;
                break;
            case FollowRotationMode.FollowAngleRelative when HasRotationTarget():
                Rotation = rot - worldDest.DirectionTo(RotationTarget!.InterpolatedWorldCenter);
                break;
            case FollowRotationMode.FollowAngleRelative:
                Rotation = -rot + worldFollowAngle + MathF.PI;
                break;
            case FollowRotationMode.TargetRotationRelative when HasRotationTarget():
                Rotation = rot - RotationTarget!.InterpolatedWorldRotation;
                break;
            case FollowRotationMode.TargetRotationRelative:
                Rotation = rot - GetTargetIntendedVisualRotation();
                break;
            default:
                throw new ArgumentOutOfRangeException();
        }
    }

    /// <summary>
    /// A rotation target counts only while it exists in the simulation and is on this team's radar;
    /// every target-based rotation branch depends on this test.
    /// </summary>
    private bool HasRotationTarget()
    {
        return RotationTarget != null
               && RotationTarget.ExistsInSim(Sim)
               && RotationTarget.IsWithinRadarOfTeam(Ship.Metadata.Team);
    }

    protected abstract bool PreferWorldRelativeFollowAngle();


    /// <summary>
    /// Sealed, so subclasses supply rules only through GetBaseFollowCommandRules.
    /// </summary>
    protected sealed override BaseCommandRules GetCommandRules()
    {
        return Rules;
    }


    /// <summary>
    /// Drag handle placed at the visual destination and turned to face the target.
    /// </summary>
    private class MoverWidget : DraggableCommandWidget
    {
        private readonly BaseFollowCommand _command;

        private Vector2 _worldMouseLocOffset;

        public MoverWidget(CommandWidgetRules rules, BaseFollowCommand command)
            : base(rules, command)
        {
            if (command == null)
                throw new ArgumentNullException("command");

            _command = command;
        }

        protected override Color GetColorFactor()
        {
            return _command.GetCommandColor();
        }


        protected override Vector2 GetWorldLocation(Vector2 origin)
        {
            // Reads from the pending adjustment command if there is one, so the handle tracks the
            // order being edited.
            BaseFollowCommand? actualCommand =
                (BaseFollowCommand?)_command.AdjustmentCommand ?? _command;

            actualCommand.GetVisualDestination(origin, out var loc, out var rot);

            return loc;
        }

        protected override Direction GetWorldRotation(Vector2 origin)
        {
            BaseFollowCommand? actualCommand =
                (BaseFollowCommand?)_command.AdjustmentCommand ?? _command;

            actualCommand.GetVisualDestination(origin, out var loc, out var _);

            return loc.DirectionTo(actualCommand.Target.WorldCenter);
        }
    }

    /// <summary>
    /// Handle whose rotation is its fixed ship-relative offset plus the destination rotation and
    /// the ship's flight direction.
    /// </summary>
    private class RotatorWidget : DraggableCommandWidget
    {
        private readonly BaseFollowCommand _command;
        private readonly Direction _shipRelativeDir;

        public RotatorWidget(CommandWidgetRules rules, BaseFollowCommand command,
                             Direction shipRelativeDir)
            : base(rules, command)
        {
            if (command == null)
                throw new ArgumentNullException("command");

            _command = command;
            _shipRelativeDir = shipRelativeDir;
        }

        protected override Color GetColorFactor()
        {
            return _command.GetCommandColor();
        }

        protected override Direction GetWorldRotation(Vector2 origin)
        {
            BaseFollowCommand? actualCommand =
                (BaseFollowCommand?)_command.AdjustmentCommand ?? _command;

            actualCommand.GetVisualDestination(origin, out var _, out var rot);

            return _shipRelativeDir + rot + actualCommand.Ship.FlightDirection;
        }
    }

    /// <summary>
    /// Click handle that faces the camera and removes the order when clicked.
    /// </summary>
    private class DeleterWidget : ClickableCommandWidget
    {
        private readonly BaseFollowCommand _command;

        public DeleterWidget(CommandWidgetRules rules, BaseFollowCommand command) :
            base(rules, command)
        {
            if (command == null)
                throw new ArgumentNullException("command");

            _command = command;
        }

        protected override Color GetColorFactor()
        {
            return _command.GetCommandColor();
        }

        protected override Direction GetWorldRotation(Vector2 origin)
        {
            return _command.Sim.Camera.WorldRotation;
        }

        protected override void OnClicked(ref Command? replacementCommand)
        {
            // A null replacement removes this command.
            replacementCommand = null;
        }
    }

    /// <summary>
    /// HoldClickAdjust calls this with true after each adjustment; it does nothing unless
    /// overridden.
    /// </summary>
    protected virtual void OnHoldClickAdjusting(bool isTentative)
    {
    }

    protected virtual void OnWidgetAdjustingRadius()
    {
    }

    protected virtual void OnWidgetAdjustingAngle()
    {
    }

    protected virtual void OnWidgetAdjustingRotation()
    {
    }

    protected abstract Color GetCommandColor();

    protected virtual void OnRightClickedOnSelf(bool appendMode)
    {
    }

    protected abstract bool ShouldUseOrbitMode();
}
