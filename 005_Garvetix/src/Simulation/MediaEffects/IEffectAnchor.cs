/*
 * Anchors media effects to an object: optional roof opacity, intensity dampening, scene presence,
 * and world location, rotation and point velocity from local offsets.
 */
using Halfling.Geometry;
using Halfling.Scene2D;

namespace Garvetix.Simulation.MediaEffects
{
	internal interface IEffectAnchor
	{
		float? RoofOpacity { get; }

		float IntensityDampenFactor { get; }

		bool ExistsInScene(SceneRoot root);

		Vector2 GetWorldLocation(Vector2 locOffset);

		Direction GetWorldRotation(Angle rotOffset);

		Vector2 GetLinearVelocityFromWorldPoint(Vector2 worldPoint);
	}
}
