/*
 * Models one thruster part component. It holds an activation level clamped to its rules' range
 * and, when its manager calls ApplyForce, pushes the ship's body along the thruster's rotated axis
 * at its world position. It also burns whole units from an optional fuel storage. The manager's
 * solver writes UncomittedActivationLevel, and only a commit copies it into ActivationLevel, which
 * drives force, fuel and the effect factor. It reports its thrust as a force-and-torque triple in
 * ship or world space for that solver. It also registers and unregisters itself with the ship's
 * thruster manager when its part is attached or detached.
 */
using System;
using System.Linq;
using Garvetix.Ships.Parts.Ammo;
using Garvetix.Simulation;
using Halfling;
using Halfling.Geometry;
using Halfling.Mathematics;
using Halfling.Pooling;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using Microsoft.Xna.Framework;

namespace Garvetix.Ships.Parts.Propulsion
{
    class Thruster : ChainablePartComponent
    {
        public Thruster(Part part, ThrusterRules rules)
            : base(part, rules)
        {
            Rules = rules;
            if (rules.FuelStorage != null)
            {
                // FuelStorage names another component on the same part. The cast throws if that
                // component is not an ammo storage.
                _fuelStorage = (BaseAmmoStorage)part.Components[rules.FuelStorage];
            }
        }

        public ThrusterRules Rules { get; }

        private readonly BaseAmmoStorage _fuelStorage;
        /// <summary>
        /// Holds the fractional fuel left after truncating the burn, carried into the next tick.
        /// </summary>
        private float _fuelRemainder;

        private float p_activationLevel;
        [Serial]
        public float ActivationLevel
        {
            get { return p_activationLevel; }
            set
            {
                var oldActivationLevel = p_activationLevel;
                // The value is clamped to the rules' range; with Min -1 and Max 1, setting 1.5
                // stores 1. The effect factor is invalidated only when the stored value actually
                // changes.
                p_activationLevel = Math.Min(Math.Max(value, Rules.MinActivation), Rules.MaxActivation);
                if (p_activationLevel != oldActivationLevel)
                {
                    InvalidateEffectFactor();
                }
            }
        }

        private float p_uncomittedActivationLevel;
        public float UncomittedActivationLevel
        {
            get { return p_uncomittedActivationLevel; }
            set
            {
                // Uses the same clamp but does not invalidate the effect factor, since the solver
                // changes this value many times before a commit.
                p_uncomittedActivationLevel = Math.Min(Math.Max(value, Rules.MinActivation), Rules.MaxActivation);
            }
        }

        public override bool HasSaveState
        {
            get { return true; }
        }

        public void ApplyForce()
        {
            // At zero there is no force and no fuel is burnt.
            if (ActivationLevel == 0f)
            {
                return;
            }
            // Force scales linearly with activation, so a negative level pushes the opposite way.
            var forceVector = GetWRFAtThruster() * ActivationLevel;
            var localPoint = Location;
            var worldPoint = Ship.TransformPointToWorld(localPoint);
            Ship.Physics.Body.ApplyForce((Vector2)forceVector, (Vector2)worldPoint);

            // Thruster fuel
            if (_fuelStorage != null && Math.Abs(ActivationLevel) > .05f)
            {
                // Whole units are burnt and the fraction carries to the next tick. For example,
                // activation 1, a 1/60 s interval and 120 per second give 2 units; 0.5 units a tick
                // burn 1 every second tick. Levels of magnitude 0.05 or less burn nothing.
                float fuelToBurn =
                    Math.Abs(ActivationLevel) *
                    (float)Sim.FixedUpdater.Interval *
                    Rules.FuelUsagePerSecond + _fuelRemainder;
                // The cast truncates, so 1.7 burns 1 now and carries 0.7 forward.
                int fuelUsedThisTick = (int)fuelToBurn;
                _fuelRemainder = fuelToBurn - fuelUsedThisTick;
                _fuelStorage.Ammo -= fuelUsedThisTick;
            }
        }

        public Vector2D GetWRFAtThruster()
        {
            var localRotation = Rotation;
            var worldRotation = Ship.TransformRotationToWorld(localRotation);
            // The force is negated, so the push runs opposite to the direction FromAngle gives for
            // the thruster's world rotation, with magnitude Rules.Force.
            return Vector2D.FromAngle((float)worldRotation) * -Rules.Force;
        }

        public Vector2D GetSRFAtThruster()
        {
            var localRotation = Rotation;
            return Vector2D.FromAngle((float)localRotation) * -Rules.Force;
        }

        public Vector3D GetWRF()
        {
            var shipCenter = (Vector2D)Ship.Physics.Body.WorldCenter;
            var thrust = GetWRFAtThruster();
            var location = Location;
            var worldLocation = Ship.TransformPointToWorld(location);
            // Torque is the 2D cross product of the offset from the centre of mass and the thrust.
            // A thrust of (0, 10) at offset (2, 0) gives torque 20.
            var torque = thrust.Y * (worldLocation.X - shipCenter.X) - thrust.X * (worldLocation.Y - shipCenter.Y);
            return new Vector3D(thrust, torque);
        }

        public Vector3D GetSRF()
        {
            // The ship-space version uses the body's local centre and the thruster's local
            // location, so no transform is needed.
            var shipCenter = (Vector2D)Ship.Physics.Body.LocalCenter;
            var thrust = GetSRFAtThruster();
            var location = Location;
            var torque = thrust.Y * (location.X - shipCenter.X) - thrust.X * (location.Y - shipCenter.Y);
            return new Vector3D(thrust, torque);
        }

        public override void OnPartAttached()
        {
            Ship.Thrusters.OnThrusterAdded(this);
        }

        public override void OnPartDetaching()
        {
            Ship.Thrusters.OnThrusterRemoved(this);
        }

        protected override float GetEffectFactor()
        {
            if (!Part.IsOperational)
            {
                // A part that is not operational contributes no effect, whatever the activation
                // level.
                return 0f;
            }
            return ActivationLevel;
        }

        /// <summary>
        /// Left empty, so changes in attached components' effect factors don't affect this
        /// thruster.
        /// </summary>
        protected override void OnAttachedEffectFactorChanged(object sender, EventArgs e)
        {
        }
    }
}
