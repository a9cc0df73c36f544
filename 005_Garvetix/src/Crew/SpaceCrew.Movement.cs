using Garvetix.Resources;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Rendering;
using Garvetix.Simulation;
using Garvetix.Simulation.MediaEffects;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Timing;

namespace Garvetix.Crew
{
	partial class SpaceCrew
	{
		/// <summary>How hard the jets push, 0 to 1, from the last steering step; the jet effects show it.</summary>
		private float _thrust;

		/// <summary>
		/// Steers toward the intermediate destination: the wanted speed grows with the distance
		/// (never below the minimum, or the airlock and nugget minimums when heading for those),
		/// and the velocity moves toward it by at most the crew's acceleration per step. Without a
		/// destination the crew just drifts.
		/// </summary>
		void SimCrewManager.ISpaceCrewMembers.UpdateAsync() {
			_thrust = 0f;
			if (_intermediateDest.SpacePoint is not Vector2 target) {
				return;
			}

			float dt = (float)Sim.FixedUpdater.Interval;
			Vector2 loc = DetWorldLocation;
			Vector2 toTarget = target - loc;
			float distance = toTarget.Length;
			if (distance <= 0f) {
				return;
			}

			float minSpeed = _destAirlock != null ? Rules.MinDesiredVelocityEnteringAirlock
				: _intermediateDest.Nugget != null ? Rules.MinDesiredVelocityGrabbingNugget
				: Rules.MinDesiredVelocity;
			float desiredSpeed = Mathx.Max(distance * Rules.DesiredVelocityPerDistance, minSpeed);
			Vector2 desiredVelocity = toTarget * (desiredSpeed / distance);
			// The velocity is measured against the anchor ship's, so crew keep pace with a moving
			// ship they head for.
			if (_intermediateDest.SpacePointAnchorShip is { Physics.Body: { } anchorBody }) {
				desiredVelocity += anchorBody.GetLinearVelocityFromWorldPoint(target);
			}

			Vector2 change = desiredVelocity - Physics.LinearVelocity;
			float maxChange = Rules.Acceleration * dt;
			float changeLength = change.Length;
			if (changeLength > maxChange) {
				change *= maxChange / changeLength;
				_thrust = 1f;
			} else if (maxChange > 0f) {
				_thrust = changeLength / maxChange;
			}
			Physics.LinearVelocity += change;
		}

		/// <summary>The jet effects burn as hard as the crew last thrusted.</summary>
		void SimCrewManager.ISpaceCrewMembers.UpdateJets() {
			for (int i = 0; i < _jets.Count; i++) {
				_jets[i].Parameters.Intensity = _thrust;
			}
		}

		/// <summary>The suit at <paramref name="worldCenter"/>, every color <paramref name="color"/>, as a placement preview.</summary>
		void ITransformableSimObject.DrawGhost(Vector2 worldCenter, Direction worldRot, float worldScale, Color color) {
			CrewQuadCombined quad = _quad;
			SetGhostVert(ref quad.V1, worldCenter, worldRot, color);
			SetGhostVert(ref quad.V2, worldCenter, worldRot, color);
			SetGhostVert(ref quad.V3, worldCenter, worldRot, color);
			SetGhostVert(ref quad.V4, worldCenter, worldRot, color);
			App.Graphics.SetToMaterial(Rules.SpaceCrewAtlasMaterial);
			App.Graphics.Draw(ref quad);
		}

		private static void SetGhostVert(ref CrewVertCombined vert, Vector2 worldCenter, Direction worldRot, Color color) {
			vert.Center = new Vector3(worldCenter, (float)worldRot);
			vert.FromOffset = Vector3.Zero;
			vert.ShirtColor = color;
			vert.SkinColor = color;
			vert.HairColor = color;
		}

		/// <summary>
		/// Points a salvage or construction beam from the crew at the part: its length and angle
		/// swing by the rules' oscillations over time, and its hit effect, when the rules have one,
		/// sits at the beam's end on the part.
		/// </summary>
		private void UpdateCrewBeam(BeamInfo beam, Part part, CrewRules.CrewBeamRules rules) {
			float elapsed = (float)(App.Clock.Time - beam.StartTime);
			float length = rules.Length + rules.LengthOscillationAmount *
				Mathx.Sin(Mathx.TwoPI * elapsed / (float)rules.LengthOscillationInterval);
			float swing = (float)rules.OscillationAmount *
				Mathx.Sin(Mathx.TwoPI * elapsed / (float)rules.OscillationInterval);
			Direction rotation = rules.Rotation + swing;

			beam.BeamEffect.Location = rules.Location;
			beam.BeamEffect.Rotation = rotation;
			beam.BeamEffect.Parameters.BeamLength = length;
			beam.BeamEffect.Parameters.HitPart = part;

			if (rules.HitMediaEffects == null) {
				return;
			}
			Vector2 end = rules.Location + Vector2.FromAngle((float)rotation) * length;
			if (beam.HitEffect == null) {
				beam.HitEffect = MultiMediaEffectNode.Alloc(rules.HitMediaEffects, this, end, rotation);
				beam.HitEffect.Parameters.HitPart = part;
				beam.HitEffect.PlayContinuous();
			} else {
				beam.HitEffect.Location = end;
				beam.HitEffect.Rotation = rotation;
			}
		}
	}
}
