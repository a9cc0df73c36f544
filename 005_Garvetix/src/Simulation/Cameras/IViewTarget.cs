/*
 * Something a camera can follow: its world position, rotation, velocities, existence and link key,
 * plus a FocusCanceled event.
 */
using Halfling.Geometry;
using System;

namespace Garvetix.Simulation.Cameras
{
	internal interface IViewTarget
	{
		event Action<IViewTarget> FocusCanceled;

		Vector2 WorldCenter { get; }
		Direction WorldRotation { get; }

		bool Exists { get; }
		Vector2 LinearVelocity { get; }
		Angle AngularVelocity { get; }

		object FocusLinkKey { get; }
	}
}
