/*
 * Keeps one ship's thrusters, tracks which are operational, and solves for activation levels that
 * best produce a requested force and torque, acceleration or velocity change. Requests in world
 * space, or given as accelerations, are turned into a ship-relative (X, Y, torque) force triple
 * for CalculateDesiredSRF. That method writes only uncommitted levels, and CommitActivationLevels
 * makes them live. FixedUpdate applies forces every tick, clamping levels and then zeroing them
 * once the ship can no longer execute commands. Maximum accelerations are cached per direction,
 * and the cache is cleared whenever thrusters, their operational state or the ship's parts change.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Halfling;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Mathematics;
using Halfling.Pooling;
using Halfling.Timing;
using Halfling.Scene2D;

namespace Garvetix.Ships.Parts.Propulsion
{
    class ThrusterManager : ShipComponent, IEnumerable<Thruster>
    {
        public ThrusterManager(Ship ship)
        {
            FixedUpdateBucket = -2;
            // Any change to the ship's parts drops the cached maximum accelerations, since they
            // are computed from the current parts.
            ship.Parts.PartsChanged += (a, b) => _cachedAccelerations.Clear();
        }

        public int Count
        {
            get { return _thrusters.Count; }
        }

        public bool HasZeroThrust
        {
            // This is also true when the ship has no thrusters.
            get { return _thrusters.All(t => t.ActivationLevel == 0f); }
        }

        readonly OrderedSet<Thruster> _thrusters = new OrderedSet<Thruster>();
        readonly List<Thruster> _operationalThrusters = new List<Thruster>();
        /// <summary>
        /// Keyed by the exact direction vector passed to CalculateMaximumAcceleration.
        /// </summary>
        readonly Dictionary<Vector3D, float> _cachedAccelerations = new Dictionary<Vector3D, float>();
        /// <summary>
        /// The clock time of the last tick in which the ship could execute commands. The shutdown
        /// delay in FixedUpdate is measured from it.
        /// </summary>
        Time _lastCommandedTime;

        public void OnThrusterAdded(Thruster thruster)
        {
            if (thruster == null) throw new ArgumentNullException("thruster");
            if (thruster.Ship != Ship) throw new InvalidOperationException("The specified thruster does not belong to this manager's ship.");
            // Duplicates are rejected. After this, the two event handlers keep the operational
            // list in step with the thruster's state.
            if (_thrusters.Contains(thruster)) throw new InvalidOperationException("The specified thruster is already managed by this manager.");
            _thrusters.Add(thruster);
            if (thruster.IsOperational)
            {
                _operationalThrusters.Add(thruster);
            }
            thruster.BecameOperational += OnThrusterBecameOperational;
            thruster.BecameNonOperational += OnThrusterBecameNonOperational;
            _cachedAccelerations.Clear();
        }

        public void OnThrusterRemoved(Thruster thruster)
        {
            if (thruster == null) throw new ArgumentNullException("thruster");
            if (!_thrusters.Contains(thruster)) throw new InvalidOperationException("The specified thruster is not managed by this manager.");
            thruster.BecameNonOperational -= OnThrusterBecameNonOperational;
            thruster.BecameOperational -= OnThrusterBecameOperational;
            if (thruster.IsOperational)
            {
                _operationalThrusters.Remove(thruster);
                // The thruster is taken off the operational list and its live level zeroed before
                // removal, so a removed thruster keeps no active level.
                thruster.ActivationLevel = 0f;
            }
            _thrusters.Remove(thruster);
            _cachedAccelerations.Clear();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public IEnumerator<Thruster> GetEnumerator()
        {
            return _thrusters.GetEnumerator();
        }

        public Vector3D CalculateDesiredSRF(Vector3D desiredSRF)
        {
            // Every uncommitted level is reset first, so each solve starts from zero rather than
            // adding to an earlier one.
            foreach (var thruster in _operationalThrusters)
            {
                thruster.UncomittedActivationLevel = 0f;
            }
            // A zero request returns zero, leaving all uncommitted levels at 0.
            if (desiredSRF == Vector3D.Zero)
            {
                return Vector3D.Zero;
            }
            var initialDesiredSRF = desiredSRF;

            // Pooled scratch arrays are grown to the operational thruster count and given back to
            // the pool before returning.
            var tempCalcData = ObjectPool<TempCalcData>.Alloc();
            tempCalcData.EnsureCapacity(_operationalThrusters.Count);
            var thrusterSRFs = tempCalcData.ThrusterSRFs;
            var thrusterFSRFs = tempCalcData.ThrusterFSRFs;
            var thrusterNFSRFs = tempCalcData.ThrusterNFSRFs;

            for (int i = 0; i < _operationalThrusters.Count; i++)
            {
                thrusterSRFs[i] = _operationalThrusters[i].GetSRF();
                // FSRF is the thruster's SRF scaled per component by the ship's
                // ThrusterSRFFactors. NFSRF is the unit direction of that scaled vector, with
                // torque included.
                thrusterFSRFs[i] = FactorSRF(thrusterSRFs[i], false);
                thrusterNFSRFs[i] = thrusterFSRFs[i].Normalize();
            }

            // The first pass drops torque from both the request and the thruster vectors, so
            // translation is solved first. Later passes include scaled torque and work on the
            // residual left by earlier passes.
            for (int it = 0; it < Ship.Rules.ThrusterSolverIterations; it++)
            {
                var zeroTorque = it == 0;
                var localDesiredSRF = FactorSRF(desiredSRF, zeroTorque);
                var normalizedLocalDesiredSRF = localDesiredSRF.Normalize();
                using (var solutionThrusters = TempList<ThrusterInfo>.Alloc())
                {
                    // Construct sorted list over dot product of wished direction and thruster direction.
                    // Thrusters influencing wanted direction the most are first in the list.
                    for (int i = 0; i < _operationalThrusters.Count; i++)
                    {
                        var thruster = _operationalThrusters[i];
                        var thrusterSRF = thrusterSRFs[i];
                        var thrusterFSRF = zeroTorque ? FactorSRF(thrusterSRFs[i], true) : thrusterFSRFs[i];
                        var thrusterNFSRF = thrusterNFSRFs[i];
                        // The sort key is the squared distance between unit directions. A thruster
                        // below its maximum is compared with its own direction, and one above its
                        // minimum with the reverse direction. A match gives 0 and an exact
                        // opposite gives 4. A thruster at both limits keeps MaxValue and sorts
                        // last.
                        var distToDesired = float.MaxValue;
                        if (thruster.UncomittedActivationLevel < thruster.Rules.MaxActivation)
                        {
                            distToDesired = (thrusterNFSRF - normalizedLocalDesiredSRF).MagnitudeSquared;
                        }
                        if (thruster.UncomittedActivationLevel > thruster.Rules.MinActivation)
                        {
                            distToDesired = Math.Min(distToDesired, (-thrusterNFSRF - normalizedLocalDesiredSRF).MagnitudeSquared);
                        }
                        solutionThrusters.Add(new ThrusterInfo(thruster, thrusterSRF, thrusterFSRF, distToDesired));
                    }
                    solutionThrusters.Sort();

                    // Apply thruster activation level
                    // Properly activates thrusters to reach the wanted force and torque
                    foreach (var st in solutionThrusters)
                    {
                        var oldActivationLevel = st.Thruster.UncomittedActivationLevel;
                        // Projects the remaining factored request onto the thruster's factored
                        // vector. A request of (10, 0, 0) against an FSRF of (5, 0, 0) asks for 2
                        // more, which the setter then clamps.
                        var requiredActivationLevel = localDesiredSRF.Dot(st.FSRF) / st.FSRF.MagnitudeSquared;
                        st.Thruster.UncomittedActivationLevel += (float)requiredActivationLevel;
                        // Only the change left after clamping is subtracted. desiredSRF is reduced
                        // in raw units and localDesiredSRF in factored units, so both residuals
                        // reflect what the thruster actually supplies.
                        var deltaThrustersActivationLevel = st.Thruster.UncomittedActivationLevel - oldActivationLevel;
                        desiredSRF -= (float)deltaThrustersActivationLevel * st.SRF;
                        localDesiredSRF -= (float)deltaThrustersActivationLevel * st.FSRF;
                    }
                }
            }

            ObjectPool<TempCalcData>.Recycle(tempCalcData);
            // Returns the part of the request that was achieved: the original request minus what
            // is left unmet.
            return initialDesiredSRF - desiredSRF;
        }

        /// <summary>
        /// Sorting orders by the key in ascending order, so the best-aligned thrusters get
        /// activation first.
        /// </summary>
        struct ThrusterInfo : IComparable<ThrusterInfo>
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
            {
                return _distToDesired.CompareTo(st._distToDesired);
            }
        }

        private class TempCalcData
        {
            /// <summary>
            /// Each array starts at 32 entries and grows when a ship has more operational
            /// thrusters.
            /// </summary>
            public Vector3D[] ThrusterSRFs = new Vector3D[32];
            public Vector3D[] ThrusterFSRFs = new Vector3D[32];
            public Vector3D[] ThrusterNFSRFs = new Vector3D[32];

            public void EnsureCapacity(int capacity)
            {
                Util.EnsureCapacity(ref ThrusterSRFs, capacity, false, 1f);
                Util.EnsureCapacity(ref ThrusterFSRFs, capacity, false, 1f);
                Util.EnsureCapacity(ref ThrusterNFSRFs, capacity, false, 1f);
            }
        }

        static ThrusterManager()
        {
            // Registered once for the type, so every pooled allocation creates a fresh
            // TempCalcData.
            ObjectPool<TempCalcData>.Allocator = () => new TempCalcData();
        }

        public Vector3D CalculateDesiredWRF(Vector3D desiredWRF)
        {
            // Transform wanted wrf to srf
            var angle = -(float)Ship.Physics.Rotation;
            var cosAngle = (float)Math.Cos(angle);
            var sinAngle = (float)Math.Sin(angle);
            var desiredSRF = new Vector3D(
                desiredWRF.X * cosAngle - desiredWRF.Y * sinAngle,
                desiredWRF.X * sinAngle + desiredWRF.Y * cosAngle,
                desiredWRF.Z);

            var dsrf = CalculateDesiredSRF(desiredSRF);

            // Transform result back to wrf
            cosAngle = (float)Math.Cos(-angle);
            sinAngle = (float)Math.Sin(-angle);
            return new Vector3D(dsrf.X * cosAngle - dsrf.Y * sinAngle, dsrf.X * sinAngle + dsrf.Y * cosAngle, dsrf.Z);
        }

        public Vector3D CalculateDesiredSRA(Vector3D desiredSRA)
        {
            var mass = Ship.Physics.Body.Mass;
            var inertia = Ship.Physics.Body.Inertia;
            // Linear acceleration becomes force through mass, and angular acceleration becomes
            // torque through inertia. The result is divided back to give the acceleration that can
            // be achieved.
            var desiredForce = new Vector3D(
                desiredSRA.X * mass,
                desiredSRA.Y * mass,
                desiredSRA.Z * inertia);

            var dsrf = CalculateDesiredSRF(desiredForce);

            return new Vector3D(dsrf.X / mass, dsrf.Y / mass, dsrf.Z / inertia);
        }

        public Vector3D CalculateDesiredWRA(Vector3D desiredWRA)
        {
            var mass = Ship.Physics.Body.Mass;
            var inertia = Ship.Physics.Body.Inertia;
            var desiredForce = new Vector3D(
                desiredWRA.X * mass,
                desiredWRA.Y * mass,
                desiredWRA.Z * inertia);

            var dsrf = CalculateDesiredWRF(desiredForce);

            return new Vector3D(dsrf.X / mass, dsrf.Y / mass, dsrf.Z / inertia);
        }

        public void CalculateDesiredSRV(Vector3D desiredSRV)
        {
            // The body's velocity is rotated into the ship frame. The difference from the target
            // is requested as an acceleration, and the result is discarded. Only the uncommitted
            // levels change, so a commit is still needed.
            var sV = new Vector3D(
                (Vector2D)Ship.Physics.Body.LinearVelocity,
                Ship.Physics.Body.AngularVelocity);

            var angle = -(float)Ship.Physics.Rotation;
            var cosAngle = (float)Math.Cos(angle);
            var sinAngle = (float)Math.Sin(angle);
            var sV2 = new Vector3D(
                sV.X * cosAngle - sV.Y * sinAngle,
                sV.X * sinAngle + sV.Y * cosAngle,
                sV.Z);

            var vDiff = desiredSRV - sV2;

            CalculateDesiredSRA(vDiff);
        }

        public void CalculateDesiredWRV(Vector3D desiredWRV)
        {
            var wV = new Vector3D(
                (Vector2D)Ship.Physics.Body.LinearVelocity,
                Ship.Physics.Body.AngularVelocity);

            // No rotation is needed because both velocities are already in world space.
            var vDiff = desiredWRV - wV;

            CalculateDesiredWRA(vDiff);
        }

        public void CommitActivationLevels()
        {
            for (int i = 0; i < _operationalThrusters.Count; i++)
            {
                _operationalThrusters[i].ActivationLevel = _operationalThrusters[i].UncomittedActivationLevel;
            }
        }

        public void ZeroActivationLevels()
        {
            for (int i = 0; i < _operationalThrusters.Count; i++)
            {
                _operationalThrusters[i].ActivationLevel = 0;
            }
        }

        public float CalculateMaximumAcceleration(float x, float y, float z = 0f)
        {
            return CalculateMaximumAcceleration(new Vector3D(x, y, z));
        }

        public float CalculateMaximumAcceleration(Vector3D direction)
        {
            float acceleration;
            if (!_cachedAccelerations.TryGetValue(direction, out acceleration))
            {
                // Scaling by 1000 asks for more than the thrusters can give, so the projection of
                // the result onto the request is the maximum along that direction. This overwrites
                // every uncommitted level as a side effect.
                var v = direction * 1000;
                var a = CalculateDesiredSRA(v);
                acceleration = a.ScalarProjectOnto(v);
                _cachedAccelerations.Add(direction, acceleration);
            }

            return acceleration;
        }

        /// <summary>
        /// Each axis is solved on its own. The sign picks the direction, results for negative
        /// directions are negated so each component is signed, and a zero sign gives 0.
        /// </summary>
        public Vector3D GetAccelerations(Vector3D signs)
        {
            float xa;
            if (signs.X < 0)
            {
                xa = -CalculateMaximumAcceleration(-1, 0);
            }
            else if (signs.X > 0)
            {
                xa = CalculateMaximumAcceleration(1, 0);
            }
            else
            {
                xa = 0;
            }

            float ya;
            if (signs.Y < 0)
            {
                ya = -CalculateMaximumAcceleration(0, -1);
            }
            else if (signs.Y > 0)
            {
                ya = CalculateMaximumAcceleration(0, 1);
            }
            else
            {
                ya = 0;
            }

            float za;
            if (signs.Z < 0)
            {
                za = -CalculateMaximumAcceleration(0, 0, -1);
            }
            else if (signs.Z > 0)
            {
                za = CalculateMaximumAcceleration(0, 0, 1);
            }
            else
            {
                za = 0;
            }

            return new Vector3D(xa, ya, za);
        }

        private Vector3D FactorSRF(Vector3D srf, bool zeroTorque)
        {
            var factors = Ship.Rules.ThrusterSRFFactors;
            // With zeroTorque set, Z becomes 0 instead of being scaled.
            return new Vector3D(srf.X * factors.X, srf.Y * factors.Y, zeroTorque ? 0f : srf.Z * factors.Z);
        }

        protected override void FixedUpdate(FixedUpdater fixedUpdater, SceneRoot root)
        {
            // While commands can run, the time is recorded. After they stop, levels are clamped to
            // the uncommanded range until the shutdown delay passes, and then zeroed. Forces are
            // applied every tick in every case.
            if (Ship.Commands.CanExecuteCommands)
            {
                _lastCommandedTime = root.Clock.Time;
            }
            else
            {
                if (root.Clock.Time >= _lastCommandedTime + Ship.Rules.UncommandedThrusterShutdownDelay)
                {
                    ZeroActivationLevels();
                }
                else
                {
                    ClampUncommandedActivations();
                }
            }
            ApplyThrusterForces();
        }

        private void ClampUncommandedActivations()
        {
            foreach (var thruster in _operationalThrusters)
            {
                thruster.ActivationLevel = Mathx.Clamp(
                    thruster.ActivationLevel,
                    thruster.Rules.MinUncommandedActivation,
                    thruster.Rules.MaxUncommandedActivation);
            }
        }

        private void ApplyThrusterForces()
        {
            // Iterating a copy means changes to the operational list during ApplyForce don't
            // disturb the loop.
            using (var ops = TempList<Thruster>.Alloc())
            {
                ops.AddRange(_operationalThrusters);
                foreach (var thruster in ops)
                {
                    thruster.ApplyForce();
                }
            }
        }
        
        private void OnThrusterBecameOperational(object sender, EventArgs e)
        {
            // Cached accelerations are dropped because the set of thrusters used by the solver has
            // changed.
            _operationalThrusters.Add((Thruster)sender);
            _cachedAccelerations.Clear();
        }

        private void OnThrusterBecameNonOperational(object sender, EventArgs e)
        {
            var thruster = (Thruster)sender;
            _operationalThrusters.Remove(thruster);
            // A thruster that stops being operational has its live level zeroed along with its
            // removal.
            thruster.ActivationLevel = 0;
            _cachedAccelerations.Clear();
        }
    }
}
