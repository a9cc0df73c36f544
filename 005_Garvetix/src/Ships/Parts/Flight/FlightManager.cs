/*
 * Turns desired ship motion into thruster activation levels and runs each physics step for the
 * ship's thrusters and FTL drives. Thrusters register themselves through OnThrusterAdded and
 * OnThrusterRemoved, FTL drives through the matching drive methods, and thruster events keep the
 * operational subset current. Force, acceleration and velocity requests in ship or world frame are
 * all converted to a ship-frame force and passed to one iterative solver. The solver only writes
 * uncommitted levels, which take effect once CommitActivationLevels or BlendActivationLevels
 * copies them over. FixedUpdate then powers drives, throttles thrusters when commands cannot run,
 * applies forces and records the resulting accelerations, while cached maximum accelerations and
 * jump costs are dropped whenever parts, thrusters or drives change.
 */
using Garvetix.Ships.Commands;
using Garvetix.GalaxyMap;
using Halfling;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Pooling;
using Halfling.Scene2D;
using Halfling.Timing;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Garvetix.Ships.Parts.Flight
{
	class FlightManager : ShipComponent, IEnumerable<Thruster>
	{
		public int Count => _thrusters.Count;
		/// <summary>
		/// Covers every managed thruster, operational or not, and is true when there are none.
		/// </summary>
		public bool HasZeroThrust => _thrusters.All(t => t.ActivationLevel.Equals(0f));

		/// <summary>
		/// Keeps insertion order and supports indexing, so integrity hashing walks thrusters in a
		/// stable order.
		/// </summary>
		private readonly OrderedSet<Thruster> _thrusters = new OrderedSet<Thruster>();
		/// <summary>
		/// Subset of _thrusters that the solver, commit, blend and force methods act on; the
		/// solver's per-index scratch arrays follow this list's order.
		/// </summary>
		private readonly List<Thruster> _operationalThrusters = new List<Thruster>();
		/// <summary>
		/// Updated every step in which commands can execute; the uncommanded shutdown delay is
		/// measured from it.
		/// </summary>
		private Time _lastCommandedTime;

		static FlightManager()
		{
			// Pooled scratch buffers let each solve reuse arrays instead of allocating three per
			// call.
			ObjectPool<TempCalcData>.Allocator = new Allocator<TempCalcData>(() => new TempCalcData());
		}
		private class TempCalcData
		{
			public Vector3D[] ThrusterSRFs = new Vector3D[32];
			public Vector3D[] ThrusterFSRFs = new Vector3D[32];
			public Vector3D[] ThrusterNFSRFs = new Vector3D[32];
			/// <summary>
			/// Grows all three arrays together so one thruster index stays valid across them.
			/// </summary>
			public void EnsureCapacity(int capacity)
			{
				Util.EnsureCapacity(ref ThrusterSRFs, capacity, false, 1f);
				Util.EnsureCapacity(ref ThrusterFSRFs, capacity, false, 1f);
				Util.EnsureCapacity(ref ThrusterNFSRFs, capacity, false, 1f);
			}
		}

		public FlightManager(Ship ship)
		{
			FixedUpdateBucket = -4;
			// Any part change can alter mass, geometry or drive layout, so all derived caches are
			// dropped.
			ship.Parts.PartsChanged += (a, b) =>
			{
				_cachedAccelerations.Clear();
				_cachedJumpCostFactor = null;
				_cachedJumpCostEfficiency = null;
			};
		}

		public void GetIntegrityHash(Game.Multiplayer.IntegrityHash iHash)
		{
			for (int i = 0; i < _thrusters.Count; i++)
				_thrusters[i].GetIntegrityHash(iHash);
		}

		public void OnThrusterAdded(Thruster thruster)
		{
			if (thruster == null) throw new ArgumentNullException(nameof(thruster));
			// Each thruster must belong to this manager's ship, and adding it twice throws.
			if (thruster.Ship != Ship) throw new InvalidOperationException("The specified thruster does not belong to this manager's ship.");
			if (_thrusters.Contains(thruster)) throw new InvalidOperationException("The specified thruster is already managed by this manager.");
			_thrusters.Add(thruster);
			if (thruster.IsOperational)
				_operationalThrusters.Add(thruster);
			thruster.BecameOperational += OnThrusterBecameOperational;
			thruster.BecameNonOperational += OnThrusterBecameNonOperational;
			_cachedAccelerations.Clear();
		}
		public void OnThrusterRemoved(Thruster thruster)
		{
			if (thruster == null) throw new ArgumentNullException(nameof(thruster));
			if (!_thrusters.Contains(thruster)) throw new InvalidOperationException("The specified thruster is not managed by this manager.");
			// Unsubscribing first stops later events on a detached thruster from touching this
			// manager's list.
			thruster.BecameNonOperational -= OnThrusterBecameNonOperational;
			thruster.BecameOperational -= OnThrusterBecameOperational;
			if (thruster.IsOperational)
			{
				_operationalThrusters.Remove(thruster);
				// The thruster leaves the operational list, so no later zeroing would reach it.
				thruster.ActivationLevel = 0f;
			}
			_thrusters.Remove(thruster);
			_cachedAccelerations.Clear();
		}

		public void OnFtlDriveAdded(FtlDrive drive)
		{
			if (drive == null) throw new ArgumentNullException(nameof(drive));
			if (drive.Ship != Ship) throw new InvalidOperationException("The specified FTL drive does not belong to this manager's ship.");
			if (!_ftlDrives.Add(drive)) throw new InvalidOperationException("The specified FTL drive is already managed by this manager.");
			_cachedJumpCostFactor = null;
			_cachedJumpCostEfficiency = null;
		}
		public void OnFtlDriveRemoved(FtlDrive drive)
		{
			if (drive == null) throw new ArgumentNullException(nameof(drive));
			if (!_ftlDrives.Remove(drive)) throw new InvalidOperationException("The specified FTL drive is not managed by this manager.");
			_cachedJumpCostFactor = null;
			_cachedJumpCostEfficiency = null;
		}

		IEnumerator IEnumerable.GetEnumerator()
			=> GetEnumerator();
		public IEnumerator<Thruster> GetEnumerator()
			=> _thrusters.GetEnumerator();

		/// <summary>
		/// Solves for the uncommitted activation levels that best reach a ship-frame force (X, Y
		/// force plus torque in Z) and returns the force actually achieved. Calling it overwrites
		/// every operational thruster's uncommitted level, even on a zero request.
		/// </summary>
		public Vector3D CalculateDesiredSRF(Vector3D desiredSRF)
		{
			var flightDir = Vector2D.FromAngle((float)Ship.FlightDirection);
			var perpFlightDir = flightDir.Perp();
			// Weights force along and across the flight direction and the torque by the ship's
			// rule factors, so the solver trades off those axes by those weights.
			Vector3D _FactorSRF(Vector3D srf, bool zeroTorque)
			{
				var cs = Ship.Rules.ThrusterSRFFactors;
				var xyForce = srf.XY.VectorProjectOnto(flightDir) * cs.X;
				var yForce = srf.XY.VectorProjectOnto(perpFlightDir) * cs.Y;
				return new Vector3D(xyForce + yForce, zeroTorque ? 0f : srf.Z * cs.Z);
			}

			foreach (var thruster in _operationalThrusters)
				thruster.UncomittedActivationLevel = 0f;

			// All levels were just reset, so a zero request leaves every thruster idle.
			if (desiredSRF == Vector3D.Zero)
				return Vector3D.Zero;

			var origDesiredSRF = desiredSRF;

			var temp = ObjectPool<TempCalcData>.Alloc();
			var thrusterInfoCount = _operationalThrusters.Count;
			temp.EnsureCapacity(thrusterInfoCount);
			var thrusterSRFs = temp.ThrusterSRFs;
			var thrusterFSRFs = temp.ThrusterFSRFs;
			var thrusterNFSRFs = temp.ThrusterNFSRFs;
			// Per-thruster vectors do not change between iterations, so they are computed once per
			// solve.
			for (int i = 0; i < thrusterInfoCount; i++)
			{
				var srf = _operationalThrusters[i].GetSRF();
				var fsrf = _FactorSRF(srf, false);
				var nfsrf = fsrf.Normalize();
				thrusterSRFs[i] = srf;
				thrusterFSRFs[i] = fsrf;
				thrusterNFSRFs[i] = nfsrf;
			}

			// Each pass works on what is still unmet, letting later passes correct for thrusters
			// that hit their limits.
			for (int i = 0; i < Ship.Rules.ThrusterSolverIterations; i++)
			{
				var firstIteration = i == 0;
				// The first pass ignores torque, in both the request and the thruster vectors used
				// for projection, so translation is assigned first and later passes add torque.
				var factSRF = _FactorSRF(desiredSRF, firstIteration);
				var dirSRF = factSRF.Normalize();

				using (var thrusters = TempList<ThrusterInfo>.Alloc())
				{
					for (int ii = 0; ii < _operationalThrusters.Count; ii++)
					{
						var thruster = _operationalThrusters[ii];
						var srf = thrusterSRFs[ii];
						var fsrf = firstIteration
							? _FactorSRF(thrusterSRFs[ii], true)
							: thrusterFSRFs[ii];
						var nfsrf = thrusterNFSRFs[ii];

						// Sort key: how closely the thruster's direction, or its reverse when it
						// can still lower its level, matches the remaining request. A thruster
						// that can move neither way keeps float.MaxValue and is visited last.
						var dist = float.MaxValue;
						if (thruster.UncomittedActivationLevel < thruster.Rules.MaxActivation)
							dist = (nfsrf - dirSRF).MagnitudeSquared;
						if (thruster.UncomittedActivationLevel > thruster.Rules.MinActivation)
							dist = Mathx.Min(dist, (-nfsrf - dirSRF).MagnitudeSquared);

						thrusters.Add(new ThrusterInfo(thruster, srf, fsrf, dist));
					}

					// Best-aligned thrusters are visited first, so they take the largest share of
					// the request.
					thrusters.Sort();

					foreach (var thruster in thrusters)
					{
						var prevActivation = thruster.Thruster.UncomittedActivationLevel;
						// Projection coefficient of the remaining factored request onto this
						// thruster. E.g. remaining (10, 0, 0) and FSRF (2, 0, 0) give 20 / 4 = 5.
						var vectorProj = factSRF.Dot(thruster.FSRF) / thruster.FSRF.MagnitudeSquared;
						thruster.Thruster.UncomittedActivationLevel += vectorProj;
						// The setter clamps, so the applied delta may be smaller than the
						// projection. With a maximum of 1 and a level of 0, a projection of 5
						// yields a delta of 1.
						var activationDelta = thruster.Thruster.UncomittedActivationLevel - prevActivation;
						// Subtracting the clamped delta keeps the remainder accurate for the next
						// thruster and pass.
						desiredSRF -= activationDelta * thruster.SRF;
						factSRF -= activationDelta * thruster.FSRF;
					}
				}
			}

			ObjectPool<TempCalcData>.Recycle(temp);

			// Remaining request subtracted from the original gives the force the chosen levels
			// produce.
			return origDesiredSRF - desiredSRF;
		}
		/// <summary>
		/// Pairs a thruster with its vectors for one solver pass and orders by squared direction
		/// distance.
		/// </summary>
		private readonly struct ThrusterInfo : IComparable<ThrusterInfo>
		{
			public readonly Thruster Thruster;
			public readonly Vector3D SRF;
			public readonly Vector3D FSRF;
			private readonly float _distToDesired;
			public ThrusterInfo(Thruster thruster, Vector3D srf, Vector3D fsrf, float distToDesired)
			{
				Thruster = thruster;
				SRF = srf;
				FSRF = fsrf;
				_distToDesired = distToDesired;
			}
			public int CompareTo(ThrusterInfo st)
				=> _distToDesired.CompareTo(st._distToDesired);
		}
		/// <summary>
		/// Rotates the world-frame XY by minus the ship rotation into the ship frame, solves, then
		/// rotates the achieved force back; torque needs no rotation in 2D.
		/// </summary>
		public Vector3D CalculateDesiredWRF(Vector3D desiredWRF)
		{
			var negShipRot = -(float)Ship.Physics.Rotation;
			var cosNegShipRot = Mathx.Cos(negShipRot);
			var sinNegShipRot = Mathx.Sin(negShipRot);
			var desiredSRF = new Vector3D(
				desiredWRF.X * cosNegShipRot - desiredWRF.Y * sinNegShipRot,
				desiredWRF.X * sinNegShipRot + desiredWRF.Y * cosNegShipRot,
				desiredWRF.Z);
			var srf = CalculateDesiredSRF(desiredSRF);
			var posShipRot = -negShipRot;
			var cosPosShipRot = Mathx.Cos(posShipRot);
			var sinPosShipRot = Mathx.Sin(posShipRot);
			return new Vector3D(
				srf.X * cosPosShipRot - srf.Y * sinPosShipRot,
				srf.X * sinPosShipRot + srf.Y * cosPosShipRot,
				srf.Z);
		}
		/// <summary>
		/// Scales linear parts by mass and torque by inertia about the centroid to get a force,
		/// solves, and divides back to give the achieved acceleration.
		/// </summary>
		public Vector3D CalculateDesiredSRA(Vector3D desiredSRA)
		{
			var mass = Ship.Physics.Body.Mass;
			var inertia = Ship.Physics.Body.IntertiaAboutCentroid;
			var desiredSRF = new Vector3D(desiredSRA.X * mass, desiredSRA.Y * mass, desiredSRA.Z * inertia);
			var srf = CalculateDesiredSRF(desiredSRF);
			return new Vector3D(srf.X / mass, srf.Y / mass, srf.Z / inertia);
		}
		public Vector3D CalculateDesiredWRA(Vector3D desiredWRA)
		{
			var mass = Ship.Physics.Body.Mass;
			var inertia = Ship.Physics.Body.IntertiaAboutCentroid;
			var desiredSRF = new Vector3D(desiredWRA.X * mass, desiredWRA.Y * mass, desiredWRA.Z * inertia);
			var srf = CalculateDesiredWRF(desiredSRF);
			return new Vector3D(srf.X / mass, srf.Y / mass, srf.Z / inertia);
		}
		/// <summary>
		/// The velocity difference is passed directly as the requested acceleration; the achieved
		/// value is discarded, and the effect is left in the thrusters' uncommitted levels.
		/// </summary>
		public void CalculateDesiredSRV(Vector3D desiredSRV)
		{
			var curSRV = GetCurrentSRV();
			var deltaSRV = desiredSRV - curSRV;
			CalculateDesiredSRA(deltaSRV);
		}
		/// <summary>
		/// World linear and angular velocity rotated into the ship frame; angular velocity is
		/// unchanged.
		/// </summary>
		public Vector3D GetCurrentSRV()
		{
			var shipWRV = new Vector3D((Vector2D)Ship.Physics.Body.LinearVelocity, Ship.Physics.Body.AngularVelocity);
			var shipRot = -(float)Ship.Physics.Rotation;
			var cosShipRot = Mathx.Cos(shipRot);
			var sinShipRot = Mathx.Sin(shipRot);
			return new Vector3D(
				shipWRV.X * cosShipRot - shipWRV.Y * sinShipRot,
				shipWRV.X * sinShipRot + shipWRV.Y * cosShipRot,
				shipWRV.Z);
		}
		public void CalculateDesiredWRV(Vector3D desiredWRV)
		{
			var curWRV = new Vector3D((Vector2D)Ship.Physics.Body.LinearVelocity, Ship.Physics.Body.AngularVelocity);
			var deltaWRV = desiredWRV - curWRV;
			CalculateDesiredWRA(deltaWRV);
		}
		/// <summary>
		/// Only operational thrusters are updated, and only after a solve has set their uncommitted
		/// levels.
		/// </summary>
		public void CommitActivationLevels()
		{
			for (int i = 0; i < _operationalThrusters.Count; i++)
				_operationalThrusters[i].ActivationLevel = _operationalThrusters[i].UncomittedActivationLevel;
		}
		/// <summary>
		/// Stores the current solve so a later solve can be blended against it.
		/// </summary>
		public void RecordUnblendedActivationLevels()
		{
			for (int i = 0; i < _operationalThrusters.Count; i++)
				_operationalThrusters[i].UnblendedActivationLevel = _operationalThrusters[i].UncomittedActivationLevel;
		}
		/// <summary>
		/// A blendFactor of 0 gives the recorded levels and 1 gives the newest solve. E.g. recorded
		/// 0.2, new 0.6 and factor 0.5 give 0.4.
		/// </summary>
		public void BlendActivationLevels(float blendFactor)
		{
			for (int i = 0; i < _operationalThrusters.Count; i++)
				_operationalThrusters[i].ActivationLevel = Mathx.Lerp(
					_operationalThrusters[i].UnblendedActivationLevel,
					_operationalThrusters[i].UncomittedActivationLevel,
					blendFactor);
		}
		public void ZeroActivationLevels()
		{
			for (int i = 0; i < _operationalThrusters.Count; i++)
				_operationalThrusters[i].ActivationLevel = 0f;
		}

		public float CalculateMaximumAcceleration(float x, float y, float z = 0f)
			=> CalculateMaximumAcceleration(new Vector3D(x, y, z));

		/// <summary>
		/// Keyed by the exact ship-frame direction vector, so (1, 0, 0) and (2, 0, 0) are separate
		/// entries.
		/// </summary>
		private readonly Dictionary<Vector3D, float> _cachedAccelerations = new Dictionary<Vector3D, float>();
		/// <summary>
		/// On a cache miss this runs the solver, which replaces all uncommitted levels, so calling
		/// it between a solve and a commit changes what gets committed.
		/// </summary>
		public float CalculateMaximumAcceleration(Vector3D direction)
		{
			if (!_cachedAccelerations.TryGetValue(direction, out var acc))
			{
				var desiredSRF = direction * 1000;
				var desiredSRA = CalculateDesiredSRA(desiredSRF);
				// The achieved acceleration projected onto the request gives the acceleration
				// reached along that direction, including any shortfall.
				var acceleration = desiredSRA.ScalarProjectOnto(desiredSRF);
				acc = acceleration;
				_cachedAccelerations.Add(direction, acc);
			}
			
			return acc;
		}
		/// <summary>
		/// Each axis chooses its positive or negative maximum by sign, keeping the sign. E.g. signs
		/// (-3, 0, 1) give (-max along -X, 0, max along +Z).
		/// </summary>
		public Vector3D GetAccelerations(Vector3D signs)
		{
			var accx = signs.X < 0
				? -CalculateMaximumAcceleration(-1, 0, 0)
				:  signs.X > 0
					? CalculateMaximumAcceleration(1, 0, 0)
					: 0;
			var accy = signs.Y < 0
				? -CalculateMaximumAcceleration(0, -1, 0)
				:  signs.Y > 0
					? CalculateMaximumAcceleration(0, 1, 0)
					: 0;
			var accz = signs.Z < 0
				? -CalculateMaximumAcceleration(0, 0, -1)
				:  signs.Z > 0
					? CalculateMaximumAcceleration(0, 0, 1)
					: 0;
			return new Vector3D(accx, accy, accz);
		}

		public float ForwardAcceleration => CalculateMaximumAcceleration((Vector3D)Vector2D.FromAngle((float)Ship.FlightDirection));

		/// <summary>
		/// Evaluates eight ship-frame directions, using the enum values as indices into an
		/// eight-entry array.
		/// </summary>
		public ShipFlightDirection GetBestFlightDirection()
		{
			using (var accs = TempArray<float>.Alloc(8))
			{
				accs.Array[(int)ShipFlightDirection.Left]		= CalculateMaximumAcceleration(-1,  1, 0);
				accs.Array[(int)ShipFlightDirection.LeftUp]		= CalculateMaximumAcceleration( 0,  1, 0);
				accs.Array[(int)ShipFlightDirection.Up]			= CalculateMaximumAcceleration( 1,  1, 0);
				accs.Array[(int)ShipFlightDirection.RightUp]	= CalculateMaximumAcceleration( 1,  0, 0);
				accs.Array[(int)ShipFlightDirection.Right]		= CalculateMaximumAcceleration( 1, -1, 0);
				accs.Array[(int)ShipFlightDirection.RightDown]	= CalculateMaximumAcceleration( 0, -1, 0);
				accs.Array[(int)ShipFlightDirection.Down]		= CalculateMaximumAcceleration(-1, -1, 0);
				accs.Array[(int)ShipFlightDirection.LeftDown]	= CalculateMaximumAcceleration(-1,  0, 0);

				var best = Ship.Metadata.FlightDirection.Confirmed;
				var bestAcc = accs.Array[(int)best];
				// The scan starts just after the confirmed direction and wraps, and only a
				// strictly higher value replaces the current best, so ties keep the confirmed
				// direction.
				for (int i = 1; i < 8; i++)
				{
					var j = (i + (int)Ship.Metadata.FlightDirection.Confirmed) % 8;
					var curAcc = accs.Array[j];
					if (curAcc > bestAcc)
					{
						best	= (ShipFlightDirection)j;
						bestAcc	= curAcc;
					}
				}
				return best;
			}
		}

		/// <summary>
		/// Cost is the cached factor times (per-mass cost + distance^exponent × per-mass-distance
		/// cost), rounded up. E.g. factor 10, per-mass 2, distance 4, exponent 0.5 and
		/// per-mass-distance 3 give 10 × (2 + 2 × 3) = 80.
		/// </summary>
		public int GetTotalFtlJumpFuelCost(Garvetix.GalaxyMap.MapNode destNode)
		{
			if (destNode == null) throw new ArgumentNullException(nameof(destNode));
			if (!HasFtlDrives) throw new InvalidOperationException("This ship has no FTL drives.");
			if (!_cachedJumpCostFactor.HasValue)
			{
				_cachedJumpCostFactor = CalculateJumpCostFactor(out var eff);
				_cachedJumpCostEfficiency = eff;
			}
			var dist = Sim.MapNode.Location.DistanceTo(destNode.Location);
			var distCost = Mathx.Pow(dist, Ship.Rules.FtlDistanceExponent);
			var totalCost = Ship.Rules.FtlFuelCostPerMass + distCost * Ship.Rules.FtlFuelCostPerMassDistance;
			return (int)Mathx.Ceiling(_cachedJumpCostFactor.Value * totalCost);
		}
		public float CalculateJumpCostFactor() => CalculateJumpCostFactor(out var _);
		/// <summary>
		/// Sums each occupied tile's density, weighted by how much drive power reaches its center,
		/// into the returned factor; efficiency is total density divided by that weighted sum.
		/// </summary>
		public float CalculateJumpCostFactor(out float efficiency)
		{
			if (!HasFtlDrives)
				throw new InvalidOperationException("The ship has no FTL drives.");
			var effCost = 0f;
			var totMass = 0f;
			foreach (var part in Ship.Parts)
			{
				foreach (var tile in part.PhysicalRect)
				{
					var pos = (Vector2D)tile + Vector2D.Half;
					var drivePower = 0f;
					foreach (var drive in _ftlDrives)
					{
						var dist = pos.DistanceTo(drive.Location);
						// Each drive adds one minus the distance's inverse-lerp position within
						// its efficiency range, so tiles nearer a drive receive more power and
						// overlapping drives add up.
						drivePower += 1f - Mathx.InverseLerp(drive.Rules.JumpEfficiencyDistanceRange, dist);
					}
					effCost += Mathx.Lerp(Ship.Rules.FtlEfficiencyFactorRange, drivePower) * part.Rules.Density;
					totMass += part.Rules.Density;
				}
			}
			efficiency = totMass / effCost;
			return effCost;
		}

		public bool HasFtlDrives => _ftlDrives.Count > 0;
		public bool IsReadyToJump => HasFtlDrives && Ship.Commands.CanExecuteCommands
			&& _ftlDrives.All(drive => drive.IsReadyToJump);
		public float FtlReadinessProgress
		{
			get
			{
				var num = 0f;
				var den = 0f;
				foreach (var drive in _ftlDrives)
				{
					num += drive.ReadinessNumerator;
					den += drive.ReadinessDenominator;
				}
				// Weighted by each drive's denominator rather than averaging drive ratios; with no
				// drives, progress is 0.
				return den > 0f ? num / den : 0f;
			}
		}
		/// <summary>
		/// The factor and efficiency caches are always set together and cleared together.
		/// </summary>
		private readonly HashSet<FtlDrive> _ftlDrives = new HashSet<FtlDrive>();
		private float? _cachedJumpCostFactor;
		private float? _cachedJumpCostEfficiency;
		/// <summary>
		/// Filling the cache here also fills the cost factor, since one calculation yields both.
		/// </summary>
		public float FtlFuelCostEfficiency
		{
			get
			{
				if (!_cachedJumpCostEfficiency.HasValue)
				{
					_cachedJumpCostFactor = CalculateJumpCostFactor(out var effic);
					_cachedJumpCostEfficiency = effic;
				}
				return _cachedJumpCostEfficiency.Value;
			}
		}

		public Vector2D WorldLinearAcceleration { get; private set; }
		public Angle AngularAcceleration { get; private set; }

		/// <summary>
		/// Order matters: uncommanded throttling runs before forces are applied, and accelerations
		/// are recomputed from the levels that were actually applied this step.
		/// </summary>
		protected override void FixedUpdate(FixedUpdater fixedUpdater, SceneRoot root)
		{
			// Drives are powered only while the confirmed command is a jump, and are switched off
			// on any other step.
			var isJumping = Ship.Commands.CurConfirmedCommand is FtlJumpCommand;
			foreach (var drive in _ftlDrives)
				drive.PoweredOn = isJumping;
			
			if (Ship.Commands.CanExecuteCommands)
				_lastCommandedTime = Sim.LogicalTime;
			else
			{
				// After the delay the operational thrusters are shut off; until then their levels
				// are only held within the uncommanded range.
				if (Sim.LogicalTime >= _lastCommandedTime + Ship.Rules.UncommandedThrusterShutdownDelay)
				{
					ZeroActivationLevels();
				}
				else
				{
					ClampUncommandedActivations();
				}
			}
			ApplyThrusterForces();
			WorldLinearAcceleration = Vector2D.Zero;
			AngularAcceleration = Angle.Zero;
			for (int i = 0; i < _operationalThrusters.Count; i++)
			{
				var thruster = _operationalThrusters[i];
				// Sums world-frame force and torque from each operational thruster at its
				// committed level, then divides by mass and body inertia.
				var wrf_force = thruster.GetWRF() * thruster.ActivationLevel;
				WorldLinearAcceleration += wrf_force.XY;
				AngularAcceleration = (Angle)((float)AngularAcceleration + wrf_force.Z);
			}
			WorldLinearAcceleration /= Ship.Physics.Body.Mass;
			AngularAcceleration = (Angle)((float)AngularAcceleration / Ship.Physics.Body.Inertia);
		}

		private void ClampUncommandedActivations()
		{
			foreach (var thruster in _operationalThrusters)
				thruster.ActivationLevel = Mathx.Clamp(thruster.ActivationLevel,
					thruster.Rules.MinUncommandedActivation,
					thruster.Rules.MaxUncommandedActivation);
		}
		private void ApplyThrusterForces()
		{
			// copy to avoid modification during enumeration
			using (var thrusters = TempList<Thruster>.Alloc())
			{
				thrusters.AddRange(_operationalThrusters);
				foreach (var thruster in thrusters)
					thruster.ApplyForce();
			}
		}

		private void OnThrusterBecameOperational(object sender, EventArgs e)
		{
			_operationalThrusters.Add((Thruster)sender);
			_cachedAccelerations.Clear();
		}
		private void OnThrusterBecameNonOperational(object sender, EventArgs e)
		{
			var thruster = (Thruster)sender;
			_operationalThrusters.Remove(thruster);
			thruster.ActivationLevel = 0f;
			_cachedAccelerations.Clear();
		}
	}
}
