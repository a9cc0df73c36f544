/*
 * Orders a ship to fly to a point and, optionally, to face a direction that may be set relative to
 * another object. The constructor uses the ship's distance and speed to decide whether the move
 * starts in the close-range adjusting phase. UpdateImpl copies that phase into
 * _wasAdjustingPosition on each update, and GetCurrentIntendedRotation reads the copy to choose
 * between facing along the path and facing the wanted rotation. Drawing and the widgets read the
 * adjustment command when one is set, and this command otherwise. Static helpers spread several
 * moves apart and turn moves aimed at an object ID into follow orders.
 */
using Garvetix.Game.Multiplayer;
using Garvetix.Simulation;
using Halfling;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Pooling;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using System;
using System.Collections.Generic;
using System.Linq;
using Halfling.Timing;

namespace Garvetix.Ships.Commands
{
	/// <summary>
	/// Only the members marked [Serialize] are listed for this explicit serialization, so
	/// OriginalLocation and _wasAdjustingPosition carry no mark.
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "Move")]
	class MoveCommand : Command
	{
		/// <summary>
		/// True once the ship is near enough to settle at the destination. It is passed by ref to
		/// the thruster code, which may change it.
		/// </summary>
		[Serialize(Optional = true)]
		bool _adjustingPosition;
		/// <summary>
		/// Snapshot of _adjustingPosition taken in UpdateImpl and read by
		/// GetCurrentIntendedRotation.
		/// </summary>
		protected bool _wasAdjustingPosition;
		/// <summary>
		/// True when the ship should also turn to the wanted rotation, not just arrive.
		/// </summary>
		[Serialize(Optional = true)]
		bool _adjustingRotation;

		/// <summary>
		/// Null means hold the current spot: IsSatisfied then returns true, and destinations fall
		/// back to the ship's center.
		/// </summary>
		[Serialize]
		public Vector2? Location { get; set; }

		/// <summary>
		/// The location as first given. HoldClickAdjust measures drags from here even after
		/// Location is moved, for example by SeparateMoveCommands.
		/// </summary>
		public Vector2? OriginalLocation { get; set; }

		/// <summary>
		/// An offset from the direction toward RotationTarget when that target counts, and a world
		/// direction otherwise.
		/// </summary>
		[Serialize(Optional = true)]
		public Direction? Rotation { get; set; }

		[Serialize(Optional = true)]
		public ITarget RotationTarget { get; set; }

		[Serialize(Optional = true)]
		public bool ForceDestinationRotation { get; set; }

		[Serialize(Optional = true)]
		public bool CollisionAvoidance { get; set; }

		/// <summary>
		/// The object the move heads for, when the location is that of an object that may not be a
		/// ship yet (a station in stasis, a point of interest). Once a ship holds that ID, the move
		/// is handed over to it (see <see cref="ReplaceMoveCommandsWith"/>).
		/// </summary>
		[Serialize(Optional = true)]
		public Garvetix.Game.ObjectID? TargetObjectID { get; set; }

		public MoveCommandRules Rules => GameApp.Rules.Commands.Move;
		
		public MoveCommand( Ship ship, CommandID id, Vector2? location, Direction? rotation, bool collisionAvoidance, bool isTentative, bool forceDestinationRotation = false ) : base( ship, id, isTentative )
		{
			Location = location;
			OriginalLocation = location;
			Rotation = rotation;
			ForceDestinationRotation = forceDestinationRotation;
			CollisionAvoidance = collisionAvoidance;

			// With no location the distance is 0, so the near test below always passes.
			float distToLoc = Location?.DistanceTo( ship.Physics.WorldCenter ) ?? 0;

			// Example: bounding radius 10 and ratio 1.5 make any start within 10*2*1.5 = 30 units
			// begin in the adjusting phase.
			_adjustingPosition = ForceDestinationRotation ||
				distToLoc <= ship.Parts.BoundingRadius * 2 * ship.Rules.TargetReachedDistanceSizeRatio;
			// Turning to the final rotation starts early only if the ship is also near and slow:
			// the XY length of its current SRV must not exceed AdjustRotationVelocity.
			_adjustingRotation = ForceDestinationRotation ||
				_adjustingPosition && ship.Thrusters.GetCurrentSRV().XY.Length <= ship.Rules.AdjustRotationVelocity;
			
			AddWidgets();
		}

		/// <summary>
		/// For the orders the simulation gives itself (AI, spawns): confirmed at once; any avoidance
		/// flag turns avoidance on.
		/// </summary>
		public MoveCommand( Ship ship, CommandID id, Vector2? location = null, Direction? rotation = null, CollisionAvoidanceFlags collisionAvoidance = CollisionAvoidanceFlags.All )
			: this( ship, id, location, rotation, collisionAvoidance != CollisionAvoidanceFlags.None, false ) { }

		/// <summary>
		/// Widgets are built in code, not read, so they are added again after deserializing.
		/// </summary>
		[GenericConstructor]
		protected MoveCommand( GenericSerialReader reader ) : base( reader )
		{
			AddWidgets();
		}

		/// <summary>
		/// Each optional value writes 0 when absent, so every peer hashes the same number of
		/// entries in the same order; a rotation target adds its current world center.
		/// </summary>
		public override void GetIntegrityHash( IntegrityHash iHash )
		{
			base.GetIntegrityHash( iHash );
			
			if( Location.HasValue )
				Location.Value.GetIntegrityHash( iHash );
			else
				0.GetIntegrityHash( iHash );

			if( Rotation.HasValue )
				Rotation.Value.GetIntegrityHash( iHash );
			else
				0.GetIntegrityHash( iHash );

			if( HasRotationTarget() )
				RotationTarget.WorldCenter.GetIntegrityHash( iHash );
			else
				0.GetIntegrityHash( iHash );

			ForceDestinationRotation.GetIntegrityHash( iHash );
			CollisionAvoidance.GetIntegrityHash( iHash );
			if( TargetObjectID.HasValue )
				TargetObjectID.Value.GetIntegrityHash( iHash );
			else
				0.GetIntegrityHash( iHash );
		}
		
		/// <summary>
		/// Example: fraction 0.5 and radius 20 count the move done within 10 units; squared
		/// distances are compared on both sides.
		/// </summary>
		public override bool IsSatisfied()
		{
			if( !Location.HasValue ) return true;
			var maxDist = Rules.SatisfiedDistanceAsRadiusFraction * Ship.Parts.BoundingRadius;
			return Ship.Physics.WorldCenter.DistanceSquaredTo( Location.Value ) <= maxDist.Squared();
		}
		
		/// <summary>
		/// Measured from the ship's current physics center to the target, plus the stored offset.
		/// </summary>
		public Direction? GetWorldRotation()
		{
			if( !Rotation.HasValue ) return null;

			if( HasRotationTarget() )
				return Ship.Physics.WorldCenter.DirectionTo( RotationTarget.WorldCenter ) + Rotation.Value;
			return Rotation;
		}

		/// <summary>
		/// Measured from the destination (or the ship's center) to the target's interpolated
		/// center, so the ghost shows the facing the ship will have once it gets there.
		/// </summary>
		public Direction? GetWorldVisualRotation()
		{
			if( !Rotation.HasValue ) return null;

			if( HasRotationTarget() )
				return (Location ?? Ship.WorldCenter).DirectionTo( RotationTarget.InterpolatedWorldCenter) + Rotation.Value;
			return Rotation;
		}

		/// <summary>
		/// Inverse of GetWorldRotation: stores the offset that makes GetWorldRotation return rot
		/// right now.
		/// </summary>
		public void SetWorldRotation( Direction rot )
		{
			if( HasRotationTarget() )
				Rotation = rot - Ship.Physics.WorldCenter.DirectionTo( RotationTarget.WorldCenter );
			else
				Rotation = rot;
		}

		/// <summary>
		/// Inverse of GetWorldVisualRotation, so a facing dragged on screen reads back unchanged.
		/// </summary>
		public void SetVisualWorldRotation( Direction rot )
		{
			if( HasRotationTarget() )
				Rotation = rot - ( Location ?? Ship.WorldCenter ).DirectionTo( RotationTarget.InterpolatedWorldCenter );
			else
				Rotation = rot;
		}

		/// <summary>
		/// The next queued command starts where this one ends, taking the adjustment command's
		/// location when one is set.
		/// </summary>
		public override Vector2 GetNextCommandOrigin( Vector2 prevCommandOrigin )
			=> ( (MoveCommand)AdjustmentCommand ?? this ).Location ?? Ship.WorldCenter;

		public override (Vector2, Direction?) GetDestination() => (Location ?? Ship.Physics.WorldCenter, GetWorldRotation());

		/// <summary>
		/// One ghost, at the location (or the origin, when there is none), turned to the wanted
		/// rotation or else along the way from the origin.
		/// </summary>
		public override void GetWorldDestinations( List<(Vector2, Direction, Time, Halfling.Graphics.Color)> dests, Vector2 origin )
		{
			( (MoveCommand)AdjustmentCommand ?? this ).GetVisualDestination( origin, out var loc, out var rot );
			dests.Add( (loc, rot, PlayerTimeGiven, Settings.GetCurrentPlayerColor()) );
		}

		/// <summary>
		/// With no rotation, the ghost faces along the path from origin to loc, given relative to
		/// FlightDirection; if loc equals origin it keeps the ship's current rotation.
		/// </summary>
		void GetVisualDestination( Vector2 origin, out Vector2 loc, out Direction rot )
		{
			loc = Location ?? origin;
			rot = GetWorldVisualRotation() ?? ( origin != loc ? origin.DirectionTo( loc ) - Ship.FlightDirection : Ship.Rotation );
		}

		/// <summary>
		/// Draws the order with <see cref="MoveCommandRules"/>: the path from <paramref name="origin"/> to the
		/// destination, the circle there (growing from CircleGrowFactor over CircleDuration once the order is
		/// given), the ship's ghost there and, when the order has a facing, that facing (toward the rotation
		/// target when there is one).
		/// </summary>
		protected override void DrawUnderlayImpl( Vector2 origin, Vector2 worldMouseLoc, float cameraScale, float pixelToWorldScale, bool isPending )
		{
			var color = Settings.GetCurrentPlayerColor();
			GetVisualDestination( origin, out var loc, out var rot );
			// The path line's width scales with cameraScale raised to PathLineCamScaleExponent.
			Rules.PathLine.Draw( origin, loc, color, Mathx.Pow( cameraScale, Rules.PathLineCamScaleExponent ) );
			DrawOrderCircle( Rules.Circle, loc, Ship.WorldBoundingRadius, Rules.CircleGrowFactor, Rules.CircleDuration, color, cameraScale );
			DrawOrderGhost( loc, rot, Rules.GhostColorFactor, Rules.GhostBlinkColorFactor, Rules.BlinkInterval, Rules.BlinkCount,
				Rules.FadeMinDistance, Rules.FadeMaxDistance, Rules.FadeMinAngle, Rules.FadeMaxAngle );
			// The facing line runs to the target's center, or one bounding radius out along rot
			// turned back into a world angle by adding FlightDirection.
			if( Rotation.HasValue )
				Rules.RotationTargetLine.Draw( loc, HasRotationTarget() ? RotationTarget.WorldCenter
					: loc + Vector2.FromAngle( rot + Ship.FlightDirection ) * Ship.WorldBoundingRadius, color, cameraScale );
		}

		/// <summary>
		/// A move with no location arrives at once.
		/// </summary>
		protected override float GetPredictedArrivalTime( Command whoIsAsking ) => Location.HasValue ? EstimateTravelTime( Location.Value ) : 0;

		/// <summary>
		/// Before the adjusting phase the ship points along the path to the location. After it,
		/// when forced, or with no location, it takes the wanted rotation, which may be null.
		/// </summary>
		public override Direction? GetCurrentIntendedRotation()
		{
			if( _wasAdjustingPosition || ForceDestinationRotation || !Location.HasValue )
				return GetWorldRotation();
			return Ship.Physics.WorldCenter.DirectionTo( Location.Value ) - Ship.FlightDirection;
		}

		public override void HoldClickAdjust( Vector2 worldMouseLoc, Vector2 screenMouseLoc, Vector2 originScreenMouseLoc )
		{
			// Drags shorter than the pixel threshold, scaled by the UI scale, leave the order
			// alone.
			if( screenMouseLoc.DistanceSquaredTo( originScreenMouseLoc ) < ( Rules.RightClickAdjustPixelThreshold * GuiRoot.GlobalUIScale ).Squared() ) return;

			float radius = Ship.Parts.BoundingRadius;
			// A facing is only taken once the mouse is more than one bounding radius from the
			// original location.
			if( worldMouseLoc.DistanceSquaredTo( OriginalLocation ) <= radius * radius ) return;
			SetVisualWorldRotation( OriginalLocation.Value.DirectionTo( worldMouseLoc ) - Ship.FlightDirection );
			// Set only on the first adjusting drag; later drags keep that time.
			AdjustingSince ??= App.Clock.Time;
		}
		
		/// <summary>
		/// Turns the order to face worldLoc from its destination, or from the ship when it has no
		/// location.
		/// </summary>
		public void PointAt( Vector2 worldLoc )
		{
			SetVisualWorldRotation( ( Location ?? Ship.WorldCenter ).DirectionTo( worldLoc ) - Ship.FlightDirection );
		}

		public override void SetThrusterActivations()
		{
			// Forcing, or holding position, skips the approach phase entirely.
			if( ForceDestinationRotation || !Location.HasValue )
				_adjustingPosition = _adjustingRotation = true;

			// thisLoc stays the real destination, while ourLoc may be shifted by collision
			// avoidance. Both go to the thruster code along with the adjusting flags by ref.
			var thisLoc = Location ?? Ship.Physics.WorldCenter;
			var thisRot = GetWorldRotation();
			var ourLoc = thisLoc;
			if( CollisionAvoidance )
				AdjustDesiredDestForAvoidance( ref ourLoc, ref thisRot, ref _adjustingPosition, ref _adjustingRotation );

			// Commands other than the last confirmed one are extrapolated.
			SetThrusterActivations( thisLoc, ourLoc, thisRot, ref _adjustingPosition, ref _adjustingRotation,
				forceExtrapolate: Ship.Commands.LastConfirmedCommand != this );
		}

		public static void SeparateMoveCommands( IEnumerable<MoveCommand> moveCommands, Vector2 center )
		{
			if( moveCommands == null ) throw new ArgumentNullException( nameof( moveCommands ) );
			using var list = TempList<MoveCommand>.Alloc();
			// Moves with no location have nothing to spread and are left out.
			list.AddRange( moveCommands.Where( mc => mc.Location.HasValue ) );
			using var rand = TempFastRand.Alloc();
			// Each move becomes a circle of bounding radius times SeparationRadiusFactor around
			// its location. The solved centers are written back into Location, and every pair uses
			// the same center.
			Algorithms.SeparateCircles( rand, list.Count, i => new Circle( list[i].Location.Value, list[i].Ship.Parts.BoundingRadius * list[i].Rules.SeparationRadiusFactor ),
				( i, c ) => list[i].Location = c, ( a, b ) => center, 0.01f );
		}

		/// <summary>
		/// The clone is never tentative, and OriginalLocation restarts from the current Location.
		/// The adjusting flags are recomputed from the ship's present distance and speed.
		/// </summary>
		protected override Command CloneSubclass( CommandID newID ) => new MoveCommand( Ship, newID, Location, Rotation,
			CollisionAvoidance, false, ForceDestinationRotation ) {
			RotationTarget = RotationTarget, ForceDestinationRotation = ForceDestinationRotation, CollisionAvoidance = CollisionAvoidance,
			TargetObjectID = TargetObjectID
		};

		/// <summary>
		/// Every ship's move toward <paramref name="objectID"/> becomes an order to follow
		/// <paramref name="ship"/>, the ship that now holds that ID, in the same place of its queue.
		/// Ships are gone through in the simulation's order, so every peer allocates the new IDs
		/// alike.
		/// </summary>
		public static void ReplaceMoveCommandsWith( Garvetix.Game.ObjectID objectID, Ship ship )
		{
			if( ship == null ) throw new ArgumentNullException( nameof( ship ) );
			using var moves = TempList<MoveCommand>.Alloc();
			// The ship list is copied before any queue is edited, and the new ship itself is
			// skipped.
			foreach( var other in ship.Sim.Ships.AllShips.ToArray() )
			{
				if( other == ship ) continue;
				// Matches are gathered first and replaced afterwards, so other.Commands is not
				// edited while it is being enumerated.
				moves.Clear();
				foreach( var command in other.Commands )
					if( command is MoveCommand move && move.TargetObjectID == objectID )
						moves.Add( move );
				foreach( var move in moves )
				{
					var follow = new FollowCommand( other, other.Commands.AllocGlobalCommandID(), ship, move.CollisionAvoidance, false );
					// The follow order takes the move's place and its confirmed state before the
					// move is removed.
					other.Commands.InsertCommandBefore( follow, move, move.IsConfirmed );
					other.Commands.RemoveCommand( move );
				}
			}
		}
		/// <summary>
		/// Any input on this order drops the adjustment command.
		/// </summary>
		protected override void InputImpl( Vector2 origin, Vector2 worldMouseLoc, Vector2 screenMouseLoc, Vector2? originScreenMouseLoc,
			float cameraScale, float pixelToWorldScale, bool appendMode, ref Command replacementCommand ) => AdjustmentCommand = null;

		protected override void UpdateImpl( ref Command replacementCommand )
		{
			base.UpdateImpl( ref replacementCommand );
			_wasAdjustingPosition = _adjustingPosition;

			// A target that left the sim or the team's radar is dropped together with Rotation,
			// since the offset would otherwise be read as a world direction.
			if( RotationTarget != null && !HasRotationTarget() )
			{
				RotationTarget = null;
				Rotation = null;
			}
		}

		bool HasRotationTarget()
		{
			// A target counts only while it exists in this sim and is within the radar of the
			// ship's team.
			return RotationTarget != null && RotationTarget.ExistsInSim( Sim ) && RotationTarget.IsWithinRadarOfTeam( Ship.Metadata.Team );
		}

		/// <summary>
		/// One deleter, one mover, and four rotators placed up, right, left and down relative to
		/// the order's facing.
		/// </summary>
		void AddWidgets()
		{
			AddWidget( new DeleterWidget( Rules.DeleterWidget, this ) );
			AddWidget( new MoverWidget( Rules.MoverWidget, this ) );
			AddWidget( new RotatorWidget( Rules.RotatorWidget, this, Direction.Up ) );
			AddWidget( new RotatorWidget( Rules.RotatorWidget, this, Direction.Right ) );
			AddWidget( new RotatorWidget( Rules.RotatorWidget, this, Direction.Left ) );
			AddWidget( new RotatorWidget( Rules.RotatorWidget, this, Direction.Down ) );
		}


		protected override BaseCommandRules GetCommandRules() => Rules;

		/// <summary>
		/// Sits at the destination of the adjustment command, or of this command when none is set,
		/// with a fixed zero rotation.
		/// </summary>
		class MoverWidget : DraggableCommandWidget
		{
			readonly MoveCommand _command;
			public MoverWidget( CommandWidgetRules rules, MoveCommand command ) : base( rules, command )
			{
				_command = command ?? throw new ArgumentNullException( nameof( command ) );
			}
			protected override Halfling.Graphics.Color GetColorFactor() => Settings.GetCurrentPlayerColor();
			protected override Vector2 GetWorldLocation( Vector2 origin )
			{
				var command = (MoveCommand)_command.AdjustmentCommand ?? _command;
				return command.Location ?? command.Ship.WorldCenter;
			}

			protected override Direction GetWorldRotation( Vector2 origin ) => Direction.Zero;
		}
		class RotatorWidget : DraggableCommandWidget
		{
			readonly MoveCommand _command;
			readonly Direction _shipRelativeDir;
			public RotatorWidget( CommandWidgetRules rules, MoveCommand command, Direction shipRelativeDir ) : base( rules, command )
			{
				_command = command ?? throw new ArgumentNullException( nameof( command ) );
				_shipRelativeDir = shipRelativeDir;
			}
			protected override Halfling.Graphics.Color GetColorFactor() => Settings.GetCurrentPlayerColor();
			protected override Direction GetWorldRotation( Vector2 origin )
			{
				var command = (MoveCommand)_command.AdjustmentCommand ?? _command;
				// The widget's angle is its fixed offset plus the visual facing (or the ship's
				// rotation) turned into a world angle by adding FlightDirection.
				return _shipRelativeDir + ( command.GetWorldVisualRotation() ?? command.Ship.Rotation ) + command.Ship.FlightDirection;
			}
		}
		class DeleterWidget : ClickableCommandWidget
		{
			readonly MoveCommand _command;
			public DeleterWidget( CommandWidgetRules rules, MoveCommand command ) : base( rules, command )
			{
				_command = command ?? throw new ArgumentNullException( nameof( command ) );
			}
			protected override Halfling.Graphics.Color GetColorFactor() => Settings.GetCurrentPlayerColor();
			/// <summary>
			/// Turns with the camera, not with the order's facing.
			/// </summary>
			protected override Direction GetWorldRotation( Vector2 origin ) => _command.Sim.Camera.WorldRotation;
			/// <summary>
			/// A click sets the replacement command to null.
			/// </summary>
			protected override void OnClicked( ref Command replacementCommand ) => replacementCommand = null;
		}
	}
}
