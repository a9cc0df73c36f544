/*
 * Base class for a ship's orders: each Command belongs to one Ship and carries a CommandID and an
 * optional RevertToCommand, and it serializes by writing the ship under a path and then its marked
 * members reflectively. The command manager drives it through the ICommandMembers hooks and flags.
 * The UI calls Input, DrawUnderlay and DrawOverlay, which let an AdjustmentCommand or the attached
 * widgets act before the subclass Impl methods run. Update refreshes a rolling forward-thrust
 * average, which scales predicted arrival times when this order's arrival is matched to other
 * ships' orders.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Halfling;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Pooling;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.GalaxyMap;
using Garvetix.Simulation;

namespace Garvetix.Ships.Commands; 

[ReflectiveSerialization(Explicit = true)]
[SerialBaseType(Explicit = true, TypeFieldName = "Type", ValueFieldName = "")]
abstract partial class Command : CommandManager.ICommandMembers, IGenericSerializable
{
    /// <summary>
    /// Built again by the subclass's GetCommandRules on every read; nothing is cached here.
    /// </summary>
    public BaseCommandRules Rules => this.GetCommandRules();

    /// <summary>
    /// These explicit interface members let the command manager set the flags, while outside code
    /// can only read them through the public properties.
    /// </summary>
    bool CommandManager.ICommandMembers.IsConfirmed { get => IsConfirmed; set => IsConfirmed = value; }
    bool CommandManager.ICommandMembers.IsDisplayed { get => IsDisplayed; set => IsDisplayed = value; }
    public Ship Ship { get; }

    public GameRoot Game => Ship.Game;
    public SimRoot Sim => Ship.Sim;
    public MapRoot Map => Game.Map;

    /// <summary>
    /// It is set only by the constructor or by the reflective read, and Clone gives the copy a new
    /// one.
    /// </summary>
    [Serialize]
    public CommandID UniqueID { get; private set; }

    /// <summary>
    /// It is not serialized. A tentative command gets Time.MaxValue, so the elapsed time measured
    /// in DrawOrderCircle and DrawOrderGhost is negative and the ghost never blinks.
    /// </summary>
    public Time PlayerTimeGiven { get; set; }

    /// <summary>
    /// While this is set, both draw methods use its Impl methods in place of this command's own and
    /// force isPending to true.
    /// </summary>
    public Command? AdjustmentCommand { get; set; }

    [Serialize(Optional = true, OverrideSerializer = typeof(NullableCommandBinarySerializer), OverrideDeserializer = typeof(NullableCommandBinarySerializer))]
    public Command? RevertToCommand { get; set; }

    public bool IsConfirmed { get; private set; }

    public bool IsDisplayed { get; private set; }

    public Time? AdjustingSince { get; set; }



    /// <summary>
    /// The ship must be known before anything else, because Game, Sim, Map and most methods go
    /// through it.
    /// </summary>
    protected Command(Ship ship, CommandID id, bool isTentative) {
        if (ship is null) throw new ArgumentNullException(nameof(ship));

        Ship = ship;
        UniqueID = id;
        PlayerTimeGiven = isTentative ? Time.MaxValue : Time.MinValue;
    }

    /// <summary>
    /// The ship is read from its own path before the reflective read fills the [Serialize] members.
    /// PlayerTimeGiven is not stored, so a loaded command always starts at Time.MinValue, like a
    /// non-tentative one.
    /// </summary>
    protected Command(GenericSerialReader reader) {
        if (reader is null) throw new ArgumentNullException(nameof(reader));

        Ship = reader.ReadFromPath<Ship>("Ship");
        PlayerTimeGiven = Time.MinValue;
        reader.ReflectiveRead(this, false);
    }

    /// <summary>
    /// This mirrors the reading constructor: "Ship" goes under its own path and the marked members
    /// are written reflectively.
    /// </summary>
    protected virtual void WriteTo(GenericSerialWriter writer) {
        if (writer is null) throw new ArgumentNullException(nameof(writer));

        writer.WriteToPath("Ship", Ship);
        writer.ReflectiveWrite(this);
    }



    public virtual bool MustBeOnlyCommand => false;



    /// <summary>
    /// Hash input is fed in a fixed order: ID, revert target (skipped when null), average thrust
    /// ratio, formation flag, entry count, then the entries. The entries are sorted so that the
    /// dictionary's enumeration order cannot change the hash.
    /// </summary>
    public virtual void GetIntegrityHash(IntegrityHash iHash) {
        UniqueID.GetIntegrityHash(iHash);
        RevertToCommand?.GetIntegrityHash(iHash);
        _avgForwardThrustRatio.GetIntegrityHash(iHash);
        MatchArrivalTimesOfFormationFollowers.GetIntegrityHash(iHash);

        MatchArrivalTimesOf.Count.GetIntegrityHash(iHash);

        if(MatchArrivalTimesOf.Count > 0) {
            // A pooled list that the using statement returns; sorting it leaves
            // MatchArrivalTimesOf itself untouched.
            using var sortedEntries = TempList<KeyValuePair<ObjectID, CommandID>>.Alloc(MatchArrivalTimesOf);
            
            sortedEntries.Sort((kvp1, kvp2) => {
                var comparison = kvp1.Key.CompareTo(kvp2.Key);
                if(comparison == 0) return kvp1.Value.CompareTo(kvp2.Value);
                return comparison;
            });

            for(int i = 0; i < sortedEntries.Count; i++) {
                sortedEntries[i].Key.GetIntegrityHash(iHash);
                sortedEntries[i].Value.GetIntegrityHash(iHash);
            }
        }
    }

    public abstract Vector2 GetNextCommandOrigin(Vector2 prevCommandOrigin);
    public abstract (Vector2, Direction?) GetDestination();
    public abstract void GetWorldDestinations(List<(Vector2, Direction, Time, Color)> dests, Vector2 origin);
    protected abstract float GetPredictedArrivalTime(Command whoIsAsking);
    protected abstract BaseCommandRules GetCommandRules();

    public virtual bool IsValid() => Ship is not null;
    public virtual bool IsSatisfied() => false;
    public virtual Direction? GetCurrentIntendedRotation() => GetDestination().Item2;

    /// <summary>
    /// An adjustment in progress replaces this command's underlay completely, drawn as pending.
    /// </summary>
    public void DrawUnderlay(Vector2 origin, Vector2 worldMouseLoc, float cameraScale, float pixelToWorldScale, bool widgetMode, bool isPending) {
        if(AdjustmentCommand is not null) { AdjustmentCommand.DrawUnderlayImpl(origin, worldMouseLoc, cameraScale, pixelToWorldScale, true); return; }

        this.DrawUnderlayImpl(origin, worldMouseLoc, cameraScale, pixelToWorldScale, isPending);
    }
    
    /// <summary>
    /// The widgets are drawn after either overlay, in the order they were added, and only those
    /// that ShouldShowWidget accepts for this widgetMode.
    /// </summary>
    public void DrawOverlay(Vector2 origin, Vector2 worldMouseLoc, float cameraScale, float pixelToWorldScale, bool widgetMode, bool isPending) {
        if(AdjustmentCommand is not null) AdjustmentCommand.DrawOverlayImpl(origin, worldMouseLoc, cameraScale, pixelToWorldScale, true);
        else this.DrawOverlayImpl(origin, worldMouseLoc, cameraScale, pixelToWorldScale, isPending);

        for(int i = 0; i < _widgets.Count; i++) {
            var widget = _widgets[i];
            if(!widget.ShouldShowWidget(widgetMode)) continue;

            widget.Draw(pixelToWorldScale, origin);
        }
    }

    /// <summary>
    /// Widgets get the first chance at input. Every shown widget receives it even after another one
    /// reacts, and hidden ones are reset. InputImpl runs only when nothing reacted. The result
    /// reports only whether the caller or a widget reacted; InputImpl's work does not change it.
    /// </summary>
    public bool Input(Vector2 origin, Vector2 worldMouseLoc, Vector2 screenMouseLoc, Vector2? originScreenMouseLoc, float cameraScale, float pixelToWorldScale, bool widgetMode, bool appendMode, ref Command? replacementCommand, bool reacted) {
        if(!reacted) {
            for(int i = 0; i < _widgets.Count; i++) {
                var widget = _widgets[i];
                if(widget.ShouldShowWidget(widgetMode)) reacted |= widget.Input(pixelToWorldScale, origin, worldMouseLoc, ref replacementCommand!);
                else widget.Reset();
            }
        }

        if(!reacted) {
            InputImpl(origin, worldMouseLoc, screenMouseLoc, originScreenMouseLoc, cameraScale, pixelToWorldScale, appendMode, ref replacementCommand!);
        }

        return reacted;
    }

    /// <summary>
    /// The average is total divided by sample count. For example, samples 0.5 and 1.0 give 1.5 / 2
    /// = 0.75. With no samples it becomes NaN, which GetArrivalTimeMatchFactor reads as "no data".
    /// </summary>
    public void Update(ref Command? replacementCommand) {
        _avgForwardThrustRatio = _forwardThrustRatios.Count > 0 ? _totalForwardThrustRatio / _forwardThrustRatios.Count : float.NaN;

        UpdateImpl(ref replacementCommand);
    }

    public virtual void HoldClickAdjust(Vector2 worldMouseLoc, Vector2 screenMouseLoc, Vector2 originScreenMouseLoc) { }

    public virtual void SetThrusterActivations() { }

    void IGenericSerializable.WriteTo(GenericSerialWriter writer, ProgressTracker? progressTracker, MemberInfo? member) => WriteTo(writer);

    /// <summary>
    /// The subclass builds the copy with the new ID. Here only PlayerTimeGiven and the
    /// arrival-matching settings are copied, the entries going into the copy's own get-only
    /// dictionary. Thrust history, flags, AdjustmentCommand and RevertToCommand are not copied
    /// here.
    /// </summary>
    public Command Clone(CommandID newID) {
        var ret = CloneSubclass(newID);
        ret.PlayerTimeGiven = PlayerTimeGiven;

        ret.MatchArrivalTimesOf.AddRange(MatchArrivalTimesOf);
        ret.MatchArrivalTimesOfFormationFollowers = MatchArrivalTimesOfFormationFollowers;

        return ret;
    }

    protected abstract Command CloneSubclass(CommandID newID);



    public virtual void OnShipPartsChanged(Vector2 centerAdjust) { }

    public virtual bool AlreadySatisfiesContext(CommandContext context) => false;

    void CommandManager.ICommandMembers.Enqueued() { Enqueued(); }
    void CommandManager.ICommandMembers.Dequeued() { Dequeued(); }
    void CommandManager.ICommandMembers.EffectsActivated() { EffectsActivated(); }
    void CommandManager.ICommandMembers.EffectsDeactivated() { EffectsDeactivated(); }

    protected virtual void Enqueued() { }
    protected virtual void Dequeued() { }
    protected virtual void EffectsActivated() { }
    protected virtual void EffectsDeactivated() { }

    /// <summary>
    /// Only the MoveCommands in the sequence are passed on, and commands of other types are left
    /// alone.
    /// </summary>
    public static void SeparateCommands(IEnumerable<Command> commands, Vector2 center) {
        if(commands is null) throw new ArgumentNullException(nameof(commands));

        MoveCommand.SeparateMoveCommands(commands.OfType<MoveCommand>(), center);
    }

    protected virtual void DrawUnderlayImpl(Vector2 origin, Vector2 worldMouseLoc, float cameraScale, float pixelToWorldScale, bool isPending) { }
    protected virtual void DrawOverlayImpl(Vector2 origin, Vector2 worldMouseLoc, float cameraScale, float pixelToWorldScale, bool isPending) { }

    /// <summary>
    /// Draws <paramref name="circle"/> round <paramref name="center"/>, its thickness scaled with the camera and its radius
    /// going from <paramref name="fromFactor"/> times <paramref name="radius"/> to the whole of it over
    /// <paramref name="duration"/> once the order is given.
    /// </summary>
    protected void DrawOrderCircle(CircleRenderer circle, Vector2 center, float radius, float fromFactor, Time duration, Color color, float cameraScale) {
        // Thickness is scaled for this draw and then restored, so repeated calls on the same
        // renderer don't compound the scaling.
        float oldThickness = circle.Thickness;
        circle.Thickness *= cameraScale;
        // For example, with fromFactor 0.5 and a duration of 1, drawing 0.5 after the order is
        // given gives Lerp(0.5, 1, 0.5) = 0.75, so the inner radius is 0.75 times radius.
        circle.InnerRadius = radius * Mathx.Lerp(fromFactor, 1f, Mathx.InverseLerp(0f, duration, App.Clock.Time - PlayerTimeGiven));
        circle.Draw(App.Graphics, center, color);
        circle.Thickness = oldThickness;
    }

    /// <summary>
    /// Draws the ship's ghost at <paramref name="destLoc"/> in <paramref name="colorFactor"/>, or in
    /// <paramref name="blinkColorFactor"/> while it blinks (<paramref name="blinkCount"/> times, once every
    /// <paramref name="blinkInterval"/>, after the order is given). It fades out as the ship's remaining distance and
    /// turn both drop from the Fade maxima to the minima.
    /// </summary>
    protected void DrawOrderGhost(Vector2 destLoc, Direction destRot, Color colorFactor, Color blinkColorFactor, float blinkInterval, int blinkCount,
                                  float fadeMinDistance, float fadeMaxDistance, Angle fadeMinAngle, Angle fadeMaxAngle) {
        float sinceGiven = App.Clock.Time - PlayerTimeGiven;
        // The ghost blinks during the first half of each interval, for blinkCount intervals. With
        // an interval of 0.4 and a count of 3, it is on at 0.1, off at 0.3, and steady from 1.2
        // onwards.
        bool blinking = blinkInterval > 0 && sinceGiven >= 0 && sinceGiven < blinkInterval * blinkCount && sinceGiven % blinkInterval < blinkInterval / 2;
        // Taking the larger of the two fades keeps the ghost visible until the ship is close both
        // in distance and in turn; at the destination the colour factor drops to zero.
        float fade = Mathx.Max(Mathx.InverseLerp(fadeMinDistance, fadeMaxDistance, Ship.WorldCenter.DistanceTo(destLoc)),
                               Mathx.InverseLerp(fadeMinAngle, fadeMaxAngle, Ship.WorldRotation.AngularDistanceTo(destRot)));
        Ship.Renderer.DrawShipGhost(destLoc, destRot, (blinking ? blinkColorFactor : colorFactor) * fade, Ship.UniformScale, Ship.Parts.LocalCenter);
    }
    
    protected virtual void InputImpl(Vector2 origin, Vector2 worldMouseLoc, Vector2 screenMouseLoc, Vector2? originScreenMouseLoc, float cameraScale, float pixelToWorldScale, bool appendMode, ref Command replacementCommand) { }

    protected virtual void UpdateImpl(ref Command? replacementCommand) { }

    /// <summary>
    /// Each of the two ways to turn (c1 forward, c2 = c1 − 360) has the angle the current spin
    /// would still cover while stopping subtracted from it; the smaller remainder becomes
    /// smartRotOffset. At rest, c1 = 300° picks c2 = −60°. The returned value is proportional to
    /// that offset, less a retro term on the current spin, and is clamped to the maximum
    /// acceleration each way.
    /// </summary>
    protected float GetDesiredRotationalSRA(Direction desiredRot, out Angle smartRotOffset) {
        var curAngVel = Ship.Physics.Body.AngularVelocity;

        var c1 = Ship.Physics.Rotation.PositiveAngleTo(desiredRot);
        var c2 = c1 - (float)Angle.ThreeSixty;

        float targetDecel;
        float rampTime;
        // With no spin, no thrust query is made, because there would be no direction to brake in.
        if(curAngVel.Equals(0f)) (targetDecel, rampTime) = (0f, 0f);
        else (targetDecel, rampTime) = Ship.Thrusters.CalculateMaximumAccelerationAndRampTimeCached(0, 0, -Mathx.Sign(curAngVel));
        // The braking magnitude is given the sign opposite to the spin, and damping help toward
        // either candidate is subtracted from it.
        targetDecel *= -Mathx.Sign(curAngVel);
        targetDecel -= ApproximateDampingDeceleration(c1, curAngVel, Ship.Rules.MinAngularDamping);
        targetDecel -= ApproximateDampingDeceleration(c2, curAngVel, Ship.Rules.MinAngularDamping);

        var decelTime = CalculateDecelerationTime(curAngVel, targetDecel, rampTime);

        // v·t/2 is the angle covered while braking linearly to rest over t.
        var rotResult1 = c1 - decelTime * curAngVel / 2;
        var rotResult2 = c2 - decelTime * curAngVel / 2;

        smartRotOffset = (Mathx.Abs(rotResult1) <= Mathx.Abs(rotResult2)) ? (Angle)rotResult1 : rotResult2;

        var desiredVel = smartRotOffset * Ship.Rules.AngularVelocityCalculateFactor;
        var correctedVel = desiredVel - curAngVel * Ship.Rules.RetroAngularVelocityCalculateFactor;

        correctedVel = Mathx.Clamp(correctedVel, -Ship.Thrusters.CalculateMaximumAccelerationAndRampTimeCached(0, 0, -1).Item1, Ship.Thrusters.CalculateMaximumAccelerationAndRampTimeCached(0, 0, 1).Item1);

        return correctedVel;
    }

    /// <summary>
    /// The deceleration opposes the velocity, so −v/a is positive. For example, v = 2, a = −4 and a
    /// ramp of 0.2 give 0.5 + 0.1 = 0.6. Zero deceleration returns 0 rather than dividing by it.
    /// </summary>
    private static float CalculateDecelerationTime(float curVelocity, float maxDeceleration, float rampTime) {
        if(maxDeceleration.Equals(0f)) return 0f;
        return -curVelocity / maxDeceleration + rampTime / 2;
    }

    /// <summary>
    /// Two fixed-point passes estimate the deceleration from damping while moving toward dist. For
    /// example, with dist 1, vel 2 and damping 0.5, time 0.5 gives decel 0.25, then time 1/1.75
    /// gives about 0.143. An infinite time keeps the previous estimate.
    /// </summary>
    private static float ApproximateDampingDeceleration(float dist, float vel, float damping) {
        if(dist.Equals(0f) || vel.Equals(0f) || Mathx.Sign(dist) != Mathx.Sign(vel)) return 0f;

        var decel = 0f;
        var dampingSq  = damping.Squared();
        for(int i = 0; i < 2; i++) {
            var time = dist / Mathx.Max(vel - decel, 0);
            if(float.IsInfinity(time)) break;
            decel = vel * dampingSq * time;
        }

        return decel;
    }

    /// <summary>
    /// This always equals the sum of the queued ratios, so the average costs one division.
    /// </summary>
    private float _totalForwardThrustRatio;
    /// <summary>
    /// The average starts at 1, so arrival predictions use full thrust until the first Update.
    /// </summary>
    private float _avgForwardThrustRatio = 1f;

    private readonly Queue<float> _forwardThrustRatios = new();
    /// <summary>
    /// A maximum thrust at or below 0.01 wipes the history, and the next Update then yields NaN.
    /// Otherwise the ratio is clamped to 0.05–1 (30/100 gives 0.3, 1/100 gives 0.05), and the
    /// oldest sample leaves once the window reaches ForwardThrustRatioHistoryCount.
    /// </summary>
    private void RecordForwardThrustRatio(float thrust, float maxThrust) {
        if(maxThrust <= 0.01f) {
            _forwardThrustRatios.Clear();
            _totalForwardThrustRatio = 0;
            return;
        }

        var ratio = Mathx.Clamp(thrust / maxThrust, 0.05f, 1f);
        if(_forwardThrustRatios.Count >= Ship!.Rules.ForwardThrustRatioHistoryCount) _totalForwardThrustRatio -= _forwardThrustRatios.Dequeue();
        _forwardThrustRatios.Enqueue(ratio);

        _totalForwardThrustRatio += ratio;
    }

    /// <summary>
    /// Maps another ship's ID to the ID of that ship's order whose arrival this one should match.
    /// The property is get-only, so it is filled in place.
    /// </summary>
    [Serialize(Optional = true, ReadContentOnly = true)]
    public Dictionary<ObjectID, CommandID> MatchArrivalTimesOf { get; } = new();
    [Serialize(Optional = true)]
    public bool MatchArrivalTimesOfFormationFollowers { get; set; }

    /// <summary>
    /// The factor is our scaled predicted time divided by the latest of the others' scaled times
    /// less ArrivalTimeOptimisticBuffer, clamped to 0–1. For example, 10·0.8 = 8 against 20·1 − 2 =
    /// 18 gives about 0.44. It returns 1 without data or matches, and 0 on the null marker or an
    /// endless other time.
    /// </summary>
    private float GetArrivalTimeMatchFactor() {
        if(float.IsNaN(_avgForwardThrustRatio)) return 1f;

        var predictedTime = this.GetPredictedArrivalTime(this);
        if(float.IsPositiveInfinity(predictedTime)) return 1f;
        predictedTime *= _avgForwardThrustRatio;

        using var matches = TempList<Command>.Alloc();
        GetArrivalTimeMatches(matches);
        if(matches.Count == 0) return 1f;

        var otherPredictedTime = 0f;
        foreach(var other in matches) {
            if(other is null) return 0f;

            var otherAvgThrustRatio = other._avgForwardThrustRatio;
            if(float.IsNaN(otherAvgThrustRatio)) continue;

            var otherTime = other.GetPredictedArrivalTime(this);
            if(float.IsPositiveInfinity(otherTime)) return 0f;
            otherTime *= otherAvgThrustRatio;

            otherPredictedTime = Mathx.Max(otherPredictedTime, otherTime - Ship!.Rules.ArrivalTimeOptimisticBuffer);
        }

        return Mathx.Clamp01(predictedTime / otherPredictedTime);
    }

    /// <summary>
    /// A matched ship whose order is confirmed but is not its current one turns the list into a
    /// single null, which makes the factor 0. Missing ships and ships on another team are skipped.
    /// Formation followers of this ship are added only while the follow is their current confirmed
    /// order.
    /// </summary>
    private void GetArrivalTimeMatches(List<Command?> matches) {
        foreach(var (shipID, commandID) in this.MatchArrivalTimesOf) {
            var ship = this.Sim.Ships.GetShipByID(shipID);
            if(ship is null || ship.Metadata.Team != this.Ship!.Metadata.Team || !this.Ship.Commands.CanExecuteCommands) continue;

            var otherCommand = ship.Commands.CurConfirmedCommand;
            if(otherCommand is null) continue;

            if(otherCommand.UniqueID == commandID) matches.Add(otherCommand);
            else if(ship.Commands.GetConfirmedCommand(commandID) is not null) {
                matches.Clear();
                matches.Add(null);
                return;
            }
        }

        if(this.MatchArrivalTimesOfFormationFollowers) {
            using var follows = TempList<FollowCommand>.Alloc();
            FollowCommand.GetFollowsForShip(this.Ship!, follows);
            foreach(var follow in follows) {
                if(follow.Ship.Metadata.Team != this.Ship!.Metadata.Team || !follow.IsFormation || !this.Ship.Commands.CanExecuteCommands || follow.Ship.Commands.CurConfirmedCommand != follow) continue;
                matches.Add(follow);
            }
        }
    }


    /// <summary>
    /// Input and drawing visit these widgets in the order they were added.
    /// </summary>
    private readonly List<CommandWidget> _widgets = new();
    protected void AddWidget(CommandWidget widget) {
        if(widget is null) throw new ArgumentNullException(nameof(widget));
        _widgets.Add(widget);
    }

    /// <summary>
    /// Bundles the filter inputs so that IsIgnorableShip can take them by reference.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    private struct ShipFilterState {
        public Command? SourceCommand;

        public Ship? ignoreShip;
        public float insignificantMassThreshold;
    }
    
    /// <summary>
    /// A ship is ignored if it is this one, the ship named in the state, light (below the mass
    /// threshold) when junk, an enemy, insignificant or forced, or currently following this ship
    /// under a confirmed follow.
    /// </summary>
    private bool IsIgnorableShip(Ship ship, Circle ourDestCircle, Circle theirCircle, bool alwaysDoMassCheck, ref ShipFilterState state) {
        if(ship == this.Ship || ship == state.ignoreShip) return true;
        if(alwaysDoMassCheck || ship.IsJunk || ship.IsEnemiesWith(this.Ship) || !ship.IsSignificant) {
            if(ship.Physics.Body.Mass < state.insignificantMassThreshold) return true;
        }

        if(ship.Commands.CurConfirmedCommand is FollowCommand followCommand && followCommand.IsFollowingConfirmed(this.Ship!)) return true;

        return false;
    }

}
