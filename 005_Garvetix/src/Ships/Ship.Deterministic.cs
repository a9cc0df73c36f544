using Halfling.Geometry;

namespace Garvetix.Ships
{
	/// <summary>
	/// The deterministic placement of the ship: read from its physics body, which every peer steps
	/// alike, where the node's own transform is interpolated for drawing.
	/// </summary>
	partial class Ship
	{
		public Vector2 DetWorldCenter => Physics.WorldCenter;

		public Circle DetWorldBoundingCircle => Physics.WorldBoundingCircle;

		public Direction DetRotation => Physics.Rotation;

		/// <summary>The world direction the ship flies in: its flight direction turned with the body.</summary>
		public Direction DetWorldFlightDirection => Physics.TransformRotationToWorld(FlightDirection);

		public Vector2 DetTransformPointToWorld(Vector2 point) => Physics.TransformPointToWorld(point);

		public Vector2 DetTransformPointFromWorld(Vector2 point) => Physics.TransformPointFromWorld(point);

		public Direction DetTransformRotationToWorld(Direction rotation) => Physics.TransformRotationToWorld(rotation);

		public Direction DetTransformRotationFromWorld(Direction rotation) => Physics.TransformRotationFromWorld(rotation);

		public T DetTransformShapeToWorld<T>(T shape) where T : struct, IShape => Physics.TransformShapeToWorld(shape);

		public IShape DetTransformShapeToWorld(IShape shape) => Physics.TransformShapeToWorld(shape);

		public T DetTransformShapeFromWorld<T>(T shape) where T : struct, IShape => Physics.TransformShapeFromWorld(shape);

		public IShape DetTransformShapeFromWorld(IShape shape) => Physics.TransformShapeFromWorld(shape);
	}
}
