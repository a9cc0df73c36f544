/*
 * Models a loose resource pickup floating in the simulation that crew can collect. Position and
 * velocity are kept twice: a deterministic location that the fixed-step update advances and the
 * integrity hash covers, and a visual location that is interpolated toward it each frame. Changes
 * to quantity, location, velocity and hidden state are reported back to the simulation's nugget
 * manager and stasis manager. The manager decides which nuggets are stepped: a nugget moves
 * between its static and dynamic sets whenever both velocities become zero or either becomes
 * non-zero. A comparer orders resource IDs by their position in the game rules.
 */
#nullable enable
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using Garvetix.Ships;
using Garvetix.Ships.Resources;
using Garvetix.Ships.Rendering;
using Garvetix.Simulation;
using Garvetix.Simulation.MediaEffects;
using Garvetix.Simulation.Stasis;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Crew;
using Garvetix.Crew;
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Game.Gui;
using Garvetix.Game.Multiplayer;
using Garvetix.Localization;
using Garvetix.Nebulas;
using Halfling;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Gui.Components.Text;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Resources {

	[ReflectiveSerialization(Explicit=true), TrackMultipleReferences]
	internal class Nugget : SimObject, SimNuggetManager.INuggetMembers, IGenericSerializable, IResourceSource, IDeletableSimObject, ITransformableSimObject,
		ISelectableSimObject, IGameObjectToolTip, ITarget, SimNebulasManager.INuggetMembers
	{
		public NuggetRules Rules => GameApp.Rules.Nuggets;

		public ID<ResourceRules> ResourceType { get; }
		public ResourceRules ResourceTypeRules => ResourceType.GetResourceRules();

		Vector2 _prevDetWorldLoc; // for visual interpolation

		/// <summary>
		/// Kept above zero and no larger than the resource type's per-nugget maximum; callers that
		/// would reach zero must remove the nugget instead.
		/// </summary>
		int p_quantity;
		public int Quantity {
			get => p_quantity;
			set {
				if (value <= 0)
					throw new ArgumentOutOfRangeException(nameof(value));
				// Oversized values are clamped rather than rejected, e.g. a maximum of 50 turns a
				// request for 80 into 50.
				value = value.Min(ResourceTypeRules.MaxPerNugget);
				if (value != p_quantity) {
					p_quantity = value;
					((ISimNuggetManagerMembers?) Sim?.Nuggets)?.OnQuantityChanged(this);
				}
			}
		}

		Vector2 p_detWorldLoc;
		public Vector2 DetWorldLocation {
			get => p_detWorldLoc;
			set {
				((ISimStasisManagerMembers?) Sim?.Stasis)?.OnNuggetMoving(this, p_detWorldLoc, value);
				p_detWorldLoc = value;
				((ISimNuggetManagerMembers?) Sim?.Nuggets)?.OnDetLocationChanged(this);
			}
		}

		Vector2 p_linearVelocity;
		public Vector2 LinearVelocity {
			get => p_linearVelocity;
			set {
				// Only a change of velocity can flip IsStatic, so equal values skip the manager
				// entirely.
				if (!value.Equals(ref p_linearVelocity)) {
					var prevIsStatic = IsStatic;
					p_linearVelocity = value;
					var isStatic = IsStatic;
					if (Sim != null) {
						// The manager is only told about a transition between static and moving; a
						// change from one non-zero velocity to another needs no notification.
						if (prevIsStatic && !isStatic)
							((ISimNuggetManagerMembers) Sim.Nuggets).ConvertToDynamic(this);
						else if (!prevIsStatic && isStatic)
							((ISimNuggetManagerMembers) Sim.Nuggets).ConvertToStatic(this);
					}
				}
			}
		}

		Angle p_angularVelocity;
		public Angle AngularVelocity {
			get => p_angularVelocity;
			set {
				if (!value.Equals(p_angularVelocity)) {
					var prevIsStatic = IsStatic;
					p_angularVelocity = value;
					var isStatic = IsStatic;
					if (Sim != null) {
						if (prevIsStatic && !isStatic)
							((ISimNuggetManagerMembers) Sim.Nuggets).ConvertToDynamic(this);
						else if (!prevIsStatic && isStatic)
							((ISimNuggetManagerMembers) Sim.Nuggets).ConvertToStatic(this);
					}
				}
			}
		}

		public NuggetFlags Flags { get; set; }

		/// <summary>A nugget that neither drifts nor spins; only moving nuggets are stepped each tick.</summary>
		public bool IsStatic => p_linearVelocity == Vector2.Zero && p_angularVelocity.Equals(Angle.Zero);

		public Circle WorldSelectionCircle {
			get {
				Vector2 wCenter = WorldLocation;
				// The selection radius is a rules value scaled by the camera's world scale, so the
				// pickable area keeps a constant size on screen.
				return new Circle(in wCenter, Rules.SelectionRadius * Sim.Camera.WorldUniformScale);
			}
		}

		public Nugget(ID<ResourceRules> resourceType, int quantity, Vector2 worldLoc, Direction worldRot,
			NuggetFlags flags = NuggetFlags.None, Vector2 linearVelocity = default, Angle angularVelocity = default, ObjectID id = default)
		: base(id) {
			ResourceType = resourceType;
			// Goes through the setter, so a quantity of zero or less throws here and a large one
			// is clamped.
			Quantity = quantity;
			Location = worldLoc;
			DetWorldLocation = worldLoc; // done after setting Location so we don't create a sim stasis event
			_prevDetWorldLoc = worldLoc;
			Rotation = worldRot;
			// With no Sim set, the velocity setters store the values but skip the static/dynamic
			// switch.
			LinearVelocity = linearVelocity;
			AngularVelocity = angularVelocity;
			Flags = flags;
		}

		[GenericConstructor]
		protected Nugget(GenericSerialReader reader) : this(
			resourceType: reader.ReadFromPath<ID<ResourceRules>>("ResourceType"),
			quantity: reader.ReadFromPath<int>("Quantity"),
			worldLoc: reader.ReadFromPath<Vector2>("Location"),
			worldRot: reader.ReadFromPath<Direction>("Rotation"),
			flags: reader.ReadOptionalFromPath("Flags", NuggetFlags.None),
			linearVelocity: reader.ReadOptionalFromPath("LinearVelocity", Vector2.Zero),
			angularVelocity: reader.ReadOptionalFromPath("AngularVelocity", Angle.Zero),
			id: reader.ReadOptionalFromPath("UniqueID", default(ObjectID))
		) { }

		/// <summary>
		/// Only deterministic state is mixed in; the interpolated Location and Rotation differ
		/// between machines and are left out.
		/// </summary>
		public override void GetIntegrityHash(IntegrityHash iHash) {
			base.GetIntegrityHash(iHash);
			ResourceType.GetIntegrityHash(iHash);
			Quantity.GetIntegrityHash(iHash);
			DetWorldLocation.GetIntegrityHash(iHash);
			LinearVelocity.GetIntegrityHash(iHash);
			AngularVelocity.GetIntegrityHash(iHash);
		}

		void IGenericSerializable.WriteTo(GenericSerialWriter writer, ProgressTracker? progressTracker, MemberInfo? member) {
			writer.WriteToPath("ResourceType", ResourceType);
			writer.WriteToPath("Quantity", Quantity);
			// The deterministic location is saved under "Location", which the reader passes back
			// in as worldLoc, so a load restores both locations from it.
			writer.WriteToPath("Location", DetWorldLocation);
			writer.WriteToPath("Rotation", Rotation);
			writer.WriteToPath("Flags", Flags);
			writer.WriteToPath("LinearVelocity", LinearVelocity);
			writer.WriteToPath("AngularVelocity", AngularVelocity);
			writer.WriteToPath("UniqueID", UniqueID);
		}

		public bool IsWithinSightOfLocalPlayer => IsWithinSightOfTeam(Game.LocalPlayerState.Team);

		/// <summary>
		/// Team -5 always counts as seeing the nugget; any other team needs a sight circle covering
		/// the deterministic location, with the nugget's hidden state passed along.
		/// </summary>
		public bool IsWithinSightOfTeam(int team) =>
			team == -5 ||
			Sim.Ships.TeamSightCirclesContains(team, DetWorldLocation, true, IsHiddenToSight);

		/// <summary>
		/// Hands at most maxToGive units to the crew member, e.g. 30 in the nugget with maxToGive
		/// 10 gives 10 and leaves 20; with maxToGive 40 it gives 30 and the nugget is removed.
		/// Returns 0 without sound or transfer when nothing can be given.
		/// </summary>
		public int GiveResources(CrewSoul crew, float dt, int maxToGive) {
			int quantityToGive = Quantity.Min(maxToGive);
			if (quantityToGive <= 0)
				return 0;

			var sound = ResourceTypeRules.NuggetPickupMediaEffects;
			if (sound != null) {
				MultiMediaEffectNode node = MultiMediaEffectNode.Alloc(sound, Sim, WorldLocation, WorldRotation, intensity: 1);
				// The pickup sound uses the nugget's drift velocity as its frame of reference.
				node.Parameters.FrameOfReference = LinearVelocity;
				node.PlayOneShot();
			}
			crew.CarriedResource = crew.CarriedResource.AddOrReplace(quantityToGive, ResourceType);

			int remaining = Quantity - quantityToGive;
			// Removal replaces setting the quantity to zero, which the Quantity setter would
			// reject.
			if (remaining <= 0)
				Sim.Nuggets.RemoveNugget(this);
			else
				Quantity = remaining;
			return quantityToGive;
		}

		/// <summary>
		/// Takes up to amount units with no receiver, using the same remove-or-shrink rule as
		/// GiveResources, and returns how many were taken.
		/// </summary>
		public int SubtractResources(int amount) {
			amount = Quantity.Min(amount);
			int remaining = Quantity - amount;
			if (remaining <= 0)
				Sim.Nuggets.RemoveNugget(this);
			else
				Quantity = remaining;
			return amount;
		}


		public override string ToString() => $"{{Nugget {ResourceType} x{Quantity} at {DetWorldLocation}}}";


		int p_index = -1;
		int p_batchIndex = -1;
		/// <summary>
		/// Slots the nugget manager uses to find this nugget in its storage; -1 until assigned.
		/// </summary>
		int SimNuggetManager.INuggetMembers.Index { get => p_index; set => p_index = value; }
		int SimNuggetManager.INuggetMembers.BatchIndex { get => p_batchIndex; set => p_batchIndex = value; }
		/// <summary>
		/// One simulation step of drifting: the velocities fade by the nugget rules' damping and
		/// the deterministic location moves on; the visual location catches up in UpdateDynamic.
		/// A drifting nugget stays on the manager's moving list, so the velocities are faded in
		/// their fields without the static switch.
		/// </summary>
		void SimNuggetManager.INuggetMembers.FixedUpdateDynamic(float dt) {
			// Saving the pre-step position lets UpdateDynamic interpolate across exactly this
			// step.
			_prevDetWorldLoc = DetWorldLocation;
			// The factor is clamped at zero so a large damping times dt stops the nugget instead
			// of reversing it; with damping 0.5 and dt 0.1 the velocity is multiplied by 0.95.
			p_linearVelocity *= Mathx.Max(0f, 1f - Rules.LinearDamping * dt);
			p_angularVelocity = (Angle)((float)p_angularVelocity * Mathx.Max(0f, 1f - Rules.AngularDamping * dt));
			// Assigning through the property reports the move to the stasis and nugget managers.
			DetWorldLocation += p_linearVelocity * dt;
		}

		/// <summary>The nugget's sprite at <paramref name="worldCenter"/>, tinted <paramref name="color"/>, as a placement preview.</summary>
		void ITransformableSimObject.DrawGhost(Vector2 worldCenter, Direction worldRot, float worldScale, Halfling.Graphics.Color color) {
			var atlas = ResourceTypeRules.GetAtlasSprite(Quantity);
			var quad = new CrewQuadCombined(worldCenter, (float)worldRot, Vector2.Zero, 0, 0, new Vector3(0, 0, 1), atlas, -atlas.Offset);
			quad.V1.ShirtColor = quad.V2.ShirtColor = quad.V3.ShirtColor = quad.V4.ShirtColor = color;
			App.Graphics.SetToMaterial(GameApp.Rules.Crew.SpaceCrewAtlasMaterial);
			App.Graphics.Draw(ref quad);
		}

		/// <summary>
		/// t is the fraction of the fixed step that has elapsed; t = 0.5 draws the nugget halfway
		/// between its previous and current deterministic positions. Rotation is advanced directly
		/// by dt and only affects visuals.
		/// </summary>
		void SimNuggetManager.INuggetMembers.UpdateDynamic(float t, float dt) {
			var oldWorldLoc = Location;
			Location = Vector2.Lerp(in _prevDetWorldLoc, DetWorldLocation, t);
			Rotation += (float) AngularVelocity * dt;
			((ISimNuggetManagerMembers) Sim.Nuggets).OnVisualLocationChanged(this, oldWorldLoc, Location, IsHiddenToSight, IsHiddenToSight);
		}

		int? p_isHiddenToSight;
		/// <summary>
		/// Set only through the nebula manager interface; a change is reported with an unchanged
		/// location so the manager can react to the hidden state alone.
		/// </summary>
		public int? IsHiddenToSight {
			get => p_isHiddenToSight;
			private set {
				if (value != p_isHiddenToSight) {
					var prevIsHiddenToSight = p_isHiddenToSight;
					p_isHiddenToSight = value;
					((ISimNuggetManagerMembers) Sim.Nuggets).OnVisualLocationChanged(this, Location, Location, prevIsHiddenToSight, value);
				}
			}
		}
		int? SimNebulasManager.INuggetMembers.IsHiddenToSight {
			get => IsHiddenToSight;
			set => IsHiddenToSight = value;
		}


		public void InitializeQuad(SimRoot sim, out CrewQuadCombined quad) {
			var atlas = ResourceTypeRules.GetAtlasSprite(Quantity);
			var normal = sim.Rendering.GetLightNormal(Location, true);
			// The light normal is rotated into the frame of whichever camera is drawing, the
			// miniview's when rendering the miniview and the simulation camera otherwise.
			normal.XY = normal.XY.RotateAroundOrigin(-(float)(sim.Rendering.IsRenderingMiniview ? Game.Gui.Miniview.Camera.Node : sim.Camera).WorldRotation);
			quad = new CrewQuadCombined(Location, (float)Rotation, new Vector2(0, 0), 0, 0, normal, atlas, -atlas.Offset);
		}


		/// <summary>
		/// Nuggets are always open to external pickup and are both the pickup point and the search
		/// origin for crew.
		/// </summary>
		int IResourceSource.Resources => Quantity;
		int IResourceSource.SortPriority => -1;
		Vector2 IResourceSource.WorldCenter => WorldLocation;
		bool IResourceSource.AllowExternalPickup => true;
		Destination IResourceSource.GetPickUpDestination() => new Destination(this);
		Destination IResourceSource.GetCrewSearchOrigin() => new Destination(this);

		/// <summary>
		/// A nugget is never reachable when only same-ship delivery is allowed. For a sink on a
		/// ship, the nugget must lie inside the ship's bounding circle widened by the crew warning
		/// distance.
		/// </summary>
		bool IResourceSource.IsSinkReachable(IResourceSink sink, bool allowDifferentShips, bool allowAirlockTraversal) {
			if (!allowDifferentShips)
				return false;
			if (sink.Ship != null) {
				// We can only get resources onto the ship if we're close enough to the ship
				var detPos = DetWorldLocation;
				var collisionHull = sink.Ship.DetWorldBoundingCircle;
				collisionHull.Radius += GameApp.Rules.Crew.LoseHomeShipWarningDistance; // a little leeway
				if (!collisionHull.Contains(in detPos))
					return false;
				// A sink part that refuses external delivery also needs a contiguous airlock,
				// checked against the delivery cell when one is found and against the part alone
				// otherwise.
				if (sink.Part != null && !sink.AllowExternalDelivery) {
					if (sink.GetDeliveryDestination(null, new Destination(this)).ShipCell is {} cell) {
						if (!Airlock.HasContiguousWith(sink.Part, cell))
							return false;
					}
					else if (!Airlock.HasContiguousWith(sink.Part))
						return false;
				}
			}
			return true;
		}

		Vector2 IResourceSource.GetVisualLocationOnShip(Ship ship) => ship.TransformPointFromWorld(WorldLocation);

		RotRect ISelectableSimObject.SelectionRect => WorldSelectionCircle.BoundingRect.RotateAroundCenter((float) Rotation);
		bool ISelectableSimObject.IntersectsWith(RotRect rr) => WorldSelectionCircle.IntersectsWith(in rr);

		void IDeletableSimObject.DeleteSelf() => Sim.Nuggets.RemoveNugget(this);

		Vector2 ITransformableSimObject.WorldCenter => WorldLocation;
		float ITransformableSimObject.WorldScale => WorldUniformScale;
		bool ITransformableSimObject.CanScale => false;
		Direction ITransformableSimObject.WorldRotation => WorldRotation;
		/// <summary>
		/// The local values are used directly as world values, and all three locations are set to
		/// the same point so no interpolation replays an old path after the move.
		/// </summary>
		bool ITransformableSimObject.SetLocalTransform(Vector2 localCenter, Direction localRot, float localScale) {
			var oldWorldLoc = Location;
			Location = localCenter;
			DetWorldLocation = localCenter;
			_prevDetWorldLoc = localCenter;
			Rotation = localRot;
			((ISimNuggetManagerMembers) Sim.Nuggets).OnVisualLocationChanged(this, oldWorldLoc, Location, IsHiddenToSight, IsHiddenToSight);
			return true;
		}

		ITextProvider IGameObjectToolTip.ToolTipText {
			get {
				var rules = ResourceTypeRules;
				string valueText = rules.GetTooltipValueText(Sim);
				// A quantity of one or less uses the singular name; larger quantities use the
				// plural key when one exists.
				KeyString nameKey = Quantity <= 1 ? rules.NameKey : (rules.PluralNameKey ?? rules.NameKey);
				return Strings.KeyStringFmt("ResourcesBox/TypeTipFmt", nameKey, rules.DescriptionKey, valueText);
			}
		}
		RotRect IGameObjectToolTip.WorldRect => WorldSelectionCircle.BoundingRect;
		bool IGameObjectToolTip.IsValid => Game != null;

		Vector2 ITarget.DetWorldCenter => DetWorldLocation;
		Vector2 ITarget.WorldCenter => WorldLocation;
		Direction ITarget.DetWorldRotation => Direction.Zero;
		Vector2 ITarget.WorldVelocity => LinearVelocity;
		Vector2 ITarget.WorldAcceleration => Vector2.Zero;
		Angle ITarget.AngularAcceleration => Angle.Zero;
		Vector2 ITarget.WorldCenterOfMass => DetWorldLocation;
		Direction ITarget.WorldRotation => WorldRotation;
		float ITarget.LinearDrag => Rules.LinearDamping;
		float ITarget.AngularDrag => Rules.AngularDamping;
		Ship? ITarget.Ship => null;
		/// <summary>
		/// True only when the given sim is this nugget's own; a null sim matches only when
		/// allowNullSim is set and the nugget has no Sim.
		/// </summary>
		bool ITarget.ExistsInSim(SimRoot? sim, bool allowNullSim) => (sim != null || allowNullSim) && Sim == sim;
		bool ITarget.CanBeAttackedBy(Ship ship, bool allowSelfTarget) => true;
		bool ITarget.IsEnemiesWith(Ship? ship) => false;
		bool ITarget.IsWithinRadarOfTeam(int team) => IsWithinSightOfTeam(team);

		public interface ISimNuggetManagerMembers {
			void ConvertToStatic(Nugget nugget);
			void ConvertToDynamic(Nugget nugget);
			void OnQuantityChanged(Nugget nugget);
			void OnVisualLocationChanged(Nugget nugget, Vector2 oldLoc, Vector2 newLoc, int? oldHidden, int? newHidden);
			void OnDetLocationChanged(Nugget nugget);
		}

		public interface ISimStasisManagerMembers {
			void OnNuggetMoving(Nugget n, Vector2 oldLoc, Vector2 newLoc);
		}
	}

	[ReflectiveSerialization(Explicit = true), ReflectivePortableHashing(Explicit = true)]
	internal class NuggetRules {
		[Serialize, PortableHash] public float LinearDamping;
		[Serialize, PortableHash] public float AngularDamping;
		/// <summary>
		/// Ranges for the velocities a dropped nugget is given.
		/// </summary>
		[Serialize, PortableHash] public Range<float> DropLinearVelocity;
		[Serialize, PortableHash] public Range<Angle> DropAngularVelocity;
		[Serialize, PortableHash] public float SelectionRadius;
	}

	/// <summary>
	/// Orders resource IDs by their position in the game rules' resource list rather than by the ID
	/// value.
	/// </summary>
	internal class ResourceIDComparer : IComparer<ID<ResourceRules>> {
		private ResourceIDComparer() { }
		static readonly ConcurrentDictionary<ID<ResourceRules>, int> s_idIndexes = new();

		/// <summary>
		/// The index is looked up once per ID and cached in a dictionary shared by all callers, so
		/// later comparisons avoid the list search.
		/// </summary>
		internal static int getFromValue(ID<ResourceRules> id) {
			if (!s_idIndexes.TryGetValue(id, out int y))
				s_idIndexes.TryAdd(id, y = GameApp.Rules.Resources.FindIndex(rr => rr.ID == id));
			return y;
		}

		public int Compare(ID<ResourceRules> x, ID<ResourceRules> y) => getFromValue(x).CompareTo(getFromValue(y));
		public static readonly ResourceIDComparer Instance = new();
	}
}
