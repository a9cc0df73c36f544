/*
 * Keeps a ship at a set radius and angle around a target ship. While its effects are active, each
 * order is listed in a static weak table keyed by its target and subscribes to the target's split
 * event. That lets GetFollowsForShip report who follows a ship, and lets a split target be swapped
 * for its larger significant piece. Each update first refreshes the cached target rotation, then
 * runs the base update. For the local player's displayed formation order, it may swap itself for
 * an attack on the lead ship's target. Static helpers build ad-hoc formations from loose ships and
 * walk follow chains to the lead ship.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Halfling;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Input;
using Halfling.Pooling;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using Garvetix.Factions;
using Garvetix.Input;

namespace Garvetix.Ships.Commands
{
  [ReflectiveSerialization(Explicit = true), SerialDerivedType(TypeName = "Follow")]
  internal class FollowCommand : BaseFollowCommand
  {
    /// <summary>
    /// Holds the last value chosen by GetTargetIntendedRotation. It stays null until the first
    /// update and is optional in serialized data.
    /// </summary>
    [Serialize(Optional = true)]
    private Direction? _targetIntendedRotation = null;


    public bool IsFormation
    {
      // A formation needs both a follow angle and an allied target. A plain follow with no angle,
      // or following a non-ally, is not a formation.
      get => FollowAngle != null && Target.IsAlliesWith(Ship);
    }


    public FollowCommandRules Rules
    {
      get { return GameApp.Rules.Commands.Follow; }
    }


    [Serialize(Optional = true)]
    public bool AllowJunkTargets { get; set; }


    public override bool MustBeOnlyCommand
    {
      get { return true; }
    }


    public FollowCommand(Ship ship, CommandID id, Ship target, bool collisionAvoidance, bool isTentative)
      : base(ship, id, target, collisionAvoidance, isTentative)
    {
      // Multiplication binds first, so the default is both radii plus the factor times the larger
      // radius. For example, radii 10 and 30 with factor 0.5 give 10 + 30 + 15 = 55.
      FollowRadius = ship.Parts.BoundingRadius
                   + target.Parts.BoundingRadius
                   + Rules.DefaultDistRadiusFactor
                   * Mathx.Max(ship.Parts.BoundingRadius,
                               target.Parts.BoundingRadius);

      Rotation = ship.FlightDirection;

      // An order created on a target that is already junk stays valid. An order created on an
      // intact target fails IsValid once that target becomes junk.
      AllowJunkTargets = target.IsJunk;
    }

    /// <summary>
    /// For the orders the simulation gives itself (AI, formations): confirmed at once.
    /// </summary>
    public FollowCommand(Ship ship, CommandID id, Ship target, bool collisionAvoidance)
      : this(ship, id, target, collisionAvoidance, false)
    {
    }

    /// <summary>
    /// As above; any avoidance flag turns avoidance on.
    /// </summary>
    public FollowCommand(Ship ship, CommandID id, Ship target, CollisionAvoidanceFlags collisionAvoidance)
      : this(ship, id, target, collisionAvoidance != CollisionAvoidanceFlags.None, false)
    {
    }

    [GenericConstructor]
    protected FollowCommand(GenericSerialReader reader)
      : base(reader)
    {
    }


    public override void GetIntegrityHash(Garvetix.Game.Multiplayer.IntegrityHash iHash)
    {
      base.GetIntegrityHash(iHash);
      // The flag is hashed after the base fields, so peers that disagree on it produce different
      // integrity hashes.
      AllowJunkTargets.GetIntegrityHash(iHash);
    }


    public override bool IsValid()
    {
      return base.IsValid() && (AllowJunkTargets || !Target.IsJunk);
    }


    public override void GetWorldDestinations(
        List<(Vector2, Direction, Time, Color)> dests, Vector2 origin)
    {
      // While an adjustment is in progress, only the adjustment's markers are shown. The cast
      // assumes the adjustment is a FollowCommand.
      if (AdjustmentCommand != null)
      {
        ((FollowCommand?)AdjustmentCommand).GetWorldDestinations(dests, origin);
        return;
      }

      bool  drawFinalDest = ShouldDrawFinalDestination();
      // The caller's origin is discarded. The walk starts at the target, and each valid target
      // command advances it through GetNextCommandOrigin.
      origin              = Target.WorldCenter;

      foreach (var c in Target.Commands.DisplayedCommandsWithPending)
      {
        if (c.IsValid())
        {
          // When drawing final destinations, each of the target's destinations is mapped to the
          // spot this ship would hold there. Otherwise each valid target command adds one marker,
          // computed from the target's current position and rotation.
          if (drawFinalDest)
          {
            // The pooled list is disposed at the end of each iteration.
            using var targetDests = TempList<(Vector2 position, Direction rotation, Time time, Color color)>.Alloc();
            c.GetWorldDestinations(targetDests, origin);
            foreach ((Vector2 position, Direction rotation, Time time, Color color) in (List<(Vector2 position, Direction rotation, Time time, Color color)>)targetDests)
            {
              Vector2 pos;
              Direction rot;
              GetVisualDestination(Ship.WorldCenter, out pos, out rot, position, rotation);
              dests.Add((pos, rot, time, color));
            }
          }
          else
          {
            GetVisualDestination(
              Ship.WorldCenter,
              out Vector2 pos,
              out Direction rot,
              Target.WorldCenter,
              Target.WorldRotation);

            dests.Add((pos, rot, PlayerTimeGiven, GetCommandColor()));
          }

          origin = c.GetNextCommandOrigin(origin);
        }
      }
    }


    public bool IsFollowingConfirmed(Ship ship)
    {
      if (ship == null)
        throw new ArgumentNullException(nameof(ship));

      // Follows the chain of confirmed follow orders of any kind. If A follows B and B follows C,
      // asking A's order about C is true on the second step. The walk stops at the first target
      // without a confirmed FollowCommand.
      var cur = this;
      do
      {
        if (cur.Target == ship)
        {
          return true;
        }
        cur = cur.Target.Commands.CurConfirmedCommand as FollowCommand;
      } while (cur != null);

      return false;
    }


    public bool IsFollowingDisplayed(Ship ship)
    {
      if (ship == null)
        throw new ArgumentNullException(nameof(ship));

      // Runs the same walk, but reads each ship's displayed command instead of its confirmed one.
      var cur = this;
      do
      {
        if (cur.Target == ship)
        {
          return true;
        }
        cur = cur.Target.Commands.CurDisplayedCommand as FollowCommand;
      } while (cur != null);

      return false;
    }


    public Ship GetLeadShipConfirmed()
    {
      // Starts from this order's own ship, not its target, and climbs while the current ship's
      // confirmed command is a formation follow. It returns the first ship that is not in
      // formation, which may be the ship itself.
      Ship ret = Ship;
      while ((ret.Commands.CurConfirmedCommand as FollowCommand)?.IsFormation is true)
      {
        ret = ((FollowCommand)ret.Commands.CurConfirmedCommand)!.Target;
      }

      return ret;
    }


    public Ship GetLeadShipDisplayed()
    {
      Ship ret = Ship;
      while ((ret.Commands.CurDisplayedCommand as FollowCommand)?.IsFormation is true)
      {
        ret = ((FollowCommand)ret.Commands.CurDisplayedCommand)!.Target;
      }

      return ret;
    }


    public static void GetFollowsForShip(Ship ship, ICollection<FollowCommand> followCommands)
    {
      if (ship == null)
        throw new ArgumentNullException(nameof(ship));

      // Copies the orders currently registered against the ship into the caller's collection.
      // Nothing is added when none were ever registered.
      if (s_followsForShips.TryGetValue(ship, out var fcs))
      {
        followCommands.AddRange(fcs);
      }
    }


    protected override void EffectsActivated()
    {
      base.EffectsActivated();
      // Registration and subscription are keyed by the current Target, and deactivation undoes
      // them in reverse. Deactivating without a prior activation throws in UnregisterShipFollow.
      Target.StructureContiguity.ShipSplit += OnTargetShipSplit;
      RegisterShipFollow(Target, this);
    }


    protected override void EffectsDeactivated()
    {
      base.EffectsDeactivated();
      UnregisterShipFollow(Target, this);
      Target.StructureContiguity.ShipSplit -= OnTargetShipSplit;
    }


    protected override Command CloneSubclass(CommandID newID)
    {
      // The clone is always confirmed, not tentative. The constructor's default radius is
      // overwritten by the copied one, while AllowJunkTargets is recomputed from the target's
      // current junk state rather than copied.
      var r = new FollowCommand(Ship, newID, Target, CollisionAvoidance, false)
      {
        FollowRadius                = FollowRadius,
        FollowAngle                 = FollowAngle,
        UseWorldRelativeFollowAngle = UseWorldRelativeFollowAngle,
        Rotation                    = Rotation,
        RotationMode                = RotationMode,
        RotationTarget              = RotationTarget,
        CollisionAvoidance          = CollisionAvoidance
      };
      return r;
    }


    protected override void DrawUnderlayImpl(Vector2 origin, Vector2 worldMouseLoc,
                                             float cameraScale, float pixelToWorldScale,
                                             bool isPending)
    {
      base.DrawUnderlayImpl(origin, worldMouseLoc, cameraScale,
                            pixelToWorldScale, isPending);

      // Weapon coverage is drawn at the would-be position only while a pending order is being
      // adjusted.
      if (isPending && AdjustingSince != null)
      {
        GetVisualDestination(origin, out Vector2 pos, out var rot);

        DrawWeaponCoverage(pos, rot, true, true);
      }
    }
    
    
    protected override void UpdateImpl(ref Command? replacementCommand)
    {
      // This is computed from the previous stored value and then stored, so base logic calling the
      // method again compares against this update's choice.
      _targetIntendedRotation = GetTargetIntendedRotation();
      base.UpdateImpl(ref replacementCommand);

      if (Settings.BreakFormationToAttack)
      {
        // Only the owning local player acts, and only for a formation order that is currently
        // displayed. The replacement goes through the net input queue, so every peer applies it.
        if (Game.NetManager.LocalPlayerID == UniqueID.PlayerID && IsFormation && Ship.Commands.CurDisplayedCommand == this)
        {
          var leadShip = GetLeadShipConfirmed();
          if (leadShip.Commands.CurDisplayedCommand is AttackCommand command && command.IsValid() && command.Target.CanBeAttackedBy(Ship))
          {
            // The lead counts as in range when its center lies within the attack's follow radius
            // plus both relevant radii of the attack target's center.
            if (leadShip.Physics.WorldCenter.DistanceTo(command.Target.Physics.WorldCenter) <=
              command.FollowRadius + leadShip.Parts.BoundingRadius + command.TargetRadius)
            {
              // refuse to do the command and enqueue an attack command
              var attackCommand = new AttackCommand(Ship, Game.AllocLocalCommandID(), command.Target, CollisionAvoidance, false, true);
              // A confirmed clone with a fresh ID is kept so the attacking ship can return to this
              // formation order.
              attackCommand.RevertToCommand = Clone(Game.AllocLocalCommandID());
              Game.NetManager.EnqueueInput(new Garvetix.Game.Multiplayer.MPInputs.MPReplaceCommandInput(this, attackCommand, false));
            }
          }
        }
      }
    }


    /// <summary>
    /// Weak keys mean the table keeps no ship alive. Each list holds the orders whose effects are
    /// active against that ship.
    /// </summary>
    private static readonly ConditionalWeakTable<Ship, List<FollowCommand>>
      s_followsForShips = new ConditionalWeakTable<Ship, List<FollowCommand>>();


    /// <summary>
    /// The order retargets only to a significant new piece, and only if the old piece is
    /// insignificant or lighter. For example, significant pieces of mass 400 (old) and 600 (new)
    /// move the order to the new piece. Unhooking happens before Target changes, because Target is
    /// the table key.
    /// </summary>
    private void OnTargetShipSplit(Ship oldShip, Ship newShip)
    {
      if (newShip.IsSignificant)
      {
        if (!oldShip.IsSignificant || newShip.Parts.Mass > oldShip.Parts.Mass)
        {
          Target.StructureContiguity.ShipSplit -= OnTargetShipSplit;
          UnregisterShipFollow(Target, this);

          Target = newShip;

          RegisterShipFollow(Target, this);
          Target.StructureContiguity.ShipSplit += OnTargetShipSplit;

          if (AdjustmentCommand != null)
          {
            ((FollowCommand?)AdjustmentCommand).Target = newShip;
          }
        }
      }
    }


    protected override BaseFollowCommandRules GetBaseFollowCommandRules()
      => Rules;


    protected override Color GetCommandColor()
    {
      return Settings.GetCurrentPlayerColor();
    }


    /// <summary>
    /// Switching to target-relative rotation stores the current offset between the two flight
    /// directions, so the ship's heading does not jump.
    /// </summary>
    protected override void OnHoldClickAdjusting(bool isTentative)
    {
      if (RotationMode != FollowRotationMode.TargetRotationRelative)
      {
        RotationMode = FollowRotationMode.TargetRotationRelative;
        Rotation     = Target.FlightDirection - (Angle)Ship.FlightDirection;
      }
    }


    private bool ShouldDrawFinalDestination()
    {
      // Final destinations are drawn only for a formation whose target has a displayed command and
      // is currently selected.
      return IsFormation
          && Target.Commands
                   .CurDisplayedCommand != null
          && Sim.PlayerInput.SelectedShips.Contains(Target);
    }


    /// <summary>
    /// The input flag inverts the player's setting. World-relative angles are also forced when
    /// there is no target or the target is out of the team's sight.
    /// </summary>
    protected override bool PreferWorldRelativeFollowAngle()
      => (bool)Inputs.Game.WorldRelativeFollowAngle != Settings.PreferWorldRelativeFollowAngle || Target == null || !Target.IsWithinSightOfTeam(Ship.Metadata.Team);
    
    protected override bool ShouldUseOrbitMode()
      => true;

    /// <summary>
    /// For same-team targets with a confirmed command, the stored rotation is kept while the
    /// target's intended rotation is nearer to it than to the actual rotation. For example,
    /// intended 90°, stored 80° and actual 30° give 10 &lt; 60, so 80° is returned. All other cases
    /// return the physics rotation.
    /// </summary>
    protected override Direction GetTargetIntendedRotation()
    {
        if (Target.Metadata.Team == Ship.Metadata.Team)
        {
            var targetConfCommand = Target.Commands.CurConfirmedCommand;
            if(targetConfCommand != null)
            {
                var targetWillRotate = targetConfCommand.GetCurrentIntendedRotation();
                if (targetWillRotate == null)
                    return _targetIntendedRotation ?? Target.Physics.Rotation;
                if (_targetIntendedRotation == null)
                    return Target.Physics.Rotation;
                if (targetWillRotate.Value.AngularDistanceTo(_targetIntendedRotation.Value) < targetWillRotate.Value.AngularDistanceTo(Target.Physics.Rotation))
                    return _targetIntendedRotation.Value;
                return Target.Physics.Rotation;
            }
        }
        return Target.Physics.Rotation;
    }

    protected override Direction GetTargetIntendedVisualRotation()
    {
      // Applies the same rule as GetTargetIntendedRotation, but falls back to the target's visual
      // Rotation instead of its physics rotation.
      if (Target.Metadata.Team == Ship.Metadata.Team)
      {
        var targetConfCommand = Target.Commands.CurConfirmedCommand;
        if (targetConfCommand != null)
        {
          var targetWillRotate = targetConfCommand.GetCurrentIntendedRotation();
          if (targetWillRotate == null)
            return _targetIntendedRotation ?? Target.Rotation;
          if (_targetIntendedRotation == null)
            return Target.Rotation;
          if (targetWillRotate.Value.AngularDistanceTo(_targetIntendedRotation.Value) < targetWillRotate.Value.AngularDistanceTo(Target.Rotation))
            return _targetIntendedRotation.Value;
          return Target.Rotation;
        }
      }

      return Target.Rotation;
    }


    private static void RegisterShipFollow(Ship ship, FollowCommand fc)
    {
      // The first registration creates an empty list. Duplicates are not checked, so registering
      // twice adds the order twice.
      var followCommands = s_followsForShips.GetOrCreateValue(ship);

      followCommands.Add(fc);
    }


    private static void UnregisterShipFollow(Ship ship, FollowCommand fc)
    {
      // Throws when the ship has no list or the order is absent. Emptied lists stay in the table.
      if (!s_followsForShips.TryGetValue(ship, out var fcs))
        throw new InvalidOperationException(
            "Ship didn't have any follow commands registered.");

      if (!fcs.Remove(fc))
        throw new InvalidOperationException(
            "Follow command wasn't registered on the ship.");
    }

    /// <summary>
    /// Gathers <paramref name="ships"/> into a formation as they stand: the leader (see
    /// CompareAdHocFormationLeaders) gets no order, and each other ship follows it at its present
    /// distance, angle and rotation relative to the leader. With <paramref name="requireNearby"/>
    /// only ships near the leader join.
    /// </summary>
    internal static List<FollowCommand> CreateAdHocFormationCommands(IEnumerable<Ship> ships, bool collisionAvoidance, bool isTentative, bool requireNearby)
    {
      if (ships == null)
        throw new ArgumentNullException(nameof(ships));

      var sorted = new List<Ship>(ships);
      // The leader is whichever ship sorts first. With fewer than two ships, no orders are made.
      sorted.Sort(CompareAdHocFormationLeaders);
      var ret = new List<FollowCommand>();
      if (sorted.Count < 2)
        return ret;

      var leader = sorted[0];
      for (int i = 1; i < sorted.Count; i++)
      {
        var ship = sorted[i];
        if (requireNearby && !AreShipsNearForAdHocFormation(leader, ship))
          continue;

        // Each follower keeps its present offset in the leader's frame. For example, a leader at
        // (0,0) with rotation 0 and a ship at (30,40) give a radius of 50 and an angle equal to
        // the direction toward (30,40).
        ret.Add(new FollowCommand(ship, ship.Commands.AllocLocalCommandID(), leader, collisionAvoidance, isTentative)
        {
          FollowRadius                = ship.WorldCenter.DistanceTo(leader.WorldCenter),
          FollowAngle                 = leader.WorldCenter.DirectionTo(ship.WorldCenter) - leader.WorldRotation,
          UseWorldRelativeFollowAngle = false,
          RotationMode                = FollowRotationMode.TargetRotationRelative,
          Rotation                    = ship.WorldRotation - leader.WorldRotation,
        });
      }
      return ret;
    }


    internal static bool AreShipsNearForAdHocFormation(Ship s1, Ship s2)
    {
      if (s1.Commands.IsFollowingInFormationDisplayed(s2) || s2.Commands.IsFollowingInFormationDisplayed(s1))
      {
          return true;
      }
      float maxDist = GameApp.Rules.Commands.Follow.AdHocFormationRadiusFactor;
      // A ship already in displayed formation with the other counts as near. Otherwise the limit
      // is both radii plus the larger scaled radius: radii 10 and 20 with factor 2 give 10 + 20 +
      // 40 = 70.
      return s1.WorldCenter.DistanceTo(s2.WorldCenter) <= s1.Parts.BoundingRadius + s2.Parts.BoundingRadius + Mathx.Max(s1.Parts.BoundingRadius * maxDist, s2.Parts.BoundingRadius * maxDist);
    }


    internal static int CompareAdHocFormationLeaders(Ship s1, Ship s2)
    {
      // A ship following the other in formation sorts after it. Otherwise heavier ships come
      // first, since mass 500 against 300 gives -1, and ties fall back to ascending UniqueID.
      if (s1.Commands.IsFollowingInFormationDisplayed(s2)) return 1;
      if (s2.Commands.IsFollowingInFormationDisplayed(s1)) return -1;
      int ret = s2.Parts.Mass.CompareTo(s1.Parts.Mass);
      if (ret != 0) return ret;
      return s1.UniqueID.CompareTo(s2.UniqueID);
    }
  }
}
