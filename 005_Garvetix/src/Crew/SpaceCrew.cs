/*
 * Simulates a crew member floating in open space as a scene node with a dynamic circular physics
 * body, and hands it back to a ship when it reaches an airlock. The crew manager drives it through
 * its interface: UpdateDestinationAsync works out the airlock or space point to head for, and
 * Update drains oxygen, detects arrival and expires stale beam effects. The two passes share
 * _destAirlock, _intermediateDest and the _unassignJob flag. Side effects from the destination
 * pass, such as opening toggles or unassigning a job, are deferred to the deterministic queue or
 * to the next Update. Serialization stores the deterministic transform, the ID, the reflective
 * members and the velocities, and the generic constructor reads the same paths back.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Garvetix.Game;
using Garvetix.Game.Gui;
using Garvetix.Game.Gui.Crew;
using Garvetix.Game.Multiplayer;
using Garvetix.Localization;
using Garvetix.Resources;
using Garvetix.Nebulas;
using Garvetix.Ships;
using Garvetix.Ships.Rendering;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Crew;
using Garvetix.Ships.Crew.Jobs;
using Garvetix.Ships.Parts.Crew;
using Garvetix.Simulation;
using Garvetix.Simulation.Cameras;
using Garvetix.Simulation.MediaEffects;
using Halfling;
using Halfling.Geometry;
using Halfling.Physics2D.Dynamics;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Scene2D;
using Halfling.Scene2D.Physics;
using static Halfling.App;
using Halfling.Collections;
using Halfling.Graphics;
using Halfling.Timing;
using Halfling.Random;

namespace Garvetix.Crew
{
	[ReflectiveSerialization(Explicit = true), SerialDerivedType]
	partial class SpaceCrew
	: SimObject,
	  CrewSoul.ICrewForm,
	  IFocusTarget,
	  SimCrewManager.ISpaceCrewMembers,
	  IGenericSerializable,
	  IDeletableSimObject,
	  ITransformableSimObject,
	  ISelectableSimObject,
	  IConfigurableSimObject,
	  ITarget,
	  SimNebulasManager.ISpaceCrewMembers
	{
		public interface ISimCrewManagerMembers
		{
			void QueueRender(SpaceCrew sc);
		}

		public class UpdateTimeComparer : IComparer<SpaceCrew>
		{
			public static readonly UpdateTimeComparer Instance = new UpdateTimeComparer();

			private UpdateTimeComparer() {}

			/// <summary>
			/// Orders by scheduled update time and breaks ties by the soul's UniqueID, so the order
			/// stays fixed when times are equal; for example, two crews both at 5.0 with IDs 3 and
			/// 7 put ID 3 first. A NaN NextUpdateAt, the initial value, sorts before every number
			/// under double.CompareTo.
			/// </summary>
			public int Compare(SpaceCrew x, SpaceCrew y) {
				int cmp = x.NextUpdateAt.CompareTo(y.NextUpdateAt);
				return (cmp == 0 ? x.Soul.UniqueID.CompareTo(y.Soul.UniqueID) : cmp);
			}
		}

		#region Sub-types
		/// <summary>
		/// Does not draw the crew itself; it queues the crew into the crew manager for batched
		/// rendering, and only when the local player can see it. Its render bounds are a fixed 1.44
		/// by 1.44 square centred on the node.
		/// </summary>
		class SpaceCrewCuller : SceneComponent
		{
			public SpaceCrewCuller() {
				RenderBucket = 3170;
				RenderLayer = 6;
			}

			protected override void OnComponentActivated() {
				Node.LocalTransformChanged += OnTransformChanged;
			}

			protected override void OnComponentDeactivated() {
				Node.LocalTransformChanged -= OnTransformChanged;
			}

			/// <summary>
			/// Marks the bounds stale so culling does not keep using the old location after the
			/// node moves.
			/// </summary>
			private void OnTransformChanged(object sender, EventArgs e) {
				SetNeedsReBound();
			}

			protected override Rect? GetRenderBounds(SceneViewport viewport, SceneCamera camera, SceneRoot root, RotRect viewRect) {
				Vector2 nodeLoc = Node.Location;
				var size = new Vector2(1.44f, 1.44f);
				return Rect.CenteredOn(ref nodeLoc, ref size);
			}

			protected override void Draw(SceneViewport viewport, SceneCamera camera, SceneRoot root, RotRect viewRect) {
				var sc = (SpaceCrew)Node;
				if (sc.IsWithinSightOfLocalPlayer) {
					((ISimCrewManagerMembers)((SimRoot)RootNode).Crew).QueueRender(sc);
				}
			}
		}
		/// <summary>
		/// Pairs a continuous beam effect with an optional hit effect, and records the App.Clock
		/// time at which the beam was created.
		/// </summary>
		class BeamInfo
		{
			public readonly MultiMediaEffectNode BeamEffect;
			public MultiMediaEffectNode HitEffect;
			public readonly Time StartTime;

			public BeamInfo(MultiMediaEffectNode beamEffect) {
				this.BeamEffect = beamEffect;
				this.StartTime = App.Clock.Time;
			}
		}
		#endregion

		/// <summary>
		/// _quad starts as a copy of the suit's FlyQuad with per-crew colours applied in
		/// UpdateQuads, and Draw fills in its centre and light normal each frame; _carriedQuad is
		/// only meaningful while a resource is carried.
		/// </summary>
		private CrewQuadCombined    _quad;
		private CrewQuadCombined    _carriedQuad;

		/// <summary>
		/// The destination pass fills these two fields, and OnDestinationChanged clears them;
		/// _unassignJob carries a request from that pass into Update.
		/// </summary>
		private Airlock             _destAirlock;
		private Destination         _intermediateDest;
		private bool                _unassignJob;

		/// <summary>
		/// Serialized as optional, so a saved crew without this value loads with a full tank.
		/// </summary>
		[Serialize(Optional = true)]
		public float                Oxygen {get; private set;} = 1.0f; // Percentage (0 to 1) of oxygen left in air supply
		/// <summary>
		/// Only the crew manager assigns this, through the explicit interface property below.
		/// </summary>
		public double               NextUpdateAt {get; private set;}     = Double.NaN;
		private Vector2             _accel;

		private O2WarningIndicatorSource _o2Warning; // Visual

		public CrewSoul Soul { get; }
	    public CrewRules Rules { get {return GameApp.Rules.Crew;} }
		public ScenePhysicsWrapper Physics { get; }

		/// <summary>
		/// The Det properties read the physics body and feed simulation logic, hashing and
		/// serialization; WorldCircle uses the node's WorldLocation instead.
		/// </summary>
		public Vector2 DetWorldLocation { get {return Physics.Location;} }
		public Circle  DetWorldCircle   { get {var loc = DetWorldLocation; return new Circle(ref loc, Rules.Radius);} }
		public Circle  WorldCircle      { get {var loc = WorldLocation; return new Circle(ref loc, Rules.Radius);} }
		public Direction  DetWorldRotation   { get {return Physics.Rotation;} }

		double SimCrewManager.ISpaceCrewMembers.NextUpdateAt {
			get {return NextUpdateAt;}
			set {NextUpdateAt = value;}
		}
		public bool IsSelectedBySelectTool {
			get {
				// Outside the creative mode manager the cast yields null, so this reads as false.
				var editState = (Game?.Mode as Modes.Creative.CreativeGameModeManager)?.SelectObjectsState;
				return editState?.IsObjectSelected(this) ?? false;
			}
		}

		/// <summary>
		/// Prefers the visual enter/exit point of a cached airlock that still belongs to a ship;
		/// otherwise it returns the soul's space destination point, or null when there is none.
		/// DetNextDestination follows the same choice but uses deterministic points.
		/// </summary>
		public Vector2?            NextVisualDestination { get {
			Airlock airlock = _destAirlock;
			if (airlock != null && airlock.Ship != null) {
				return _destAirlock.VisualWorldEnterExitPoint;
			} else {
				Vector2? pt = Soul.Destination.SpacePoint;
				if (pt.HasValue) {
					var ptValue = pt.Value;
					return ptValue;
				} else {
					return null;
				}
			}
		} }

		public Vector2?            DetNextDestination { get {
			Airlock airlock = _destAirlock;
			if (airlock != null && airlock.Ship != null) {
				return _destAirlock.DetWorldEnterExitPoint;
			} else {
				Vector2? pt = Soul.Destination.SpacePoint;
				if (pt.HasValue) {
					var ptValue = pt.Value;
					return ptValue;
				} else {
					return null;
				}
			}
		} }

		#region Proximity toggles
		private CrewDestinationProximityToggle p_currentOpenedToggle;
		public CrewDestinationProximityToggle CurrentOpenedToggle {
			get {return p_currentOpenedToggle;}
			// Closes the old toggle before opening the new one, and does nothing when the value is
			// unchanged, so repeated assignments do not reopen a toggle; assigning null only
			// closes.
			private set {
				if (p_currentOpenedToggle != value) {
					p_currentOpenedToggle?.Close();
					p_currentOpenedToggle = value;
					p_currentOpenedToggle?.Open();
				}
			}
		}
		#endregion

		[Serialize(Optional = true)]
		public int Health  { get{return p_health;}  set{p_health = Mathx.Clamp(value, 0, Rules.MaxHealth); if (p_health <= 0) {Soul.Kill(DeathCause.LostInSpace);}} }
		int p_health = GameApp.Rules.Crew.MaxHealth;

		/// <summary>
		/// With no Game the crew counts as visible.
		/// </summary>
		public bool IsWithinSightOfLocalPlayer { get {return Game == null || IsWithinSightOfTeam(Game.LocalPlayerState.Team);} }
		public int?        IsHiddenToSight {get; private set;}
		/// <summary>
		/// Written by the nebulas manager and passed through to the sight check in
		/// IsWithinSightOfTeam.
		/// </summary>
		int? SimNebulasManager.ISpaceCrewMembers.IsHiddenToSight {get {return IsHiddenToSight;} set {IsHiddenToSight = value;}}

		Vector2 CrewSoul.ICrewForm.WorldVisualLocation { get {return Location;} }
		Direction CrewSoul.ICrewForm.WorldVisualRotation { get {return Rotation;} }
		Vector2 CrewSoul.ICrewForm.WorldVelocity    { get {return Physics.LinearVelocity;} }
		ObjectID CrewSoul.ICrewForm.EnqueueDeterministicID { get {return UniqueID;} }
		FastRand CrewSoul.ICrewForm.Rand                   { get {return Sim.Rand;} }
		/// <summary>
		/// Removes with the flag set to true, whereas ConvertToShipCrew removes with false.
		/// </summary>
		void CrewSoul.ICrewForm.Remove() {
			Sim.Crew.RemoveSpaceCrew(this, true);
		}
		Vector2 CrewSoul.ICrewForm.GetVisualLocationOnShip(Ship ship) {
			return ship.TransformPointFromWorld(Location);
		}
		Direction CrewSoul.ICrewForm.GetVisualRotationOnShip(Ship ship) {
			return ship.TransformRotationFromWorld(Rotation);
		}
		void CrewSoul.ICrewForm.GetQuad(out CrewQuadCombined quad) {
			quad = _quad;
		}
		void CrewSoul.ICrewForm.OnGraphicsRefreshNeeded() {
			UpdateQuads();
		}
		/// <summary>
		/// Dropping the cached airlock and intermediate point makes the next destination pass
		/// search again from scratch.
		/// </summary>
		void CrewSoul.ICrewForm.OnDestinationChanged() {
			_destAirlock = null;
			_intermediateDest = default(Destination);
		}

		// IFocusTarget

		Vector2 IFocusTarget.WorldCenter {get{return WorldLocation;}}
		Vector2 IFocusTarget.WorldVelocity {get{return Physics.LinearVelocity;}}
		bool IFocusTarget.IsSignificant {get{return true;}}
		bool IFocusTarget.ExistsInScene(SceneRoot scene) {return (Root == scene);}

		void SimCrewManager.ISpaceCrewMembers.Draw() {
			// Packs the rotation into the Z component of the centre; every vertex of a quad gets
			// the same centre and light normal, while the shape itself comes from the suit quad.
			Vector3 pos = new Vector3(Location, (float)Rotation);
			var lightNormal = Sim.Rendering.GetLightNormal(Location, true);
			// Rotate the normal opposite to the camera's rotation
			SceneNode sceneCamera;
			// The miniview has its own camera, so the normal must be counter-rotated by whichever
			// camera is rendering.
			if (Sim.Rendering.IsRenderingMiniview) {
				sceneCamera = Game.Gui.Miniview.Camera.Node;
			} else {
				sceneCamera = Sim.Camera;
			}
			lightNormal.XY = lightNormal.XY.RotateAroundOrigin(-(float)sceneCamera.WorldRotation);
			_quad.V1.Center = pos;
			_quad.V1.LightNormal = lightNormal;
			_quad.V2.Center = pos;
			_quad.V2.LightNormal = lightNormal;
			_quad.V3.Center = pos;
			_quad.V3.LightNormal = lightNormal;
			_quad.V4.Center = pos;
			_quad.V4.LightNormal = lightNormal;
			App.Graphics.Draw(ref _quad);
			// The carried-resource quad is drawn over the suit only while something is carried; a
			// stale _carriedQuad left by UpdateQuads is skipped here.
			if (Soul.CarriedResource.Quantity > 0) {
				_carriedQuad.V1.Center = pos;
				_carriedQuad.V1.LightNormal = lightNormal;
				_carriedQuad.V2.Center = pos;
				_carriedQuad.V2.LightNormal = lightNormal;
				_carriedQuad.V3.Center = pos;
				_carriedQuad.V3.LightNormal = lightNormal;
				_carriedQuad.V4.Center = pos;
				_carriedQuad.V4.LightNormal = lightNormal;
				App.Graphics.Draw(ref _carriedQuad);
			}
		}

		/// <summary>
		/// When the destination has a part, a cached airlock is kept while it stays reachable;
		/// otherwise the nearest airlock on the destination ship is searched, but only if the part
		/// is still in this sim. If no airlock is found, the destination is cleared and the job
		/// unassignment is postponed to Update.
		/// </summary>
		void SimCrewManager.ISpaceCrewMembers.UpdateDestinationAsync() {
			var dest = Soul.Destination;
			Vector2 loc = DetWorldLocation;

			Part destPart = dest.Part;
			if (destPart != null) {
				if (!DestReachable()) {
					Ship destShip = destPart.Ship;
					_destAirlock = (destPart.ExistsInSim(Sim, allowNullSim:false) ? Airlock.GetNearestOnShip(destShip, loc,
					                                                                                          dest.Part, dest.ShipCell) : null);
					_intermediateDest = default(Destination);

					if (_destAirlock == null) { // Reset destination
						Soul.Destination = default(Destination);
						_unassignJob = true; // Cannot unassign job in async thread
					}
				}
			} else {
				_destAirlock = null;
				_intermediateDest = default(Destination);
			}

			// The intermediate target is the airlock's ship-local enter/exit point when one is
			// cached, otherwise the soul's own destination, otherwise nothing.
			if (_destAirlock != null) {
				_intermediateDest = new Destination(_destAirlock.Ship, _destAirlock.LocalEnterExitPoint,
				                                    null, 0);
			} else if (Soul.Destination.HasDestination) {
				_intermediateDest = Soul.Destination;
			} else {
				_intermediateDest = default(Destination);
			}

			// Proximity toggles: open & close doors and windows as they get near
			CrewDestinationProximityToggle toggleToOpen = null;
			// Salvage jobs never open toggles. The squared distances avoid a square root: at
			// distance 3 with a toggle distance of 4, 9 < 16, so the toggle opens.
			if (_intermediateDest.Type == DestinationType.ShipRelativeSpacePoint && !(Soul.Job is SalvageJob)) {
				Part part = _intermediateDest.SpacePointAnchorShip.Parts.GetPartUnderShipPoint(_intermediateDest.SpecificPoint.Value, PartRectType.Normal);
				if (part != null) {
					var toggle = CrewDestinationProximityToggle.GetOnPart(part);
					if (toggle != null) {
						var destPoint = _intermediateDest.SpacePoint.Value;
						if (loc.DistanceSquaredTo(ref destPoint) < toggle.Rules.Distance.Squared()) {
							toggleToOpen = CrewDestinationProximityToggle.GetOnPart(part);
						}
					}
				}
			}
			// The change is deferred through the deterministic queue so that Open and Close run
			// there and not in this pass. If it is enqueued again before being applied, the setter
			// ignores the identical value.
			if (toggleToOpen != CurrentOpenedToggle) {
				Sim.EnqueueDeterministic(UniqueID, delegate {CurrentOpenedToggle = toggleToOpen;});
			}

			// Local functions
			bool DestReachable() {
				if (_destAirlock == null) {return false;}
				Part destPart = _destAirlock.Part;
				if (destPart?.Ship == null) {return false;}
				if (!destPart.ExistsInSim(Sim, allowNullSim:false)) {return false;}
				if (IsEnemiesWith(destPart.Ship)) {return false;}
				if (!destPart.HasPathTo(dest.Part, false)) {return false;}
				return true;
			}
		}

		void SimCrewManager.ISpaceCrewMembers.Update() {
			// Each tick removes Interval / OxygenSupply; with a supply of 60 and an interval of
			// 1/60, that is 1/3600 per tick, so a full tank lasts 60 units of simulated time.
			Oxygen -= Sim.FixedUpdater.Interval / Rules.OxygenSupply;
			if (Oxygen <= 0) {
				// Dies if no oxygen
				Soul.Kill(DeathCause.LostInSpace);
				// Returning straight after Kill skips all arrival and beam handling for a dead
				// crew.
				return;
			} else if (Oxygen <= Rules.OxygenWarningLevel) {
				// Add O2 warning indicator to crew
				if (_o2Warning == null) {
					// The indicator is added once when oxygen first falls to the warning level,
					// and removed again if oxygen rises back above it.
					_o2Warning = new O2WarningIndicatorSource(this);
					Components.Add(_o2Warning);
				}
			} else if (_o2Warning != null) {
				// Remove O2 warning indicator from crew
				Components.Remove(_o2Warning);
				_o2Warning = null;
			}

			if (_unassignJob) {
				// Consumes the request left by UpdateDestinationAsync.
				Soul.Job?.UnassignCrew(Soul);
				_unassignJob = false;
			}

			if (_destAirlock != null) {
				Part part = _destAirlock.Part;
				if (part != null && part.ExistsInSim(Sim, allowNullSim:false) && !IsEnemiesWith(part.Ship)) {
					Vector2 locVec = _destAirlock.DetWorldEnterExitPoint;
					// Conversion is enqueued with this crew as data, and the delegate checks the
					// airlock's ship again because it can change before the queue runs. After
					// entering, the airlock is notified and its toggle is held open for
					// AirlockEnterOpenTime.
					if (DetWorldLocation.DistanceSquaredTo(ref locVec) <= Rules.AirlockArriveDistance.Squared()) {
						Sim.EnqueueDeterministic(Soul.UniqueID, this, delegate(object data) {
							var s = (SpaceCrew)data;
							if (s._destAirlock.Ship != null) {
								s.ConvertToShipCrew(s._destAirlock.Ship);
								s._destAirlock.OnCrewEnter();

								// External toggles should stay open for a bit longer after crew goes into an airlock
								var toggle = CrewDestinationProximityToggle.GetOnPart(s._destAirlock.Part);
								if (toggle != null) {
									toggle.OpenForDuration(s.Rules.AirlockEnterOpenTime);
								}
							}
						});
					}
				}
			} else {
				Vector2 pt;
				Vector2? destPoint = Soul.Destination.SpacePoint;
				if (destPoint.HasValue) {
					pt = destPoint.Value;
					// The arrival radius is the rules' distance plus the destination's own
					// Distance; for example, 0.5 + 2 arrives anywhere within 2.5.
					if (DetWorldLocation.DistanceSquaredTo(ref pt) <= (Rules.SpaceDestinationArriveDistance + Soul.Destination.Distance).Squared()) {
						Direction? destLoc = Soul.Destination.SpaceRot;
						bool arrived = true;
						if (destLoc.HasValue) {
							// Rotate until at destination
							Direction dest = destLoc.Value;
							Direction crPt = DetWorldRotation;
							Angle toRotate = crPt.AngleTo(dest);
							float toRotateAmount = Mathx.Abs((float)toRotate);
							// The turn speed is capped so that one tick never overshoots: 0.1 rad
							// remaining with an interval of 1/60 gives 6 rad/s, which is then
							// capped at RotSpeed; arrival waits until the angle is within
							// SpaceDestinationArriveAngle.
							var spd = Mathx.Min(Rules.RotSpeed, (Time)toRotateAmount / Sim.FixedUpdater.Interval);
							Physics.AngularVelocity = (Angle)(spd * Mathx.Sign((float)toRotate));
							arrived = ((float)crPt.AngularDistanceTo(dest) <= (float)Rules.SpaceDestinationArriveAngle);
						}
						if (arrived) {
							// The job runs in the deferred delegate only if it still exists in the
							// sim, and the destination it returns replaces the soul's destination.
							Sim.EnqueueDeterministic(Soul.UniqueID, this, delegate(object data) {
								var s = (SpaceCrew)data;
								Job job = s.Soul.Job;
								if (job != null && job.ExistsInSim(s.Sim, allowNullSim:false)) {
									job.OnCrewArrived(s.Soul, s.Sim.FixedUpdater.Interval, out var destOut);
									s.Soul.Destination = destOut;
								}
							});
						}
					}
				}
			}

			// Clean up old beams
			if (Sim.Tick > _salvageBeamsTick + 1 && _salvageBeams.Count > 0) {
				ClearSalvageBeams();
			}
			if (Sim.Tick > _constructionBeamsTick + 1 && _constructionBeams.Count > 0) {
				ClearConstructionBeams();
			}
		}

		RotRect ISelectableSimObject.SelectionRect {
			// Rotates the bounding square of the world circle by the node's rotation.
			get {return WorldCircle.BoundingRect.RotateAroundCenter((float)Rotation);}
		}
		bool ISelectableSimObject.IntersectsWith(RotRect rr) {
			return WorldCircle.IntersectsWith(rr);
		}
		void IDeletableSimObject.DeleteSelf() {
			Soul.Delete(false);
		}
		Vector2 ITransformableSimObject.WorldCenter {
			get {return Location;}
		}
		float ITransformableSimObject.WorldScale {
			get {return WorldUniformScale;}
		}
		bool ITransformableSimObject.CanScale {
			get {return false;}
		}
		/// <summary>
		/// Scale is ignored and success is always reported; only the node's Location and Rotation
		/// are set.
		/// </summary>
		bool ITransformableSimObject.SetLocalTransform(Vector2 localCenter, Direction localRot, float localScale) {
			Location = localCenter;
			Rotation = localRot;
			return true;
		}
		void IConfigurableSimObject.ShowConfigWindow() {
			// At most three edit windows may be open; further requests are ignored.
			if (CrewEditWindow.GetOpenWindowCount(Game) < 3) {
				CrewEditWindow.OpenWindow(Game, Soul);
			}
		}
		Vector2 ITarget.DetWorldCenter {get{return DetWorldLocation;}}
		Vector2 ITarget.WorldCenter {get{return WorldLocation;}}
		Vector2 ITarget.WorldVelocity {get{return Physics.LinearVelocity;}}
		Direction ITarget.WorldRotation {get{return WorldRotation;}}
		Angle ITarget.AngularVelocity {get{return Physics.AngularVelocity;}}
		Vector2 ITarget.WorldAcceleration {get{return Physics.Body.LinearAcceleration;}}
		Angle ITarget.AngularAcceleration  {get{return Physics.Body.AngularAcceleration;}}
		Vector2 ITarget.WorldCenterOfMass    {get{return DetWorldLocation;}}
		float ITarget.LinearDrag        {get{return Physics.Body.LinearDamping;}}
		float ITarget.AngularDrag       {get{return Physics.Body.AngularDamping;}}
		Ship ITarget.Ship               {get{return null;}}
		bool ITarget.CanBeAttackedBy(Ship ship, bool allowSelfTarget) {
			if (ship == null) {throw new ArgumentNullException("ship");}
			// Throws on a null ship. The home ship is excluded unless allowSelfTarget is set, and
			// the game mode must allow an attack between the two player indices.
			return ((allowSelfTarget || ship != Soul.HomeShip) && Sim.Mode.CanAttack(ship.Metadata.PlayerIndex, Soul.PlayerIndex));
		}
		bool ITarget.IsWithinRadarOfTeam(int team) {return IsWithinSightOfTeam(team);}
		public bool IsWithinSightOfTeam(int team) {
			// Team -5 always sees the crew; other teams need a sight circle that meets the
			// deterministic circle, with the nebula hiding value passed along.
			if (team == -5) {return true;}
			return Sim.Ships.TeamSightCirclesIntersectWith(team, DetWorldCircle, createIfDoesntExist:true, IsHiddenToSight);
		}
		Direction ITransformableSimObject.WorldRotation  {get{return WorldRotation;}}
		public bool ShouldBeTargetedBy(Ship ship) {
			// Unlike CanBeAttackedBy, this uses AreEnemies, has no self-target option and no null
			// check.
			return (ship != Soul.HomeShip && Sim.Mode.AreEnemies(ship.Metadata.PlayerIndex, Soul.PlayerIndex));
		}
		public void OnHit(int damage) {
			Health -= damage;
		}

		public SpaceCrew(CrewSoul soul, Vector2 worldLoc, Direction worldRot, ObjectID id = default)
		: base(id, "unnamed node") {
			if (soul == null) {throw new ArgumentNullException("soul");}
			Soul = soul;
			Location = worldLoc;
			Rotation = worldRot;

			// The wrapper receives a factory that builds the body from Location and Rotation as
			// they are when it runs.
			Physics = new ScenePhysicsWrapper(spw => CreateBody(spw, Location, Rotation));
			Physics.Interpolate       = true;
			Physics.FixedUpdateBucket = 0;
			Components.Add(Physics);

			// Create multi-effect nodes for jets
			foreach (CrewRules.JetRules jet in Rules.Jets) {
				// One effect node is allocated for each jet rule, and each plays continuously once
				// activated.
				MultiMediaEffectNode node = MultiMediaEffectNode.Alloc(jet.MediaEffects, this,
					jet.Location, jet.Rotation);
				node.Activated += delegate {
					node.PlayContinuous();
				};
				_jets.Add(node);
			}

			Components.Add(new SpaceCrewCuller());
			UpdateQuads();

			Unparenting += OnUnparenting;
		}
		/// <summary>
		/// The soul comes from the current serial operation's custom object, and the remaining
		/// constructor arguments come from the same paths that WriteTo writes.
		/// </summary>
		[GenericConstructor]
		protected SpaceCrew(GenericSerialReader reader)
		: this(SerialState.CurrentOperation.GetCustomObject<CrewSoul>(),
		       reader.ReadFromPath<Vector2>("Location"),
		       reader.ReadFromPath<Direction>("Rotation"),
		       reader.ReadOptionalFromPath<ObjectID>("UniqueID")) {
			if (reader == null) {throw new ArgumentNullException("reader");}
			using (var state = SerialState.BeginOperation()) {
				// Tracking the object under its source key lets other objects in the operation
				// refer to it.
				state.TrackObject(reader.SourceKey, this);

				// ReflectiveRead fills the [Serialize] members, Oxygen and Health; velocities are
				// optional paths and are applied only when present.
				reader.ReflectiveRead(this);

				if (reader.HasValueAt("LinearVelocity")) {
					Physics.LinearVelocity = reader.ReadFromPath<Vector2>("LinearVelocity");
				}
				if (reader.HasValueAt("AngularVelocity")) {
					Physics.AngularVelocity = reader.ReadFromPath<Angle>("AngularVelocity");
				}

				// Restores the low-oxygen indicator at load so that it shows before the first
				// Update.
				if (Oxygen <= Rules.OxygenWarningLevel) {
					_o2Warning = new O2WarningIndicatorSource(this);
					Components.Add(_o2Warning);
				}
			}
		}

		/// <summary>
		/// Hashes the soul followed by the deterministic transform and velocities; the field order
		/// feeds the hash, so reordering changes every hash.
		/// </summary>
		public override void GetIntegrityHash(IntegrityHash iHash) {
			Soul.GetIntegrityHash(iHash);
			DetWorldLocation.GetIntegrityHash(iHash);
			DetWorldRotation.GetIntegrityHash(iHash);
			Physics.LinearVelocity.GetIntegrityHash(iHash);
			Physics.AngularVelocity.GetIntegrityHash(iHash);
		}

		/// <summary>
		/// The ship-local transform is computed from deterministic values before the crew leaves
		/// the space manager. The soul's form is cleared, the same soul is moved into a new
		/// ShipCrew, and that crew is added to the ship.
		/// </summary>
		public ShipCrew ConvertToShipCrew(Ship ship) {
			if (ship == null) {throw new ArgumentNullException("ship");}
			Vector2 shipLoc = ship.DetTransformPointFromWorld(DetWorldLocation);
			Direction shipRot = ship.DetTransformRotationFromWorld(DetWorldRotation);
			Sim.Crew.RemoveSpaceCrew(this, false);
			Soul.Form = null;
			var shipCrew = new ShipCrew(Soul, shipLoc, shipRot);
			Soul.Form = shipCrew;
			ship.Crew.AddCrew(shipCrew, false);
			return shipCrew;
		}

		public bool ExistsInSim(SimRoot sim, bool allowNullSim = false) {
			// With allowNullSim, a null sim matches only when this node is also outside any sim.
			if (sim == null && !allowNullSim) {return false;}
			return (Sim == sim);
		}

		public bool IsEnemiesWith(Ship ship) {
			Ship homeShip = Soul.HomeShip;
			// Without a home ship, enmity is judged by the soul's player index.
			if (homeShip == null) {
				return ship.IsEnemiesWith(Soul.PlayerIndex);
			}
			return ship.IsEnemiesWith(homeShip);
		}

		/// <summary>
		/// Writes the deterministic transform, not the visual one, on the same paths the generic
		/// constructor reads.
		/// </summary>
		void IGenericSerializable.WriteTo(GenericSerialWriter writer, ProgressTracker progressTracker, System.Reflection.MemberInfo member) {
			writer.WriteToPath("Location", DetWorldLocation);
			writer.WriteToPath("Rotation", DetWorldRotation);
			writer.WriteToPath("UniqueID", UniqueID);
			writer.ReflectiveWrite(this);

			writer.WriteToPath("LinearVelocity", Physics.LinearVelocity);
			writer.WriteToPath("AngularVelocity", Physics.AngularVelocity);
		}

		public override string ToString() {
			return String.Format("{{SpaceCrew {0} at {1}}}", Soul.UniqueID, DetWorldLocation);
		}

		/// <summary>
		/// Builds a dynamic circle that never sleeps and uses continuous collision as a bullet.
		/// Both the body and its first fixture carry this crew as UserData. The body collides only
		/// with category 6 and has zero friction.
		/// </summary>
		private Body CreateBody(ScenePhysicsWrapper spw, Vector2 pos, Direction rot) {
			Body bod = Sim.PhysicsWorld.CreateCircle(Rules.CollisionRadius, Rules.Density,
			                                         pos, (float)rot, BodyType.Dynamic);
			bod.SleepingAllowed = false;
			bod.LinearDamping   = Rules.LinearDamping;
			bod.AngularDamping  = Rules.AngularDamping;
			bod.UserData        = this;
			bod.FixtureList[0].UserData = this;
			bod.IsBullet = true;
			bod.CCDThresholdVelocity = GameApp.Rules.Simulation.CCDThresholdVelocity;

			bod.SetCollisionCategories(Category.Cat10);
			bod.SetCollidesWith(Category.Cat6);
			bod.SetFriction(0);

			return bod;
		}

		private void UpdateQuads() {
			// Suit
			CrewRules.SuitType suitType = Rules.SuitTypes[(int)Soul.SuitTypeIndex];
			_quad = suitType.FlyQuad;

			// Shirt
			Color shirtCol = Soul.ShirtColor;
			_quad.V1.ShirtColor = shirtCol;
			_quad.V2.ShirtColor = shirtCol;
			_quad.V3.ShirtColor = shirtCol;
			_quad.V4.ShirtColor = shirtCol;

			// Skin
			CrewRules.BodyType bodyType = Rules.BodyTypes[(int)Soul.BodyTypeIndex];
			// The skin colour is picked by seed modulo the palette length; with seed 7 and three
			// colours, index 1 is used.
			Color skinCol = bodyType.SkinColors[Soul.SkinColorSeed % bodyType.SkinColors.Length];
			_quad.V1.SkinColor = skinCol;
			_quad.V2.SkinColor = skinCol;
			_quad.V3.SkinColor = skinCol;
			_quad.V4.SkinColor = skinCol;

			// Helmet
			Color hairCol = Soul.HomeShip?.Metadata.RoofBaseColor ?? Color.White;
			_quad.V1.HairColor = hairCol;
			_quad.V2.HairColor = hairCol;
			_quad.V3.HairColor = hairCol;
			_quad.V4.HairColor = hairCol;

			CarriedResource resource = Soul.CarriedResource;
			int quantity = resource.Quantity;
			// The carried quad is rebuilt only when a quantity is carried; otherwise the previous
			// one stays, and Draw skips it.
			if (quantity > 0) {
				var rules = resource.Type.GetResourceRules();
				_carriedQuad = new CrewQuadCombined(new CrewQuadDynamic(), rules.GetBaseResourceQuad(quantity));
			}
		}

		private List<MultiMediaEffectNode> _jets = new List<MultiMediaEffectNode>();

		private List<BeamInfo> _salvageBeams = new List<BeamInfo>();
		/// <summary>
		/// Starting at int.MinValue means no beam counts as renewed; MinValue + 1 in Update does
		/// not overflow.
		/// </summary>
		private int _salvageBeamsTick = -2147483648;
		private List<BeamInfo> _constructionBeams = new List<BeamInfo>();
		private int _constructionBeamsTick = -2147483648;

		private void ClearSalvageBeams() {
			foreach (var beam in _salvageBeams) {
				beam.BeamEffect.EndContinuous(false);
				beam.HitEffect?.EndContinuous(false);
			}
			_salvageBeams.Clear();
		}
		private void ClearConstructionBeams() {
			foreach (var beam in _constructionBeams) {
				beam.BeamEffect.EndContinuous(false);
				beam.HitEffect?.EndContinuous(false);
			}
			_constructionBeams.Clear();
		}

		// Should be called every tick
		public void RenewSalvageBeams(Part salvagingPart) {
			if (salvagingPart == null) {throw new ArgumentNullException("salvagingPart");}

			if (!IsWithinSightOfLocalPlayer) {return;}
			_salvageBeamsTick = Sim.Tick;

			// Create beams if not existing already
			if (_salvageBeams.Count == 0) {
				for (int i = 0; i < Rules.SalvageBeams.Count; i++) {
					CrewRules.CrewBeamRules ruleInfo = Rules.SalvageBeams[i];
					var effect = MultiMediaEffectNode.Alloc(ruleInfo.BeamMediaEffects, this,
						ruleInfo.Location, ruleInfo.Rotation);
					var beamInfo = new BeamInfo(effect);
					UpdateCrewBeam(beamInfo, salvagingPart, ruleInfo);
					_salvageBeams.Add(beamInfo);
					effect.PlayContinuous();
				}
			} else {
				for (int i = 0; i < Rules.SalvageBeams.Count; i++) {
					UpdateCrewBeam(_salvageBeams[i], salvagingPart, Rules.SalvageBeams[i]);
				}
			}
		}

		// Should be called every tick
		public void RenewConstructionBeams(Part constructingPart) {
			if (constructingPart == null) {throw new ArgumentNullException("constructingPart");}

			if (!IsWithinSightOfLocalPlayer) {return;}
			_constructionBeamsTick = Sim.Tick;

			// Create beams if not existing already
			if (_constructionBeams.Count == 0) {
				for (int i = 0; i < Rules.ConstructionBeams.Count; i++) {
					CrewRules.CrewBeamRules ruleInfo = Rules.ConstructionBeams[i];
					var effect = MultiMediaEffectNode.Alloc(ruleInfo.BeamMediaEffects, this, ruleInfo.Location, ruleInfo.Rotation);
					var beamInfo = new BeamInfo(effect);
					UpdateCrewBeam(beamInfo, constructingPart, ruleInfo);
					_constructionBeams.Add(beamInfo);
					effect.PlayContinuous();
				}
			} else {
				for (int i = 0; i < Rules.ConstructionBeams.Count; i++) {
					UpdateCrewBeam(_constructionBeams[i], constructingPart, Rules.ConstructionBeams[i]);
				}
			}
		}

		/// <summary>
		/// Closes any opened toggle and ends the beam effects when the node leaves its parent.
		/// </summary>
		void OnUnparenting(object sender, EventArgs e) {
			CurrentOpenedToggle = null;
			ClearSalvageBeams();
			ClearConstructionBeams();
		}
	}
}
