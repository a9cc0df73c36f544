using Halfling.Geometry;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Ships.Parts.Ammo;
using Halfling;
using Halfling.Pooling;
using Halfling.Random;
using Halfling.Timing;
using JetBrains.Annotations;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using static Garvetix.Extensions;

namespace Garvetix.Ships.Parts.Thrusters;

[UsedImplicitly]
partial class ThrusterManager : ShipComponent, IEnumerable<Thruster>, Thruster.IThrusterManagerMembers
{
	static ThrusterManager()
	{
		ObjectPool<TempCalcData>.Allocator = () => new TempCalcData();
	}

	private Time _lastCommandedTime;

	public int Count => _orderedThrusters.Count;
	/// <summary>
	/// Exact zero comparison, so any tiny residual activation counts as thrust.
	/// </summary>
	public bool HasZeroThrust => _orderedThrusters.All(t => t.ActivationLevel.Equals(0));

	public Vector2 WorldLinearAcceleration { get; private set; }
	public Angle AngularAcceleration { get; private set; }

	public float ForwardAcceleration
		=> CalculateMaximumAccelerationAndRampTimeCached(Vector2.FromAngle((float)Ship.FlightDirection)).Item1;

	private readonly List<Thruster> _orderedThrusters = new();
	/// <summary>
	/// Keyed by the exact direction vector, and each entry stores the acceleration together with
	/// the per-thruster activations that produced it, so a cache hit can restore them.
	/// </summary>
	private readonly Dictionary<Vector3, (float Acceleration, Dictionary<Thruster, float> Thrust)> _cachedAccelerations = new();

	public ThrusterManager(Ship ship)
	{
		FixedUpdateBucket = -7;

		// Any change to the ship's parts makes the cached accelerations stale.
		ship.Parts.PartsChanged += (_, _) => _cachedAccelerations.Clear();
	}

	public void GetIntegrityHash(IntegrityHash iHash)
	{
		_orderedThrusters.Count.GetIntegrityHash(iHash);
		foreach (var thruster in _orderedThrusters)
			thruster.GetIntegrityHash(iHash);
	}

	public Vector3 CalculateDesiredWRF(Vector3 desiredWRF, bool useUnrampedActivationRanges = false)
	{
		// Rotates the world vector into the ship frame with the negated ship rotation, and the
		// result back with the ship rotation; both calls swap sin and cos in the out parameters,
		// as the formulas below take them.
		Mathx.SinCos(-(float)Ship.Physics.Rotation, out var cos, out var sin);
		var srf = new Vector3(
			desiredWRF.X * sin - desiredWRF.Y * cos,
			desiredWRF.X * cos + desiredWRF.Y * sin,
			desiredWRF.Z);
		var wrf = CalculateDesiredSRF(srf, useUnrampedActivationRanges);
		Mathx.SinCos((float)Ship.Physics.Rotation, out cos, out sin);
		return new Vector3(
			wrf.X * sin - wrf.Y * cos,
			wrf.X * cos + wrf.Y * sin,
			wrf.Z);
	}

	public Vector3 CalculateDesiredSRA(Vector3 desiredSRA, bool useUnrampedActivationRanges = false)
	{
		var mass = Ship.Physics.Body.Mass;
		var rotInertia = Ship.Physics.Body.IntertiaAboutCentroid;
		// Linear components scale by mass and the angular one by rotational inertia, so force
		// solving can be reused for accelerations. The result is divided back the same way.
		var desiredMomentum = new Vector3(
			desiredSRA.X * mass,
			desiredSRA.Y * mass,
			desiredSRA.Z * rotInertia);
		var force = CalculateDesiredSRF(desiredMomentum, useUnrampedActivationRanges);
		var desiredAcceleration = new Vector3(
			force.X / mass,
			force.Y / mass,
			force.Z / rotInertia);
		return desiredAcceleration;
	}

	public Vector3 CalculateDesiredWRA(Vector3 desiredWRA, bool useUnrampedActivationRanges = false)
	{
		var mass = Ship.Physics.Body.Mass;
		var rotInertia = Ship.Physics.Body.IntertiaAboutCentroid;
		var desiredMomentum = new Vector3(
			desiredWRA.X * mass,
			desiredWRA.Y * mass,
			desiredWRA.Z * rotInertia);
		var force = CalculateDesiredWRF(desiredMomentum, useUnrampedActivationRanges);
		var desiredAcceleration = new Vector3(
			force.X / mass,
			force.Y / mass,
			force.Z / rotInertia);
		return desiredAcceleration;
	}

	public Vector3 GetCurrentSRV()
	{
		var v = new Vector3(Ship.Physics.Body.LinearVelocity, Ship.Physics.Body.AngularVelocity);
		Mathx.SinCos(-(float)Ship.Physics.Rotation, out var sin, out var cos);
		return new Vector3(
			v.X * cos - v.Y * sin,
			v.X * sin + v.Y * cos,
			v.Z);
	}

	/// <summary>
	/// Sets the uncommitted levels to bring the ship to the ship-relative velocity
	/// <paramref name="desiredSRV"/> (X, Y and turning): the difference is asked for as an
	/// acceleration.
	/// </summary>
	public void CalculateDesiredSRV(Vector3 desiredSRV, bool useUnrampedActivationRanges = false)
	{
		CalculateDesiredSRA(desiredSRV - GetCurrentSRV(), useUnrampedActivationRanges);
	}

	public void CommitActivationLevels()
	{
		for (int c = _orderedThrusters.Count, i = 0; i < c; i++)
		{
			var thruster = _orderedThrusters[i];

			// Rising activation ramps over ActivationIncreaseTime, and falling uses
			// ActivationRecoveryTime. The step is the fraction of full range covered in one fixed
			// update.
			var rampTimeToUse = thruster.UncomittedActivationLevel > thruster.ActivationLevel
				? thruster.Rules.ActivationIncreaseTime.GetValue(thruster.Part)
				: thruster.Rules.ActivationRecoveryTime.GetValue(thruster.Part);
			float step = Sim.FixedUpdater.Interval / rampTimeToUse;
			thruster.ActivationRecoveryLevel = Mathx.MoveToward(thruster.ActivationRecoveryLevel, thruster.UncomittedActivationLevel, step);
			// Committed activation never exceeds the ramped recovery level, so increases lag while
			// decreases take effect immediately.
			thruster.ActivationLevel = Mathx.Min(thruster.UncomittedActivationLevel, thruster.ActivationRecoveryLevel);
		}
	}

	public void ZeroActivationLevels()
	{
		for (int c = _orderedThrusters.Count, i = 0; i < c; i++)
		{
			_orderedThrusters[i].ActivationLevel = 0;
		}
	}

	public float CalculateMaximumAcceleration(float x, float y, float z = 0)
	{
		return CalculateMaximumAcceleration(new Vector3(x, y, z));
	}

	public float CalculateRampTime()
	{
		float accelerationLoss = 0;
		float thrustSum = 0;
		for (int c = _orderedThrusters.Count, i = 0; i < c; i++)
		{
			var thruster = _orderedThrusters[i];

			float maxThrust = Math.Abs(thruster.UncomittedActivationLevel * thruster.Rules.Force.GetValue(thruster.Part));
			thrustSum += maxThrust;

			// Each thruster's shortfall is weighted by its thrust. For example, a 0.5 shortfall
			// with 2s increase time on 100 thrust, with 200 total thrust, yields 0.5*2*100/200 =
			// 0.5s.
			float diff = thruster.UncomittedActivationLevel - thruster.ActivationRecoveryLevel;
			if (diff > 0)
				accelerationLoss += diff * (float)thruster.Rules.ActivationIncreaseTime.GetValue(thruster.Part) * maxThrust;
		}
		return thrustSum > 0 ? accelerationLoss / thrustSum : 0;
	}

	public (float Acceleration, float RampTime) CalculateMaximumAccelerationAndRampTimeCached(float x, float y, float z = 0)
	{
		return CalculateMaximumAccelerationAndRampTimeCached(new Vector3(x, y, z));
	}

	public (float Acceleration, float RampTime) CalculateMaximumAccelerationAndRampTimeCached(Vector3 direction)
	{
		// On a hit, the cached activations are written back to the thrusters, so the side effect
		// on UncomittedActivationLevel matches a miss and CalculateRampTime sees the same state.
		if (_cachedAccelerations.TryGetValue(direction, out var tuple))
		{
			foreach (var (thruster, activation) in tuple.Thrust)
				thruster.UncomittedActivationLevel = activation;
		}
		else
		{
			tuple.Acceleration = CalculateMaximumAcceleration(direction);
			tuple.Thrust = new Dictionary<Thruster, float>();
			foreach (var thruster in _orderedThrusters)
				tuple.Thrust.Add(thruster, thruster.UncomittedActivationLevel);
			_cachedAccelerations.Add(direction, tuple);
		}
		return (tuple.Acceleration, CalculateRampTime());
	}

	public ShipFlightDirection GetBestFlightDirection()
	{
		// Index order must match the ShipFlightDirection numeric values, because the cast below
		// maps indices straight to directions.
		using var _ = TempArray<float>.AllocExact(8, out var accelerations);
		accelerations[0] = CalculateMaximumAccelerationAndRampTimeCached(-1, -1).Acceleration;
		accelerations[1] = CalculateMaximumAccelerationAndRampTimeCached(0, -1).Acceleration;
		accelerations[2] = CalculateMaximumAccelerationAndRampTimeCached(1, -1).Acceleration;
		accelerations[3] = CalculateMaximumAccelerationAndRampTimeCached(1, 0).Acceleration;
		accelerations[4] = CalculateMaximumAccelerationAndRampTimeCached(1, 1).Acceleration;
		accelerations[5] = CalculateMaximumAccelerationAndRampTimeCached(0, 1).Acceleration;
		accelerations[6] = CalculateMaximumAccelerationAndRampTimeCached(-1, 1).Acceleration;
		accelerations[7] = CalculateMaximumAccelerationAndRampTimeCached(-1, 0).Acceleration;

		ShipFlightDirection bestDir = Ship.Metadata.FlightDirection.Confirmed;
		float bestAcc = accelerations[(int)bestDir];
		// The scan starts from the confirmed direction and uses a strict greater-than, so ties
		// keep the current heading.
		for (int i = 1; i < 8; i++)
		{
			int index = (i + (int)Ship.Metadata.FlightDirection.Confirmed) % 8;
			float acc = accelerations[index];
			if (acc > bestAcc)
			{
				bestDir = (ShipFlightDirection)index;
				bestAcc = acc;
			}
		}
		return bestDir;
	}

	/// <summary>
	/// Sets the uncommitted activation levels to come as near as the thrusters can to the
	/// ship-relative force <paramref name="desiredSRF"/> (X, Y and torque), and returns the force
	/// reached; <see cref="CommitActivationLevels"/> then applies them. A greedy solver: each of
	/// the rules' passes spends the thrusters best aligned with what is still missing first, and
	/// the first pass leaves torque out so the push is matched first. The ship rules' factors
	/// weigh the axes. Each level stays within the thruster's buffed range, and unless
	/// <paramref name="useUnrampedActivationRanges"/>, below what its ramp allows by the next
	/// commit.
	/// </summary>
	public Vector3 CalculateDesiredSRF(Vector3 desiredSRF, bool useUnrampedActivationRanges = false)
	{
		for (int c = _orderedThrusters.Count, i = 0; i < c; i++)
			_orderedThrusters[i].UncomittedActivationLevel = 0f;
		if (desiredSRF == Vector3.Zero)
			return Vector3.Zero;

		var initialDesiredSRF = desiredSRF;
		var data = ObjectPool<TempCalcData>.Alloc();
		try
		{
			data.EnsureCapacity(_orderedThrusters.Count);
			var transform = new SRFTransform { cosRot = 1, sinRot = 0, srfFactors = Ship.Rules.ThrusterSRFFactors };
			for (int c = _orderedThrusters.Count, i = 0; i < c; i++)
			{
				var thruster = _orderedThrusters[i];
				data.ThrusterSRFs[i] = thruster.GetSRF();
				data.ThrusterFSRFs[i] = TransformSRF(data.ThrusterSRFs[i], false, ref transform);
				// The normalized factored vectors only rank the thrusters.
				data.ThrusterNFSRFs[i] = data.ThrusterFSRFs[i].Normalize();
				data.ThrusterActivationRanges[i] = GetActivationRange(thruster, useUnrampedActivationRanges);
			}

			for (int it = 0; it < Ship.Rules.ThrusterSolverIterations; it++)
			{
				var zeroTorque = it == 0;
				var localDesiredSRF = TransformSRF(desiredSRF, zeroTorque, ref transform);
				if (localDesiredSRF.LengthSquared <= 0)
					continue;
				var normalizedLocalDesiredSRF = localDesiredSRF.Normalize();

				using var solutionThrusters = TempList<(ThrusterInfo Info, int Index)>.Alloc();
				for (int c = _orderedThrusters.Count, i = 0; i < c; i++)
				{
					var thruster = _orderedThrusters[i];
					var range = data.ThrusterActivationRanges[i];
					var fsrf = zeroTorque ? TransformSRF(data.ThrusterSRFs[i], true, ref transform) : data.ThrusterFSRFs[i];
					// A thruster at both ends of its range sorts last. Its own direction counts while
					// its level can rise, the opposite one while it can fall.
					var distToDesired = float.MaxValue;
					if (thruster.UncomittedActivationLevel < range.Max)
						distToDesired = (data.ThrusterNFSRFs[i] - normalizedLocalDesiredSRF).LengthSquared;
					if (thruster.UncomittedActivationLevel > range.Min)
						distToDesired = Mathx.Min(distToDesired, (-data.ThrusterNFSRFs[i] - normalizedLocalDesiredSRF).LengthSquared);
					solutionThrusters.Add((new ThrusterInfo(thruster, data.ThrusterSRFs[i], fsrf, distToDesired), i));
				}
				solutionThrusters.Sort((a, b) => a.Info.CompareTo(b.Info));

				foreach (var (st, index) in solutionThrusters)
				{
					if (st.FSRF.LengthSquared <= 0)
						continue;
					// Projecting what is missing onto the thruster's factored force gives the level
					// change that best reduces it; the range may cut it short, so the remainders
					// shrink only by the change made.
					var oldActivationLevel = st.Thruster.UncomittedActivationLevel;
					var requiredActivationLevel = localDesiredSRF.Dot(st.FSRF) / st.FSRF.LengthSquared;
					var range = data.ThrusterActivationRanges[index];
					st.Thruster.UncomittedActivationLevel = Mathx.Clamp(oldActivationLevel + requiredActivationLevel, range.Min, range.Max);
					var delta = st.Thruster.UncomittedActivationLevel - oldActivationLevel;
					desiredSRF -= delta * st.SRF;
					localDesiredSRF -= delta * st.FSRF;
				}
			}
		}
		finally
		{
			ObjectPool<TempCalcData>.Recycle(data);
		}
		return initialDesiredSRF - desiredSRF;
	}

	/// <summary>
	/// The levels <paramref name="thruster"/> may be set to: its buffed range, and when ramped, no
	/// higher than a commit can raise it from its recovery level in one fixed update.
	/// </summary>
	private Range<float> GetActivationRange(Thruster thruster, bool unramped)
	{
		var min = thruster.Rules.MinActivation.GetValue(thruster.Part);
		var max = thruster.Rules.MaxActivation.GetValue(thruster.Part);
		if (!unramped && Sim != null)
		{
			var increaseTime = thruster.Rules.ActivationIncreaseTime.GetValue(thruster.Part);
			if (increaseTime > Time.Zero)
			{
				float step = Sim.FixedUpdater.Interval / increaseTime;
				max = Mathx.Max(min, Mathx.Min(max, thruster.ActivationRecoveryLevel + step));
			}
		}
		return new Range<float>(min, max);
	}

	/// <summary>
	/// The most the thrusters can accelerate the ship along the ship-relative
	/// <paramref name="direction"/> (X, Y and turning): far more is asked, and what is reached is
	/// measured along the request. The uncommitted levels are left as the solver set them.
	/// </summary>
	public float CalculateMaximumAcceleration(Vector3 direction)
	{
		var v = direction * 1000;
		var a = CalculateDesiredSRA(v, useUnrampedActivationRanges: true);
		return a.ScalarProjectOnto(v);
	}

	/// <summary>
	/// While the ship takes commands the time is noted. Once it no longer does, the levels are held
	/// to the uncommanded range, and zeroed after the rules' shutdown delay. The thrusters then
	/// push, and the acceleration they give is kept.
	/// </summary>
	protected override void FixedUpdate(FixedUpdater fixedUpdater, Halfling.Scene2D.SceneRoot root)
	{
		if (Ship.Commands.CanExecuteCommands)
		{
			_lastCommandedTime = Sim.LogicalTime;
		}
		else if (Sim.LogicalTime >= _lastCommandedTime + Ship.Rules.UncommandedThrusterShutdownDelay)
		{
			ZeroActivationLevels();
		}
		else
		{
			ClampUncommandedActivations();
		}
		ApplyThrusterForces();

		var wrf = Vector3.Zero;
		for (int c = _orderedThrusters.Count, i = 0; i < c; i++)
			wrf += _orderedThrusters[i].GetWRF() * _orderedThrusters[i].ActivationLevel;
		var body = Ship.Physics.Body;
		WorldLinearAcceleration = body.Mass > 0 ? wrf.XY / body.Mass : Vector2.Zero;
		AngularAcceleration = (Angle)(body.IntertiaAboutCentroid > 0 ? wrf.Z / body.IntertiaAboutCentroid : 0f);
	}

	IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	IEnumerator<Thruster> IEnumerable<Thruster>.GetEnumerator() => GetEnumerator();

	public List<Thruster>.Enumerator GetEnumerator() => _orderedThrusters.GetEnumerator();

	public void ClearCachedAccelerations() => _cachedAccelerations.Clear();

	void Thruster.IThrusterManagerMembers.OnThrusterOperational(Thruster thruster)
	{
		if (thruster is null) throw new ArgumentNullException(nameof(thruster));
		if (thruster.Ship != Ship) throw new InvalidOperationException("The specified thruster does not belong to this manager's ship.");
		// The complement of BinarySearch gives the insertion point that keeps the list sorted. If
		// the thruster is already present, the result is negative.
		var index = ~_orderedThrusters.BinarySearch(thruster);
		_orderedThrusters.Insert(index, thruster);
		_cachedAccelerations.Clear();
	}

	void Thruster.IThrusterManagerMembers.OnThrusterNonOperational(Thruster thruster)
	{
		if (thruster is null) throw new ArgumentNullException(nameof(thruster));
		// This assumes the thruster is present, since a negative index would make RemoveAt throw.
		var index = _orderedThrusters.BinarySearch(thruster);
		_orderedThrusters.RemoveAt(index);
		_cachedAccelerations.Clear();
	}

	private void ClampUncommandedActivations()
	{
		for (int c = _orderedThrusters.Count, i = 0; i < c; i++)
		{
			var thruster = _orderedThrusters[i];
			thruster.ActivationLevel = Mathx.Clamp(
				thruster.ActivationLevel,
				thruster.Rules.MinUncommandedActivation.GetValue(thruster.Part),
				thruster.Rules.MaxUncommandedActivation.GetValue(thruster.Part));
		}
	}

	private void ApplyThrusterForces()
	{
		// Iterates over a snapshot because applying a force may change operational state and so
		// modify _orderedThrusters.
		using var snapshot = TempList<Thruster>.Alloc(_orderedThrusters);
		foreach (var thruster in snapshot)
			thruster.ApplyForce();
	}

	[Conditional("DEBUG")]
	private void AssertThrustersInOrder()
	{
		for (int i = 0; i < _orderedThrusters.Count - 1; i++)
		{
			var thruster = _orderedThrusters[i];
			var nextThruster = _orderedThrusters[i + 1];
			Debug.Assert(Comparer<Thruster>.Default.Compare(thruster, nextThruster) <= 0);
		}
	}

	private readonly struct ThrusterInfo : IComparable<ThrusterInfo>
	{
		public readonly Thruster Thruster;
		public readonly Vector3 SRF;
		public readonly Vector3 FSRF;
		private readonly float _distToDesired;

		public ThrusterInfo(Thruster thruster, Vector3 srf, Vector3 fsrf, float distToDesired)
		{
			Thruster = thruster;
			SRF = srf;
			FSRF = fsrf;
			_distToDesired = distToDesired;
		}

		/// <summary>
		/// Orders by distance to the desired force only.
		/// </summary>
		public int CompareTo(ThrusterInfo st)
		{
			return _distToDesired.CompareTo(st._distToDesired);
		}
	}

	private static Vector3 TransformSRF(Vector3 srf, [Optional, DefaultParameterValue(false)] bool zeroTorque, ref SRFTransform transform)
	{
		srf.XY = new Vector2(
			(srf.X * transform.cosRot - srf.Y * transform.sinRot) * transform.srfFactors.X,
			(srf.X * transform.sinRot + srf.Y * transform.cosRot) * transform.srfFactors.Y);
		srf.Z = zeroTorque ? 0 : srf.Z * transform.srfFactors.Z;
		return srf;
	}

	private class TempCalcData
	{
		/// <summary>
		/// Starting capacity is 32, and EnsureCapacity grows the arrays for larger ships.
		/// </summary>
		public Vector3[] ThrusterSRFs = new Vector3[32];
		public Vector3[] ThrusterFSRFs = new Vector3[32];
		public Vector3[] ThrusterNFSRFs = new Vector3[32];
		public Range<float>[] ThrusterActivationRanges = new Range<float>[32];

		public void EnsureCapacity(int capacity)
		{
			Util.EnsureCapacity(ref ThrusterSRFs, capacity);
			Util.EnsureCapacity(ref ThrusterFSRFs, capacity);
			Util.EnsureCapacity(ref ThrusterNFSRFs, capacity);
			Util.EnsureCapacity(ref ThrusterActivationRanges, capacity);
		}
	}

	[StructLayout(LayoutKind.Auto)]
	private struct SRFTransform
	{
		public float cosRot;
		public float sinRot;
		public Vector3 srfFactors;
	}
}
