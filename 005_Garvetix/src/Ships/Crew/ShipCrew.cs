/*
 * Represents a crew soul while it is aboard a ship. It holds a ship-local location and rotation,
 * tracks which part and door it occupies, and owns one slot in the ship renderer's crew quad
 * arrays. The ship crew manager reaches it through the explicit IShipCrewMembers members:
 * assigning Ship runs the detach and attach hooks, UpdatePostMovement applies each step's new pose
 * and handles arrival, and UpdateQuadsAsync refreshes animation and quads. Pending work is kept as
 * bits in _updateFlags, and stun and airlock timers live in static weak tables keyed by the
 * instance. Interpolated positions blend the previous and current pose by crew time, with one step
 * spanning one unit of crew time.
 */
using Garvetix.Crew;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Ships.Crew.Jobs;
using Garvetix.Ships.Crew.Pathing;
using Garvetix.Ships.Doors;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Crew;
using Garvetix.Ships.Rendering;
using Garvetix.Simulation;
using Garvetix.Simulation.Cameras;
using Halfling;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Input;
using Halfling.Physics2D.Dynamics;
using Halfling.Random;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using Halfling.Utilities;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

namespace Garvetix.Ships.Crew {
	[ReflectiveSerialization(Explicit = true), SerialDerivedType]
	partial class ShipCrew : CrewSoul.ICrewForm, IFocusTarget, ShipCrewManager.IShipCrewMembers, IGenericSerializable, IGeometryRefreshable {

		/// <summary>
		/// Sim-clock time at which the current animation loop counts as started; UpdateAnimation
		/// shifts it so the loop phase carries over when the animation or its speed changes.
		/// </summary>
		private float _curAnimStartTime;
		/// <summary>
		/// Start point for interpolation; it equals the current location when a move is applied
		/// without lerping.
		/// </summary>
		private Vector2 _prevLoc;
		private Direction _prevRot;
		/// <summary>
		/// Index of this crew's entry in the renderer's CrewQuadsDynamic and CrewQuadsStatic
		/// arrays; AllocCrewQuads assigns it and OnNewQuadsStartIndex updates it.
		/// </summary>
		private int _quadsStartIndex;
		private CrewPath _path;
		private UpdateFlags _updateFlags;
		private Ship p_ship;
		private Vector2 p_location;
		private Direction p_rotation;
		private Vector2? p_overrideApparentLocation;
		private Direction? p_overrideApparentRotation;
		private Part p_currentPart;
		private Door p_currentOpenedDoor;
		private CrewAnimation _curAnim = CrewAnimation.Idle;
		private float _curAnimSpeed = 1f;
		
		public CrewSoul Soul { get; }
		public CrewRules Rules => GameApp.Rules.Crew;
		public Ship Ship => p_ship;
		/// <summary>
		/// Order matters: OnDetaching runs while p_ship still holds the old ship, OnAttaching gets
		/// the new ship as a parameter before p_ship is assigned, and OnAttached runs last.
		/// Assigning the current ship again does nothing.
		/// </summary>
		Ship ShipCrewManager.IShipCrewMembers.Ship {
			set {
				if(value != p_ship) {
					if(p_ship != null) {
						OnDetaching();
					}
					if(value != null) {
						OnAttaching(value);
					}
					p_ship = value;
					if(p_ship != null) {
						OnAttached();
					}
				}
			}
		}
		public SimRoot Sim => this.Ship?.Sim;
		public GameRoot Game => this.Ship?.Game;
		public Vector2 Location => p_location;
		public Direction Rotation => p_rotation;
		/// <summary>
		/// The Det-prefixed transforms feed logic such as ConvertToSpaceCrew, while the visual
		/// properties below use the plain transforms.
		/// </summary>
		public Vector2 DetWorldLocation => this.Ship.DetTransformPointToWorld(Location);
		public Direction DetWorldRotation => this.Ship.DetTransformRotationToWorld(Rotation);
		public Vector2? OverrideApparentLocation {
			get => p_overrideApparentLocation;
			set {
				if(p_overrideApparentLocation != value) {
					p_overrideApparentLocation = value;
					// A geometry refresh is queued only when attached, because SetNeedsUpdateQuads
					// reaches Ship.Renderer when queueing.
					SetNeedsUpdateQuads(false, this.Ship != null);
				}
			}
		}

		public Direction? OverrideApparentRotation {
			get => p_overrideApparentRotation;
			set {
				if(p_overrideApparentRotation != value) {
					p_overrideApparentRotation = value;
					SetNeedsUpdateQuads(false, this.Ship != null);
				}
			}
		}

		public IntVector2 CurrentCell => Ship.GetCellFromShipLoc(Location);
		public Part CurrentPart {
			get => p_currentPart;
			private set {
				// The old part is told the crew left before the new part is told it entered, so
				// setting null only sends the leave notice.
				if(p_currentPart != value) {
					(p_currentPart as IPartMembers)?.OnCrewLeft(this);
					p_currentPart = value;
					(p_currentPart as IPartMembers)?.OnCrewEntered(this);
				}
			}
		}
		public Door CurrentOpenedDoor {
			get => p_currentOpenedDoor;
			private set {
				// The previous door is closed before the new one opens, so this crew holds at most
				// one door open.
				if(p_currentOpenedDoor != value) {
					(p_currentOpenedDoor as IDoorMembers)?.CloseDoor();
					p_currentOpenedDoor = value;
					(p_currentOpenedDoor as IDoorMembers)?.OpenDoor();
				}
			}
		}
		public TravelDirection TravelDirection { get; private set; }
		double ShipCrewManager.IShipCrewMembers.NextUpdateAt { get => NextUpdateAt; set => NextUpdateAt = value; }

		/// <summary>
		/// Stays NaN until the manager schedules the crew. double.CompareTo sorts NaN before every
		/// number in UpdateTimeComparer.
		/// </summary>
		public double NextUpdateAt { get; private set; } = double.NaN;
		public Vector2 InterpolatedLocation {
			get {
				// The time tag stored in the first vertex of the dynamic quad marks when the
				// current step began. For example, with a tag of 10 and an interpolated crew time
				// of 10.25, the location is a quarter of the way from _prevLoc to Location.
				float timeTag = this.Ship.Renderer.CrewQuadsDynamic[_quadsStartIndex].V1.CrewTime;
				float frame = (float)Mathx.InverseLerp(timeTag, 1f + timeTag, this.Ship.Crew.InterpolatedCrewTime);
				return Vector2.Lerp(_prevLoc, Location, frame);
			}
		}
		public Vector2 InterpolatedWorldLocation => this.Ship.TransformPointToWorld(InterpolatedLocation);
		public Vector2 ImplicitLocation {
			get {
				// Treats the step as having started one crew-time unit before NextUpdateAt. For
				// example, with NextUpdateAt at 20 and CrewTime at 19.5, the result lies halfway
				// between the two points.
				float frame = (float)Mathx.InverseLerp(NextUpdateAt - 1d, NextUpdateAt, this.Ship.Crew.CrewTime);
				return Vector2.Lerp(_prevLoc, Location, frame);
			}
		}
		public Direction InterpolatedRotation {
			get {
				float timeTag = this.Ship.Renderer.CrewQuadsDynamic[_quadsStartIndex].V1.CrewTime;
				float frame = (float)Mathx.InverseLerp(timeTag, 1f + timeTag, this.Ship.Crew.InterpolatedCrewTime);
				return Direction.Lerp(_prevRot, Rotation, frame);
			}
		}
		public Direction InterpolatedWorldRotation => this.Ship.TransformRotationToWorld(InterpolatedRotation);
		/// <summary>
		/// Overrides, when set, replace the interpolated pose for display only; logic keeps using
		/// Location and Rotation.
		/// </summary>
		public Vector2 VisualLocation => OverrideApparentLocation ?? InterpolatedLocation;
		public Direction VisualRotation => OverrideApparentRotation ?? InterpolatedRotation;
		public Vector2 WorldVisualLocation => this.Ship.TransformPointToWorld(VisualLocation);
		public Direction WorldVisualRotation => this.Ship.TransformRotationToWorld(VisualRotation);

		[MemberNotNullWhen(returnValue: true, nameof(_path))]
		public bool HasPath {
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => _path?.Crew == this;
		}
		public float RemainingPathLength => HasPath ? _path.RemainingLength : 0f;

		public bool IsOnHomeShip => Soul.HomeShip is not null && this.Ship == Soul.HomeShip;
		public bool HasAirlockAccess => CurrentPart != null && Airlock.HasContiguousWith(CurrentPart, CurrentCell);

		/// <summary>
		/// Uses the same ship UniqueID key that the EnqueueDeterministic calls below pass.
		/// </summary>
		ObjectID CrewSoul.ICrewForm.EnqueueDeterministicID => this.Ship.UniqueID;

		/// <summary>
		/// Runs before any ship is attached, so UpdateAnimation sees a null Sim and uses time 0,
		/// and the setters are told not to queue refreshes.
		/// </summary>
		public ShipCrew(CrewSoul soul, Vector2 loc, Direction rot) {
			if(soul == null)
				throw new ArgumentNullException(nameof(soul));
			Soul = soul;
			UpdateAnimation(0f);
			SetLocation(loc, false, false, false);
			SetRotation(rot, false, false);
		}

		/// <summary>
		/// The soul comes from the current serial operation's custom object, and Location and
		/// Rotation are read by the names that WriteTo uses.
		/// </summary>
		[GenericConstructor]

		protected ShipCrew(GenericSerialReader reader) :
			this(SerialState.CurrentOperation.GetCustomObject<CrewSoul>(),
				reader.ReadFromPath<Vector2>(nameof(Location)),
				reader.ReadFromPath<Direction>(nameof(Rotation))) {
			if(reader == null)
				throw new ArgumentNullException(nameof(reader));

			// The instance is tracked under the reader's source key before the reflective read
			// fills its members.
			using var serialState = SerialState.BeginOperation(null);
			serialState.TrackObject(reader.SourceKey, this);
			reader.ReflectiveRead(this);
			// A saved stun is restored into s_stunDelays with the Stunned flag, matching what Stun
			// does on a first stun.
			if(reader.HasValueAt("StunDelay")) {
				Time delay = reader.ReadFromPath<Time>("StunDelay");
				s_stunDelays.Add(this, new Wrapper<Time>(delay));
				_updateFlags |= UpdateFlags.Stunned;
			}
		}

		/// <summary>
		/// Covers the soul, pose and schedule, but no animation or render state.
		/// </summary>
		public void GetIntegrityHash(IntegrityHash iHash) {
			Soul.GetIntegrityHash(iHash);
			Location.GetIntegrityHash(iHash);
			Rotation.GetIntegrityHash(iHash);
			NextUpdateAt.GetIntegrityHash(iHash);
		}
		/// <summary>
		/// With lerpFromPrevious the old rotation becomes the blend start; otherwise the crew
		/// snaps. _prevRot is always updated, while quads are marked dirty only on a real change.
		/// </summary>
		public void SetRotation(Direction value, bool lerpFromPrevious, bool queueGeometryRefresh) {
			if(lerpFromPrevious) {
				_prevRot = p_rotation;
			} else {
				_prevRot = value;
			}
			if(value != p_rotation) {
				p_rotation = value;
				SetNeedsUpdateQuads(false, queueGeometryRefresh);
			}
		}
		public void UpdateCurrentPart() {
			this.CurrentPart = this.Ship?.Parts[this.CurrentCell, PartRectType.Normal];
		}
		/// <summary>
		/// World pose and velocity are taken while the crew is still on the ship, and velocity
		/// falls back to zero when the ship has no physics body. Sim is kept in a local because it
		/// is reached through Ship. The soul's Form is cleared before the SpaceCrew is built, then
		/// set to it.
		/// </summary>
		public SpaceCrew ConvertToSpaceCrew() {
			Vector2 loc = Ship.DetTransformPointToWorld(Location);
			Direction rot = Ship.DetTransformRotationToWorld(Rotation);
			SimRoot sim = Sim;

			Vector2 velocity = Ship.Physics.Body?.GetLinearVelocityFromWorldPoint(loc) ?? Vector2.Zero;

			Ship.Crew.RemoveCrew(this, false);
			Soul.Form = null;

			var newCrew = new SpaceCrew(Soul, loc, rot);

			Soul.Form = newCrew;

			sim.Crew.AddSpaceCrew(newCrew, false);
			newCrew.Physics.Body.LinearVelocity = velocity;

			return newCrew;
		}
		/// <summary>
		/// When already stunned, a cumulative stun adds to the delay (2 + 3 gives 5); otherwise the
		/// longer one stays (max(2, 3) gives 3). The Stunned flag and the table entry must stay in
		/// step, or the exception fires.
		/// </summary>
		public void Stun(Time delay, bool cumulative) {
			if((_updateFlags & UpdateFlags.Stunned) != 0) {
				if(!s_stunDelays.TryGetValue(this, out Wrapper<Time> time)) {
					throw new Exception("ShipCrew was stunned but no delay registered.");
				}
				if(cumulative) {
					time.Value += delay;
				} else {
					time.Value = (Time)Mathx.Max((double)delay, (double)time.Value);
				}
			} else {
				s_stunDelays.Add(this, new Wrapper<Time>(delay));
				_updateFlags |= UpdateFlags.Stunned;
			}
		}
		public void OnNewQuadsStartIndex(int newStartIndex) {
			_quadsStartIndex = newStartIndex;
		}

		/// <summary>
		/// Appends points only when the path is owned; otherwise the collection is left untouched.
		/// </summary>
		public void GetRemainingPath(ICollection<Vector2> path) {
			if(this.HasPath) {
				_path.GetRemainingPath(path);
			}
		}

		/// <summary>
		/// Location and Rotation are written under explicit names because the generic constructor
		/// reads them by those names. StunDelay is written only while the Stunned flag is set.
		/// </summary>
		void IGenericSerializable.WriteTo(GenericSerialWriter writer, ProgressTracker? progressTracker, System.Reflection.MemberInfo? member) {
			writer.WriteToPath(nameof(Location), Location);
			writer.WriteToPath(nameof(Rotation), Rotation);
			writer.ReflectiveWrite(this);

			if((_updateFlags & UpdateFlags.Stunned) != 0) {
				if(!s_stunDelays.TryGetValue(this, out Wrapper<Time> time)) {
					throw new Exception("ShipCrew was stunned but no delay registered.");
				}

				writer.WriteToPath("StunDelay", time.Value);
			}
		}

		void IGeometryRefreshable.RefreshGeometry(Ship callingShip) {
			if(this.Ship == callingShip && (_updateFlags & UpdateFlags.UpdateQuads) != 0) {
				// Skips calls from a ship this crew no longer belongs to, and calls when nothing
				// is dirty. NextUpdateAt - 1 is the crew time at the start of the current step,
				// the same offset ImplicitLocation uses.
				UpdateQuads((float)(NextUpdateAt - 1f));
			}
		}

		public override string ToString() => $"{{ShipCrew {Soul.UniqueID} at {Location}}}";
		Vector2 CrewSoul.ICrewForm.WorldVelocity => this.Ship.Physics.Body.GetLinearVelocityFromLocalPoint(Location);
		SceneNode CrewSoul.ICrewForm.Parent => this.Ship;
		/// <summary>
		/// Throws when detached instead of returning null.
		/// </summary>
		FastRand CrewSoul.ICrewForm.Rand => this.Ship?.Rand ?? throw new InvalidOperationException("Not attached to a ship.");

		void CrewSoul.ICrewForm.Remove() => this.Ship.Crew.RemoveCrew(this, true);
		Vector2 CrewSoul.ICrewForm.GetVisualLocationOnShip(Ship ship) {
			if(this.Ship == ship) return VisualLocation;
			else return ship.TransformPointFrom(VisualLocation, this.Ship);
		}
		Direction CrewSoul.ICrewForm.GetVisualRotationOnShip(Ship ship) {
			if(this.Ship == ship) return VisualRotation;
			else return ship.TransformRotationFrom(VisualRotation, this.Ship);
		}
		/// <summary>
		/// Dynamic and static data for one crew share the same index in both arrays.
		/// </summary>
		void CrewSoul.ICrewForm.GetQuad(out CrewQuadCombined quad) {
			CrewQuadDynamic dynamic = this.Ship.Renderer.CrewQuadsDynamic[_quadsStartIndex];
			CrewQuadStatic @static = this.Ship.Renderer.CrewQuadsStatic[_quadsStartIndex];
			quad = new CrewQuadCombined(in dynamic, in @static);
		}

		/// <summary>
		/// A graphics change dirties the static quad data as well, and queues a refresh.
		/// </summary>
		void CrewSoul.ICrewForm.OnGraphicsRefreshNeeded() => SetNeedsUpdateQuads(true, true);
		void CrewSoul.ICrewForm.OnDestinationChanged() {
			if(HasPath) {
				// A path still waiting for registration was never registered, so only an
				// already-registered path is released back to the ship. Either way the reference
				// is dropped.
				if((_updateFlags & UpdateFlags.RegisterPath) == 0) {
					this.Ship.Paths.ReleasePath(_path);
				}
				_path = null;
			}
		}

		#region ShipPath interface

		/// <summary>
		/// Adds any carried resource to the ship's totals, then takes a quad slot and registers for
		/// geometry refresh. OnDetaching undoes each of these steps.
		/// </summary>
		private void OnAttaching(Ship ship) {
			CurrentPart = ship.Parts[CurrentCell, PartRectType.Normal];
			CarriedResource carriedRes = Soul.CarriedResource;
			if(carriedRes.Quantity > 0) {
				ship.Resources.UpdateCarriedResourceTotal(carriedRes.Type, carriedRes.Quantity, Soul.Job);
			}

			_quadsStartIndex = ship.Renderer.AllocCrewQuads(this);
			ship.Renderer.RegisterGeometryRefresh(this);
		}
		/// <summary>
		/// Registration already happened in OnAttaching, so this only marks both static and dynamic
		/// quads dirty.
		/// </summary>
		private void OnAttached() {
			SetNeedsUpdateQuads(true, false);
		}
		/// <summary>
		/// Clearing the part and door first sends their leave and close notices while Ship is still
		/// the old ship.
		/// </summary>
		private void OnDetaching() {
			CurrentPart = null;
			CurrentOpenedDoor = null;
			if(HasPath) {
				this.Ship.Paths.ReleasePath(_path);
				_path = null;
			}
			CarriedResource carriedRes = Soul.CarriedResource;
			if(carriedRes.Quantity > 0) {
				this.Ship.Resources.UpdateCarriedResourceTotal(carriedRes.Type, -carriedRes.Quantity, Soul.Job);
			}

			this.Ship.Renderer.ReleaseCrewQuads(_quadsStartIndex);
			this.Ship.Renderer.UnregisterGeometryRefresh(this);
		}
		/// <summary>
		/// Applies the new pose with lerping, picks the held door, then handles the one-shot flags;
		/// UnassignJob, RegisterPath and Arrived are cleared at the end, while Stunned and the quad
		/// flags persist.
		/// </summary>
		void ShipCrewManager.IShipCrewMembers.UpdatePostMovement(ref CrewUpdateData updateData) {
			TravelDirection = updateData.TravelDirection;
			SetLocation(updateData.NewLocation, true, false, false);
			SetRotation(updateData.NewRotation, true, false);
			DoorLocation? doorLoc = GetHeldDoor(TravelDirection, Location, Rules.DoorOpenDistance, Rules.DoorCloseDistance);
			CurrentOpenedDoor = doorLoc.HasValue ? Ship.Doors[doorLoc.Value] : null;

			if((_updateFlags & UpdateFlags.UnassignJob) != 0) {
				// Unassignment runs at once on the home ship; on any other ship it is deferred
				// through the ship's deterministic queue.
				if(IsOnHomeShip) {
					Soul.Job?.UnassignCrew(Soul);
				} else {
					Sim.EnqueueDeterministic(Ship.UniqueID, Soul, static data => {
						CrewSoul soul = data;
						soul.Job?.UnassignCrew(soul);
					});
				}
			}
			if((_updateFlags & UpdateFlags.Arrived) != 0) {
				if((_updateFlags & UpdateFlags.RegisterPath) != 0) {
					// Clearing the back-reference makes HasPath false without releasing the path.
					_path.Crew = null;
					_updateFlags &= ~UpdateFlags.RegisterPath;
				}
				Part destPart = Soul.Destination.Part;
				// Arrival counts when the crew stands in the destination part, or when the
				// destination is a space point anchored to this ship.
				if((destPart != null && CurrentPart == destPart) || Soul.Destination.SpacePointAnchorShip == Ship) {
					if(Soul.Job is { Ship: not null }) {
						if(IsOnHomeShip) {
							// One crew update period; for example, 10 updates per second gives
							// 0.1.
							Time toolDelay = (Time)(1.0 / Rules.CrewUpdatesPerSecond);
							Soul.Job.OnCrewArrived(Soul, toolDelay, out Destination newDest);
							Soul.Destination = newDest;
						} else {
							Sim.EnqueueDeterministic(Ship.UniqueID, Soul, static data => {
								CrewSoul soul = data;
								// The job may have ended by the time the queue runs this (an
								// unassignment queued before it, say).
								if(soul.Job is not { Ship: not null })
									return;
								Time toolDelay = (Time)(1.0 / soul.Rules.CrewUpdatesPerSecond);
								soul.Job.OnCrewArrived(soul, toolDelay, out Destination newDest);
								soul.Destination = newDest;
							});
						}
					} else {
						Soul.Destination = default;
					}
				} else if(Airlock.GetOnPart(CurrentPart) is Airlock airlock) {
					// A missing entry, or one overdue by more than AirlockExitTime, starts a new
					// timer. With an exit time of 2, arriving at t=5 stores 7, nothing happens at
					// t=6, and the crew exits at t=7 or later. An entry of 7 read at t=10 is
					// treated as stale and restarted.
					if(!s_airlockTransferDelays.TryGetValue(this, out Wrapper<Time> transferTime) ||
						transferTime.Value < Sim.LogicalTime - Rules.AirlockExitTime) {
						s_airlockTransferDelays.AddOrUpdate(this, new Wrapper<Time>(Sim.LogicalTime + Rules.AirlockExitTime));
						if(CrewDestinationProximityToggle.GetOnPart(CurrentPart) is { } toggle) {
							toggle.OpenForDuration(Rules.AirlockExitOpenTime);
						}
					} else if(Sim.LogicalTime >= transferTime.Value) {
						s_airlockTransferDelays.Remove(this);
						_ExitAirlock(this, airlock);
					}
				} else {
					Soul.Destination = default;
				}

				// The conversion and the airlock's leave notice run later through the
				// deterministic queue, not during this update.
				static void _ExitAirlock(ShipCrew sc, Airlock o) {
					sc.Sim.EnqueueDeterministic(sc.Ship.UniqueID, () => {
						sc.ConvertToSpaceCrew();
						o.OnCrewLeave();
					});
				}
			}
			// Registers a path set for registration that was not cleared by the arrival branch
			// above.
			if((_updateFlags & UpdateFlags.RegisterPath) != 0 && _path != null) {
				Ship.Paths.RegisterPath(_path);
			}
			_updateFlags &= ~(UpdateFlags.UnassignJob | UpdateFlags.RegisterPath | UpdateFlags.Arrived);
		}
		void ShipCrewManager.IShipCrewMembers.UpdateQuadsAsync(double curCrewTime, ref CrewUpdateData updateData) {
			// UpdateAnimation may set UpdateQuads itself, so the flag is checked afterwards.
			UpdateAnimation(updateData.AnimationSpeedFactor);
			if((_updateFlags & UpdateFlags.UpdateQuads) != 0) {
				UpdateQuads((float)curCrewTime);
			}
		}

		/// <summary>
		/// Orders crew by next update time; ties go to the lower soul UniqueID, giving a stable
		/// total order.
		/// </summary>
		public class UpdateTimeComparer : IComparer<ShipCrew> {
			public static readonly UpdateTimeComparer Instance = new UpdateTimeComparer();

			private UpdateTimeComparer() { }

			public int Compare(ShipCrew x, ShipCrew y) {
				int cmp = x.NextUpdateAt.CompareTo(y.NextUpdateAt);
				if(cmp == 0) {
					return x.Soul.UniqueID.CompareTo(y.Soul.UniqueID);
				}
				return cmp;
			}
		}
		#endregion

		#region Cameras

		Vector2 IFocusTarget.WorldCenter => WorldVisualLocation;
		Vector2 IFocusTarget.WorldVelocity => this.Ship.Physics.Body.GetLinearVelocityFromLocalPoint(InterpolatedLocation);
		bool IFocusTarget.IsSignificant => true;

		/// <summary>
		/// True only when this crew's Sim is that exact scene.
		/// </summary>
		bool IFocusTarget.ExistsInScene(SceneRoot scene) => Sim == scene;

		#endregion
		#region ShipCrewManager interface

		public interface IDoorMembers {
			void OpenDoor();
			void CloseDoor();
		}
		public interface IPartMembers {
			void OnCrewEntered(ShipCrew crew);
			void OnCrewLeft(ShipCrew crew);
		}
		public interface IShipCrewManagerMembers {
			void OnCrewCellChanged(ShipCrew c, IntVector2 oldCell, IntVector2 newCell);
		}
		public struct CrewUpdateData {
			public Vector2 NewLocation;
			public Direction NewRotation;
			public TravelDirection TravelDirection;
			public float AnimationSpeedFactor;
		}
		#endregion

		#region Private utility

		/// <summary>
		/// Per-instance timers kept outside the instance fields; entries disappear along with their
		/// ShipCrew.
		/// </summary>
		private static readonly ConditionalWeakTable<ShipCrew, Wrapper<Time>> s_airlockTransferDelays = new();
		private static readonly ConditionalWeakTable<ShipCrew, Wrapper<Time>> s_stunDelays = new();

		/// <summary>
		/// Picks the dominant axis, and ties go to the vertical branch: (3,-1) gives Right, (2,-2)
		/// gives Up, (0,0) gives None. Negative Y maps to Up.
		/// </summary>
		public static TravelDirection DirectionFromVector(Vector2 v) {
			float absX = v.X.Abs();
			float absY = v.Y.Abs();
			if(absX > absY) {
				if(v.X < 0f) return TravelDirection.Left;
				if(v.X > 0f) return TravelDirection.Right;
			} else {
				if(v.Y < 0f) return TravelDirection.Up;
				if(v.Y > 0f) return TravelDirection.Down;
			}
			return TravelDirection.None;
		}

		/// <summary>
		/// Same rules as the float overload.
		/// </summary>
		public static TravelDirection DirectionFromVector(IntVector2 v) {
			int absX = v.X.Abs();
			int absY = v.Y.Abs();
			if(absX > absY) {
				if(v.X < 0) return TravelDirection.Left;
				if(v.X > 0) return TravelDirection.Right;
			} else {
				if(v.Y < 0) return TravelDirection.Up;
				if(v.Y > 0) return TravelDirection.Down;
			}
			return TravelDirection.None;
		}
		/// <summary>
		/// Any two horizontal directions congest. Otherwise the result is true only when dir1 is
		/// Down or None and dir2 is Down or Up, so (Down, Up) gives true but (Up, Down) gives
		/// false.
		/// </summary>
		public static bool AreDirectionsCongesting(TravelDirection dir1, TravelDirection dir2) {
			if(dir1 is TravelDirection.Left or TravelDirection.Right) {
				return dir2 is TravelDirection.Left or TravelDirection.Right;
			} else {
				return dir1 is TravelDirection.Down or TravelDirection.None
					&& dir2 is TravelDirection.Down or TravelDirection.Up;
			}
		}
		private enum CrewAnimation { Walk, Carry, Operate, Idle }

		[Flags]

		private enum UpdateFlags {
			UpdateQuads = 0x01, UpdateStaticQuads = 0x02,
			UnassignJob = 0x04, RegisterPath = 0x08, Arrived = 0x10, Stunned = 0x20
		}
		/// <summary>
		/// The renderer registration happens only when UpdateQuads goes from clear to set, so
		/// repeated calls register once. The static flag is still added on every call that asks for
		/// it.
		/// </summary>
		private void SetNeedsUpdateQuads(bool updateStatic, bool queueGeometryRefresh) {
			if(updateStatic) {
				_updateFlags |= UpdateFlags.UpdateStaticQuads;
			}
			if((_updateFlags & UpdateFlags.UpdateQuads) == 0) {
				_updateFlags |= UpdateFlags.UpdateQuads;
				if(queueGeometryRefresh) {
					this.Ship.Renderer.RegisterGeometryRefresh(this);
				}
			}
		}
		/// <summary>
		/// Priority is carrying, then moving, then operating a part job, then idle. The phase is
		/// kept on a change: a 1s walk loop at t=2.5 is halfway, so a new 0.4s loop starts at 2.3.
		/// With a speed of 0 while carrying the duration becomes infinite, and the guard below
		/// resets the start time to 0.
		/// </summary>
		private void UpdateAnimation(float speedFactor) {
			var body = Rules.BodyTypes[Soul.BodyTypeIndex];
			CrewAnimation newAnim;
			float duration;
			if(Soul.CarriedResource.Quantity > 0) {
				newAnim = CrewAnimation.Carry;
				duration = body.CarrySprite.AnimationDuration / speedFactor;
			} else if(speedFactor > 0f) {
				newAnim = CrewAnimation.Walk;
				duration = body.WalkSprite.AnimationDuration / speedFactor;
			} else if(Soul.Job is PartCrewJob) {
				newAnim = CrewAnimation.Operate;
				speedFactor = 1f;
				duration = (float)body.OperateSprite.AnimationDuration;
			} else {
				newAnim = CrewAnimation.Idle;
				speedFactor = 1f;
				duration = (float)body.IdleSprite.AnimationDuration;
			}
			if(newAnim != _curAnim || !_curAnimSpeed.Equals(speedFactor)) {
				// Time 0 while not attached to a simulation.
				float simTime = (float)(Sim?.Clock.Time ?? (Time)0f);
				float curLoopRemainingDur;
				switch(_curAnim) {
					case CrewAnimation.Walk:
						curLoopRemainingDur = body.WalkSprite.AnimationDuration / _curAnimSpeed;
						break;
					case CrewAnimation.Carry:
						curLoopRemainingDur = body.CarrySprite.AnimationDuration / _curAnimSpeed;
						break;
					case CrewAnimation.Operate:
						curLoopRemainingDur = body.OperateSprite.AnimationDuration / _curAnimSpeed;
						break;
					case CrewAnimation.Idle:
						curLoopRemainingDur = body.IdleSprite.AnimationDuration / _curAnimSpeed;
						break;
					default:
						throw new NotSupportedException($"Unknown CrewAnimation '{_curAnim}'.");
				}
				float relPos = ((simTime - _curAnimStartTime) % curLoopRemainingDur) / curLoopRemainingDur;
				_curAnimStartTime = simTime - (relPos * duration);
				if(float.IsInfinity(_curAnimStartTime) || float.IsNaN(_curAnimStartTime)) {
					_curAnimStartTime = 0f;
				}
				_curAnim = newAnim;
				_curAnimSpeed = speedFactor;
				SetNeedsUpdateQuads(true, false);
			}
		}

		#endregion
	}
}
