/*
 * Spreads a set of chained fan components evenly across an angle that follows the size of a
 * weapon's current target ship. While the part is operational, each weapons fixed update reads the
 * target from the weapon named by GetTargetFrom. It measures the angular width of that ship's
 * convex hull as seen from this component, then scales and clamps it. Per-child rotation offsets
 * are rewritten only when the arc changes. Children read their parent rotation through
 * GetParentRotationForChild, so OnAddedToPart3 must fill the offset table before any child asks.
 */
using System;
using System.Collections.Generic;
using Garvetix.Data;
using Garvetix.Ships.Buffs;
using Garvetix.Ships.Parts.Weapons;
using Halfling;
using Halfling.Geometry;
using Halfling.Gui.Quick;
using Halfling.PortableHashing;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Timing;

namespace Garvetix.Ships.Parts.Logic;

/// <summary>
/// Configuration for the controller; the three arc limits are buffable and are re-read from the
/// part on every update.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "FanArcController")]
[ReflectivePortableHashing(Explicit = true)]
class FanArcControllerRules : OperationalChainablePartComponentRules {

	[PortableHash]
	[Serialize] public ID<PartComponentRules> GetTargetFrom;

	[PortableHash]
	[Serialize(Optional = true)] public BuffableAngle MinArc = Angle.Zero;

	[PortableHash]
	[Serialize(Optional = true)] public BuffableAngle MaxArc = Angle.ThreeSixty;

	[PortableHash]
	[Serialize(Optional = true)] public BuffableAngle DefaultArc = Angle.Zero;

	[PortableHash]
	[Serialize] public ID<PartComponentRules>[] FanComponents;

	[PortableHash]
	[Serialize(Optional = true)] public float ArcSizeFactor = 1;

	public override PartComponent CreateComponent() {
		return new FanArcController(this);
	}

}

class FanArcController : OperationalChainablePartComponent {

	/// <summary>
	/// Keyed by fan component; any child not registered here makes GetParentRotationForChild throw.
	/// </summary>
	private readonly Dictionary<ChainablePartComponent, Angle> _rotOffsets = new();
	private Weapon _targetFrom;
	private ChainablePartComponent[] _fanComponents;
	/// <summary>
	/// Last applied arc, compared on each tick so that an unchanged arc skips the rotation
	/// invalidation.
	/// </summary>
	private Angle _prevArc;

	public new FanArcControllerRules Rules { get; }

	public FanArcController(FanArcControllerRules rules) : base(rules) {
		Rules = rules;
	}
	
	public override void DoExpandedDebugGui(QuickGui gui) {
		base.DoExpandedDebugGui(gui);

		if (_fanComponents != null) {
			for (int i = 0; i < _fanComponents.Length; i++) {
				PartDebugger.DoExpandableComponentGui(gui, _fanComponents[i], $"#{i}");
			}
		}
	}

	protected sealed override void OnAddedToPart3(Part part) {
		_targetFrom = part.GetComponent<Weapon>(Rules.GetTargetFrom);
		_fanComponents = new ChainablePartComponent[Rules.FanComponents.Length];
		for (int i = 0; i < _fanComponents.Length; i++) {
			var component = part.GetComponent<ChainablePartComponent>(Rules.FanComponents[i]);
			_fanComponents[i] = component;
			// Offsets start at zero; Dictionary.Add throws if FanComponents lists the same
			// component twice.
			_rotOffsets.Add(component, Angle.Zero);
		}
	}
	
	protected sealed override void OnRemovedFromPart3(Part part) {
		_targetFrom = null;
		_fanComponents = null;
		_rotOffsets.Clear();
		_prevArc = Angle.Zero;
	}

	protected sealed override void OnOperational() {
		Ship.Weapons.AfterFixedUpdate += OnOperationalFixedUpdate;
		// Runs once at once so the offsets are laid out without waiting for the first tick; the
		// handler uses neither argument.
		OnOperationalFixedUpdate(null, null);
	}
	
	protected sealed override void OnNonOperational() {
		Ship.Weapons.AfterFixedUpdate -= OnOperationalFixedUpdate;
	}
	
	private void OnOperationalFixedUpdate(object sender, FixedUpdateEventArgs e) {
		var targetShip = _targetFrom.GetShipTarget(checkRange: false, checkProhibited: true);
		Angle arc;
		if (targetShip != null) {
			var tangents = targetShip.Parts.GetConvexHullTangents(WorldPhysicsLocation);
			// With no tangents the whole circle is used. Example: a 40 degree hull width with
			// ArcSizeFactor 1.5 gives 60 degrees, which is then clamped between MinArc and MaxArc.
			arc = tangents?.Width ?? Angle.ThreeSixty;
			arc = (Angle) Mathx.Clamp((float)arc * Rules.ArcSizeFactor, (float)Rules.MinArc.GetValue(Part), (float)Rules.MaxArc.GetValue(Part));
		}
		else {
			arc = Rules.DefaultArc.GetValue(Part);
		}

		if (arc != _prevArc) {
			// Example: three components over 60 degrees start at -30 with a step of 30, giving
			// offsets of -30, 0 and 30.
			Angle start = _fanComponents.Length > 1 ? (Angle)(-(float)arc / 2) : Angle.Zero;
			// With exactly one fan component it sits at the centre of the arc.
			Angle stepSize = _fanComponents.Length > 1 ? (Angle)((float) arc / (_fanComponents.Length - 1)) : Angle.Zero;
			for (int i = 0; i < _fanComponents.Length; i++) {
				_rotOffsets[_fanComponents[i]] = start + i * stepSize;
			}
			_prevArc = arc;
			InvalidateRotation();
		}	
	}
	
	protected override Direction GetParentRotationForChild(ChainablePartComponent child) {
		if (_rotOffsets.TryGetValue(child, out var rotOffset)) {
			return Rotation + rotOffset;
		}
		throw new InvalidOperationException("Fan component must be chained to the FanArcController.");
	}
}
