/*
 * A ship part component that pushes the ship's body and burns fuel at its activation level.
 * FlightManager's solver sets uncommitted levels, and its commit and blend methods copy them into
 * the serialized activation level; ApplyForce then turns that level into a force at the thruster's
 * position. All three levels are clamped to the rule range.
 */
using Garvetix.Ships.Parts.Ammo;
using Halfling;
using Halfling.Geometry;
using Halfling.Serialization;
using Halfling.Timing;
using System;

namespace Garvetix.Ships.Parts.Flight
{
	class Thruster : ChainablePartComponent, IPartComponentFactor
	{
		public ThrusterRules Rules { get; }
		private float p_activationLevel;
		[Halfling.Serialization.Serialize]
		public float ActivationLevel
		{
			get => p_activationLevel;
			set
			{
				var prev = p_activationLevel;
				// Clamping keeps levels within the rules, e.g. 1.5 stores 1 for a 0 to 1 range.
				// The change event fires only on an actual change.
				p_activationLevel = Mathx.Min(Mathx.Max(value, Rules.MinActivation), Rules.MaxActivation);
				if (!p_activationLevel.Equals(prev))
					ActivationLevelChanged?.Invoke(this, EventArgs.Empty);
			}
		}
		public event EventHandler<EventArgs> ActivationLevelChanged;

		private float p_uncomittedActivationLevel;
		/// <summary>
		/// Scratch value for the solver, with no event; it takes effect only once copied into
		/// ActivationLevel.
		/// </summary>
		public float UncomittedActivationLevel
		{
			get => p_uncomittedActivationLevel;
			set => p_uncomittedActivationLevel = Mathx.Min(Mathx.Max(value, Rules.MinActivation), Rules.MaxActivation);
		}
		private float p_unblendedActivationLevel;
		public float UnblendedActivationLevel
		{
			get => p_unblendedActivationLevel;
			set => p_unblendedActivationLevel = Mathx.Min(Mathx.Max(value, Rules.MinActivation), Rules.MaxActivation);
		}

		private BaseAmmoStorage _fuelStorage;
		/// <summary>
		/// Fractional fuel carried between steps, so slow burns still consume whole units over
		/// time.
		/// </summary>
		private float _fuelRemainder;

		public Thruster(Part part, ThrusterRules rules)
			: base(part, rules)
		{
			Rules = rules;
		}

		public override void GetIntegrityHash(Game.Multiplayer.IntegrityHash iHash)
		{
			ActivationLevel.GetIntegrityHash(iHash);
			IsOperational.GetIntegrityHash(iHash);
		}
		public override void OnPartConstructed()
		{
			if (Rules.FuelStorage != null)
				_fuelStorage = Part.GetComponent<BaseAmmoStorage>(Rules.FuelStorage);
		}
		public override bool HasSaveState => true;

		public void ApplyForce()
		{
			if (ActivationLevel.Equals(0f))
				return;

			var force = GetWRFAtThruster() * ActivationLevel;
			var location = Location;
			var world_loc = Ship.Physics.TransformPointToWorld(location);
			Ship.Physics.Body.ApplyForce((Microsoft.Xna.Framework.Vector2)force, (Microsoft.Xna.Framework.Vector2)world_loc);

			// Levels of 0.05 or below in magnitude push without burning fuel.
			if (_fuelStorage != null && Mathx.Abs(ActivationLevel) > 0.05f)
			{
				// Fractions carry over between steps; e.g. 0.5 * 1/60 s * 60 fuel/s = 0.5,
				// which burns 1 every second step.
				var burn = Mathx.Abs(ActivationLevel) * (float)Sim.FixedUpdater.Interval * Rules.FuelUsagePerSecond + _fuelRemainder;
				var exhausted = (int)burn;
				_fuelRemainder = burn - exhausted;
				_fuelStorage.Ammo -= exhausted;
			}
		}

		/// <summary>
		/// A non-operational part reports zero factor whatever its level.
		/// </summary>
		float IPartComponentFactor.Factor => Part.IsOperational ? ActivationLevel : 0f;
		event EventHandler<EventArgs> IPartComponentFactor.FactorChanged
		{
			add => ActivationLevelChanged += value;
			remove => ActivationLevelChanged -= value;
		}

		public Vector2D GetWRFAtThruster()
		{
			var sr_dir = Rotation;
			var world_dir = Ship.Physics.TransformRotationToWorld(sr_dir);
			// Thrust points opposite the thruster's rotation.
			return Vector2D.FromAngle((float)world_dir) * -Rules.Force;
		}
		public Vector2D GetSRFAtThruster()
		{
			var sr_dir = Rotation;
			return Vector2D.FromAngle((float)sr_dir) * -Rules.Force;
		}

		public Vector3D GetWRF()
		{
			var world_center = (Vector2D)Ship.Physics.Body.WorldCenter;
			var force = GetWRFAtThruster();
			var location = Location;
			var world_loc = Ship.Physics.TransformPointToWorld(location);
			var rx = world_loc.X - world_center.X;
			var ry = world_loc.Y - world_center.Y;
			// 2D cross product of the lever arm from the world center with the force.
			var filteredTorque = force.Y * rx - force.X * ry;
			return new Vector3D(force.X, force.Y, filteredTorque);
		}
		public Vector3D GetSRF()
		{
			// Same as GetWRF, but in the ship frame about the body's local center.
			var world_center = (Vector2D)Ship.Physics.Body.LocalCenter;
			var force = GetSRFAtThruster();
			var location = Location;
			var rx = location.X - world_center.X;
			var ry = location.Y - world_center.Y;
			var filteredTorque = force.Y * rx - force.X * ry;
			return new Vector3D(force.X, force.Y, filteredTorque);
		}

		public override void OnPartAttached()
		{
			Ship.Flight.OnThrusterAdded(this);
		}
		public override void OnPartDetaching()
		{
			Ship.Flight.OnThrusterRemoved(this);
		}
	}
}
